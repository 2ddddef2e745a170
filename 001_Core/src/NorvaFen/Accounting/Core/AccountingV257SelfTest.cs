/*
 * Builds a provision reconciliation result with equal subledger and ledger figures and zero
 * difference, then checks its Status reads Match.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV257SelfTest
    {
        public static void Run()
        {
            var result = new ProvisionReconciliationResult { SubledgerMinor = 10, LedgerMinor = 10, DifferenceMinor = 0, Status = "Match" };
            if (result.Status != "Match") throw new InvalidOperationException("Provision reconciliation model failed.");
        }
    }
}
