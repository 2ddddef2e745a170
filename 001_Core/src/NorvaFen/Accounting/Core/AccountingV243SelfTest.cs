/*
 * Checks that a profitability report with no lines added has a total margin of zero.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV243SelfTest
    {
        public static void Run()
        {
            var empty = new ManagementProfitabilityReport();
            if (empty.TotalMarginMinor != 0) throw new InvalidOperationException("Empty profitability report failed.");
        }
    }
}
