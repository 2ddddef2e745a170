using System;
using NorvaFen.Accounting.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupPostMigrationHealthReport
    {
        public string IntegrityCheck { get; set; }
        public int ForeignKeyViolationCount { get; set; }
        public string JournalMode { get; set; }
        public int MigrationCount { get; set; }
        public int InvalidMigrationHashCount { get; set; }
        public string LatestMigrationId { get; set; }
        public int ExpectedMigrationCount { get; set; }
        public string ExpectedLatestMigrationId { get; set; }
        public string Error { get; set; }

        public bool Passed
        {
            get
            {
                // The database must report ok for integrity and WAL journal mode, and its history
                // must match the embedded set exactly in count and in latest id.
                return string.Equals(IntegrityCheck, "ok", StringComparison.OrdinalIgnoreCase) &&
                       ForeignKeyViolationCount == 0 &&
                       string.Equals(JournalMode, "wal", StringComparison.OrdinalIgnoreCase) &&
                       MigrationCount > 0 &&
                       InvalidMigrationHashCount == 0 &&
                       !string.IsNullOrWhiteSpace(LatestMigrationId) &&
                       MigrationCount == ExpectedMigrationCount &&
                       string.Equals(LatestMigrationId, ExpectedLatestMigrationId, StringComparison.Ordinal) &&
                       string.IsNullOrWhiteSpace(Error);
            }
        }
    }

    public static class AccountingStartupPostMigrationHealth
    {
        public static AccountingStartupPostMigrationHealthReport Run(IAccountingConnectionFactory connections, AccountingStartupMigrationExpectationReport expected)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            // Checked before any connection opens, so a missing expectation throws instead of
            // producing a report.
            if (expected == null || !expected.Passed) throw new InvalidOperationException("Embedded migration expectation is required for post-migration health.");
            AccountingStartupPostMigrationHealthReport report = new AccountingStartupPostMigrationHealthReport { ExpectedMigrationCount = expected.ExpectedMigrationCount, ExpectedLatestMigrationId = expected.ExpectedLatestMigrationId };
            try
            {
                using (SqliteConnection conn = connections.Open())
                {
                    // ExecuteScalar keeps only the first row, which is ok when integrity_check
                    // finds no problems.
                    using (SqliteCommand cmd = conn.CreateCommand()) { cmd.CommandText = "PRAGMA integrity_check;"; report.IntegrityCheck = Convert.ToString(cmd.ExecuteScalar()); }
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA foreign_key_check;";
                        // foreign_key_check returns one row per violating row, so counting rows
                        // gives the violation count.
                        using (SqliteDataReader rd = cmd.ExecuteReader()) while (rd.Read()) report.ForeignKeyViolationCount++;
                    }
                    using (SqliteCommand cmd = conn.CreateCommand()) { cmd.CommandText = "PRAGMA journal_mode;"; report.JournalMode = Convert.ToString(cmd.ExecuteScalar()); }
                    using (SqliteCommand cmd = conn.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM accounting_schema_migrations;"; report.MigrationCount = Convert.ToInt32(cmd.ExecuteScalar()); }
                    // A stored hash is invalid when it is null, not 64 characters long, or holds
                    // any character outside 0-9a-f after lowercasing; upper-case hex is accepted.
                    using (SqliteCommand cmd = conn.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM accounting_schema_migrations WHERE script_sha256 IS NULL OR length(script_sha256)<>64 OR lower(script_sha256) GLOB '*[^0-9a-f]*';"; report.InvalidMigrationHashCount = Convert.ToInt32(cmd.ExecuteScalar()); }
                    // Descending text order picks the latest id; for ASCII ids this matches the
                    // ordinal order used to pick the expected latest resource.
                    using (SqliteCommand cmd = conn.CreateCommand()) { cmd.CommandText = "SELECT migration_id FROM accounting_schema_migrations ORDER BY migration_id DESC LIMIT 1;"; report.LatestMigrationId = Convert.ToString(cmd.ExecuteScalar()); }
                }
            }
            catch (Exception ex) { report.Error = ex.Message; }
            return report;
        }

        public static void DemandPassed(AccountingStartupPostMigrationHealthReport report)
        {
            if (report == null || !report.Passed)
                throw new InvalidOperationException("Accounting post-migration startup health gate failed" + (report == null ? "." : ": " + (report.Error ?? report.IntegrityCheck ?? "unknown")));
        }
    }
}
