/*
 * Checks the integrated acceptance stack: the release-readiness service must load by name from the
 * data assembly, and the acceptance run type must exist.
 */
using System;
#pragma warning disable CS0618
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV303SelfTest
    {
        public static void Run()
        {
            var readiness = Type.GetType("NorvaFen.Accounting.Data.SqliteReleaseReadinessService, NorvaFen.Accounting.Data");
            var acceptance = typeof(BusinessMonthAcceptanceRun);
            if (readiness == null || acceptance == null) throw new InvalidOperationException("Integrated business-month acceptance stack missing.");
        }
    }
}
