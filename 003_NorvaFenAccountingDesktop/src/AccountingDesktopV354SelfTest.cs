/*
 * Asserts that the current build checkpoint is at or past 0.354, and throws otherwise.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV354SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.354"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.354.");
            }
        }
    }
}
