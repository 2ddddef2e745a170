/*
 * Covers two startup migration rules. First, a verification pass run after the first pass is
 * accepted when it applies nothing, and rejected as soon as it applies anything. Second, an
 * existing database whose migration history matches the expected count and latest id is compatible
 * and needs no safety backup, while one with fewer migrations needs a backup before migrating.
 */
using System;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV337SelfTest
    {
        public static void Run()
        {
            var first = new AccountingMigrationResult { AppliedCount = 3, LatestMigrationId = "0312_v0.312.sql" };
            var verification = new AccountingMigrationResult { AppliedCount = 0, LatestMigrationId = "0312_v0.312.sql" };
            if (!AccountingStartupMigrationVerificationReport.IsPassed(first, verification))
            {
                throw new InvalidOperationException("Idempotent startup migration verification must pass.");
            }

            // Only AppliedCount changes, from 0 to 1, so a single migration applied on the
            // verification pass is enough to fail.
            verification.AppliedCount = 1;
            if (AccountingStartupMigrationVerificationReport.IsPassed(first, verification))
            {
                throw new InvalidOperationException("A mutating verification pass must fail closed.");
            }

            var expectation = new AccountingStartupMigrationExpectationReport
            {
                ExpectedMigrationCount = 159,
                ExpectedLatestMigrationId = "0312_v0.312.sql"
            };

            var ready = new AccountingStartupDatabaseInspectionReport
            {
                Exists = true,
                FileSizeBytes = 1,
                IntegrityCheck = "ok",
                MigrationHistoryPresent = true,
                MigrationHistoryCount = 159,
                LatestMigrationId = "0312_v0.312.sql"
            };
            // Must complete without throwing for a database that has exactly the expected 159
            // migrations and the expected latest id.
            AccountingStartupMigrationExpectation.DemandCompatible(ready, expectation);
            // A database already at the current schema must not trigger a backup, otherwise every
            // launch would create one.
            if (AccountingStartupMigrationExpectation.RequiresSafetyBackup(ready, expectation))
            {
                throw new InvalidOperationException("Current schema must not create a startup backup on every launch.");
            }

            // One migration short of 159, with the latest id unchanged, already counts as an older
            // schema that needs a backup.
            ready.MigrationHistoryCount = 158;
            if (!AccountingStartupMigrationExpectation.RequiresSafetyBackup(ready, expectation))
            {
                throw new InvalidOperationException("Older schema must require a pre-migration startup backup.");
            }
        }
    }
}
