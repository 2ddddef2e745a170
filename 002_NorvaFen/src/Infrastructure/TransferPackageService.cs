/*
 * Builds and restores a ZIP package that moves the application's SQLite database and an optional
 * appearance settings file to another machine. Create takes a database backup into a temp file
 * through BackupService, checks its integrity and hashes it. It then zips the backup with a
 * key=value manifest and a readme, reopens the finished ZIP and checks the database entry again
 * against the same hash and size. Import runs the reverse path: it checks the entry list,
 * manifest, format and app version, extracts the database with size and SHA-256 checks, runs the
 * integrity check and compares schema versions with the installed database, and only then restores
 * it and copies the appearance file. Both paths work through temp files that their finally blocks
 * delete, and they share the size limits and entry-name whitelist held in static fields.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Machine migration package: one safe commercial SQLite snapshot plus desktop
    /// appearance state. Cloud identifiers already live in the SQLite database; the
    /// machine-local DeviceId deliberately stays outside and is regenerated for the
    /// destination machine when NorvaFen Cloud sync is activated.
    /// </summary>
    public sealed class TransferPackageService
    {
        /// <summary>
        /// Written into every new manifest; Import accepts versions 1 through this value, and
        /// versions 2 and above add the DatabaseSize and DatabaseSha256 checks.
        /// </summary>
        private const int CurrentFormatVersion = 2;
        /// <summary>
        /// Cap on the compressed package file itself, checked in Import before the ZIP is opened: 4
        /// * 1024^3 = 4,294,967,296 bytes.
        /// </summary>
        private const long MaxPackageBytes = 4L * 1024L * 1024L * 1024L;
        /// <summary>
        /// Cap of 8 GiB on the uncompressed database, applied to the snapshot in Create and, in
        /// Import, to both the entry's declared size and the bytes actually extracted.
        /// </summary>
        private const long MaxDatabaseBytes = 8L * 1024L * 1024L * 1024L;
        /// <summary>
        /// Cap of 1 MiB on the appearance settings file, applied both when adding it and when
        /// extracting it.
        /// </summary>
        private const long MaxAppearanceBytes = 1L * 1024L * 1024L;
        /// <summary>
        /// Cap of 256 KiB per text entry (manifest and readme); ValidatePackageEntries counts it
        /// twice in the total uncompressed budget.
        /// </summary>
        private const long MaxTextEntryBytes = 256L * 1024L;
        /// <summary>
        /// Supplies the snapshot, the integrity check and the restore; Create and Import both go
        /// through this one instance.
        /// </summary>
        private readonly BackupService _backups = new BackupService();
        /// <summary>
        /// The only entry names a package may contain, compared case-insensitively after
        /// NormalizeEntryName, so any other file or folder entry makes ValidatePackageEntries
        /// reject the whole package.
        /// </summary>
        private static readonly HashSet<string> AllowedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "database/retailpos.db",
            "settings/appearance-settings.ini",
            "manifest.txt",
            "README.txt"
        };

        /// <summary>
        /// Returns the full package path together with the hashes and versions it recorded; any
        /// failure throws, and the temp snapshot is still removed in finally.
        /// </summary>
        public TransferPackageResult Create(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("Не вказано файл пакета перенесення.", nameof(destinationPath));
            // A name without .zip gets the suffix, so "backup" becomes "backup.zip", while "a.ZIP"
            // is kept as is.
            if (!destinationPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                destinationPath += ".zip";

            string fullTarget = Path.GetFullPath(destinationPath);
            string targetDir = Path.GetDirectoryName(fullTarget);
            // Fails for a root-only path from which no parent folder can be derived; otherwise the
            // folder is created if it is missing.
            if (string.IsNullOrWhiteSpace(targetDir)) throw new InvalidOperationException("Не вдалося визначити папку пакета перенесення.");
            Directory.CreateDirectory(targetDir);

            // A unique name per call keeps this snapshot from colliding with concurrent or
            // leftover ones.
            string tempDb = Path.Combine(Path.GetTempPath(), "NorvaFen-transfer-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                // The package is built from a fresh backup copy instead of the live database file,
                // and the copy must report exactly "ok" from the integrity check before anything
                // is zipped.
                _backups.CreateBackupAt(tempDb);
                string integrity = _backups.VerifyBackup(tempDb);
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Знімок бази не пройшов integrity_check: " + integrity);

                var dbInfo = new FileInfo(tempDb);
                // An empty snapshot or one over 8 GiB is refused here, matching the limit Import
                // enforces on the other side.
                if (dbInfo.Length <= 0 || dbInfo.Length > MaxDatabaseBytes)
                    throw new InvalidOperationException("Розмір бази для перенесення некоректний або перевищує ліміт.");

                // Hash and size are taken from the temp file before zipping; the same values go
                // into the manifest, the post-write verification and the result.
                string dbHash = ComputeSha256(tempDb);
                string schemaVersion = ReadSchemaVersion(tempDb);
                string currentVersion = CurrentVersion();
                string packageId = Guid.NewGuid().ToString("N");

                // Any existing file at the target is removed so that CreateNew below can open it
                // exclusively; CreateNew would throw if the file were still there.
                if (File.Exists(fullTarget)) File.Delete(fullTarget);
                using (var file = new FileStream(fullTarget, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    AddFile(zip, tempDb, "database/retailpos.db");
                    // The appearance file is added only if it exists; an oversized file aborts the
                    // whole package.
                    AddOptionalFile(zip, AppPaths.AppearanceSettingsPath, "settings/appearance-settings.ini", MaxAppearanceBytes);
                    // Manifest lines are key=value pairs read back by ReadManifest; the first line
                    // has no '=' and is ignored there. Sizes use the invariant culture so
                    // ParseLongRequired can parse them on any machine.
                    AddText(zip, "manifest.txt",
                        "NorvaFen Transfer Package\r\n" +
                        "FormatVersion=" + CurrentFormatVersion + "\r\n" +
                        "PackageId=" + packageId + "\r\n" +
                        "CreatedAtUtc=" + DateTime.UtcNow.ToString("O") + "\r\n" +
                        "AppVersion=" + currentVersion + "\r\n" +
                        "SchemaVersion=" + schemaVersion + "\r\n" +
                        "DatabaseIntegrity=ok\r\n" +
                        "DatabaseSize=" + dbInfo.Length.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                        "DatabaseSha256=" + dbHash + "\r\n" +
                        "SecretsIncluded=no\r\n");
                    // Human-readable notes only; Import never reads this entry, which just has to
                    // stay under the text size cap.
                    AddText(zip, "README.txt",
                        "Цей пакет призначений для перенесення робочої бази NorvaFen на інший ПК.\r\n\r\n" +
                        "НЕ переносяться: паролі/секрети CheckBox, паролі MINI-T400ME, Google OAuth token. Вони захищені Windows DPAPI та після перенесення мають бути введені/підключені заново.\r\n" +
                        "COM-параметри MINI-T400ME також налаштуйте на новому ноутбуці окремо.\r\n" +
                        "Machine-local DeviceId для майбутньої NorvaFen Cloud синхронізації не входить у пакет: новий ПК отримає власний DeviceId.\r\n" +
                        "Company/Store GlobalId і глобальні ID бізнес-сутностей зберігаються у SQLite та переносяться разом із базою.\r\n" +
                        "Format v2 містить SHA-256 і точний розмір SQLite payload; NorvaFen перевіряє їх до Restore.\r\n");
                }
                // Runs after the using blocks have disposed the archive, so the central directory
                // has been written. The ZIP is reopened from disk and the database entry is
                // extracted and hashed again, so a bad write of that entry surfaces here instead
                // of at import.
                VerifyPackagePayload(fullTarget, dbHash, dbInfo.Length, true);

                // PackageSha256 covers the finished ZIP file, while DatabaseSha256 covers only the
                // database entry.
                return new TransferPackageResult
                {
                    FilePath = fullTarget,
                    DatabaseIntegrity = "ok",
                    DatabaseSha256 = dbHash,
                    PackageSha256 = ComputeSha256(fullTarget),
                    DatabaseSize = dbInfo.Length,
                    SchemaVersion = schemaVersion,
                    FormatVersion = CurrentFormatVersion
                };
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the main block's exception
                // or result.
                try { if (File.Exists(tempDb)) File.Delete(tempDb); } catch { }
            }
        }

        /// <summary>
        /// Restores the packaged database over the installed one. Every check on the package runs
        /// before _backups.Restore is called, and until then only temp files are written, so a
        /// rejected package leaves the installed database and appearance file untouched.
        /// </summary>
        public TransferImportResult Import(string packagePath)
        {
            // Called before the package path is even checked.
            DesktopEntitlement.DemandBusinessWrite();
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                throw new FileNotFoundException("Пакет перенесення не знайдено.", packagePath);

            var packageInfo = new FileInfo(packagePath);
            // The compressed file must be between 1 byte and 4 GiB; this is separate from the
            // uncompressed limits checked per entry.
            if (packageInfo.Length <= 0 || packageInfo.Length > MaxPackageBytes)
                throw new InvalidOperationException("Розмір пакета перенесення некоректний або перевищує допустимий ліміт.");

            string tempDb = Path.Combine(Path.GetTempPath(), "NorvaFen-transfer-import-" + Guid.NewGuid().ToString("N") + ".db");
            string tempAppearance = null;
            string appVersion = string.Empty;
            string sourceSchema = string.Empty;
            // Defaults to 1, so a package whose manifest lacks FormatVersion is treated as the
            // oldest format.
            int formatVersion = 1;
            try
            {
                using (var file = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var zip = new ZipArchive(file, ZipArchiveMode.Read))
                {
                    // Entry names and declared sizes are checked before any entry is read.
                    ValidatePackageEntries(zip);
                    var manifest = ReadManifest(zip);
                    formatVersion = ParseInt(manifest, "FormatVersion", 1);
                    // For example, FormatVersion=3 is refused, and so is 0 or any negative value,
                    // while a non-numeric value falls back to 1 through ParseInt.
                    if (formatVersion < 1 || formatVersion > CurrentFormatVersion)
                        throw new InvalidOperationException("Непідтримувана версія формату пакета: " + formatVersion + ". Оновіть NorvaFen перед імпортом.");
                    appVersion = Get(manifest, "AppVersion");
                    // Refuses packages made by a newer app build; if either version string cannot
                    // be parsed, IsNewerVersion returns false and the import goes on.
                    if (IsNewerVersion(appVersion, CurrentVersion()))
                        throw new InvalidOperationException("Пакет створено новішою версією NorvaFen (" + appVersion + "). Оновіть програму перед відновленням.");

                    var dbEntry = zip.GetEntry("database/retailpos.db");
                    if (dbEntry == null)
                        throw new InvalidOperationException("У пакеті немає database/retailpos.db. Це не пакет перенесення NorvaFen.");
                    if (dbEntry.Length <= 0 || dbEntry.Length > MaxDatabaseBytes)
                        throw new InvalidOperationException("SQLite payload у пакеті має недопустимий розмір.");
                    // For format 1 the only expected size is the one the ZIP declares, and there
                    // is no hash to compare.
                    long expectedDbSize = dbEntry.Length;
                    string expectedDbHash = string.Empty;
                    if (formatVersion >= 2)
                    {
                        // Format 2 requires both keys, and the manifest size must equal the
                        // entry's declared size before anything is extracted.
                        expectedDbSize = ParseLongRequired(manifest, "DatabaseSize");
                        expectedDbHash = GetRequired(manifest, "DatabaseSha256").ToUpperInvariant();
                        if (expectedDbSize != dbEntry.Length)
                            throw new InvalidOperationException("Розмір database/retailpos.db не збігається з manifest. Пакет пошкоджено або змінено.");
                    }

                    // Extracted to a temp file because the integrity check and the restore both
                    // take a file path.
                    CopyEntryToFile(dbEntry, tempDb, MaxDatabaseBytes);
                    // The byte count on disk is compared again with the expected size, and for
                    // format 2 the SHA-256 of the extracted bytes must also match the manifest,
                    // ignoring case.
                    if (new FileInfo(tempDb).Length != expectedDbSize)
                        throw new InvalidOperationException("SQLite payload скопійовано не повністю.");
                    if (formatVersion >= 2 && !string.Equals(ComputeSha256(tempDb), expectedDbHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("SHA-256 бази не збігається з manifest. Пакет пошкоджено або змінено.");
                    var appearanceEntry = zip.GetEntry("settings/appearance-settings.ini");
                    // The appearance file is optional; when present, it is only staged in a temp
                    // file here and copied into place after the restore.
                    if (appearanceEntry != null)
                    {
                        if (appearanceEntry.Length > MaxAppearanceBytes)
                            throw new InvalidOperationException("appearance-settings.ini у пакеті аномально великий.");
                        tempAppearance = Path.Combine(Path.GetTempPath(), "NorvaFen-appearance-" + Guid.NewGuid().ToString("N") + ".ini");
                        CopyEntryToFile(appearanceEntry, tempAppearance, MaxAppearanceBytes);
                    }
                }

                // Runs after the archive is closed; any result other than "ok" stops the import
                // before the restore.
                string integrity = _backups.VerifyBackup(tempDb);
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("База в пакеті пошкоджена: " + integrity);

                // Compares the package's schema with the installed database. A newer source schema
                // is refused, while an older or equal one passes, as does one from a database
                // without an app_meta table ("0.0.0").
                sourceSchema = ReadSchemaVersion(tempDb);
                var currentSchema = ReadSchemaVersion(AppPaths.DatabasePath);
                if (IsNewerVersion(sourceSchema, currentSchema))
                    throw new InvalidOperationException("Схема бази в пакеті новіша (" + sourceSchema + ") за підтримувану цією установкою (" + currentSchema + "). Оновіть NorvaFen.");

                // The returned backup info goes into the result as SafetyBackup.
                var safety = _backups.Restore(tempDb);

                // Overwrites the current appearance file only after the database restore has
                // returned without throwing.
                if (!string.IsNullOrWhiteSpace(tempAppearance) && File.Exists(tempAppearance))
                {
                    var dir = Path.GetDirectoryName(AppPaths.AppearanceSettingsPath);
                    if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                    File.Copy(tempAppearance, AppPaths.AppearanceSettingsPath, true);
                }

                // PackageSha256 is computed from the package file as it is on disk at this point,
                // after the import.
                return new TransferImportResult
                {
                    SafetyBackup = safety,
                    DatabaseIntegrity = integrity,
                    PackageSha256 = ComputeSha256(packagePath),
                    SourceAppVersion = appVersion,
                    SourceSchemaVersion = sourceSchema,
                    FormatVersion = formatVersion
                };
            }
            finally
            {
                // Both staged temp files are removed whether the import succeeded or threw, and
                // errors during cleanup are swallowed.
                try { if (File.Exists(tempDb)) File.Delete(tempDb); } catch { }
                try { if (!string.IsNullOrWhiteSpace(tempAppearance) && File.Exists(tempAppearance)) File.Delete(tempAppearance); } catch { }
            }
        }

        /// <summary>
        /// Checks the archive's directory without reading any entry data: 1 to 16 entries, each
        /// name normalized, unique and whitelisted, each declared size within its own cap, and the
        /// running total within the combined cap.
        /// </summary>
        private static void ValidatePackageEntries(ZipArchive zip)
        {
            // This count check bounds the loop before any names are examined; with only four
            // allowed names, duplicates are caught below.
            if (zip.Entries.Count < 1 || zip.Entries.Count > 16)
                throw new InvalidOperationException("Пакет має некоректну кількість ZIP-елементів.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var entry in zip.Entries)
            {
                var normalized = NormalizeEntryName(entry.FullName);
                // Duplicates are detected after normalization, so "manifest.txt" and
                // "/MANIFEST.TXT" count as the same entry.
                if (!names.Add(normalized))
                    throw new InvalidOperationException("Пакет містить дубльований ZIP-елемент: " + normalized);
                if (!AllowedEntries.Contains(normalized))
                    throw new InvalidOperationException("Пакет містить неочікуваний елемент: " + normalized);
                if (normalized == "database/retailpos.db" && entry.Length > MaxDatabaseBytes)
                    throw new InvalidOperationException("База в пакеті завелика.");
                if (normalized == "settings/appearance-settings.ini" && entry.Length > MaxAppearanceBytes)
                    throw new InvalidOperationException("appearance-settings.ini у пакеті завеликий.");
                if ((normalized == "manifest.txt" || normalized == "README.txt") && entry.Length > MaxTextEntryBytes)
                    throw new InvalidOperationException(normalized + " у пакеті завеликий.");
                // checked() turns a long overflow of the running sum into an OverflowException
                // instead of a wrapped negative total.
                total = checked(total + entry.Length);
                // The combined cap is 8 GiB + 1 MiB + 2 * 256 KiB, the most the four allowed
                // entries may declare together.
                if (total > MaxDatabaseBytes + MaxAppearanceBytes + MaxTextEntryBytes * 2)
                    throw new InvalidOperationException("Пакет має аномально великий розпакований обсяг.");
            }
        }

        /// <summary>
        /// Turns backslashes into slashes and drops leading slashes, so "\database\retailpos.db"
        /// becomes "database/retailpos.db". Names that are empty afterwards, contain a colon, or
        /// climb above the root with ".." throw.
        /// </summary>
        private static string NormalizeEntryName(string name)
        {
            var normalized = (name ?? string.Empty).Replace('\\', '/').TrimStart('/');
            if (normalized.Length == 0 || normalized.IndexOf(':') >= 0)
                throw new InvalidOperationException("Пакет містить некоректний ZIP-шлях.");
            // depth counts the folder levels walked so far; a ".." that would take it below zero
            // throws, so "../x" fails at its first part.
            int depth = 0;
            foreach (var part in normalized.Split('/'))
            {
                if (part.Length == 0 || part == ".") continue;
                if (part == "..") { depth--; if (depth < 0) throw new InvalidOperationException("Пакет містить небезпечний ZIP-шлях."); continue; }
                depth++;
            }
            // Any "../" sequence is rejected even when the depth walk stayed at zero or above, so
            // "a/../b" also fails here.
            if (normalized.Contains("../"))
                throw new InvalidOperationException("Пакет містить небезпечний ZIP-шлях.");
            return normalized;
        }

        /// <summary>
        /// Parses manifest.txt into a case-insensitive key/value map; a missing manifest yields an
        /// empty map, which makes Import treat the package as format 1.
        /// </summary>
        private static Dictionary<string, string> ReadManifest(ZipArchive zip)
        {
            var entry = zip.GetEntry("manifest.txt");
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (entry == null) return result;
            if (entry.Length > MaxTextEntryBytes)
                throw new InvalidOperationException("manifest.txt завеликий.");
            // UTF-8 with byte-order-mark detection, so a manifest written with or without a BOM
            // reads the same.
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int i = line.IndexOf('=');
                    // Only lines with '=' after at least one character are used; key and value are
                    // trimmed, and a value may itself contain '='. A repeated key, compared
                    // ignoring case, throws rather than letting the later line win.
                    if (i > 0)
                    {
                        var key = line.Substring(0, i).Trim();
                        var val = line.Substring(i + 1).Trim();
                        if (key.Length == 0) continue;
                        if (result.ContainsKey(key))
                            throw new InvalidOperationException("manifest.txt містить дубльований ключ: " + key);
                        result[key] = val;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Used by Create on the freshly written file. It reruns the entry checks, requires
        /// FormatVersion to equal the current format when requireV2 is set, and extracts the
        /// database entry to a temp file to compare its size and SHA-256 with what Create computed.
        /// </summary>
        private static void VerifyPackagePayload(string packagePath, string expectedHash, long expectedSize, bool requireV2)
        {
            using (var file = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Read))
            {
                ValidatePackageEntries(zip);
                int format = ParseInt(ReadManifest(zip), "FormatVersion", 1);
                if (requireV2 && format != CurrentFormatVersion)
                    throw new InvalidOperationException("Створений пакет має неочікувану версію формату.");
                var entry = zip.GetEntry("database/retailpos.db");
                if (entry == null || entry.Length != expectedSize)
                    throw new InvalidOperationException("Створений пакет не пройшов перевірку розміру SQLite payload.");
                string temp = Path.Combine(Path.GetTempPath(), "NorvaFen-transfer-verify-" + Guid.NewGuid().ToString("N") + ".db");
                try
                {
                    CopyEntryToFile(entry, temp, MaxDatabaseBytes);
                    if (!string.Equals(ComputeSha256(temp), expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Створений пакет не пройшов SHA-256 перевірку SQLite payload.");
                }
                finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
            }
        }

        /// <summary>
        /// Streams one entry to disk in 64 KiB blocks and enforces the limit on both the size the
        /// ZIP declares and the bytes actually decompressed. Each block is counted before it is
        /// written, so no more than maxBytes bytes reach the file even if the declared size is
        /// wrong.
        /// </summary>
        private static void CopyEntryToFile(ZipArchiveEntry entry, string path, long maxBytes)
        {
            if (entry.Length < 0 || entry.Length > maxBytes)
                throw new InvalidOperationException("ZIP-елемент перевищує допустимий розмір: " + entry.FullName);
            long written = 0;
            using (var input = entry.Open())
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    if (written > maxBytes)
                        throw new InvalidOperationException("Розпакований ZIP-елемент перевищив допустимий розмір.");
                    output.Write(buffer, 0, read);
                }
                // WriteThrough and Flush(true) push the data to disk before the size and hash
                // checks read it back.
                output.Flush(true);
            }
            // A stream that ends early leaves written below the declared length, which throws
            // here; FileMode.Create has already truncated any older file at the path.
            if (written != entry.Length)
                throw new InvalidOperationException("ZIP-елемент скопійовано не повністю: " + entry.FullName);
        }

        /// <summary>
        /// Compresses the whole source file into a new entry, opening the source with read sharing.
        /// </summary>
        private static void AddFile(ZipArchive zip, string source, string entryName)
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = entry.Open())
                input.CopyTo(output);
        }

        /// <summary>
        /// A missing source is silently skipped, while an existing one over maxBytes throws.
        /// </summary>
        private static void AddOptionalFile(ZipArchive zip, string source, string entryName, long maxBytes)
        {
            if (!File.Exists(source)) return;
            var fi = new FileInfo(source);
            if (fi.Length > maxBytes)
                throw new InvalidOperationException(Path.GetFileName(source) + " завеликий для пакета перенесення.");
            AddFile(zip, source, entryName);
        }

        private static void AddText(ZipArchive zip, string entryName, string text)
        {
            // Encodes as UTF-8 without a BOM and enforces the same 256 KiB cap that reading
            // applies.
            var bytes = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
            if (bytes.Length > MaxTextEntryBytes)
                throw new InvalidOperationException(entryName + " завеликий.");
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var output = entry.Open())
                output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns 64 uppercase hex characters; comparisons elsewhere ignore case.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Reads schema_version from the app_meta table, opening the database read-only and without
        /// pooling so that disposal releases the file and temp copies can be deleted afterwards. A
        /// missing path or a database without app_meta gives "0.0.0".
        /// </summary>
        private static string ReadSchemaVersion(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return "0.0.0";
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
                Cache = SqliteCacheMode.Private
            }.ToString();
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using (var exists = connection.CreateCommand())
                {
                    exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';";
                    if (Convert.ToInt32(exists.ExecuteScalar()) == 0) return "0.0.0";
                }
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM app_meta WHERE key='schema_version' LIMIT 1;";
                    return Convert.ToString(cmd.ExecuteScalar()) ?? "0.0.0";
                }
            }
        }

        /// <summary>
        /// True only when both strings parse and candidate is strictly greater; for example,
        /// "1.10.0" against "1.9.0" compares numerically and counts as newer.
        /// </summary>
        private static bool IsNewerVersion(string candidate, string current)
        {
            Version c, u;
            if (!TryVersion(candidate, out c) || !TryVersion(current, out u)) return false;
            return c.CompareTo(u) > 0;
        }

        /// <summary>
        /// Strips any suffix after '-' or '+' before parsing, so "2.3.1-beta+abc" becomes "2.3.1";
        /// Version.TryParse needs two to four numeric parts, so "7" alone fails.
        /// </summary>
        private static bool TryVersion(string value, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            var clean = value.Trim();
            var dash = clean.IndexOf('-');
            if (dash > 0) clean = clean.Substring(0, dash);
            var plus = clean.IndexOf('+');
            if (plus > 0) clean = clean.Substring(0, plus);
            return Version.TryParse(clean, out version);
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            // A missing key and a null map both give an empty string.
            string result; return values != null && values.TryGetValue(key, out result) ? result : string.Empty;
        }

        /// <summary>
        /// Whitespace-only values count as missing.
        /// </summary>
        private static string GetRequired(Dictionary<string, string> values, string key)
        {
            var value = Get(values, key);
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException("У manifest.txt відсутній обов’язковий ключ " + key + ".");
            return value;
        }

        private static int ParseInt(Dictionary<string, string> values, string key, int fallback)
        {
            int result;
            // Missing or unparseable values return the fallback instead of throwing.
            return int.TryParse(Get(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback;
        }

        private static long ParseLongRequired(Dictionary<string, string> values, string key)
        {
            long result;
            // Negative numbers are rejected along with non-numeric text.
            if (!long.TryParse(GetRequired(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) || result < 0)
                throw new InvalidOperationException("Некоректне числове значення " + key + " у manifest.txt.");
            return result;
        }

        private static string CurrentVersion()
        {
            // Prefers the informational version, which may carry '-' or '+' suffixes that
            // TryVersion strips, over the numeric assembly version.
            var attr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return attr != null && !string.IsNullOrWhiteSpace(attr.InformationalVersion)
                ? attr.InformationalVersion
                : Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }

    /// <summary>
    /// Outcome of Create, filled from the values computed during packaging and verification.
    /// </summary>
    public sealed class TransferPackageResult
    {
        public string FilePath { get; set; }
        public string DatabaseIntegrity { get; set; }
        public string DatabaseSha256 { get; set; }
        public string PackageSha256 { get; set; }
        public long DatabaseSize { get; set; }
        public string SchemaVersion { get; set; }
        public int FormatVersion { get; set; }
    }

    /// <summary>
    /// Outcome of Import; SafetyBackup holds whatever BackupService.Restore returned.
    /// </summary>
    public sealed class TransferImportResult
    {
        public BackupInfo SafetyBackup { get; set; }
        public string DatabaseIntegrity { get; set; }
        public string PackageSha256 { get; set; }
        public string SourceAppVersion { get; set; }
        public string SourceSchemaVersion { get; set; }
        public int FormatVersion { get; set; }
    }
}
