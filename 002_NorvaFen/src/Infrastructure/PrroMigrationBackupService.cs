/*
 * Before a schema migration, makes a verified zip backup of the SQLite database. It runs only when
 * the database file exists and its stored schema marker differs from the expected version. The
 * database is copied with SQLite's backup API and integrity-checked, then hashed, zipped with an
 * info entry, extracted again, checked again and compared by hash. Only then is the temporary
 * archive renamed into place. Temporary files are deleted in every case.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    internal static class PrroMigrationBackupService
    {
        /// <summary>
        /// Key and value in app_meta that mark a database as already on the expected schema, so no
        /// backup is needed.
        /// </summary>
        internal const string SchemaMarker = "prro_schema_version";
        internal const string SchemaVersion = "0.65-unified";
        public static void EnsureVerifiedBackup(string databasePath)
        {
            // A missing path or file is not an error: there is nothing to back up.
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return;
            if (!RequiresPrroMigration(databasePath)) return;

            // The standard backup directory is used only when neither the database path nor the QA
            // data directory is overridden. Otherwise backups go into a MigrationBackups folder
            // beside the database.
            string directory = !Database.IsDatabasePathOverridden && !AppPaths.IsQaDataDirectoryOverridden
                ? AppPaths.BackupDirectory
                : Path.Combine(Path.GetDirectoryName(databasePath) ?? AppPaths.DataDirectory, "MigrationBackups");
            Directory.CreateDirectory(directory);
            // Milliseconds in the stamp keep two backups taken in the same second from sharing an
            // archive name.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            string archive = Path.Combine(directory, "NorvaFen_before-prro-unification_" + stamp + ".zip");
            string raw = Path.Combine(directory, ".prro-migration-" + Guid.NewGuid().ToString("N") + ".db");
            string temp = archive + ".tmp";
            string verify = Path.Combine(directory, ".prro-verify-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                // The backup API copies a consistent snapshot through SQLite instead of copying
                // raw file bytes.
                using (var source = OpenRaw(databasePath))
                using (var target = OpenRaw(raw)) source.BackupDatabase(target);
                VerifyIntegrity(raw);
                string checksum = Sha256(raw);
                // CreateNew throws if the temporary archive already exists, instead of overwriting
                // it.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, false))
                {
                    zip.CreateEntryFromFile(raw, "retailpos.db", CompressionLevel.Optimal);
                    using (var writer = new StreamWriter(zip.CreateEntry("backup-info.txt", CompressionLevel.Fastest).Open()))
                    {
                        writer.WriteLine("NorvaFen verified backup before PRRO migration");
                        writer.WriteLine("Version=0.24.4");
                        writer.WriteLine("CreatedAt=" + DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                        writer.WriteLine("DatabaseSha256=" + checksum);
                    }
                }
                // The archive is read back and its database entry extracted, which proves the zip
                // itself is readable. An empty entry is rejected.
                using (var stream = File.OpenRead(temp))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, false))
                {
                    var entry = zip.GetEntry("retailpos.db");
                    if (entry == null || entry.Length <= 0) throw new InvalidDataException("Архів міграції не містить retailpos.db.");
                    using (var input = entry.Open())
                    using (var output = new FileStream(verify, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                }
                VerifyIntegrity(verify);
                // The hash is compared case-insensitively against the hash taken before packing.
                if (!string.Equals(checksum, Sha256(verify), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 резервної копії змінився після пакування.");
                // The final archive name appears only after every check has passed, so a failed
                // run leaves no archive under that name.
                File.Move(temp, archive);
            }
            finally { SafeDelete(raw); SafeDelete(verify); SafeDelete(temp); }
        }

        /// <summary>
        /// Returns true when app_meta is missing, when the marker row is missing (the scalar
        /// converts to an empty string), or when the value differs. Any exception also returns
        /// true, so an unreadable database still gets a backup attempt.
        /// </summary>
        private static bool RequiresPrroMigration(string databasePath)
        {
            try
            {
                using (var connection = OpenRaw(databasePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';";
                    if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return true;
                    command.CommandText = "SELECT value FROM app_meta WHERE key='" + SchemaMarker + "' LIMIT 1;";
                    return !string.Equals(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture), SchemaVersion, StringComparison.Ordinal);
                }
            }
            catch { return true; }
        }
        /// <summary>
        /// Pooling is off and the cache is private, so disposing the connection really closes the
        /// file before it is deleted or moved. busy_timeout waits up to 10 seconds on locks. The
        /// caller owns and disposes the returned connection.
        /// </summary>
        private static SqliteConnection OpenRaw(string path)
        {
            var connection = new SqliteConnection("Data Source=" + path + ";Cache=Private;Pooling=False");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout=10000; PRAGMA foreign_keys=ON;";
                command.ExecuteNonQuery();
            }
            return connection;
        }
        /// <summary>
        /// integrity_check returns the single row "ok" for a sound file. Any other first row is put
        /// into the exception message.
        /// </summary>
        private static void VerifyIntegrity(string path)
        {
            using (var connection=OpenRaw(path)) using (var command=connection.CreateCommand()) { command.CommandText="PRAGMA integrity_check;"; string result=Convert.ToString(command.ExecuteScalar(),CultureInfo.InvariantCulture); if(!string.Equals(result,"ok",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SQLite integrity_check резервної копії: "+result); }
        }
        private static string Sha256(string path)
        {
            // The hash is returned as 64 lowercase hex characters, with the dashes from
            // BitConverter removed.
            using (var stream=File.OpenRead(path)) using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",string.Empty).ToLowerInvariant();
        }
        /// <summary>
        /// Cleanup errors are swallowed so that a failed delete in the finally block cannot hide
        /// the original exception.
        /// </summary>
        private static void SafeDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    }
}
