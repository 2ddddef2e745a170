/*
 * Builds one complete Sale payload with a single item and a single cash payment. It then checks
 * the fiscal document policy's canonical hash, its validation issue codes, and the refusal of the
 * unverified XML emitter. The payload is shared and changed in place: each check alters one field
 * and the lines after it restore that field, so every later check starts from the baseline. The
 * baseline's item total, payment amount and TotalAmount all equal 120.00.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV013SelfTest
    {
        public static void Run()
        {
            PrroFiscalPayloadSnapshot payload = new PrroFiscalPayloadSnapshot
            {
                FiscalJobId = 10,
                OperationType = "Sale",
                SourceDocumentId = 20,
                FiscalLegId = 30,
                FiscalProfileId = 40,
                LegalEntityId = 50,
                FiscalNumber = "4000000001",
                TotalAmount = 120.00m,
                ProtocolRevision = "SZZD_RRO_2.1.7",
                XmlSchemaStatus = "Unverified",
                Items = new List<PrroFiscalPayloadItem>
                {
                    new PrroFiscalPayloadItem
                    {
                        Ordinal = 1,
                        SourceLineId = 1,
                        OriginalSaleLineId = 1,
                        ProductId = 1,
                        ProductName = "Test",
                        ProductBarcode = "4820000000001",
                        UnitName = "шт",
                        Quantity = 1m,
                        UnitPrice = 120.00m,
                        LineTotal = 120.00m,
                        TaxGroupCode = "A",
                        ProtocolGroupCode = "1",
                        ProtocolTaxMappingVerified = true,
                        Uktzed = "2203000100",
                        MarkingMode = "None"
                    }
                },
                Payments = new List<PrroFiscalPayloadPayment>
                {
                    new PrroFiscalPayloadPayment { Ordinal = 1, PaymentType = "Cash", Amount = 120.00m, ProtocolCode = "0", ProtocolName = "Cash", ProtocolMappingVerified = true }
                }
            };

            // Two calls on the unchanged payload must return the same string of 64 characters,
            // which is the hex length of a 32-byte SHA-256 digest.
            string hash1 = PrroFiscalDocumentPolicy.BuildCanonicalSha256(payload);
            string hash2 = PrroFiscalDocumentPolicy.BuildCanonicalSha256(payload);
            Assert(hash1 == hash2 && hash1.Length == 64, "Canonical payload hash must be deterministic SHA-256.");
            // Each change below is undone before the next one. A change left in place would make
            // later hashes differ for that earlier reason and hide whether the field under test is
            // hashed at all.
            payload.Items[0].LineTotal = 119.00m;
            Assert(PrroFiscalDocumentPolicy.BuildCanonicalSha256(payload) != hash1, "Fiscal amount change must change hash.");
            payload.Items[0].LineTotal = 120.00m;
            payload.Items[0].ProductBarcode = "4820000000002";
            Assert(PrroFiscalDocumentPolicy.BuildCanonicalSha256(payload) != hash1, "Immutable product barcode must participate in payload hash.");
            payload.Items[0].ProductBarcode = "4820000000001";
            payload.Items[0].OriginalSaleLineId = 999;
            Assert(PrroFiscalDocumentPolicy.BuildCanonicalSha256(payload) != hash1, "Original sale line ownership must participate in payload hash.");
            payload.Items[0].OriginalSaleLineId = 1;
            // Tax groups are keyed by id. The single group A is marked protocol-verified, in line
            // with the item's TaxGroupCode "A" and its verified mapping flag.
            Dictionary<long, PrroFiscalTaxGroup> groups = new Dictionary<long, PrroFiscalTaxGroup>
            {
                [1] = new PrroFiscalTaxGroup { Id = 1, Code = "A", Name = "A", ProtocolMappingVerified = true }
            };
            List<PrroFiscalPreparationIssue> issues = PrroFiscalDocumentPolicy.Validate(payload, groups);
            // Only issues with IsError count as blocking here, so XML_SCHEMA_UNVERIFIED must
            // appear as a non-blocking issue, given that XmlSchemaStatus is "Unverified".
            Assert(!issues.Exists(delegate (PrroFiscalPreparationIssue x) { return x.IsError; }), "Complete payload should not have blocking errors before XML schema verification.");
            Assert(issues.Exists(delegate (PrroFiscalPreparationIssue x) { return x.Code == "XML_SCHEMA_UNVERIFIED"; }), "v0.13 must warn that Sale/Return XML schema is unverified.");
            // Each validation case turns on one requirement, blanks the matching field and expects
            // that field's issue code, then restores both before the next case.
            payload.Items[0].RequiresProductBarcode = true;
            payload.Items[0].ProductBarcode = string.Empty;
            Assert(PrroFiscalDocumentPolicy.Validate(payload, groups).Exists(delegate (PrroFiscalPreparationIssue x) { return x.Code == "PRODUCT_BARCODE_REQUIRED"; }), "Required product barcode must be fail-closed.");
            payload.Items[0].ProductBarcode = "4820000000001";
            payload.Items[0].RequiresProductBarcode = false;
            payload.Items[0].RequiresUktzed = true;
            payload.Items[0].Uktzed = string.Empty;
            Assert(PrroFiscalDocumentPolicy.Validate(payload, groups).Exists(delegate (PrroFiscalPreparationIssue x) { return x.Code == "UKTZED_REQUIRED"; }), "Required UKT ZED must be fail-closed.");
            payload.Items[0].Uktzed = "2203000100";
            payload.Items[0].RequiresUktzed = false;
            // Per-unit marking with quantity 2 needs two marks, and none are supplied here, so
            // EXCISE_MARK_COUNT is expected. These two changes are not restored, so the emitter
            // below receives this changed payload.
            payload.Items[0].MarkingMode = "RequiredPerUnit";
            payload.Items[0].Quantity = 2m;
            Assert(PrroFiscalDocumentPolicy.Validate(payload, groups).Exists(delegate (PrroFiscalPreparationIssue x) { return x.Code == "EXCISE_MARK_COUNT"; }), "Required per-unit marks must be fail-closed.");
            // 2 counts as a whole quantity and 1.5 does not, so a fractional quantity cannot be
            // matched to a per-unit mark count.
            Assert(PrroFiscalDocumentPolicy.IsWholeQuantity(2m) && !PrroFiscalDocumentPolicy.IsWholeQuantity(1.5m), "Marking quantity guard must reject fractional quantity.");

            // The emitter must report IsVerified false, and BuildXml must throw
            // InvalidOperationException. Any other exception type escapes the catch and fails Run.
            UnverifiedPrroSaleReturnXmlEmitter emitter = new UnverifiedPrroSaleReturnXmlEmitter();
            Assert(!emitter.IsVerified, "Default Sale/Return XML emitter must remain unverified/network-safe.");
            bool refused = false;
            try { emitter.BuildXml(payload); } catch (InvalidOperationException) { refused = true; }
            Assert(refused, "Unverified XML emitter must refuse to build fiscal XML.");
        }

        /// <summary>
        /// Throws on the first false value, which ends Run with the message prefixed.
        /// </summary>
        private static void Assert(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("PRRO v0.13 self-test: " + message);
        }
    }
}
