/*
 * Collects payroll health findings. The report has blockers only if some item has Severity exactly
 * "Blocker" and a positive Count. An empty report has none.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollHealthItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public long Count { get; set; }
        public string Message { get; set; }
    }

    public sealed class PayrollHealthReport
    {
        public List<PayrollHealthItem> Items { get; } = new List<PayrollHealthItem>();
        public bool HasBlockers { get { foreach (var i in Items) if (i.Severity == "Blocker" && i.Count > 0) return true; return false; } }
    }
}
