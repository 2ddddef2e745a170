/*
 * Checks the close gate: flags false,false,false,true must pass, while true,true,false,false must
 * not.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV282SelfTest
    {
        public static void Run()
        {
            if (!MonthEndCloseGatePolicy.Passes(false, false, false, true) || MonthEndCloseGatePolicy.Passes(true, true, false, false)) throw new InvalidOperationException("Month-end close gate policy failed.");
        }
    }
}
