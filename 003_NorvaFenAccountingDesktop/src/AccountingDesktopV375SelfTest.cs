/*
 * Asserts that the current build checkpoint is at least 0.375; if the comparison says otherwise,
 * Run throws.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV375SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.375"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.375 compile hotfix.");
            }
        }
    }
}
