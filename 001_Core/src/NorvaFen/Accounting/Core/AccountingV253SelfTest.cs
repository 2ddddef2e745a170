/*
 * Checks that a new expense provision increase posting handler reports HandlerKey
 * ExpenseProvisionIncreaseV1 exactly; any change to that key string fails here.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV253SelfTest
    {
        public static void Run()
        {
            if (new ExpenseProvisionIncreaseV1PostingRuleHandler().HandlerKey != "ExpenseProvisionIncreaseV1") throw new InvalidOperationException("Provision posting handler registration contract failed.");
        }
    }
}
