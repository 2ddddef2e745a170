using System;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.373 Windows-safe self-test retention. Remains active so promotion stays fail-closed.
    /// </summary>
    public static class AccountingDesktopV373SelfTest
    {
        public static void Run()
        {
            // Throws unless the build identity is at checkpoint 0.373 or later.
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.373"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.373.");
            }
        }
    }
}
