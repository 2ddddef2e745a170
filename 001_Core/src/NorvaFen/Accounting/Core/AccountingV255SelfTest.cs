/*
 * Checks that a new opening-balance provision posting handler reports HandlerKey
 * ExpenseProvisionOpeningBalanceV1 exactly.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV255SelfTest
    {
        public static void Run()
        {
            if (new ExpenseProvisionOpeningBalanceV1PostingRuleHandler().HandlerKey != "ExpenseProvisionOpeningBalanceV1") throw new InvalidOperationException("Provision opening handler failed.");
        }
    }
}
