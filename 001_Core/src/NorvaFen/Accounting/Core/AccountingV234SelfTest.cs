/*
 * Checks that allocation code normalization trims surrounding spaces, turning " OVERHEAD " into
 * "OVERHEAD".
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV234SelfTest
    {
        public static void Run()
        {
            if (ManagementAllocationPolicy.Code(" OVERHEAD ") != "OVERHEAD") throw new InvalidOperationException("Allocation code normalization failed.");
        }
    }
}
