/*
 * Asserts that the current build checkpoint is at least 0.376; if the comparison says otherwise,
 * Run throws.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV376SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.376"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.376 Windows compile hotfix #2.");
            }
        }
    }
}
