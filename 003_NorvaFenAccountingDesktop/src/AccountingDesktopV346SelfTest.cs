/*
 * The default navigation registry must hold at least ten items; fewer makes Run throw.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV346SelfTest
    {
        public static void Run()
        {
            if (AccountingNavigationRegistry.CreateDefault().Count < 10)
            {
                throw new InvalidOperationException("Navigation registry unexpectedly small.");
            }
        }
    }
}
