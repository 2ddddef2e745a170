/*
 * Checks profitability margin: revenue 100 less direct expense 40 less allocated expense 10 must
 * give a margin of 50.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV242SelfTest
    {
        public static void Run()
        {
            var line = new ManagementProfitabilityLine { RevenueMinor = 100, DirectExpenseMinor = 40, AllocatedExpenseMinor = 10 };
            if (line.MarginMinor != 50) throw new InvalidOperationException("Profitability margin math failed.");
        }
    }
}
