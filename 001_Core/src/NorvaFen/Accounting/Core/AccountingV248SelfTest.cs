/*
 * Checks provision policy: the kind ExpenseProvision passes through unchanged and currency "uah"
 * is normalized to "UAH".
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV248SelfTest
    {
        public static void Run()
        {
            if (ProvisionPolicy.Kind("ExpenseProvision") != "ExpenseProvision" || ProvisionPolicy.Currency("uah") != "UAH") throw new InvalidOperationException("Provision master policy failed.");
        }
    }
}
