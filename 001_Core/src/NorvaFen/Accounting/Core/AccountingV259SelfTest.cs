/*
 * Builds a provision coverage report with one position row through a collection initializer and
 * checks it holds exactly one row.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV259SelfTest
    {
        public static void Run()
        {
            var report = new ProvisionCoverageReport { Rows = { new ProvisionPositionRow { BalanceMinor = 1 } } };
            if (report.Rows.Count != 1) throw new InvalidOperationException("Provision read model failed.");
        }
    }
}
