/*
 * The user message built for a failed stage must contain fail-closed in any letter case, along
 * with the diagnostics path passed in, here diag.log.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV363SelfTest
    {
        public static void Run()
        {
            var message = AccountingStartupUserMessagePolicy.Build("MIGRATIONS", new InvalidOperationException("boom"), "diag.log");
            if (message.IndexOf("fail-closed", StringComparison.OrdinalIgnoreCase) < 0 || message.IndexOf("diag.log", StringComparison.Ordinal) < 0) { throw new InvalidOperationException("Startup user-message policy changed."); }
        }
    }
}
