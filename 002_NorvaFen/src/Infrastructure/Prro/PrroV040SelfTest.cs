/*
 * Checks the gate of the dry-run signing service. A header-only artifact with a validation report
 * whose hash and identity are copied from it must sign. An unready report, bytes changed after
 * validation, or a signer that does not confirm exact content must each fail with
 * InvalidOperationException. SignAsync is awaited through GetAwaiter().GetResult(), so its
 * exceptions surface directly rather than wrapped in AggregateException. Each check disposes both
 * the artifact and any result it receives, and FakeSigner and BadSigner implement the signing
 * interface with fixed outputs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV040SelfTest
    {
        /// <summary>
        /// Every check builds its own artifact, so their order does not matter, but the first
        /// failure stops the rest.
        /// </summary>
        public static void Run()
        {
            ReadyValidatedArtifactCanDryRunSign();
            UnvalidatedArtifactCannotSign();
            ChangedBytesCannotSign();
            SignerContentMismatchFails();
            ResultNeverAuthorizesTransport();
        }

        private static void ReadyValidatedArtifactCanDryRunSign()
        {
            using (PrroFiscalXmlCoreArtifact artifact = Artifact())
            {
                PrroFiscalXmlValidationReport validation = ReadyValidation(artifact);

                // FakeSigner returns a 64-byte container, which satisfies the minimum length of 32
                // checked below.
                PrroFiscalDocumentDryRunSigningService service = new PrroFiscalDocumentDryRunSigningService(new FakeSigner());
                PrroFiscalDocumentDryRunResult result = service.SignAsync(7, artifact, validation, CancellationToken.None).GetAwaiter().GetResult();
                try
                {
                    Require(result.ValidationGatePassed, "Validation gate was not preserved.");
                    Require(result.SignatureRoundTripPassed, "Signature round trip did not pass.");
                    Require(!result.TransportAuthorized, "Dry-run signing authorized transport.");
                    Require(result.SignedContainer != null && result.SignedContainer.Length >= 32, "Dry-run signed container missing.");
                }
                finally
                {
                    // Disposing in finally releases the result even when a Require throws; the
                    // null guard covers the case where no result came back.
                    if (result != null) { result.Dispose(); }
                }
            }
        }

        private static void UnvalidatedArtifactCannotSign()
        {
            using (PrroFiscalXmlCoreArtifact artifact = Artifact())
            {
                PrroFiscalXmlValidationReport validation = ReadyValidation(artifact);
                // Only these two flags are cleared while the hashes and identity still match, so
                // the expected failure comes from readiness alone rather than from a mismatch.
                validation.SchemaValid = false;
                validation.ReadyForSigning = false;

                ExpectFailure(delegate
                {
                    new PrroFiscalDocumentDryRunSigningService(new FakeSigner()).SignAsync(7, artifact, validation, CancellationToken.None).GetAwaiter().GetResult();
                }, "Unvalidated artifact was signed.");
            }
        }

        private static void ChangedBytesCannotSign()
        {
            using (PrroFiscalXmlCoreArtifact artifact = Artifact())
            {
                PrroFiscalXmlValidationReport validation = ReadyValidation(artifact);

                // Flips the lowest bit of the second-to-last byte after ReadyValidation has
                // recorded XmlSha256, so the report's hash no longer describes the bytes handed to
                // the service.
                artifact.XmlBytes[artifact.XmlBytes.Length - 2] ^= 1;

                ExpectFailure(delegate
                {
                    new PrroFiscalDocumentDryRunSigningService(new FakeSigner()).SignAsync(7, artifact, validation, CancellationToken.None).GetAwaiter().GetResult();
                }, "Artifact modified after validation was signed.");
            }
        }

        private static void SignerContentMismatchFails()
        {
            using (PrroFiscalXmlCoreArtifact artifact = Artifact())
            {
                PrroFiscalXmlValidationReport validation = ReadyValidation(artifact);

                ExpectFailure(delegate
                {
                    // The validation report is fully ready here, so the only defect is BadSigner
                    // reporting ExactContentVerified as false.
                    new PrroFiscalDocumentDryRunSigningService(new BadSigner()).SignAsync(7, artifact, validation, CancellationToken.None).GetAwaiter().GetResult();
                }, "Signer without exact-content proof was accepted.");
            }
        }

        private static void ResultNeverAuthorizesTransport()
        {
            using (PrroFiscalXmlCoreArtifact artifact = Artifact())
            {
                PrroFiscalDocumentDryRunSigningService service = new PrroFiscalDocumentDryRunSigningService(new FakeSigner());
                PrroFiscalDocumentDryRunResult result = service.SignAsync(7, artifact, ReadyValidation(artifact), CancellationToken.None).GetAwaiter().GetResult();
                try
                {
                    // The evidence text must contain the literal transportAuthorized=0 even after
                    // a successful dry run.
                    Require(PrroFiscalDocumentDryRunSigningService.BuildEvidenceText(result).Contains("transportAuthorized=0"), "Dry-run evidence did not explicitly block transport.");
                }
                finally
                {
                    if (result != null) { result.Dispose(); }
                }
            }
        }

        private static PrroFiscalXmlCoreArtifact Artifact()
        {
            // Reuses the v0.36 header fixture and serializes only the header, so no receipt body
            // is involved.
            return new PrroFiscalXmlCoreSerializer().BuildHeadOnly(PrroV036SelfTest.Fixture());
        }

        /// <summary>
        /// Sets every readiness flag and copies every identity field from the artifact, so a check
        /// that expects a failure changes exactly one thing. SchemaSha256 has 64 characters, the
        /// length of a hex SHA-256 digest.
        /// </summary>
        private static PrroFiscalXmlValidationReport ReadyValidation(PrroFiscalXmlCoreArtifact artifact)
        {
            return new PrroFiscalXmlValidationReport
            {
                ExactByteHashVerified = true,
                SecureXmlParsed = true,
                CoreIdentityVerified = true,
                SchemaConfigured = true,
                SchemaTrusted = true,
                SchemaValid = true,
                CompleteDocumentRequired = true,
                DocumentShapeComplete = true,
                ReadyForSigning = true,
                XmlSha256 = artifact.XmlSha256,
                FiscalNumber = artifact.FiscalNumber,
                LocalNumber = artifact.LocalNumber,
                DocumentTypeCode = artifact.DocumentTypeCode,
                DocumentUid = artifact.DocumentUid,
                SchemaId = "fixture",
                SchemaSha256 = new string('a', 64)
            };
        }

        /// <summary>
        /// Only InvalidOperationException counts as the expected failure; other exception types
        /// escape to the caller of Run.
        /// </summary>
        private static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) { throw new InvalidOperationException(message); }
        }

        private static void Require(bool value, string message)
        {
            if (!value) { throw new InvalidOperationException(message); }
        }

        /// <summary>
        /// Ignores the input bytes, echoes expectedXmlSha256 back and reports both verification
        /// flags as true, so the service's own checks decide the outcome.
        /// </summary>
        private sealed class FakeSigner : IPrroFiscalDocumentKepSigner
        {
            public bool IsConfigured { get { return true; } }
            public string SignerId { get { return "fixture"; } }
            public Task<PrroFiscalDocumentSignedBlob> SignVerifiedDocumentAsync(long profileId, byte[] exactXmlBytes, string expectedXmlSha256, CancellationToken cancellationToken)
            {
                // Fills the container with bytes 1 through 64, so it is non-empty, non-zero and
                // long enough for the length check.
                byte[] container = new byte[64];
                for (int i = 0; i < container.Length; i++) { container[i] = (byte)(i + 1); }
                return Task.FromResult(new PrroFiscalDocumentSignedBlob
                {
                    FiscalProfileId = profileId,
                    SignedContainer = container,
                    XmlSha256 = expectedXmlSha256,
                    SignedContainerSha256 = new string('b', 64),
                    SignerCertificateIdentitySha256 = new string('c', 64),
                    ExactContentVerified = true,
                    SameArmedCertificateVerified = true,
                    AlgorithmDisplay = "fixture"
                });
            }
        }
        /// <summary>
        /// Differs from FakeSigner by ExactContentVerified false and an all-zero container, and it
        /// sets neither a certificate identity hash nor an algorithm display.
        /// </summary>
        private sealed class BadSigner : IPrroFiscalDocumentKepSigner
        {
            public bool IsConfigured { get { return true; } }
            public string SignerId { get { return "bad-fixture"; } }
            public Task<PrroFiscalDocumentSignedBlob> SignVerifiedDocumentAsync(long profileId, byte[] exactXmlBytes, string expectedXmlSha256, CancellationToken cancellationToken)
            {
                return Task.FromResult(new PrroFiscalDocumentSignedBlob
                {
                    FiscalProfileId = profileId,
                    SignedContainer = new byte[64],
                    XmlSha256 = expectedXmlSha256,
                    SignedContainerSha256 = new string('b', 64),
                    ExactContentVerified = false,
                    SameArmedCertificateVerified = true
                });
            }
        }
    }
}
