/*
 * Checks that the allocation positive-value policy returns an accepted value of 1 unchanged.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV240SelfTest
    {
        public static void Run()
        {
            if (ManagementAllocationPolicy.Positive(1, "x") != 1) throw new InvalidOperationException("Allocation positive policy failed.");
        }
    }
}
