using System;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.372 Windows-safe self-test retention. Remains active so promotion stays fail-closed.
    /// </summary>
    public static class AccountingDesktopV372SelfTest
    {
        public static void Run()
        {
            // Throws unless the build identity is at checkpoint 0.372 or later.
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.372"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.372.");
            }
        }
    }
}
