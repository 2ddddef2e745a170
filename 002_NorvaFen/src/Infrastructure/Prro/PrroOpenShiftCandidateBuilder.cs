/*
 * Builds a header-only open-shift candidate for a fiscal profile. Document type, LocalNumber 0,
 * Testing true, Offline false and an empty previous-XML hash are fixed, and the other caller
 * values go unchanged into the serializer's head-only build. The result is wrapped together with
 * the profile id and a fixed status string.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Fiscal document type 108 is Offline=0. This v0.43 artifact is only a
    /// HEAD-ONLY envelope: it has no signer, no JSON request, and no send path.
    /// </summary>
    public sealed class PrroOpenShiftCandidateBuilder
    {
        public const int OpenShiftDocumentType = 108;

        /// <summary>
        /// Each builder instance owns its own serializer, used only by BuildHeadOnly.
        /// </summary>
        private readonly PrroFiscalXmlCoreSerializer _serializer = new PrroFiscalXmlCoreSerializer();

        public PrroOpenShiftCandidate BuildHeadOnly(
            long fiscalProfileId,
            string taxId,
            string vatNumber,
            string organizationName,
            string pointName,
            string pointAddress,
            string fiscalNumber,
            int cashDeskNumber,
            string cashierName,
            DateTime documentLocalTime,
            Guid durableUid,
            string formatVersion)
        {
            // The profile id is the only input validated here; any other checks are left to the
            // serializer.
            if (fiscalProfileId <= 0)
                throw new ArgumentOutOfRangeException("fiscalProfileId");

            var artifact = _serializer.BuildHeadOnly(new PrroFiscalXmlCoreHeader
            {
                DocumentTypeCode = OpenShiftDocumentType,
                DocumentUid = durableUid,
                TaxId = taxId,
                VatNumber = vatNumber,
                OrganizationName = organizationName,
                PointName = pointName,
                PointAddress = pointAddress,
                DocumentLocalTime = documentLocalTime,
                // The ignition table requires LOCAL=0 for document type 108.
                LocalNumber = 0,
                CashDeskNumber = cashDeskNumber,
                FiscalNumber = fiscalNumber,
                CashierName = cashierName,
                FormatVersion = formatVersion,
                Testing = true,
                Offline = false,
                PreviousXmlSha256 = null
            });

            // SafetyStatus is constant text and does not depend on the serializer's result.
            return new PrroOpenShiftCandidate
            {
                FiscalProfileId = fiscalProfileId,
                HeadOnlyArtifact = artifact,
                SafetyStatus = "OPEN-SHIFT CANDIDATE / T=108 / LOCAL=0 / HEAD-ONLY / NOT SIGNABLE / NOT SENDABLE"
            };
        }
    }
}
