/*
 * Result of a close-readiness check: each item carries a severity, a count and a message, and the
 * report holds blocker and warning totals.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancialCloseHealthItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public long Count { get; set; }
        public string Message { get; set; }
    }

    public sealed class FinancialCloseHealthReport
    {
        public long Blockers { get; set; }
        public long Warnings { get; set; }
        /// <summary>
        /// Ready reads only Blockers. Items and Warnings do not affect it, so Blockers must be set
        /// to match the items.
        /// </summary>
        public bool Ready { get { return Blockers == 0L; } }
        public List<FinancialCloseHealthItem> Items { get; set; } = new List<FinancialCloseHealthItem>();
    }
}
