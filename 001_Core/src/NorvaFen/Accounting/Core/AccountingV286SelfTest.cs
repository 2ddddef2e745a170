/*
 * Uses typeof on the month-end export manifest type, which must exist for this to compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV286SelfTest
    {
        public static void Run()
        {
            if (typeof(MonthEndExportManifest) == null) throw new InvalidOperationException("Month-end manifest model missing.");
        }
    }
}
