/*
 * Parsing the smoke flag together with the root and report options must enable smoke mode and fill
 * Root and ReportPath. Only non-blankness is checked, not the parsed values.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV364SelfTest
    {
        public static void Run()
        {
            var options = AccountingStartupSmokeCommandLine.Parse(new[] { "--startup-smoke", "--startup-smoke-root=.", "--startup-smoke-report=./x.txt" });
            if (!options.Enabled || string.IsNullOrWhiteSpace(options.Root) || string.IsNullOrWhiteSpace(options.ReportPath)) { throw new InvalidOperationException("Startup smoke command-line contract changed."); }
        }
    }
}
