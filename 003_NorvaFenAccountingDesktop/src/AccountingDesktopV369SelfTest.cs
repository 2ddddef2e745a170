/*
 * A dependency closure report with no entries must not pass, yet must count zero unresolved
 * references, so Passed has to depend on more than an absence of unresolved entries. The build
 * checkpoint must also be at least 0.369.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.369 Windows-safe self-test retention. Remains active so promotion stays fail-closed.
    /// </summary>
    public static class AccountingDesktopV369SelfTest
    {
        public static void Run()
        {
            var report = new AccountingManagedDependencyClosureReport();
            if (report.Passed)
            {
                throw new InvalidOperationException("Empty dependency report must fail closed.");
            }

            if (report.UnresolvedCount != 0)
            {
                throw new InvalidOperationException("Empty dependency report has unresolved references.");
            }

            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.369"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.369.");
            }
        }
    }
}
