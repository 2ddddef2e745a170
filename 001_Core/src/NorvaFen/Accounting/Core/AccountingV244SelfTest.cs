/*
 * Checks an allocation reconciliation with source and allocated both 10 and marked fresh: its
 * difference must be zero and IsFresh true.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV244SelfTest
    {
        public static void Run()
        {
            var r = new ManagementAllocationReconciliation { SourceMinor = 10, AllocatedMinor = 10, Status = "Match", IsFresh = true };
            if (r.DifferenceMinor != 0 || !r.IsFresh) throw new InvalidOperationException("Allocation reconciliation model failed.");
        }
    }
}
