/*
 * Asserts that the build checkpoint is at least 0.341, and that a stage name which is already
 * upper-case with underscores passes through SanitizeStage unchanged.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV341SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.341"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.341 behavior.");
            }

            if (AccountingStartupDiagnostics.SanitizeStage("UNHANDLED_UI") != "UNHANDLED_UI")
            {
                throw new InvalidOperationException("Unhandled UI diagnostic stage must remain stable.");
            }
        }
    }
}
