/*
 * Checks startup safety backup results: a skipped backup is accepted, but a backup with any
 * foreign key violation does not pass.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV335SelfTest
    {
        public static void Run()
        {
            // DemandPassed must complete without throwing for a result that only says Skipped.
            AccountingStartupSafetyBackup.DemandPassed(new AccountingStartupSafetyBackupResult { Skipped = true });

            // Every field except ForeignKeyViolationCount looks healthy, which makes that count
            // the only cause of the failure.
            var failed = new AccountingStartupSafetyBackupResult
            {
                FilePath = "x",
                FileSizeBytes = 1,
                Sha256 = new string('a', 64),
                IntegrityCheck = "ok",
                ForeignKeyViolationCount = 1
            };

            if (failed.Passed)
            {
                throw new InvalidOperationException("Startup backup with FK violations must not pass.");
            }
        }
    }
}
