/*
 * Uses typeof on the business-month workbench row type, which must exist for this to compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV296SelfTest
    {
        public static void Run()
        {
            if (typeof(BusinessMonthWorkbenchRow) == null) throw new InvalidOperationException("Business-month workbench model missing.");
        }
    }
}
