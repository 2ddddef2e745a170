/*
 * Checkpoint comparison must return false for 9.999, far above the current build, so it cannot
 * report a newer checkpoint than the build has.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV352SelfTest
    {
        public static void Run()
        {
            if (AccountingBuildIdentity.IsCheckpointAtLeast("9.999"))
            {
                throw new InvalidOperationException("Checkpoint comparison fail-open.");
            }
        }
    }
}
