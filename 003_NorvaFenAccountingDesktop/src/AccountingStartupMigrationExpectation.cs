/*
 * Works out the expected schema from the migration scripts embedded in the data assembly and
 * compares it with an inspection of the existing database. Capture counts resources under the
 * migrations prefix that end in .sql and takes the last one in ordinal order as the expected
 * latest id. DemandCompatible rejects databases that are ahead of that set or have diverged from
 * it. RequiresSafetyBackup decides whether a copy must be taken before pending migrations run.
 */
using System;
using System.Linq;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupMigrationExpectationReport
    {
        public int ExpectedMigrationCount { get; set; }
        public string ExpectedLatestMigrationId { get; set; }
        public string Error { get; set; }

        public bool Passed
        {
            get
            {
                // A captured exception or an empty script set leaves this false.
                return ExpectedMigrationCount > 0 &&
                       !string.IsNullOrWhiteSpace(ExpectedLatestMigrationId) &&
                       string.IsNullOrWhiteSpace(Error);
            }
        }
    }

    public static class AccountingStartupMigrationExpectation
    {
        private const string ResourcePrefix = "NorvaFen.Accounting.Migrations.";

        public static AccountingStartupMigrationExpectationReport Capture()
        {
            AccountingStartupMigrationExpectationReport r = new AccountingStartupMigrationExpectationReport();
            try
            {
                var migrations = typeof(AccountingMigrationRunner).Assembly
                    .GetManifestResourceNames()
                    .Where(x => x.StartsWith(ResourcePrefix, StringComparison.Ordinal) &&
                                x.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList();
                r.ExpectedMigrationCount = migrations.Count;
                // Drops the resource prefix, e.g. "NorvaFen.Accounting.Migrations.0005_x.sql"
                // becomes "0005_x.sql"; the database's stored ids must use the same form.
                r.ExpectedLatestMigrationId = migrations.Count == 0 ? null : migrations[migrations.Count - 1].Substring(ResourcePrefix.Length);
                if (migrations.Count == 0) r.Error = "No embedded Accounting migrations found.";
            }
            catch (Exception ex)
            {
                // A failure is recorded rather than thrown, so the evidence can still report it.
                r.Error = ex.Message;
            }
            return r;
        }

        public static void DemandCompatible(
            AccountingStartupDatabaseInspectionReport database,
            AccountingStartupMigrationExpectationReport expected)
        {
            if (expected == null || !expected.Passed)
                throw new InvalidOperationException("Embedded Accounting migration expectation is unavailable.");
            if (database == null || !database.Passed)
                throw new InvalidOperationException("Pre-migration database inspection is unavailable.");
            // A missing database, or one without a history table, has nothing to conflict with, so
            // it is accepted.
            if (!database.Exists) return;
            if (!database.MigrationHistoryPresent) return;
            if (database.MigrationHistoryCount > expected.ExpectedMigrationCount)
                throw new InvalidOperationException("Accounting database migration history is newer than this executable.");
            // Equal counts must also agree on the latest id. A smaller count passes because
            // pending migrations can bring it up to date, for example 5 applied against 7
            // expected.
            if (database.MigrationHistoryCount == expected.ExpectedMigrationCount &&
                !string.Equals(database.LatestMigrationId, expected.ExpectedLatestMigrationId, StringComparison.Ordinal))
                throw new InvalidOperationException("Accounting database latest migration does not match the embedded migration set.");
        }

        public static bool RequiresSafetyBackup(
            AccountingStartupDatabaseInspectionReport database,
            AccountingStartupMigrationExpectationReport expected)
        {
            // With 7 expected, a database with 5 applied needs a backup and one with 7 does not.
            // An existing database is always backed up when the expectation or its history is
            // unavailable.
            if (database == null || !database.Exists) return false;
            if (expected == null || !expected.Passed) return true;
            if (!database.MigrationHistoryPresent) return true;
            return database.MigrationHistoryCount < expected.ExpectedMigrationCount;
        }
    }
}
