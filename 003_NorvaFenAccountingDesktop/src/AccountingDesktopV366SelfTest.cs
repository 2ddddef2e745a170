/*
 * Asserts that the current build checkpoint is at least 0.366; an older build throws.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV366SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.366"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.366.");
            }
        }
    }
}
