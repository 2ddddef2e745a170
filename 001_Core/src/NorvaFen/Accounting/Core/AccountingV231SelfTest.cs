/*
 * Checks consolidated statement state: equal figures 100 and 100 give Prepared, while 100 against
 * 90 gives NeedsReview.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV231SelfTest
    {
        public static void Run()
        {
            if (ConsolidatedStatementPolicy.State(100, 100) != "Prepared" || ConsolidatedStatementPolicy.State(100, 90) != "NeedsReview") throw new InvalidOperationException("Consolidation elimination policy failed.");
        }
    }
}
