/*
 * Checks that allocation period formatting pads the month to two digits: 2026 and 8 give
 * "2026-08".
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV236SelfTest
    {
        public static void Run()
        {
            if (ManagementAllocationPolicy.Period(2026, 8) != "2026-08") throw new InvalidOperationException("Allocation period formatting failed.");
        }
    }
}
