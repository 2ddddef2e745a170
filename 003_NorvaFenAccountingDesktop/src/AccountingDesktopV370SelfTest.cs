/*
 * Asserts that the checkpoint is at least 0.370, and that a runtime preflight report with no items
 * does not pass, so an empty check list never counts as success.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.370 Windows-safe self-test retention. Remains active so promotion stays fail-closed.
    /// </summary>
    public static class AccountingDesktopV370SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.370"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.370.");
            }

            var report = new AccountingRuntimePreflightReport();
            if (report.Passed)
            {
                throw new InvalidOperationException("Empty runtime preflight must fail closed.");
            }
        }
    }
}
