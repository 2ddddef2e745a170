/*
 * Drives one fiscal job through local preparation, KEP signing and send-readiness assessment,
 * permitting each step only from the stage derived from the job's durable submission. GetSnapshot
 * reads the submission and chain reservation, lets PrroNativeLocalWorkflowPolicy.MapStage turn the
 * submission into a stage, and attaches a message. SignPreparedAsync and AssessSendReadiness
 * consult that snapshot before delegating. PrepareSale and PrepareReturn instead require that no
 * submission exists yet, so calls must run prepare, then sign, then assess for the same job id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeLocalFiscalWorkflow
    {
        private readonly PrroNativePreparationBootstrapService _bootstrap;
        private readonly PrroNativeSigningOrchestrator _signing;
        private readonly PrroNativeCompositeSendReadinessService _readiness;
        private readonly PrroNativeSubmissionRepository _submissions;
        private readonly PrroNativeChainRepository _chain;

        public PrroNativeLocalFiscalWorkflow(
            PrroNativePreparationBootstrapService bootstrap,
            PrroNativeSigningOrchestrator signing,
            PrroNativeCompositeSendReadinessService readiness,
            PrroNativeSubmissionRepository submissions,
            PrroNativeChainRepository chain)
        {
            _bootstrap = bootstrap ?? throw new ArgumentNullException("bootstrap");
            _signing = signing ?? throw new ArgumentNullException("signing");
            _readiness = readiness ?? throw new ArgumentNullException("readiness");
            _submissions = submissions ?? throw new ArgumentNullException("submissions");
            _chain = chain ?? throw new ArgumentNullException("chain");
        }

        /// <summary>
        /// Sale and return preparation share the same guard and differ only in which bootstrap
        /// method they delegate to.
        /// </summary>
        public PrroNativePreparationBootstrapResult PrepareSale(
            PrroNativePreparationBootstrapRequest request,
            DateTime utcNow)
        {
            // A null request is checked as job id 0, so it fails with the required-id error before
            // the bootstrap is reached.
            DemandNotAlreadyPrepared(request == null ? 0L : request.FiscalJobId);
            return _bootstrap.PrepareSale(request, utcNow);
        }

        public PrroNativePreparationBootstrapResult PrepareReturn(
            PrroNativePreparationBootstrapRequest request,
            DateTime utcNow)
        {
            DemandNotAlreadyPrepared(request == null ? 0L : request.FiscalJobId);
            return _bootstrap.PrepareReturn(request, utcNow);
        }

        public Task<PrroNativeSigningResult> SignPreparedAsync(
            long fiscalJobId,
            DateTime utcNow,
            CancellationToken cancellationToken)
        {
            PrroNativeLocalWorkflowSnapshot snapshot = GetSnapshot(fiscalJobId);
            // Only PreparedNeedsKep permits signing. A Signed submission, whatever its attempt
            // count, maps to another stage and is refused here.
            if (!snapshot.MaySign)
            {
                throw new InvalidOperationException(
                    "Native PRRO local workflow cannot sign in stage " + snapshot.Stage + ".");
            }

            return _signing.SignPreparedAsync(fiscalJobId, utcNow, cancellationToken);
        }

        public PrroNativeCompositeSendReadinessReport AssessSendReadiness(
            long fiscalJobId,
            bool hasPrroManagePermission,
            DateTime utcNow)
        {
            PrroNativeLocalWorkflowSnapshot snapshot = GetSnapshot(fiscalJobId);
            // Readiness runs only for SignedNeedsReadiness, which MapStage produces only for a
            // Signed submission with zero send attempts.
            if (!snapshot.MayAssessReadiness)
            {
                throw new InvalidOperationException(
                    "Native PRRO send readiness can be assessed only from clean Signed stage; current=" + snapshot.Stage + ".");
            }

            return _readiness.Assess(fiscalJobId, hasPrroManagePermission, utcNow);
        }

        public PrroNativeLocalWorkflowSnapshot GetSnapshot(long fiscalJobId)
        {
            // Unlike the preparation guard, a non-positive id here raises
            // ArgumentOutOfRangeException.
            if (fiscalJobId <= 0L)
            {
                throw new ArgumentOutOfRangeException("fiscalJobId");
            }

            PrroNativeSubmissionSnapshot submission = _submissions.GetByJob(fiscalJobId);
            PrroNativeChainReservation chain = _chain.GetByJob(fiscalJobId);
            // Only the submission decides the stage. The chain reservation is reported as
            // ChainState but does not influence it, and a missing submission yields NotPrepared
            // with zero attempts and null hashes.
            string stage = PrroNativeLocalWorkflowPolicy.MapStage(submission);

            return new PrroNativeLocalWorkflowSnapshot
            {
                FiscalJobId = fiscalJobId,
                Stage = stage,
                SubmissionState = submission == null ? null : submission.State,
                ChainState = chain == null ? null : chain.State,
                SendAttemptCount = submission == null ? 0 : submission.SendAttemptCount,
                XmlSha256 = submission == null ? null : submission.XmlSha256,
                SignedContainerSha256 = submission == null ? null : submission.SignedContainerSha256,
                Message = Describe(stage)
            };
        }

        private void DemandNotAlreadyPrepared(long fiscalJobId)
        {
            if (fiscalJobId <= 0L)
            {
                throw new InvalidOperationException("FiscalJobId is required.");
            }

            // Any existing submission, in any state including Accepted or Rejected, blocks
            // re-preparation, so the durable XML is never rebuilt for the same job.
            PrroNativeSubmissionSnapshot existing = _submissions.GetByJob(fiscalJobId);
            if (existing != null)
            {
                throw new InvalidOperationException(
                    "Fiscal job already has durable Native PRRO submission state=" +
                    existing.State + ". Use local workflow status/recovery instead of rebuilding XML.");
            }
        }

        /// <summary>
        /// Maps each stage string to a fixed operator message. Stage names must match the strings
        /// returned by MapStage exactly, because the switch comparison is case-sensitive.
        /// </summary>
        private static string Describe(string stage)
        {
            switch (stage)
            {
                case "NotPrepared":
                    return "Local fiscal document has not been prepared.";
                case "PreparedNeedsKep":
                    return "Exact XML is durable/validated; operator KEP signing is the next local stage.";
                case "SignedNeedsReadiness":
                    return "Exact signed container is durable; run composite readiness proof. Transport remains separately gated.";
                case "RecoveryRequired":
                    return "Do not continue manually; startup/durable recovery is required.";
                case "NeedsReview":
                    return "Operator reconciliation/review is required; no blind retry.";
                case "Accepted":
                    return "Fiscal document is durably Accepted.";
                case "Rejected":
                    return "Exact fiscal submission is durably Rejected/NotAccepted.";
                default:
                    return "Unknown Native PRRO local workflow stage.";
            }
        }
    }

    /// <summary>
    /// Read-only view of a job's local state; the three May flags each test for one distinct stage,
    /// so at most one of them is true.
    /// </summary>
    public sealed class PrroNativeLocalWorkflowSnapshot
    {
        public long FiscalJobId { get; set; }
        public string Stage { get; set; }
        public string SubmissionState { get; set; }
        public string ChainState { get; set; }
        public int SendAttemptCount { get; set; }
        public string XmlSha256 { get; set; }
        public string SignedContainerSha256 { get; set; }
        public string Message { get; set; }
        public bool MayPrepare { get { return Stage == "NotPrepared"; } }
        public bool MaySign { get { return Stage == "PreparedNeedsKep"; } }
        public bool MayAssessReadiness { get { return Stage == "SignedNeedsReadiness"; } }
    }

    public static class PrroNativeLocalWorkflowPolicy
    {
        /// <summary>
        /// Collapses submission states into workflow stages. A Signed submission with
        /// SendAttemptCount 0 becomes SignedNeedsReadiness, but with count 1 it becomes
        /// RecoveryRequired, as does Sending. TransportUnknown and NeedsReview both map to
        /// NeedsReview.
        /// </summary>
        public static string MapStage(PrroNativeSubmissionSnapshot submission)
        {
            if (submission == null)
            {
                return "NotPrepared";
            }

            switch (submission.State)
            {
                case "Prepared":
                    return "PreparedNeedsKep";
                case "Signed":
                    return submission.SendAttemptCount == 0
                        ? "SignedNeedsReadiness"
                        : "RecoveryRequired";
                case "Sending":
                    return "RecoveryRequired";
                case "TransportUnknown":
                case "NeedsReview":
                    return "NeedsReview";
                case "Accepted":
                    return "Accepted";
                case "Rejected":
                    return "Rejected";
                // Any unrecognised state, including null, maps to NeedsReview, so it never enables
                // signing or readiness.
                default:
                    return "NeedsReview";
            }
        }
    }
}
