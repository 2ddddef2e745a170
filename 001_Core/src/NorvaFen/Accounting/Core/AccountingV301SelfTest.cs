/*
 * Checks that a business-month recovery report with nothing added reports Healthy as true.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV301SelfTest
    {
        public static void Run()
        {
            var report = new BusinessMonthRecoveryReport();
            if (!report.Healthy) throw new InvalidOperationException("Empty business-month recovery report must be healthy.");
        }
    }
}
