/*
 * Checks that an integrated consistency report with nothing added reports Healthy as true.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV297SelfTest
    {
        public static void Run()
        {
            var report = new IntegratedConsistencyReport();
            if (!report.Healthy) throw new InvalidOperationException("Empty consistency report must be healthy.");
        }
    }
}
