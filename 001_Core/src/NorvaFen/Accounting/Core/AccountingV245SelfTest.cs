/*
 * Checks allocation health: a single Warning item with Count 2 must give zero blockers and two
 * warnings, and must still be ready for management review.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV245SelfTest
    {
        public static void Run()
        {
            var report = new ManagementAllocationHealthReport(); report.Items.Add(new ManagementAllocationHealthItem { Severity = "Warning", Count = 2 });
            if (report.Blockers != 0 || report.Warnings != 2 || !report.ReadyForManagementReview) throw new InvalidOperationException("Allocation health aggregation failed.");
        }
    }
}
