/*
 * Pins the F1 shortcut: ResolveNavigationTarget("F1") must return Dashboard.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV347SelfTest
    {
        public static void Run()
        {
            if (AccountingKeyboardPolicy.ResolveNavigationTarget("F1") != "Dashboard")
            {
                throw new InvalidOperationException("F1 contract changed.");
            }
        }
    }
}
