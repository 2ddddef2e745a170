using System;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.367 Windows-safe self-test retention. The checkpoint promotion test remains fail-closed.
    /// </summary>
    public static class AccountingDesktopV367SelfTest
    {
        public static void Run()
        {
            // Throws unless the build identity is at checkpoint 0.367 or later.
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.367"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.367.");
            }
        }
    }
}
