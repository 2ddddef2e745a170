/*
 * Decides whether one fiscal job's signed submission may be transmitted by cross-checking
 * independently stored records. Assess loads the submission, chain slot, header snapshot, signing
 * evidence, enabled FiscalCheck schema and shift state. The static policy then compares job ids,
 * profile ids and hashes across them. Each failed check leaves its flag false and appends an
 * error, and assessment continues so the report lists every failure at once. LocalIntegrityReady
 * needs all six local flags, and CanExecuteTransport also needs an execution plan whose CanExecute
 * is true.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Final local fiscal-integrity composite for one submission record.  The
    /// read endpoints hydrate every first-party record (submission, exact chain
    /// slot, immutable tax snapshot, durable signing hashes, and current pinned
    /// schema), and this policy then verifies hash correspondence.  A migrated or
    /// locally swapped byte set therefore cannot pass merely by satisfying its
    /// internal SQLite CHECK constraints.
    /// </summary>
    public sealed class PrroNativeCompositeSendReadinessReport
    {
        public long FiscalJobId { get; set; }
        public bool SubmissionSigned { get; set; }
        public bool ChainPrepared { get; set; }
        public bool HeaderSnapshotVerified { get; set; }
        public bool SigningEvidenceVerified { get; set; }
        public bool ActiveSchemaTrusted { get; set; }
        public bool ActiveSchemaMatchesSigning { get; set; }
        public bool LocalIntegrityReady { get; set; }
        public bool CanExecuteTransport { get; set; }
        public string Message { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public PrroDpsTestSendExecutionPlan ExecutionPlan { get; set; }
    }

    public static class PrroNativeCompositeSendReadinessPolicy
    {
        /// <summary>
        /// Both hashes are compared ignoring case; the schema fingerprint and signer identity are
        /// only format-checked here, and the fingerprint is compared with the live bundle later in
        /// Assess.
        /// </summary>
        public static bool SigningEvidenceMatches(PrroNativeSubmissionSnapshot submission, PrroNativeSigningEvidence evidence)
        {
            if (submission == null || evidence == null) return false;
            return submission.FiscalJobId == evidence.FiscalJobId &&
                submission.FiscalProfileId == evidence.FiscalProfileId &&
                string.Equals(submission.XmlSha256, evidence.XmlSha256, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(submission.SignedContainerSha256, evidence.SignedContainerSha256, StringComparison.OrdinalIgnoreCase) &&
                PrroTransportHandoffPolicy.IsSha256(evidence.SchemaBundleFingerprintSha256) &&
                PrroTransportHandoffPolicy.IsSha256(evidence.SignerCertificateIdentitySha256);
        }

        /// <summary>
        /// Requires exactly the Prepared state, so a NeedsReview or Accepted slot fails even when
        /// numbers and hashes agree.
        /// </summary>
        public static bool ChainMatches(PrroNativeSubmissionSnapshot submission, PrroNativeChainReservation reservation)
        {
            if (submission == null || reservation == null) return false;
            return reservation.State == PrroNativeChainReservationStates.Prepared &&
                submission.FiscalJobId == reservation.FiscalJobId &&
                submission.FiscalProfileId == reservation.FiscalProfileId &&
                submission.LocalNumber == reservation.LocalNumber &&
                string.Equals(submission.XmlSha256, reservation.PreparedXmlSha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recomputes the identity hash from the snapshot's contents rather than trusting the
        /// stored one; the fiscal number must match case-sensitively.
        /// </summary>
        public static bool HeaderSnapshotMatches(PrroNativeSubmissionSnapshot submission, PrroNativeHeaderProfileSnapshot snapshot)
        {
            if (submission == null || snapshot == null) return false;
            string identity = PrroNativeHeaderProfileSnapshotPolicy.ComputeIdentitySha256(snapshot);
            return submission.FiscalJobId == snapshot.FiscalJobId &&
                submission.FiscalProfileId == snapshot.FiscalProfileId &&
                string.Equals(submission.FiscalNumber, snapshot.FiscalNumber, StringComparison.Ordinal) &&
                string.Equals(identity, snapshot.IdentitySha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class PrroNativeCompositeSendReadinessService
    {
        private readonly NorvaFen.Data.PrroNativeSubmissionRepository _submissions;
        private readonly NorvaFen.Data.PrroNativeChainRepository _chain;
        private readonly NorvaFen.Data.PrroNativeHeaderProfileSnapshotRepository _headers;
        private readonly NorvaFen.Data.PrroNativeSigningEvidenceRepository _signingEvidence;
        private readonly NorvaFen.Data.PrroNativeSchemaTrustRepository _schemas;
        private readonly NorvaFen.Data.PrroNativeShiftStateRepository _shifts;
        /// <summary>
        /// The only required collaborator not persisted locally; the date-time provider below is
        /// optional and falls back to an unconfigured default.
        /// </summary>
        private readonly IPrroDpsTestSendAdapter _adapter;
        private readonly IPrroDpsDateTimeWireProvider _dateTime;

        public PrroNativeCompositeSendReadinessService(NorvaFen.Data.PrroNativeSubmissionRepository submissions, NorvaFen.Data.PrroNativeChainRepository chain, NorvaFen.Data.PrroNativeHeaderProfileSnapshotRepository headers, NorvaFen.Data.PrroNativeSigningEvidenceRepository signingEvidence, NorvaFen.Data.PrroNativeSchemaTrustRepository schemas, NorvaFen.Data.PrroNativeShiftStateRepository shifts, IPrroDpsTestSendAdapter adapter, IPrroDpsDateTimeWireProvider dateTime)
        {
            _submissions = submissions ?? throw new ArgumentNullException(nameof(submissions));
            _chain = chain ?? throw new ArgumentNullException(nameof(chain));
            _headers = headers ?? throw new ArgumentNullException(nameof(headers));
            _signingEvidence = signingEvidence ?? throw new ArgumentNullException(nameof(signingEvidence));
            _schemas = schemas ?? throw new ArgumentNullException(nameof(schemas));
            _shifts = shifts ?? throw new ArgumentNullException(nameof(shifts));
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            _dateTime = dateTime ?? new UnconfiguredPrroDpsDateTimeWireProvider();
        }

        /// <summary>
        /// When the submission is missing, only that single error is recorded and every flag stays
        /// false, giving LOCAL FISCAL INTEGRITY BLOCKED.
        /// </summary>
        public PrroNativeCompositeSendReadinessReport Assess(long fiscalJobId, bool hasPrroManagePermission, DateTime utcNow)
        {
            var report = new PrroNativeCompositeSendReadinessReport { FiscalJobId = fiscalJobId };
            PrroNativeSubmissionSnapshot submission = _submissions.GetByJob(fiscalJobId);
            if (submission == null) { report.Errors.Add("Durable submission missing."); return Finish(report); }

            // A clean artifact is Signed, has zero send attempts, and carries valid XML and
            // container hashes.
            report.SubmissionSigned = submission.State == "Signed" && submission.SendAttemptCount == 0 &&
                PrroTransportHandoffPolicy.IsSha256(submission.XmlSha256) && PrroTransportHandoffPolicy.IsSha256(submission.SignedContainerSha256);
            if (!report.SubmissionSigned) report.Errors.Add("Submission is not a clean Signed/send_attempt=0 artifact.");

            PrroNativeChainReservation chain = _chain.GetByJob(fiscalJobId);
            report.ChainPrepared = PrroNativeCompositeSendReadinessPolicy.ChainMatches(submission, chain);
            if (!report.ChainPrepared) report.Errors.Add("Chain reservation is not exact Prepared match.");

            PrroNativeHeaderProfileSnapshot header = _headers.Get(fiscalJobId);
            // Any exception from hashing leaves the flag false, so both the integrity error and
            // the mismatch message below are recorded.
            try { report.HeaderSnapshotVerified = PrroNativeCompositeSendReadinessPolicy.HeaderSnapshotMatches(submission, header); }
            catch (Exception ex) { report.Errors.Add("Header snapshot integrity error: " + ex.Message); }
            if (!report.HeaderSnapshotVerified) report.Errors.Add("Immutable CHECKHEAD snapshot is missing/mismatched.");

            PrroNativeSigningEvidence evidence = _signingEvidence.Get(fiscalJobId);
            report.SigningEvidenceVerified = PrroNativeCompositeSendReadinessPolicy.SigningEvidenceMatches(submission, evidence);
            if (!report.SigningEvidenceVerified) report.Errors.Add("Durable XSD/KEP signing evidence missing/mismatched.");

            // With no enabled bundle, both schema flags stay false and two errors are added.
            PrroNativeSchemaBundle schema = _schemas.GetEnabled("FiscalCheck");
            if (schema != null)
            {
                var verification = PrroNativeSchemaBundlePolicy.VerifyLocalBundle(schema);
                report.ActiveSchemaTrusted = verification.Trusted;
                if (!verification.Trusted) report.Errors.Add("Active XSD bundle is no longer trusted: " + string.Join(" | ", verification.Errors.ToArray()));
                // The fingerprint is compared only when evidence was verified, which also
                // guarantees evidence is non-null here.
                if (report.SigningEvidenceVerified && verification.Trusted)
                {
                    string fingerprint = PrroNativeSchemaBundleFingerprint.Compute(schema);
                    report.ActiveSchemaMatchesSigning = string.Equals(evidence.SchemaId, schema.BundleId, StringComparison.Ordinal) &&
                        string.Equals(evidence.SchemaBundleFingerprintSha256, fingerprint, StringComparison.OrdinalIgnoreCase);
                }
            }
            if (!report.ActiveSchemaTrusted) report.Errors.Add("No trusted active fiscal-check XSD bundle.");
            // Also added whenever signing evidence failed, even if the live bundle would have
            // matched.
            if (!report.ActiveSchemaMatchesSigning) report.Errors.Add("Current trusted XSD bundle differs from the bundle used for signing.");

            PrroNativeShiftSnapshot shift = _shifts.Get(submission.FiscalProfileId);
            // The execution gate runs even when local integrity fails, so its reason is still
            // reported; shift state is looked up by the submission's profile.
            report.ExecutionPlan = PrroDpsTestSendExecutionGate.Assess(hasPrroManagePermission, submission, shift, utcNow, _adapter, _dateTime);
            report.LocalIntegrityReady = report.SubmissionSigned && report.ChainPrepared && report.HeaderSnapshotVerified && report.SigningEvidenceVerified && report.ActiveSchemaTrusted && report.ActiveSchemaMatchesSigning;
            // Example: all six local flags true but the plan's CanExecute false gives
            // LocalIntegrityReady true and CanExecuteTransport false.
            report.CanExecuteTransport = report.LocalIntegrityReady && report.ExecutionPlan != null && report.ExecutionPlan.CanExecute;
            // A null plan adds no error here, though it still blocks transport through the line
            // above.
            if (report.ExecutionPlan != null && !report.ExecutionPlan.CanExecute) report.Errors.Add("Execution gate: " + report.ExecutionPlan.Reason);
            return Finish(report);
        }

        private static PrroNativeCompositeSendReadinessReport Finish(PrroNativeCompositeSendReadinessReport report)
        {
            // Messages follow precedence: all gates pass, then local integrity alone, then
            // blocked.
            report.Message = report.CanExecuteTransport ? "ALL SEND GATES PASS." : report.LocalIntegrityReady ? "LOCAL FISCAL INTEGRITY PASS; transport/execution remains BLOCKED." : "LOCAL FISCAL INTEGRITY BLOCKED.";
            return report;
        }
    }
}
