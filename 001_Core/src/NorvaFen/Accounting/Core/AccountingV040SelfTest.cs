using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks InventoryReconciliationItem.Passed against its Status text: Match must pass and
    /// LedgerMismatch must fail. Only these two statuses are checked, so nothing here shows how
    /// other status values behave.
    /// </summary>
    public static class AccountingV040SelfTest
    {
        public static void Run()
        {
            MatchPasses();
            MismatchFails();
        }

        static void MatchPasses()
        {
            if (!new InventoryReconciliationItem { Status = "Match" }.Passed)
            {
                throw new InvalidOperationException("Inventory reconciliation Match no longer passes.");
            }
        }

        static void MismatchFails()
        {
            if (new InventoryReconciliationItem { Status = "LedgerMismatch" }.Passed)
            {
                throw new InvalidOperationException("Inventory reconciliation mismatch passed.");
            }
        }
    }
}
