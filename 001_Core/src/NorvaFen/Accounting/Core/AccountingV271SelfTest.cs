/*
 * Checks indirect-tax reconciliation status: arguments 10,10,20,20 must give Match, and 10,9,20,20
 * must give Difference.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV271SelfTest
    {
        public static void Run()
        {
            if (IndirectTaxReconciliationPolicy.Status(10, 10, 20, 20) != "Match" || IndirectTaxReconciliationPolicy.Status(10, 9, 20, 20) != "Difference") throw new InvalidOperationException("Indirect-tax reconciliation policy failed.");
        }
    }
}
