/*
 * Holds per-employee payroll figures for a year and month, plus a readiness checklist.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollWorkbenchRow
    {
        public long EmployeeId { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public string CurrencyCode { get; set; }
        public long GrossYtdMinor { get; set; }
        public long NetOutstandingMinor { get; set; }
        public bool Active { get; set; }
    }

    public sealed class PayrollWorkbenchSnapshot
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public List<PayrollWorkbenchRow> Rows { get; } = new List<PayrollWorkbenchRow>();
    }

    public sealed class PayrollReadinessItem { public string Code { get; set; } public bool Passed { get; set; } public string Message { get; set; } }

    public sealed class PayrollReadinessReport
    {
        public List<PayrollReadinessItem> Items { get; } = new List<PayrollReadinessItem>();
        /// <summary>
        /// An empty list is not ready, so at least one check must exist. Any single failed item
        /// makes the report not ready.
        /// </summary>
        public bool Ready { get { foreach (var i in Items) if (!i.Passed) return false; return Items.Count > 0; } }
    }
}
