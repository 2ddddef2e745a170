/*
 * Tests the composite send-readiness policy on three kinds of evidence for one Signed submission:
 * signing evidence, a chain reservation and a header profile snapshot. Submission supplies the
 * shared fixture, with XML hash 'a' and signed-container hash 'b', each repeated 64 times. Each
 * check copies the other side from the snapshot's fields so that only one deliberate difference
 * remains. Exact signing evidence must match, a different container hash must not, a NeedsReview
 * reservation must not match, and a header changed after its identity hash was computed must not
 * match.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV055SelfTest
    {
        public static void Run()
        {
            ExactEvidenceMatches();
            DifferentSignedHashFails();
            ChainMustRemainPrepared();
            HeaderIdentityMutationFails();
        }

        static void ExactEvidenceMatches()
        {
            PrroNativeSubmissionSnapshot snapshot = Submission();
            // Copies every field shared with the snapshot. The schema fingerprint and signer
            // identity hashes, 'c' and 'd' repeated 64 times, have no counterpart set on the
            // snapshot, yet the match is still required.
            PrroNativeSigningEvidence evidence = new PrroNativeSigningEvidence
            {
                FiscalJobId = snapshot.FiscalJobId,
                FiscalProfileId = snapshot.FiscalProfileId,
                XmlSha256 = snapshot.XmlSha256,
                SignedContainerSha256 = snapshot.SignedContainerSha256,
                SchemaBundleFingerprintSha256 = new string('c', 64),
                SignerCertificateIdentitySha256 = new string('d', 64)
            };
            Require(PrroNativeCompositeSendReadinessPolicy.SigningEvidenceMatches(snapshot, evidence), "Exact signing evidence did not match.");
        }

        static void DifferentSignedHashFails()
        {
            PrroNativeSubmissionSnapshot snapshot = Submission();
            var evidence = new PrroNativeSigningEvidence
            {
                FiscalJobId = snapshot.FiscalJobId,
                FiscalProfileId = snapshot.FiscalProfileId,
                XmlSha256 = snapshot.XmlSha256,
                SignedContainerSha256 = new string('e', 64),
                SchemaBundleFingerprintSha256 = new string('c', 64),
                SignerCertificateIdentitySha256 = new string('d', 64)
            };
            Require(!PrroNativeCompositeSendReadinessPolicy.SigningEvidenceMatches(snapshot, evidence), "Different signed-container hash matched.");
        }

        static void ChainMustRemainPrepared()
        {
            PrroNativeSubmissionSnapshot snapshot = Submission();
            PrroNativeChainReservation chain = new PrroNativeChainReservation
            {
                FiscalJobId = snapshot.FiscalJobId,
                FiscalProfileId = snapshot.FiscalProfileId,
                LocalNumber = snapshot.LocalNumber,
                PreparedXmlSha256 = snapshot.XmlSha256,
                State = "NeedsReview"
            };
            Require(!PrroNativeCompositeSendReadinessPolicy.ChainMatches(snapshot, chain), "NeedsReview chain passed send readiness.");
        }

        static void HeaderIdentityMutationFails()
        {
            PrroNativeSubmissionSnapshot snapshot = Submission();
            PrroNativeHeaderProfileSnapshot header = new PrroNativeHeaderProfileSnapshot
            {
                FiscalJobId = snapshot.FiscalJobId,
                FiscalProfileId = snapshot.FiscalProfileId,
                FiscalNumber = snapshot.FiscalNumber,
                TaxId = "1234567890",
                OrganizationName = "ФОП Тест",
                PointName = "Крамниця",
                PointAddress = "м. Київ",
                CashDeskNumber = 1,
                CashierName = "Касир",
                FormatVersion = "1",
                SourceProviderId = "fixture",
                SourceRevision = "1"
            };
            // The identity hash is computed over the header as first built. Changing PointAddress
            // afterwards leaves that stored hash stale, and the gate must notice that the current
            // fields no longer produce it.
            header.IdentitySha256 = PrroNativeHeaderProfileSnapshotPolicy.ComputeIdentitySha256(header);
            header.PointAddress = "змінена адреса";
            Require(!PrroNativeCompositeSendReadinessPolicy.HeaderSnapshotMatches(snapshot, header), "Mutated CHECKHEAD snapshot passed identity gate.");
        }

        static PrroNativeSubmissionSnapshot Submission()
        {
            return new PrroNativeSubmissionSnapshot { FiscalJobId = 11, StoreId = 1, FiscalProfileId = 7, SourceKind = "Sale", SourceId = 10,
                DocumentUid = "795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE", LocalNumber = 123,
                DocumentTypeCode = 0, FiscalNumber = "4000002411", XmlSha256 = new string('a', 64), SignedContainerSha256 = new string('b', 64),
                State = "Signed", SendAttemptCount = 0 };
        }

        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
