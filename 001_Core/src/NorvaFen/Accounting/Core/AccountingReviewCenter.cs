/*
 * Review center shapes: an item describing one entity that needs attention, with severity, state,
 * text and flags for retry, ignore and opening the source, and a summary with a total, a blocker
 * count, items and per-area counts. The policy validates a resolution reason.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingReviewItem
    {
        public string ReviewKey { get; set; }
        public string Area { get; set; }
        public string Severity { get; set; }
        public long? OrganizationId { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string CurrentState { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DateTime? BusinessDateLocal { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public bool CanRetry { get; set; }
        public bool CanIgnore { get; set; }
        public bool CanOpenSource { get; set; }
    }

    public sealed class AccountingReviewSummary
    {
        /// <summary>
        /// Each count is set on its own; nothing here keeps them in step with Items.
        /// </summary>
        public int Total { get; set; }
        public int Blockers { get; set; }
        public List<AccountingReviewItem> Items { get; set; }
            = new List<AccountingReviewItem>();
        public int Integration { get; set; }
        public int Bank { get; set; }
        public int Documents { get; set; }
        public int Configuration { get; set; }
    }

    public static class AccountingReviewPolicy
    {
        public static void DemandResolutionReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException(
                    "Review resolution reason is required.");
            // Length is measured after trimming, so exactly 1000 characters pass and surrounding
            // spaces never count. Null or whitespace-only reasons fail at the check above.
            if (reason.Trim().Length > 1000)
                throw new InvalidOperationException(
                    "Review resolution reason exceeds 1000 characters.");
        }
    }
}
