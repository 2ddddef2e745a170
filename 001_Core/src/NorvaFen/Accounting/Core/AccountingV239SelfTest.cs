/*
 * Builds an allocation result line and checks that its allocated amount, 10, reads back unchanged.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV239SelfTest
    {
        public static void Run()
        {
            if (new ManagementAllocationResultLine { AllocatedMinor = 10, WeightUnits = 2, RemainderRank = 1 }.AllocatedMinor != 10) throw new InvalidOperationException("Allocation result model failed.");
        }
    }
}
