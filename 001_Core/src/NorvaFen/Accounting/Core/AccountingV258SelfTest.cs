/*
 * Checks provision health both ways on one report: while empty it is healthy, and once one Blocker
 * issue is added it is not.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV258SelfTest
    {
        public static void Run()
        {
            var report = new ProvisionHealthReport();
            if (!report.Healthy) throw new InvalidOperationException("Empty provision health should be healthy.");
            report.Issues.Add(new ProvisionHealthIssue { Blocker = true });
            if (report.Healthy) throw new InvalidOperationException("Provision blocker health failed.");
        }
    }
}
