/*
 * Checks that a consolidation health report whose only Blocker item has Count zero still allows
 * sealing.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV232SelfTest
    {
        public static void Run()
        {
            if (!new ConsolidationHealthReport { Items = { new ConsolidationHealthItem { Severity = "Blocker", Count = 0 } } }.CanSeal) throw new InvalidOperationException("Consolidation health policy failed.");
        }
    }
}
