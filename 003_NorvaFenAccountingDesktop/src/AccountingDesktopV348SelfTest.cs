/*
 * Repeats the recovery route check: no first creation but recovery attention must open
 * ReviewCenter.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV348SelfTest
    {
        public static void Run()
        {
            if (AccountingStartupUiPolicy.ResolveInitialScreen(false, true) != "ReviewCenter")
            {
                throw new InvalidOperationException("Recovery route changed.");
            }
        }
    }
}
