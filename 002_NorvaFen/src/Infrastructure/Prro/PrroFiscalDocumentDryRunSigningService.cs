/*
 * Signs a validated fiscal XML artifact locally and returns the signed container without
 * authorizing transport. SignAsync checks that the artifact, the validation report and the
 * recomputed byte hash all agree before calling the signer. It then checks the signer's own
 * verification flags and XML hash, and moves the container into a dry-run result. Both holder
 * types zero the container bytes on Dispose, so whoever holds one must dispose it.
 * BuildEvidenceText turns a result into line-based key=value text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// The signer's output. Dispose overwrites the container bytes with zeros and then drops the
    /// reference.
    /// </summary>
    public sealed class PrroFiscalDocumentSignedBlob : IDisposable
    {
        public long FiscalProfileId { get; set; }
        public byte[] SignedContainer { get; set; }
        public string XmlSha256 { get; set; }
        public string SignedContainerSha256 { get; set; }
        public string SignerCertificateIdentitySha256 { get; set; }
        public bool ExactContentVerified { get; set; }
        public bool SameArmedCertificateVerified { get; set; }
        public string AlgorithmDisplay { get; set; }
        public string Message { get; set; }
        public void Dispose() { PrroTestCheckRequestMaterial.Zero(SignedContainer); SignedContainer = null; }
    }

    /// <summary>
    /// Dry-run result that owns the container bytes after SignAsync; disposing it zeros them.
    /// </summary>
    public sealed class PrroFiscalDocumentDryRunResult : IDisposable
    {
        public long FiscalProfileId { get; set; }
        public string XmlSha256 { get; set; }
        public string SignedContainerSha256 { get; set; }
        public string SignerCertificateIdentitySha256 { get; set; }
        public bool ValidationGatePassed { get; set; }
        public bool SignatureRoundTripPassed { get; set; }
        public bool TransportAuthorized { get; set; }
        public byte[] SignedContainer { get; set; }
        public string Message { get; set; }
        public void Dispose() { PrroTestCheckRequestMaterial.Zero(SignedContainer); SignedContainer = null; }
    }

    public sealed class PrroFiscalDocumentDryRunSigningService
    {
        private readonly IPrroFiscalDocumentKepSigner _signer;
        public PrroFiscalDocumentDryRunSigningService(IPrroFiscalDocumentKepSigner signer) { _signer = signer ?? throw new ArgumentNullException("signer"); }

        /// <summary>
        /// Checks run in this order: arguments, signer armed, all eight validation flags, hash
        /// format and match, recomputed byte hash, identity fields. Only then is the signer called.
        /// For example, bytes edited after validation change the recomputed hash, so the method
        /// throws before any signing.
        /// </summary>
        public async Task<PrroFiscalDocumentDryRunResult> SignAsync(long fiscalProfileId, PrroFiscalXmlCoreArtifact artifact, PrroFiscalXmlValidationReport validation, CancellationToken cancellationToken)
        {
            if (fiscalProfileId <= 0L) throw new ArgumentOutOfRangeException("fiscalProfileId");
            if (artifact == null) throw new ArgumentNullException("artifact");
            if (validation == null) throw new ArgumentNullException("validation");
            if (artifact.XmlBytes == null || artifact.XmlBytes.Length == 0) throw new InvalidOperationException("XML artifact bytes are empty.");
            if (!_signer.IsConfigured) throw new InvalidOperationException("KEP document signer is not configured/armed.");
            // Every flag must be true; a single false flag rejects the artifact.
            if (!validation.ReadyForSigning || !validation.ExactByteHashVerified || !validation.SecureXmlParsed || !validation.CoreIdentityVerified || !validation.DocumentShapeComplete || !validation.SchemaConfigured || !validation.SchemaTrusted || !validation.SchemaValid)
                throw new InvalidOperationException("XML artifact did not pass the complete local validation/XSD gate.");
            // Hex hashes are compared without regard to case, so upper- and lower-case forms
            // match.
            if (!PrroTransportHandoffPolicy.IsSha256(artifact.XmlSha256) || !string.Equals(artifact.XmlSha256, validation.XmlSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Validation report SHA does not match the artifact SHA.");
            // Hashes the bytes again here, so a change made after validation is caught even when
            // both stored hashes agree.
            if (!string.Equals(PrroFiscalXmlCoreSerializer.Sha256Hex(artifact.XmlBytes), artifact.XmlSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Artifact bytes changed after validation.");
            // Fiscal number is compared exactly and the document uid without regard to case; local
            // number and document type must match exactly.
            if (!string.Equals(artifact.FiscalNumber, validation.FiscalNumber, StringComparison.Ordinal) || artifact.LocalNumber != validation.LocalNumber || artifact.DocumentTypeCode != validation.DocumentTypeCode || !string.Equals(artifact.DocumentUid, validation.DocumentUid, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Validation report identity no longer matches the artifact.");
            // Declared outside the try so the finally block can dispose it on every path,
            // including signer failures.
            PrroFiscalDocumentSignedBlob signed = null;
            try
            {
                signed = await _signer.SignVerifiedDocumentAsync(fiscalProfileId, artifact.XmlBytes, artifact.XmlSha256, cancellationToken).ConfigureAwait(false);
                // A container shorter than 32 bytes is treated as invalid.
                if (signed == null || signed.SignedContainer == null || signed.SignedContainer.Length < 32) throw new InvalidOperationException("KEP signer returned an invalid signed container.");
                if (!signed.ExactContentVerified || !signed.SameArmedCertificateVerified) throw new InvalidOperationException("KEP local sign->verify did not prove exact content and the same armed certificate.");
                if (!string.Equals(signed.XmlSha256, artifact.XmlSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Signed artifact XML SHA differs from the validated artifact.");
                PrroFiscalDocumentDryRunResult result = new PrroFiscalDocumentDryRunResult
                {
                    FiscalProfileId = fiscalProfileId,
                    XmlSha256 = signed.XmlSha256,
                    SignedContainerSha256 = signed.SignedContainerSha256,
                    SignerCertificateIdentitySha256 = signed.SignerCertificateIdentitySha256,
                    ValidationGatePassed = true,
                    SignatureRoundTripPassed = true,
                    TransportAuthorized = false,
                    SignedContainer = signed.SignedContainer,
                    Message = "LOCAL KEP DRY RUN PASS. Exact validated XML bytes were signed and verified. DPS transport remains unauthorized."
                };
                // Without this line, the finally block's Dispose would zero the very array the
                // result now holds.
                signed.SignedContainer = null; // ownership transferred to result
                return result;
            }
            finally { if (signed != null) signed.Dispose(); }
        }

        /// <summary>
        /// One key=value per line. Null strings print as empty, and CR or LF in the message become
        /// spaces so it stays on one line. transportAuthorized is always written as 0, whatever the
        /// result's field holds.
        /// </summary>
        public static string BuildEvidenceText(PrroFiscalDocumentDryRunResult result)
        {
            if (result == null) throw new ArgumentNullException("result");
            return "NorvaFen Native PRRO v0.40 KEP dry-run\n" +
                "profile=" + result.FiscalProfileId.ToString() + "\n" +
                "xmlSha256=" + (result.XmlSha256 ?? string.Empty) + "\n" +
                "signedContainerSha256=" + (result.SignedContainerSha256 ?? string.Empty) + "\n" +
                "signerCertificateIdentitySha256=" + (result.SignerCertificateIdentitySha256 ?? string.Empty) + "\n" +
                "validationGatePassed=" + (result.ValidationGatePassed ? "1" : "0") + "\n" +
                "signatureRoundTripPassed=" + (result.SignatureRoundTripPassed ? "1" : "0") + "\n" +
                "transportAuthorized=0\n" +
                "message=" + (result.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ") + "\n";
        }
    }
}
