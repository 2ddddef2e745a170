/*
 * Checks intercompany reconciliation status: arguments 10,10,5,5 must give Match, and 10,9,5,5
 * must give Difference.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV227SelfTest
    {
        public static void Run()
        {
            if (IntercompanyReconciliationPolicy.Status(10, 10, 5, 5) != "Match" || IntercompanyReconciliationPolicy.Status(10, 9, 5, 5) != "Difference") throw new InvalidOperationException("Intercompany reconciliation policy failed.");
        }
    }
}
