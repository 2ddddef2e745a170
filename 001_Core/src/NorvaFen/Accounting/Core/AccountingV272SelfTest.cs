/*
 * Checks indirect-tax health both ways on one report: while empty it is healthy, and once one
 * Blocker issue is added it is not.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV272SelfTest
    {
        public static void Run()
        {
            var healthy = new IndirectTaxHealthReport();
            if (!healthy.Healthy) throw new InvalidOperationException("Empty indirect-tax health should be healthy.");
            healthy.Issues.Add(new IndirectTaxHealthIssue { Blocker = true });
            if (healthy.Healthy) throw new InvalidOperationException("Indirect-tax blocker health failed.");
        }
    }
}
