/*
 * Pins a golden close-gate case: flags true,true,true,false must pass, so any change to this
 * outcome fails.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV289SelfTest
    {
        public static void Run()
        {
            if (!MonthEndCloseGatePolicy.Passes(true, true, true, false)) throw new InvalidOperationException("Golden month-end close gate changed.");
        }
    }
}
