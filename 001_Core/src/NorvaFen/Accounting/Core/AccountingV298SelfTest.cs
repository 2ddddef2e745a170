/*
 * Uses typeof on the business-month export manifest type, which must exist for this to compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV298SelfTest
    {
        public static void Run()
        {
            if (typeof(BusinessMonthExportManifest) == null) throw new InvalidOperationException("Business-month export model missing.");
        }
    }
}
