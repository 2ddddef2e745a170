/*
 * Groups one store's evidence rows with the protocol contract and counts them by state for a
 * summary line.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class PrroExecutionEvidenceSnapshot
    {
        public long StoreId { get; set; }

        public PrroProtocolContractSnapshot Contract { get; set; } = new();

        public List<PrroExecutionEvidenceRow> Jobs { get; set; } = new();

        public int DryRunReady => Jobs.Count(x => x.IsDryRunReady);

        public int ExecutionReady => Jobs.Count(x => x.IsExecutionReady);

        public int Review => Jobs.Count(x => x.NeedsReview);

        /// <summary>
        /// Found by subtraction, so any row outside the three named states counts as blocked: 10
        /// rows with 3, 2 and 1 gives 4.
        /// </summary>
        public int Blocked => Jobs.Count - DryRunReady - ExecutionReady - Review;

        public string Summary
            => $"evidence: {Jobs.Count} · dry-run ready: {DryRunReady} · execution ready: {ExecutionReady} · blocked: {Blocked} · review: {Review}";
    }
}
