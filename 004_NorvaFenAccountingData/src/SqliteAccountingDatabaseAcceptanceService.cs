/*
 * Checks that the migration runner works correctly on a database and reports the outcome. Run
 * applies pending migrations twice through AccountingMigrationRunner and records both passes. It
 * then reads the migration history count, integrity and foreign-key checks and the journal mode
 * into a report. It throws if any migration hash record is malformed. DemandPassed turns a failed
 * or missing report into an exception.
 */
using Microsoft.Data.Sqlite;
using System;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Holds the results of one acceptance run. Passed derives its verdict from these values rather
    /// than storing one.
    /// </summary>
    public sealed class AccountingDatabaseAcceptanceReport
    {
        public int FirstPassApplied { get; set; }
        public int FirstPassAlreadyApplied { get; set; }
        public int SecondPassApplied { get; set; }
        public int SecondPassAlreadyApplied { get; set; }
        public int MigrationHistoryCount { get; set; }
        public string LatestMigrationId { get; set; }
        public string IntegrityCheck { get; set; }
        public int ForeignKeyViolationCount { get; set; }
        public string JournalMode { get; set; }
        /// <summary>
        /// Requires that the first pass applied something and the second applied nothing, which
        /// shows the migrations are idempotent. Because of this, a database that is already fully
        /// migrated fails even if everything else is healthy. It also requires integrity "ok", zero
        /// foreign-key violations and WAL journal mode.
        /// </summary>
        public bool Passed
        {
            get
            {
                return FirstPassApplied > 0
                    && SecondPassApplied == 0
                    && MigrationHistoryCount > 0
                    && string.Equals(IntegrityCheck, "ok", StringComparison.OrdinalIgnoreCase)
                    && ForeignKeyViolationCount == 0
                    && string.Equals(JournalMode, "wal", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public sealed class SqliteAccountingDatabaseAcceptanceService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly AccountingMigrationRunner _migrations;

        public SqliteAccountingDatabaseAcceptanceService(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _migrations = new AccountingMigrationRunner(_connections);
        }

        /// <summary>
        /// The order matters: both migration passes run before the checks, so the history count and
        /// hashes reflect the fully migrated state.
        /// </summary>
        public AccountingDatabaseAcceptanceReport Run(DateTime utcNow)
        {
            var first = _migrations.ApplyPending(utcNow);
            // The second pass gets a timestamp one second later, so any rows it did write could be
            // told apart from those of the first pass.
            var second = _migrations.ApplyPending(utcNow.AddSeconds(1));
            var report = new AccountingDatabaseAcceptanceReport
            {
                FirstPassApplied = first.AppliedCount,
                FirstPassAlreadyApplied = first.AlreadyAppliedCount,
                SecondPassApplied = second.AppliedCount,
                SecondPassAlreadyApplied = second.AlreadyAppliedCount,
                LatestMigrationId = second.LatestMigrationId ?? first.LatestMigrationId
            };

            using (var c = _connections.Open())
            {
                // All checks share one connection, which is opened only after both migration
                // passes have finished.
                report.MigrationHistoryCount = ScalarInt(c, "SELECT COUNT(*) FROM accounting_schema_migrations;");
                report.IntegrityCheck = ScalarString(c, "PRAGMA integrity_check;");
                report.ForeignKeyViolationCount = CountRows(c, "PRAGMA foreign_key_check;");
                report.JournalMode = ScalarString(c, "PRAGMA journal_mode;");
                DemandMigrationHashes(c);
            }
            return report;
        }

        /// <summary>
        /// A null report is treated the same as a failed one.
        /// </summary>
        public static void DemandPassed(AccountingDatabaseAcceptanceReport report)
        {
            if (report == null || !report.Passed)
            {
                throw new InvalidOperationException("Accounting disposable database acceptance did not pass.");
            }
        }

        private static int ScalarInt(SqliteConnection c, string sql)
        {
            using (var q = c.CreateCommand())
            {
                q.CommandText = sql;
                return Convert.ToInt32(q.ExecuteScalar());
            }
        }

        private static string ScalarString(SqliteConnection c, string sql)
        {
            using (var q = c.CreateCommand())
            {
                q.CommandText = sql;
                return Convert.ToString(q.ExecuteScalar());
            }
        }

        private static int CountRows(SqliteConnection c, string sql)
        {
            int count = 0;
            using (var q = c.CreateCommand())
            {
                q.CommandText = sql;
                using (var r = q.ExecuteReader())
                {
                    while (r.Read()) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Throws on the first history row whose script_sha256 is null or not 64 characters long,
        /// the length of a hex SHA-256 digest. It does not check that those characters are hex or
        /// that they match any script.
        /// </summary>
        private static void DemandMigrationHashes(SqliteConnection c)
        {
            using (var q = c.CreateCommand())
            {
                q.CommandText = "SELECT migration_id,script_sha256 FROM accounting_schema_migrations ORDER BY migration_id;";
                using (var r = q.ExecuteReader())
                {
                    while (r.Read())
                    {
                        if (r.IsDBNull(0) || r.IsDBNull(1) || r.GetString(1).Length != 64)
                        {
                            throw new InvalidOperationException("Accounting migration history contains an invalid SHA-256 record.");
                        }
                    }
                }
            }
        }
    }
}
