/*
 * Uses typeof on the month-end close pack summary type, so this compiles only while that type
 * exists.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV283SelfTest
    {
        public static void Run()
        {
            if (typeof(MonthEndClosePackSummary) == null) throw new InvalidOperationException("Month-end close pack model missing.");
        }
    }
}
