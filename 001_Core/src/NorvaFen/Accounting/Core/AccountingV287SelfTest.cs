/*
 * Uses typeof on the month-end audit row type, which must exist for this to compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV287SelfTest
    {
        public static void Run()
        {
            if (typeof(MonthEndAuditRow) == null) throw new InvalidOperationException("Month-end audit model missing.");
        }
    }
}
