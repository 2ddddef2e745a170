/*
 * Collects allocation health findings, each with a count. Blockers and Warnings sum the Count of
 * items with exactly that severity, so a Blocker item whose count is zero adds nothing. The report
 * is ready for review when the blocker sum is zero, including when it has no items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Accounting.Core
{
    public sealed class ManagementAllocationHealthItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public long Count { get; set; }
        public string Message { get; set; }
    }

    public sealed class ManagementAllocationHealthReport
    {
        public List<ManagementAllocationHealthItem> Items { get; } = new List<ManagementAllocationHealthItem>();

        public long Blockers { get { return Items.Where(x => x.Severity == "Blocker").Sum(x => x.Count); } }

        public long Warnings { get { return Items.Where(x => x.Severity == "Warning").Sum(x => x.Count); } }

        public bool ReadyForManagementReview { get { return Blockers == 0; } }
    }
}
