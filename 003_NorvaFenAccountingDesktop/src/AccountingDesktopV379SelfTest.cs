/*
 * Asserts that the current build checkpoint is at least 0.379; if the comparison says otherwise,
 * Run throws.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV379SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.379"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.379 Windows build hardening.");
            }
        }
    }
}
