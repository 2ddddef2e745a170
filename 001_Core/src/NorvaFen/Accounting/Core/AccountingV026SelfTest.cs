/*
 * Checks that AccountRoleCatalog.DemandKnown returns the known role RetailCash unchanged, and that
 * AccountMasterPolicy.DemandCode trims an account code, so " 301 " becomes "301".
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV026SelfTest
    {
        public static void Run()
        {
            if (AccountRoleCatalog.DemandKnown("RetailCash") != "RetailCash")
            {
                throw new InvalidOperationException("Role catalog failed.");
            }

            if (AccountMasterPolicy.DemandCode(" 301 ") != "301")
            {
                throw new InvalidOperationException("Account code normalize failed.");
            }
        }
    }
}
