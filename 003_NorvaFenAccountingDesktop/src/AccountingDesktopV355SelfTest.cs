/*
 * Repeats the containment check for a database file directly inside a temp data root; neither path
 * is created on disk.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV355SelfTest
    {
        public static void Run()
        {
            if (!AccountingStartupPathPreflight.IsWithinRoot(Path.Combine(Path.GetTempPath(), "norvafen-root"), Path.Combine(Path.GetTempPath(), "norvafen-root", "Accounting.db")))
            {
                throw new InvalidOperationException("Bootstrap path containment changed.");
            }
        }
    }
}
