/*
 * The bare --startup-smoke flag, with no root or report option, must still enable smoke mode.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV365SelfTest
    {
        public static void Run()
        {
            if (!AccountingStartupSmokeCommandLine.Parse(new[] { "--startup-smoke" }).Enabled) { throw new InvalidOperationException("Normal-start smoke mode unavailable."); }
        }
    }
}
