/*
 * Makes a verified copy of the accounting SQLite database before startup changes it, and reports
 * the outcome instead of throwing. CreateIfNeeded copies the live file with SQLite's online backup
 * into a Startup subfolder. It then runs Validate on the copy, through ValidateWithRetry, and
 * writes a sha256sum-style sidecar. Validate can also be called on its own for any file.
 * DemandPassed turns a failed or missing result into an exception for callers that must stop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupSafetyBackup
    {
        /// <summary>
        /// Returns Skipped when no backup is required or the database file is absent; the
        /// checkpoint is not checked in that case. Every failure, including an invalid checkpoint,
        /// ends up in result.Error rather than being thrown.
        /// </summary>
        public static AccountingStartupSafetyBackupResult CreateIfNeeded(
            string databasePath,
            string backupRoot,
            string checkpoint,
            DateTime utcNow,
            bool required = true)
        {
            var result = new AccountingStartupSafetyBackupResult();
            try
            {
                string database = Path.GetFullPath(databasePath ?? string.Empty);
                if (!required || !File.Exists(database))
                {
                    result.Skipped = true;
                    return result;
                }

                string directory = Path.Combine(Path.GetFullPath(backupRoot ?? string.Empty), "Startup");
                Directory.CreateDirectory(directory);
                // The file name is built as "pre-v<checkpoint>-<yyyyMMdd-HHmmss UTC>-<32 hex
                // chars>.db". For example, checkpoint "0.402" gives a name starting "pre-v0.402-".
                // The GUID keeps two backups taken in the same second from colliding.
                string label = "pre-v" + NormalizeCheckpoint(checkpoint) + "-";
                string fileName = label + utcNow.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                                  + "-" + Guid.NewGuid().ToString("N") + ".db";
                string target = Path.Combine(directory, fileName);

                // The source is opened read-only and without pooling, so the live database cannot
                // be written through this connection. Neither connection keeps a pooled handle on
                // the file after disposal.
                var source = new SqliteConnectionStringBuilder
                {
                    DataSource = database,
                    Mode = SqliteOpenMode.ReadOnly,
                    Cache = SqliteCacheMode.Private,
                    Pooling = false
                };
                var destination = new SqliteConnectionStringBuilder
                {
                    DataSource = target,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Cache = SqliteCacheMode.Private,
                    Pooling = false
                };
                using (var src = new SqliteConnection(source.ToString()))
                using (var dst = new SqliteConnection(destination.ToString()))
                {
                    src.Open(); dst.Open();
                    src.BackupDatabase(dst);
                }

                // result is replaced by the validation result here. If the throw below is caught,
                // Error is overwritten with the prefixed message while the hash and integrity
                // fields are kept.
                result = ValidateWithRetry(target);
                if (!result.Passed)
                {
                    throw new InvalidOperationException("Startup safety backup validation failed: " + (result.Error ?? result.IntegrityCheck));
                }
                File.WriteAllText(target + ".sha256", result.Sha256 + "  " + Path.GetFileName(target) + Environment.NewLine, new UTF8Encoding(false));
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Checks run in order: the file exists, its size is non-zero, its SHA-256, then SQLite
        /// integrity_check. Only the first row of integrity_check is kept. Each row returned by
        /// foreign_key_check counts as one violation. The first failure stops the rest, and any
        /// exception becomes Error.
        /// </summary>
        public static AccountingStartupSafetyBackupResult Validate(string path)
        {
            var result = new AccountingStartupSafetyBackupResult { FilePath = Path.GetFullPath(path ?? string.Empty) };
            try
            {
                if (!File.Exists(result.FilePath)) { result.Error = "Backup file does not exist."; return result; }
                result.FileSizeBytes = new FileInfo(result.FilePath).Length;
                if (result.FileSizeBytes <= 0L) { result.Error = "Backup file is empty."; return result; }
                result.Sha256 = Sha256(result.FilePath);

                var connection = new SqliteConnectionStringBuilder
                {
                    DataSource = result.FilePath,
                    Mode = SqliteOpenMode.ReadOnly,
                    Cache = SqliteCacheMode.Private,
                    Pooling = false
                };
                using (var db = new SqliteConnection(connection.ToString()))
                {
                    db.Open();
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA integrity_check;";
                        result.IntegrityCheck = Convert.ToString(cmd.ExecuteScalar());
                    }
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA foreign_key_check;";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read()) result.ForeignKeyViolationCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Makes up to 4 attempts, sleeping 50, 100 and 150 ms between them. It retries only when
        /// an attempt reported an Error. A run that finished without error but did not pass is
        /// returned at once.
        /// </summary>
        private static AccountingStartupSafetyBackupResult ValidateWithRetry(string path)
        {
            AccountingStartupSafetyBackupResult result = null;
            for (int i = 0; i < 4; i++)
            {
                result = Validate(path);
                if (result.Passed || string.IsNullOrWhiteSpace(result.Error)) return result;
                if (i < 3) Thread.Sleep(50 * (i + 1));
            }
            return result;
        }

        public static void DemandPassed(AccountingStartupSafetyBackupResult result)
        {
            if (result == null || !result.Passed)
                throw new InvalidOperationException("Verified pre-migration safety backup was not available" + (result == null ? "." : ": " + (result.Error ?? "validation failed")));
        }

        /// <summary>
        /// Accepts only digits and dots after trimming, so "0.402" passes and "v0.402" throws.
        /// Whitespace-only input also throws.
        /// </summary>
        private static string NormalizeCheckpoint(string checkpoint)
        {
            if (string.IsNullOrWhiteSpace(checkpoint)) throw new ArgumentException("Checkpoint is required.", "checkpoint");
            string clean = checkpoint.Trim();
            foreach (char ch in clean) if (!char.IsDigit(ch) && ch != '.') throw new ArgumentException("Checkpoint contains invalid characters.", "checkpoint");
            return checkpoint.Trim();
        }

        /// <summary>
        /// Returns the hash as lowercase hex, two characters per byte, and clears the hash byte
        /// array afterwards.
        /// </summary>
        private static string Sha256(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(stream);
                try
                {
                    var sb = new StringBuilder(h.Length * 2);
                    foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
                finally { Array.Clear(h, 0, h.Length); }
            }
        }
    }
}
