/*
 * Financing readiness report: items carry a severity, a count and a message, and the report is
 * ready only when Blockers is zero.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancingHealthItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public long Count { get; set; }
        public string Message { get; set; }
    }

    public sealed class FinancingHealthReport
    {
        public long Blockers { get; set; }
        public long Warnings { get; set; }

        public bool Ready
        {
            get
            {
                return Blockers == 0L;
            }
        }

        /// <summary>
        /// Items is get-only and created with the report, so callers can add to it but cannot
        /// replace it.
        /// </summary>
        public List<FinancingHealthItem> Items { get; } =
            new List<FinancingHealthItem>();
    }
}
