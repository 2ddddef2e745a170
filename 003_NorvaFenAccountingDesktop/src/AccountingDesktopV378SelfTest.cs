/*
 * Asserts that the current build checkpoint is at least 0.378; if the comparison says otherwise,
 * Run throws.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV378SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.378"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.378 Windows compile hotfix #4.");
            }
        }
    }
}
