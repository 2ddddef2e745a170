using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks InventoryHealthReport.HasBlockers by severity. A failed Warning item alone must not
    /// count, and adding a failed Blocker item must turn it true. Both items carry a count of 1 and
    /// Passed false, so only the severity differs.
    /// </summary>
    public static class AccountingV045SelfTest
    {
        public static void Run()
        {
            WarningDoesNotBecomeBlocker();
        }

        static void WarningDoesNotBecomeBlocker()
        {
            var report = new InventoryHealthReport { Items = { new InventoryHealthItem { Severity = "Warning", Passed = false, Count = 1 } } };
            if (report.HasBlockers) throw new InvalidOperationException("Negative-stock Warning became a health Blocker.");
            report.Items.Add(new InventoryHealthItem { Severity = "Blocker", Passed = false, Count = 1 });
            if (!report.HasBlockers) throw new InvalidOperationException("Inventory health Blocker was ignored.");
        }
    }
}
