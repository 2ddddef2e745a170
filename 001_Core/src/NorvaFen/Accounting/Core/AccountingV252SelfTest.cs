/*
 * Checks that the provision period key for year 2026, month 8 is "2026-08".
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV252SelfTest
    {
        public static void Run()
        {
            if (ProvisionPolicy.Period(2026, 8) != "2026-08") throw new InvalidOperationException("Provision period key failed.");
        }
    }
}
