/*
 * Pruning a diagnostics folder that was never created, with a keep limit of 20, must delete
 * nothing and return zero.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV344SelfTest
    {
        public static void Run()
        {
            if (AccountingStartupDiagnosticRetention.Prune(Path.Combine(Path.GetTempPath(), "norvafen-none-" + Guid.NewGuid().ToString("N")), 20) != 0)
            {
                throw new InvalidOperationException("Empty diagnostics retention changed.");
            }
        }
    }
}
