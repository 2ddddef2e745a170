/*
 * Bundles one store's plan rows with the protocol contract and counts them by state for a summary
 * line.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    /// <summary>Operator-visible provider-neutral execution contract for PRRO jobs.</summary>
    public sealed class PrroExecutionPlanSnapshot
    {
        public long StoreId { get; set; }

        public PrroProtocolContractSnapshot Contract { get; set; } = new();

        public List<PrroExecutionPlanRow> Jobs { get; set; } = new();

        public int DryRunReadyJobs => Jobs.Count(x => x.IsDryRunReady);

        public int ExecutionReadyJobs => Jobs.Count(x => x.IsExecutionReady);

        public int ReviewJobs => Jobs.Count(x => x.NeedsReview);

        /// <summary>
        /// Blocked is the remainder after subtracting the three flagged counts, so each row falls
        /// in exactly one bucket: 7 jobs with 2, 1 and 1 leaves 3.
        /// </summary>
        public int BlockedJobs => Jobs.Count - DryRunReadyJobs - ExecutionReadyJobs - ReviewJobs;

        public string Summary =>
            $"jobs: {Jobs.Count} · dry-run ready: {DryRunReadyJobs} · execution ready: {ExecutionReadyJobs} · blocked: {BlockedJobs} · review: {ReviewJobs}";
    }
}
