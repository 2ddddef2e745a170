/*
 * Records of post-commit fiscal preparation. A run record keeps per-run job counts, a job record
 * keeps each fiscal job's payload snapshot and hash, and the batch result pairs one run with its
 * jobs. Readiness, attention and the user message are all derived from the run's counts and
 * status.
 */
namespace NorvaFen.Models
{
    public sealed class PrroFiscalPreparationRunRecord
    {
        public long SagaId { get; set; }
        public long StoreId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public string Status { get; set; }
        public int TotalJobs { get; set; }
        public int FrozenJobs { get; set; }
        public int BlockedJobs { get; set; }
        public int NeedsReviewJobs { get; set; }
        public string LastError { get; set; }
        public System.DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Ready only when at least one job exists, every job is frozen, and none are blocked or in
        /// review, so zero jobs is never ready. For example, 3/3 frozen is ready but 2/3 is not.
        /// </summary>
        public bool IsReady =>
            TotalJobs > 0 &&
            FrozenJobs == TotalJobs &&
            BlockedJobs == 0 &&
            NeedsReviewJobs == 0;
        /// <summary>
        /// Counts and status can each raise attention on their own, so a "Blocked" status flags the
        /// run even with zero blocked jobs.
        /// </summary>
        public bool RequiresAttention =>
            BlockedJobs > 0 ||
            NeedsReviewJobs > 0 ||
            Status == "Blocked" ||
            Status == "NeedsReview";
        /// <summary>
        /// Zero blocked and review counts are left out. For example, 2 frozen of 5 with 1 blocked
        /// gives "2/5 frozen · blocked 1".
        /// </summary>
        public string ProgressDisplay =>
            FrozenJobs + "/" + TotalJobs + " frozen" +
            (BlockedJobs > 0 ? " · blocked " + BlockedJobs : string.Empty) +
            (NeedsReviewJobs > 0 ? " · review " + NeedsReviewJobs : string.Empty);
    }

    public sealed class PrroFiscalPreparationJobRecord
    {
        public long SagaId { get; set; }
        public long FiscalJobId { get; set; }
        public long? PayloadSnapshotId { get; set; }
        public string PayloadSha256 { get; set; }
        public string Status { get; set; }
        public string LastError { get; set; }
        public System.DateTime UpdatedAt { get; set; }
    }

    public sealed class PrroFiscalPreparationBatchResult
    {
        public PrroFiscalPreparationRunRecord Run { get; set; }
        public System.Collections.Generic.List<PrroFiscalPreparationJobRecord> Jobs { get; set; }
            = new System.Collections.Generic.List<PrroFiscalPreparationJobRecord>();

        /// <summary>
        /// A null Run makes both flags false rather than throwing.
        /// </summary>
        public bool IsReady => Run != null && Run.IsReady;
        public bool RequiresAttention => Run != null && Run.RequiresAttention;
        public string Message
        {
            get
            {
                // The checks run in order: no run, then waiting for jobs, then ready. Otherwise
                // the message shows progress plus LastError when there is one.
                if (Run == null) return "Post-commit fiscal preparation не виконувалась.";
                if (Run.Status == "WaitingForFiscalJobs") return "Fiscal jobs ще не створені: saga очікує попередню фазу (наприклад acquiring).";
                if (Run.IsReady) return "Усі fiscal payload заморожені: " + Run.ProgressDisplay + ".";
                return "Fiscal preparation: " + Run.ProgressDisplay +
                    (string.IsNullOrWhiteSpace(Run.LastError) ? "." : " · " + Run.LastError);
            }
        }
    }
}
