/*
 * Creates and checks copies of the accounting SQLite database. CreateVerifiedBackup copies the
 * live database into a new uniquely named file through SQLite's online backup. It then reopens
 * that file through Validate and records a history row only if validation passes. Validate hashes
 * the file and reopens it read-only. It runs SQLite's integrity and foreign-key checks and counts
 * the applied migrations.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingBackupService
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountingBackupService(IAccountingConnectionFactory c)
        {
            _connections = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// Returns the history id, path, size, SHA-256 hash and migration count of a backup that
        /// has already passed Validate. It throws when validation fails, and in that case no
        /// history row is written.
        /// </summary>
        public AccountingBackupResult CreateVerifiedBackup(string backupDirectory, long? userId, DateTime utcNow, string notes = null)
        {
            backupDirectory = Path.GetFullPath(AccountingBackupPolicy.DemandBackupDirectory(backupDirectory));
            Directory.CreateDirectory(backupDirectory);
            // The UTC timestamp orders the files by name, and the GUID suffix keeps two backups
            // made in the same second from colliding.
            var fileName = "Accounting-" + utcNow.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N") + ".db";
            var path = Path.Combine(backupDirectory, fileName);
            // Both connections are disposed when this statement ends. This closes the destination
            // file before Validate opens it again read-only.
            using (var source = _connections.Open())
            using (var destination = OpenDestination(path)) source.BackupDatabase(destination);
            var validation = Validate(path);
            if (!validation.IntegrityOk) throw new InvalidOperationException("Created Accounting backup failed integrity validation: " + validation.Message);
            long historyId;
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            using (var q = c.CreateCommand())
            {
                q.Transaction = tx;
                // The integrity result is written as the literal 'Ok' because this point is only
                // reached after validation succeeded. last_insert_rowid() in the same command
                // returns the new row's id for the result.
                q.CommandText = "INSERT INTO accounting_backup_history(stable_uid,file_name,file_size_bytes,file_sha256,integrity_result,migration_count,created_at_utc,created_by_user_id,notes) VALUES(@uid,@file,@size,@sha,'Ok',@migrations,@now,@user,@notes);SELECT last_insert_rowid();";
                q.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                q.Parameters.AddWithValue("@file", fileName);
                q.Parameters.AddWithValue("@size", validation.FileSizeBytes);
                q.Parameters.AddWithValue("@sha", validation.Sha256);
                q.Parameters.AddWithValue("@migrations", validation.MigrationCount);
                q.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                q.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                q.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                historyId = Convert.ToInt64(q.ExecuteScalar()); tx.Commit();
            }
            return new AccountingBackupResult { HistoryId = historyId, FilePath = path, FileSizeBytes = validation.FileSizeBytes, Sha256 = validation.Sha256, MigrationCount = validation.MigrationCount, IntegrityOk = true, Message = "Backup created and independently opened/validated." };
        }

        /// <summary>
        /// Checks a file by path independently of how it was made. IntegrityOk is true only when
        /// integrity_check reports "ok" and no foreign-key violations are found.
        /// </summary>
        public AccountingBackupValidation Validate(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Backup file path required.", nameof(filePath));
            filePath = Path.GetFullPath(filePath.Trim());
            if (!File.Exists(filePath)) throw new FileNotFoundException("Accounting backup file not found.", filePath);
            // A zero-length file is rejected here, before SQLite tries to open it.
            var info = new FileInfo(filePath); if (info.Length <= 0) throw new InvalidOperationException("Accounting backup file is empty.");
            var result = new AccountingBackupValidation { FilePath = filePath, FileSizeBytes = info.Length, Sha256 = Sha256(filePath) };
            using (var c = OpenCandidate(filePath))
            {
                // ExecuteScalar reads only the first row. When the check fails, Message holds the
                // first problem SQLite reported rather than the full list.
                using (var q = c.CreateCommand()) { q.CommandText = "PRAGMA integrity_check;"; var v = Convert.ToString(q.ExecuteScalar()); result.IntegrityOk = string.Equals(v, "ok", StringComparison.OrdinalIgnoreCase); result.Message = v; }
                // Each row that foreign_key_check returns is one violation, so the row count is
                // the violation count.
                using (var q = c.CreateCommand()) { q.CommandText = "PRAGMA foreign_key_check;"; using (var r = q.ExecuteReader()) while (r.Read()) result.ForeignKeyViolationCount++; }
                // A file without the migration table gives a count of 0 instead of failing
                // validation.
                using (var q = c.CreateCommand()) { q.CommandText = "SELECT COUNT(*) FROM accounting_schema_migrations;"; try { result.MigrationCount = Convert.ToInt32(q.ExecuteScalar()); } catch (SqliteException) { result.MigrationCount = 0; } }
            }
            result.IntegrityOk = result.IntegrityOk && result.ForeignKeyViolationCount == 0;
            // The violation count is added to the message only on failure, for example "ok; FK
            // violations=2".
            if (!result.IntegrityOk) result.Message = (result.Message ?? string.Empty) + "; FK violations=" + result.ForeignKeyViolationCount;
            return result;
        }

        private static SqliteConnection OpenDestination(string path) { var b = new SqliteConnectionStringBuilder { DataSource = path }; var c = new SqliteConnection(b.ToString()); c.Open(); return c; }
        /// <summary>
        /// Read-only mode keeps validation from writing to the candidate file. busy_timeout makes a
        /// locked file wait up to 5000 ms before failing.
        /// </summary>
        private static SqliteConnection OpenCandidate(string path) { var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }; var c = new SqliteConnection(b.ToString()); c.Open(); using (var q = c.CreateCommand()) { q.CommandText = "PRAGMA foreign_keys=ON;PRAGMA busy_timeout=5000;"; q.ExecuteNonQuery(); } return c; }
        /// <summary>
        /// Produces 64 lowercase hex characters from the 32-byte hash, then clears the hash bytes
        /// from memory.
        /// </summary>
        private static string Sha256(string path) { using (var s = File.OpenRead(path)) using (var sha = SHA256.Create()) { var h = sha.ComputeHash(s); try { var sb = new StringBuilder(h.Length * 2); foreach (var b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture)); return sb.ToString(); } finally { Array.Clear(h, 0, h.Length); } } }
    }
}
