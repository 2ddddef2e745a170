/*
 * Takes one fiscal job whose prepared XML is already stored, checks it again, signs it and records
 * the outcome. SignPreparedAsync loads the submission row, asks PrroNativeSigningPolicy whether
 * the row may be signed, and opens the prepared XML lease. It then confirms the lease matches the
 * submission, validates it again through the XSD pipeline, signs it, saves signing evidence and
 * only then marks the submission Signed.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Holds signing evidence for one job: hashes of the XML and the signed container, schema
    /// identity, signer identity and algorithm text.
    /// </summary>
    public sealed class PrroNativeSigningEvidence
    {
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string XmlSha256 { get; set; }
        public string SignedContainerSha256 { get; set; }
        public string SchemaId { get; set; }
        public string SchemaBundleFingerprintSha256 { get; set; }
        public string SignerCertificateIdentitySha256 { get; set; }
        public string SignerId { get; set; }
        public string AlgorithmDisplay { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public sealed class PrroNativeSigningOrchestrator
    {
        private readonly PrroNativeSubmissionRepository _submissions;
        private readonly PrroFiscalXmlValidationPipeline _validation;
        private readonly PrroFiscalDocumentDryRunSigningService _signing;
        private readonly PrroNativeSigningEvidenceRepository _evidence;
        private readonly string _signerId;

        public PrroNativeSigningOrchestrator(PrroNativeSubmissionRepository submissions, IPrroFiscalXmlSchemaValidator schemaValidator, IPrroFiscalDocumentKepSigner signer, PrroNativeSigningEvidenceRepository evidence)
        {
            _submissions = submissions ?? throw new ArgumentNullException("submissions");
            // When no schema validator is given, the pipeline is built with
            // UnconfiguredPrroFiscalXmlSchemaValidator instead of failing here.
            _validation = new PrroFiscalXmlValidationPipeline(schemaValidator ?? new UnconfiguredPrroFiscalXmlSchemaValidator());
            if (signer == null) throw new ArgumentNullException("signer");
            // The signer ID is read once here and reused for every evidence record this instance
            // saves.
            _signerId = signer.SignerId;
            _signing = new PrroFiscalDocumentDryRunSigningService(signer);
            _evidence = evidence ?? throw new ArgumentNullException("evidence");
        }

        public async Task<PrroNativeSigningResult> SignPreparedAsync(long fiscalJobId, DateTime utcNow, CancellationToken cancellationToken)
        {
            var submission = _submissions.GetByJob(fiscalJobId);
            if (submission == null) throw new InvalidOperationException("Durable Native PRRO submission was not found.");
            PrroNativeSigningPolicy.DemandCanSign(submission);
            using (var preparedLease = _submissions.LoadPreparedXmlLease(fiscalJobId))
            using (var artifact = preparedLease.ToArtifact())
            {
                // The lease's profile, local number and XML hash must equal the submission's, with
                // the hash compared case-insensitively; a mismatch throws before any validation or
                // signing.
                if (preparedLease.FiscalProfileId != submission.FiscalProfileId || preparedLease.LocalNumber != submission.LocalNumber || !string.Equals(preparedLease.XmlSha256, submission.XmlSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Prepared XML lease identity differs from durable submission snapshot.");
                // Validation runs again on the loaded XML instead of relying on an earlier result,
                // and it must report ReadyForSigning before signing can start.
                var validation = _validation.Validate(artifact, PrroFiscalXmlDocumentShape.CompleteCheck);
                if (!validation.ReadyForSigning) throw new InvalidOperationException("Durable Prepared XML no longer passes trusted XSD/signing gate: " + validation.Message);
                using (var signed = await _signing.SignAsync(preparedLease.FiscalProfileId, artifact, validation, cancellationToken).ConfigureAwait(false))
                {
                    // Evidence is saved before MarkSigned, so a failure while marking happens
                    // after the evidence has already been written.
                    _evidence.SaveBeforeSigned(fiscalJobId, validation, signed, _signerId, "IIT EUSignCP internal qualified-signature container", utcNow);
                    // MarkSigned receives the lease's XML hash, which ties the Signed state to the
                    // exact XML that was validated and signed.
                    var marked = _submissions.MarkSigned(fiscalJobId, preparedLease.XmlSha256, signed, utcNow);
                    // The signed container, the artifact and the lease are disposed as the using
                    // blocks exit after this return.
                    return new PrroNativeSigningResult { FiscalJobId = fiscalJobId, FiscalProfileId = preparedLease.FiscalProfileId, XmlSha256 = preparedLease.XmlSha256, SignedContainerSha256 = signed.SignedContainerSha256, SignerCertificateIdentitySha256 = signed.SignerCertificateIdentitySha256, Message = "Durable Prepared XML revalidated, signed and locally verified; state is now Signed. No DPS request occurred.", Submission = marked, Validation = validation };
                }
            }
        }
    }
}
