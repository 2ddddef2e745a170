/*
 * Checks month-end control policy: year 2026, month 8 is accepted without throwing, and code
 * MONTH_CLOSE is returned unchanged.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV276SelfTest
    {
        public static void Run()
        {
            MonthEndControlPolicy.DemandPeriod(2026, 8);
            if (MonthEndControlPolicy.DemandCode("MONTH_CLOSE") != "MONTH_CLOSE") throw new InvalidOperationException("Month-end core policy failed.");
        }
    }
}
