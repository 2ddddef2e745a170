/*
 * Uses typeof on the month-end freshness snapshot type, so this compiles only while that type
 * exists.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV280SelfTest
    {
        public static void Run()
        {
            if (typeof(MonthEndFreshnessSnapshot) == null) throw new InvalidOperationException("Month-end freshness model missing.");
        }
    }
}
