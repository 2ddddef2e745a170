/*
 * Uses typeof on the business-month freshness type, which must exist for this to compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV295SelfTest
    {
        public static void Run()
        {
            if (typeof(BusinessMonthFreshness) == null) throw new InvalidOperationException("Business-month freshness model missing.");
        }
    }
}
