/*
 * Asserts that the current build checkpoint is at least 0.377; if the comparison says otherwise,
 * Run throws.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV377SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.377"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.377 Windows compile hotfix #3.");
            }
        }
    }
}
