/*
 * Checks that a management allocation readiness report with nothing added reports Ready as true.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV246SelfTest
    {
        public static void Run()
        {
            var report = new ManagementAllocationReadinessReport();
            if (!report.Ready) throw new InvalidOperationException("Empty management allocation readiness should be ready.");
        }
    }
}
