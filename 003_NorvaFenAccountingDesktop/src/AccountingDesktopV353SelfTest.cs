/*
 * A retention report that keeps 5 but ends with 6 files must not pass, because AfterCount above
 * KeepLatest fails.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV353SelfTest
    {
        public static void Run()
        {
            if (new AccountingStartupBackupRetentionReport { KeepLatest = 5, AfterCount = 6 }.Passed)
            {
                throw new InvalidOperationException("Retention must fail when over limit.");
            }
        }
    }
}
