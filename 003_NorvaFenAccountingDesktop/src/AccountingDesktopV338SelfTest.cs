/*
 * Builds a post-migration health report whose values all match their expectations and requires
 * DemandPassed to accept it. It then shows that a single invalid migration hash makes Passed
 * false.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV338SelfTest
    {
        public static void Run()
        {
            var report = new AccountingStartupPostMigrationHealthReport
            {
                IntegrityCheck = "ok",
                ForeignKeyViolationCount = 0,
                JournalMode = "wal",
                MigrationCount = 159,
                InvalidMigrationHashCount = 0,
                LatestMigrationId = "0312_v0.312.sql",
                ExpectedMigrationCount = 159,
                ExpectedLatestMigrationId = "0312_v0.312.sql"
            };

            AccountingStartupPostMigrationHealth.DemandPassed(report);
            // Only the invalid hash count changes, so that count alone is what turns Passed false.
            report.InvalidMigrationHashCount = 1;
            if (report.Passed)
            {
                throw new InvalidOperationException("Invalid migration history hash must block normal startup.");
            }
        }
    }
}
