/*
 * Inspects an SQLite file without writing to it and collects the findings in a
 * DatabaseHealthReport. The sidecar file sizes come first. Then one read-only connection runs an
 * integrity or quick check, a foreign key check, the page statistics, the journal mode and, when
 * app_meta exists, a read of the stored schema version. A missing file returns at once with Exists
 * false, which IsHealthy accepts. An SqliteException at any step ends the checks and puts its
 * message in IntegrityStatus, leaving the later fields at their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    public sealed class DatabaseHealthReport
    {
        public bool Exists { get; set; }
        /// <summary>
        /// Keeps this text only when the file is absent; otherwise the check or an error message
        /// replaces it.
        /// </summary>
        public string IntegrityStatus { get; set; } = "not checked";
        /// <summary>
        /// Defaults to true, so a report whose checks stopped early is judged by IntegrityStatus
        /// alone.
        /// </summary>
        public bool ForeignKeysOk { get; set; } = true;
        public long ForeignKeyViolationCount { get; set; }
        public string ForeignKeySample { get; set; } = string.Empty;
        public string JournalMode { get; set; } = string.Empty;
        public string SchemaVersion { get; set; } = string.Empty;
        public long PageCount { get; set; }
        public long PageSize { get; set; }
        public long FreePageCount { get; set; }
        public long DatabaseBytes { get; set; }
        public long WalBytes { get; set; }
        public long ShmBytes { get; set; }

        /// <summary>A file that does not exist yet is healthy: the first start creates it.</summary>
        public bool IsHealthy => !Exists || (string.Equals(IntegrityStatus, "ok", StringComparison.OrdinalIgnoreCase) && ForeignKeysOk);

        public string ToDisplayText()
        {
            if (!Exists) return LocalizationService.T("Робочої бази ще немає: її буде створено під час запуску.");
            // Bytes are divided by 1024 with integer division: 2,097,152 bytes show as 2048 KB and
            // 1,500 bytes as 1 KB. The foreign key part shows ok or the violation count.
            return (IsHealthy ? LocalizationService.T("База справна.") : LocalizationService.T("База потребує уваги.")) +
                " integrity=" + IntegrityStatus + "; foreign keys=" + (ForeignKeysOk ? "ok" : ForeignKeyViolationCount + " порушень") +
                "; journal=" + JournalMode + "; schema=" + SchemaVersion + "; " + (DatabaseBytes / 1024) + " KB.";
        }
    }

    /// <summary>Read-only SQLite checks of the working database; nothing is written.</summary>
    public sealed class DatabaseHealthService
    {
        public DatabaseHealthReport CheckWorkingDatabase(bool full)
        {
            return Check(Database.EffectiveDatabasePath, full);
        }

        public DatabaseHealthReport Check(string path, bool full)
        {
            var report = new DatabaseHealthReport { Exists = File.Exists(path) };
            if (!report.Exists) return report;
            report.DatabaseBytes = new FileInfo(path).Length;
            // The -wal and -shm files are the write-ahead log and shared-memory files SQLite keeps
            // beside a WAL database. Absent ones count as 0 bytes.
            report.WalBytes = File.Exists(path + "-wal") ? new FileInfo(path + "-wal").Length : 0;
            report.ShmBytes = File.Exists(path + "-shm") ? new FileInfo(path + "-shm").Length : 0;
            // ReadOnly mode can neither create the file nor change it, and with pooling off,
            // disposing the connection releases the file.
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, Cache = SqliteCacheMode.Private };
            try
            {
                using (var connection = new SqliteConnection(builder.ToString()))
                {
                    connection.Open();
                    var messages = new List<string>();
                    using (var command = connection.CreateCommand())
                    {
                        // integrity_check also verifies index contents and is slower; quick_check
                        // skips that work.
                        command.CommandText = full ? "PRAGMA integrity_check;" : "PRAGMA quick_check;";
                        // Stops after 20 result lines, so a badly damaged file does not flood the
                        // report.
                        using (var reader = command.ExecuteReader())
                            while (reader.Read() && messages.Count < 20) messages.Add(reader.GetString(0));
                    }
                    // A sound database returns the single row ok, which is kept as is. Problems
                    // come back one row each and are joined with semicolons, so IsHealthy fails on
                    // them.
                    report.IntegrityStatus = messages.Count == 1 ? messages[0] : string.Join("; ", messages);
                    var sample = new List<string>();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA foreign_key_check;";
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                            {
                                report.ForeignKeyViolationCount++;
                                // foreign_key_check rows hold the table, rowid, parent table and
                                // key index. rowid is NULL for tables without rowids and shows as
                                // ?. A violation in row 12 of orders that points at customers
                                // reads orders#12→customers. Every row is counted, but only the
                                // first five are sampled.
                                if (sample.Count < 5) sample.Add(reader.GetString(0) + "#" + (reader.IsDBNull(1) ? "?" : reader.GetValue(1).ToString()) + "→" + reader.GetString(2));
                            }
                    }
                    report.ForeignKeysOk = report.ForeignKeyViolationCount == 0;
                    report.ForeignKeySample = string.Join(", ", sample);
                    report.JournalMode = Scalar(connection, "PRAGMA journal_mode;");
                    report.PageCount = Convert.ToInt64(Scalar(connection, "PRAGMA page_count;"));
                    report.PageSize = Convert.ToInt64(Scalar(connection, "PRAGMA page_size;"));
                    report.FreePageCount = Convert.ToInt64(Scalar(connection, "PRAGMA freelist_count;"));
                    // Checking for app_meta first keeps a database without that table from
                    // throwing. Such an exception would otherwise land in the catch and replace
                    // the integrity status.
                    if (Scalar(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';") == "1")
                        report.SchemaVersion = Scalar(connection, "SELECT value FROM app_meta WHERE key='schema_version';");
                }
            }
            catch (SqliteException exception)
            {
                report.IntegrityStatus = exception.Message;
            }
            return report;
        }

        private static string Scalar(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Convert.ToString turns a null or DBNull result into an empty string.
                return Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
            }
        }
    }
}
