/*
 * Makes, checks, lists, restores and copies out backups of the working SQLite database. Most
 * backups are ZIP archives holding retailpos.db and a metadata text with its SHA-256. Every
 * archive is first built under a temporary name, checked by VerifyBackupFile (unpack, hash
 * compare, integrity_check) and only then moved to its final name. The Ensure methods reuse a
 * recent archive that passes checks, or create a new one; CleanupByPrefix then trims each kind to
 * its own retention count. Restore takes a safety copy, swaps the database file through
 * ReplaceWorkingDatabase, and rolls back from that safety copy if the swapped-in file fails its
 * checks. Methods that write to the backup folder or the database file hold the static SyncRoot,
 * as do the checks on the last-verified backup.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class BackupService
    {
        /// <summary>
        /// An existing rolling archive is reused only if its last write time is less than this long
        /// ago. For example, one written 90 minutes ago qualifies, while one written 130 minutes
        /// ago does not, so a new rolling archive is made.
        /// </summary>
        private static readonly TimeSpan RollingInterval = TimeSpan.FromHours(2);
        /// <summary>
        /// Retention values are counts of files kept per name prefix by CleanupByPrefix, not days:
        /// with 16 AUTO archives, the 2 with the oldest write times are deleted.
        /// </summary>
        private const int AutomaticBackupRetention = 14;
        private const int RollingBackupRetention = 36;
        private const int EndOfDayBackupRetention = 60;
        private const int EmergencyBackupRetention = 10;
        private const int NetworkBackupRetention = 90;

        /// <summary>
        /// Static, so every BackupService instance shares one lock, and backups, restores and
        /// network copies from separate instances run one at a time.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Path and UTC time of the last archive that was created or that passed verification,
        /// shared across instances; EnsureShutdownBackup reuses it if it is no older than 15
        /// minutes.
        /// </summary>
        private static string _lastVerifiedBackupPath;
        private static DateTime _lastVerifiedBackupAtUtc;
        private readonly BackupSettingsService _settingsService = new BackupSettingsService();
        private readonly GoogleDriveBackupService _googleDrive = new GoogleDriveBackupService();

        /// <summary>
        /// Lists only the top level of the backup folder, under both the NorvaFen_ and the
        /// RetailPOS_ name prefixes and in both .zip and .db form, newest write time first. Nothing
        /// is verified here, so every entry carries the "not checked" status.
        /// </summary>
        public IReadOnlyList<BackupInfo> GetBackups()
        {
            Directory.CreateDirectory(AppPaths.BackupDirectory);
            return Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.zip", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.db", SearchOption.TopDirectoryOnly))
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.zip", SearchOption.TopDirectoryOnly))
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.db", SearchOption.TopDirectoryOnly))
                .Select(path => ToInfo(path, "Не перевірено"))
                .OrderByDescending(x => x.CreatedAt)
                .ToList();
        }

        /// <summary>
        /// Manual archives get no retention cleanup, so they pile up until removed by hand.
        /// </summary>
        public BackupInfo CreateManualBackup()
        {
            lock (SyncRoot)
            {
                return CreateArchiveBackup("MANUAL");
            }
        }

        /// <summary>
        /// Creates the archive first and trims afterwards, so the new file is among the 10 newest
        /// kept.
        /// </summary>
        public BackupInfo CreateRecoveryBackup()
        {
            lock (SyncRoot)
            {
                var result = CreateArchiveBackup("RECOVERY");
                CleanupByPrefix("NorvaFen_RECOVERY_", EmergencyBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Protective archive taken before an import, limited to 10 copies by the emergency
        /// retention count.
        /// </summary>
        public BackupInfo CreatePreImportBackup()
        {
            lock (SyncRoot)
            {
                // With an overridden database path, the archive is written next to that database
                // under a selftest- name with a GUID. It is then outside the backup folder, so it
                // is not listed by GetBackups and not trimmed by retention.
                if (Database.IsDatabasePathOverridden)
                {
                    // If the effective path has no directory part, the archive goes to the system
                    // temp folder.
                    var overrideBackupPath = Path.Combine(Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath(), "selftest-pre-import-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(overrideBackupPath, "PRE_IMPORT");
                    return ToInfo(overrideBackupPath, "Справна");
                }
                var result = CreateArchiveBackup("PRE_IMPORT");
                CleanupByPrefix("NorvaFen_PRE_IMPORT_", EmergencyBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Unlike the other pre-operation backups, this one has no overridden-path branch and
        /// always writes to the backup folder.
        /// </summary>
        public BackupInfo CreatePreResetBackup()
        {
            lock (SyncRoot)
            {
                var result = CreateArchiveBackup("PRE_RESET");
                CleanupByPrefix("NorvaFen_PRE_RESET_", EmergencyBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Same pattern as CreatePreImportBackup: a selftest- archive when the database path is
        /// overridden, otherwise a PRE_REPAIR archive trimmed to 10.
        /// </summary>
        public BackupInfo CreatePreRepairBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var overrideBackupPath = Path.Combine(Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath(), "selftest-pre-repair-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(overrideBackupPath, "PRE_REPAIR");
                    return ToInfo(overrideBackupPath, "Справна");
                }
                var result = CreateArchiveBackup("PRE_REPAIR");
                CleanupByPrefix("NorvaFen_PRE_REPAIR_", EmergencyBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Same pattern, for the PRE_NEGATIVE_STOCK_AUDIT kind.
        /// </summary>
        public BackupInfo CreatePreNegativeStockAuditBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var overrideBackupPath = Path.Combine(Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath(), "selftest-pre-negative-stock-audit-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(overrideBackupPath, "PRE_NEGATIVE_STOCK_AUDIT");
                    return ToInfo(overrideBackupPath, "Справна");
                }
                var result = CreateArchiveBackup("PRE_NEGATIVE_STOCK_AUDIT");
                CleanupByPrefix("NorvaFen_PRE_NEGATIVE_STOCK_AUDIT_", EmergencyBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Same pattern, for the PRE_UNPOST kind.
        /// </summary>
        public BackupInfo CreatePreUnpostBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var overrideBackupPath = Path.Combine(Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath(), "selftest-pre-unpost-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(overrideBackupPath, "PRE_UNPOST");
                    return ToInfo(overrideBackupPath, "Справна");
                }
                var result = CreateArchiveBackup("PRE_UNPOST");
                CleanupByPrefix("NorvaFen_PRE_UNPOST_", EmergencyBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Same pattern, for the PRE_BULK_PRODUCTS kind; the file prefix and the kind string differ
        /// here in the same way as everywhere else in this class.
        /// </summary>
        public BackupInfo CreatePreBulkProductBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var overrideBackupPath = Path.Combine(Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath(), "selftest-pre-bulk-products-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(overrideBackupPath, "PRE_BULK_PRODUCTS");
                    return ToInfo(overrideBackupPath, "Справна");
                }
                var result = CreateArchiveBackup("PRE_BULK_PRODUCTS");
                CleanupByPrefix("NorvaFen_PRE_BULK_PRODUCTS_", EmergencyBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Writes one backup to a path chosen by the caller, without any retention cleanup. The
        /// extension picks the format: a .db path gets a raw SQLite copy, and any other path
        /// becomes a ZIP archive.
        /// </summary>
        public BackupInfo CreateBackupAt(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("Не вказано шлях для резервної копії.", nameof(destinationPath));

            lock (SyncRoot)
            {
                // A relative path is resolved against the current directory; a root-only path has
                // no directory part and is rejected on the next check.
                var fullPath = Path.GetFullPath(destinationPath);
                var directory = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrWhiteSpace(directory))
                    throw new InvalidOperationException("Не вдалося визначити папку резервної копії.");
                Directory.CreateDirectory(directory);

                // A raw .db copy is still checked with integrity_check in CreateDatabaseBackup,
                // but it has no stored hash, so later verification can only run the integrity
                // check on it.
                if (string.Equals(Path.GetExtension(fullPath), ".db", StringComparison.OrdinalIgnoreCase))
                {
                    CreateDatabaseBackup(fullPath);
                }
                else
                {
                    // Any other extension is kept and .zip is appended, so "copy.bak" becomes
                    // "copy.bak.zip", and the returned info points at that changed name.
                    if (!string.Equals(Path.GetExtension(fullPath), ".zip", StringComparison.OrdinalIgnoreCase))
                        fullPath += ".zip";
                    CreateArchiveBackupAt(fullPath, "MANUAL");
                }

                // The result is marked healthy without a new check, because both creation paths
                // throw unless their own checks passed.
                return ToInfo(fullPath, "Справна");
            }
        }

        /// <summary>
        /// Keeps at most one new AUTO archive per calendar day: a verified archive from today is
        /// returned as is, otherwise a new one is made and AUTO copies are trimmed to 14.
        /// </summary>
        public BackupInfo EnsureDailyBackup()
        {
            lock (SyncRoot)
            {
                // Also creates the backup folder, which the Directory.GetFiles calls that follow
                // rely on.
                CleanupStaleBuildArtifacts();
                // Only NorvaFen_AUTO_ names dated today by the local clock are considered; legacy
                // RetailPOS_ archives never satisfy the daily backup.
                var existing = FindHealthyToday("NorvaFen_AUTO_");
                if (existing != null) return ToInfo(existing, "Справна");

                var result = CreateArchiveBackup("AUTO");
                CleanupByPrefix("NorvaFen_AUTO_", AutomaticBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Reuses the newest rolling archive written less than two hours ago that still passes full
        /// verification. If none qualifies, it creates a new one and keeps 36 NorvaFen_ rolling
        /// archives.
        /// </summary>
        public BackupInfo EnsureRollingBackup()
        {
            lock (SyncRoot)
            {
                // Must run first: it creates the backup folder, so the GetFiles calls below do not
                // fail on a missing folder.
                CleanupStaleBuildArtifacts();
                // Age is taken from the file's last write time against the local clock, not from
                // the timestamp in the name; legacy RetailPOS_ rolling files count as well.
                var candidates = Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_ROLLING_*.zip")
                    .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_ROLLING_*.zip"))
                    .Select(path => new FileInfo(path))
                    .Where(file => DateTime.Now - file.LastWriteTime < RollingInterval)
                    .OrderByDescending(file => file.LastWriteTime)
                    .ToList();

                // A candidate that fails is logged by TryVerifyExisting and skipped, so a damaged
                // newer file falls back to an older one inside the window before a new archive is
                // made.
                foreach (var candidate in candidates)
                {
                    if (string.Equals(TryVerifyExisting(candidate.FullName), "ok", StringComparison.OrdinalIgnoreCase))
                        return ToInfo(candidate.FullName, "Справна");
                }

                var result = CreateArchiveBackup("ROLLING");
                CleanupByPrefix("NorvaFen_ROLLING_", RollingBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// One end-of-day archive per business date: the newest verified archive for that date is
        /// returned, otherwise a new one is made and EOD archives for all dates together are
        /// trimmed to 60.
        /// </summary>
        public BackupInfo EnsureEndOfDayBackup(DateTime businessDate)
        {
            lock (SyncRoot)
            {
                CleanupStaleBuildArtifacts();
                // The date in the name is the business date passed in, not today, so a day closed
                // after midnight is still filed under its own date.
                var prefix = "NorvaFen_EOD_" + businessDate.ToString("yyyy-MM-dd") + "_";
                foreach (var candidate in Directory.GetFiles(AppPaths.BackupDirectory, prefix + "*.zip").OrderByDescending(File.GetLastWriteTime))
                    if (string.Equals(TryVerifyExisting(candidate), "ok", StringComparison.OrdinalIgnoreCase)) return ToInfo(candidate, "Справна");

                // The time part comes from the current clock to keep names unique; the final name
                // looks like NorvaFen_EOD_yyyy-MM-dd_HH-mm-ss-fff.zip.
                var path = Path.Combine(AppPaths.BackupDirectory, "NorvaFen_EOD_" + businessDate.ToString("yyyy-MM-dd") + "_" + DateTime.Now.ToString("HH-mm-ss-fff") + ".zip");
                CreateArchiveBackupAt(path, "EOD");
                var result = ToInfo(path, "Справна");
                // Retention spans every date under the EOD prefix, so when more than 60 exist the
                // oldest dates lose their archives first.
                CleanupByPrefix("NorvaFen_EOD_", EndOfDayBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Skips a new archive at shutdown if any archive was created or verified in the last 15
        /// minutes and still exists; otherwise it falls back to the end-of-day logic.
        /// </summary>
        public BackupInfo EnsureShutdownBackup(DateTime businessDate)
        {
            lock (SyncRoot)
            {
                // The check runs under SyncRoot, but the lock is released before
                // EnsureEndOfDayBackup takes it again.
                if (!string.IsNullOrWhiteSpace(_lastVerifiedBackupPath) && DateTime.UtcNow - _lastVerifiedBackupAtUtc <= TimeSpan.FromMinutes(15)
                    && File.Exists(_lastVerifiedBackupPath))
                    return ToInfo(_lastVerifiedBackupPath, "Справна");
            }
            return EnsureEndOfDayBackup(businessDate);
        }

        /// <summary>
        /// Returns "ok" for a good backup, and otherwise a text reason; it throws
        /// FileNotFoundException for a null, blank or missing path.
        /// </summary>
        public string VerifyBackup(string path)
        {
            return VerifyBackupFile(path);
        }

        public string VerifyWorkingDatabase(bool quick)
        {
            if (!File.Exists(AppPaths.DatabasePath))
                return "ok";
            return IntegrityCheck(AppPaths.DatabasePath, quick);
        }

        /// <summary>
        /// Picks the newest backup that passes full verification from three sources: the backup
        /// folder, the legacy backup folder, and the network target when it is enabled. It returns
        /// null when none passes.
        /// </summary>
        public BackupInfo FindLatestHealthyBackup()
        {
            var candidates = new List<BackupInfo>();
            candidates.AddRange(GetBackups());

            try
            {
                // The legacy folder is scanned for any .zip or .db file, with no name prefix, and
                // errors in scanning it are ignored so the other sources still count.
                if (Directory.Exists(AppPaths.LegacyBackupDirectory))
                {
                    candidates.AddRange(Directory.GetFiles(AppPaths.LegacyBackupDirectory, "*.zip", SearchOption.TopDirectoryOnly)
                        .Select(path => ToInfo(path, "Не перевірено")));
                    candidates.AddRange(Directory.GetFiles(AppPaths.LegacyBackupDirectory, "*.db", SearchOption.TopDirectoryOnly)
                        .Select(path => ToInfo(path, "Не перевірено")));
                }
            }
            catch
            {
            }

            // A failing settings load or network folder only removes the network source; it never
            // stops the search.
            try
            {
                var settings = _settingsService.Load();
                if (settings.NetworkEnabled && !string.IsNullOrWhiteSpace(settings.NetworkPath))
                {
                    var target = GetNetworkTarget(settings.NetworkPath);
                    if (Directory.Exists(target))
                        candidates.AddRange(Directory.GetFiles(target, "NorvaFen_*.zip", SearchOption.TopDirectoryOnly)
                            .Concat(Directory.GetFiles(target, "RetailPOS_*.zip", SearchOption.TopDirectoryOnly))
                            .Select(path => ToInfo(path, "Не перевірено")));
                }
            }
            catch
            {
            }

            // Quarantine archives are excluded because they may hold a damaged database.
            // OrderByDescending is stable, so when write times are equal, local copies are tried
            // before legacy and network ones, in the order they were added.
            foreach (var candidate in candidates.Where(x => !x.FileName.StartsWith("NorvaFen_QUARANTINE_", StringComparison.OrdinalIgnoreCase) && !x.FileName.StartsWith("RetailPOS_QUARANTINE_", StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.CreatedAt))
            {
                try
                {
                    if (string.Equals(VerifyBackup(candidate.FilePath), "ok", StringComparison.OrdinalIgnoreCase))
                        return candidate;
                }
                catch
                {
                    // Try the next candidate; one corrupted copy must not hide an older healthy copy.
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the working database with the database in backupPath. It returns the safety
        /// copy made just before the replacement, not info on the restored backup.
        /// </summary>
        public BackupInfo Restore(string backupPath)
        {
            DesktopEntitlement.DemandBusinessWrite();
            if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
                throw new FileNotFoundException("Файл резервної копії не знайдено.", backupPath);

            lock (SyncRoot)
            {
                // Full verification comes before any change to the database, so a damaged or
                // altered backup is refused with its reason.
                var verification = VerifyBackup(backupPath);
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Резервна копія пошкоджена: " + verification);

                try
                {
                    // The WAL checkpoint must succeed without busy readers. A non-zero Busy aborts
                    // before any safety copy or file change. The two SQLite error codes caught
                    // below are logged as a damaged working database and do not block the restore.
                    var checkpoint = Database.CheckpointWal();
                    if (checkpoint.Busy != 0)
                        throw new IOException("База зараз зайнята іншою операцією. Завершіть роботу з документами та повторіть імпорт. Поточну базу не замінено.");
                }
                catch (SqliteException checkpointEx) when (checkpointEx.SqliteErrorCode == 11 || checkpointEx.SqliteErrorCode == 26)
                {
                    LogBackupError("Restore checkpoint: damaged destination; preserve quarantine", checkpointEx);
                }

                // If the SQLite backup of the current database fails, this falls back to a raw
                // quarantine archive, so some snapshot of the current state exists before the
                // swap.
                var safety = CreatePreRestoreSafetyCopy();
                // Trimming runs after the safety copy is created, so the new copy is always among
                // the 10 newest kept.
                CleanupByPrefix("NorvaFen_PRE_RESTORE_", EmergencyBackupRetention);
                CleanupByPrefix("NorvaFen_QUARANTINE_", EmergencyBackupRetention);
                // Unpacks a .zip into a temp file; a .db path is used in place, which is why the
                // finally block deletes only when the paths differ.
                var materialized = MaterializeDatabase(backupPath);
                var replaced = false;
                try
                {
                    // Checked again after unpacking, to cover the file actually being swapped in,
                    // not only the earlier copy checked by VerifyBackup.
                    var originalCheck = IntegrityCheck(materialized, false);
                    if (!string.Equals(originalCheck, "ok", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Копія не пройшла повторну перевірку перед відновленням: " + originalCheck);

                    // Up to this point a failure rethrows with the working database unchanged;
                    // only after this point does the catch below roll back.
                    ReplaceWorkingDatabase(materialized);
                    replaced = true;
                    // Database.Initialize runs on the restored file before the final integrity
                    // check, so that check covers the file as Initialize leaves it.
                    Database.Initialize();
                    var finalCheck = IntegrityCheck(AppPaths.DatabasePath, false);
                    if (!string.Equals(finalCheck, "ok", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Відновлена база не пройшла перевірку: " + finalCheck);
                    return safety;
                }
                catch
                {
                    // A failure before the swap, for example a failed recheck, leaves the old
                    // database in place, so no rollback is needed.
                    if (!replaced)
                        throw;

                    try
                    {
                        // Rolls back from the safety copy by the same unpack-and-replace route. A
                        // quarantine safety copy holds the raw, possibly damaged file, and
                        // ReplaceWorkingDatabase refuses it if integrity_check fails, so that case
                        // ends in the log below.
                        var rollback = MaterializeDatabase(safety.FilePath);
                        try
                        {
                            ReplaceWorkingDatabase(rollback);
                        }
                        finally
                        {
                            // A .db safety copy would be used in place and must not be deleted;
                            // only a temp file unpacked from a ZIP is removed.
                            if (!PathsEqual(rollback, safety.FilePath))
                                SafeDelete(rollback);
                        }
                        Database.Initialize();
                    }
                    catch (Exception rollbackEx)
                    {
                        LogBackupError("Restore rollback failed; preserve PRE_RESTORE: " + safety.FilePath, rollbackEx);
                    }
                    // The original error is always rethrown, even after a successful rollback, so
                    // the caller learns that the restore failed.
                    throw;
                }
                finally
                {
                    // Deletes the temp database unpacked from a ZIP, while a .db backup given
                    // directly is left alone.
                    if (!PathsEqual(materialized, backupPath))
                        SafeDelete(materialized);
                }
            }
        }

        /// <summary>
        /// Runs the network copy and then the Google Drive upload, each only if enabled in
        /// settings, and joins their messages with " · ". A Google Drive failure is logged and
        /// turned into a message so it cannot hide the network result.
        /// </summary>
        public async Task<string> SyncPendingRemoteCopiesAsync()
        {
            var messages = new List<string>();
            var settings = _settingsService.Load();

            // Мережа є первинною віддаленою точкою другого рівня.
            // Google Drive — окрема хмарна копія; їх збої не змішуються.
            if (settings.NetworkEnabled)
                messages.Add(await Task.Run(() => SyncPendingNetworkCopies()).ConfigureAwait(false));

            // SyncPendingNetworkCopies turns its own failures into message text; the Google Drive
            // exceptions are caught here instead.
            if (settings.GoogleDriveEnabled)
            {
                try
                {
                    var uploaded = await SyncPendingGoogleDriveCopiesAsync().ConfigureAwait(false);
                    messages.Add(uploaded == 0 ? "Google Drive актуальний" : "Google Drive: передано " + uploaded);
                }
                catch (Exception ex)
                {
                    LogBackupError("Google Drive sync", ex);
                    messages.Add("Google Drive недоступний — локальні копії збережені");
                }
            }

            // With both targets disabled, the result is the single message that remote copying is
            // off.
            return messages.Count == 0 ? "Віддалене дублювання вимкнено" : string.Join(" · ", messages);
        }

        /// <summary>
        /// Returns 0 without doing anything when Google Drive is disabled, but throws when it is
        /// enabled without a connected account, so callers can tell these two cases apart.
        /// </summary>
        public async Task<int> SyncPendingGoogleDriveCopiesAsync()
        {
            if (!_settingsService.Load().GoogleDriveEnabled)
                return 0;
            if (!_googleDrive.HasToken)
                throw new InvalidOperationException("Google Drive увімкнено, але обліковий запис ще не підключено.");

            // The same mirror filter as the network copy applies: rolling and quarantine archives
            // are never uploaded. Files are passed oldest first.
            var files = Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.zip", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.zip", SearchOption.TopDirectoryOnly))
                .Where(ShouldMirror)
                .OrderBy(path => File.GetLastWriteTime(path))
                .ToList();

            // The result is the value SyncPendingRemoteCopiesAsync reports as the number uploaded.
            return await _googleDrive.SyncBackupsAsync(files).ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads the latest Google Drive backup into the backup folder and verifies it. A
        /// failed check deletes the file and downloads once more, and a second failure deletes it
        /// and throws with the reason.
        /// </summary>
        public async Task<BackupInfo> DownloadLatestGoogleDriveBackupAsync()
        {
            var path = await _googleDrive.DownloadLatestBackupAsync(AppPaths.BackupDirectory).ConfigureAwait(false);
            // VerifyBackup throws, rather than returning a status, if the download returned no
            // existing path.
            var status = VerifyBackup(path);
            if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(path);
                path = await _googleDrive.DownloadLatestBackupAsync(AppPaths.BackupDirectory).ConfigureAwait(false);
                status = VerifyBackup(path);
            }
            if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(path);
                throw new InvalidOperationException("Завантажена копія Google Drive не пройшла перевірку: " + status);
            }
            return ToInfo(path, "Справна");
        }

        /// <summary>
        /// Unlike EnsureEndOfDayBackup, always makes a new archive for the date, then deletes every
        /// other NorvaFen_ EOD archive for that date, so one remains per date. Then all EOD
        /// archives are trimmed to 60.
        /// </summary>
        public BackupInfo RefreshEndOfDayBackup(DateTime businessDate)
        {
            lock (SyncRoot)
            {
                // The new archive is built and verified before the old ones are deleted, so a
                // failed build leaves the earlier archives untouched.
                var refreshed = CreateArchiveBackupForBusinessDate("EOD", businessDate);
                foreach (var old in Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_EOD_" + businessDate.ToString("yyyy-MM-dd") + "_*.zip")
                    .Where(path => !PathsEqual(path, refreshed.FilePath)))
                    SafeDelete(old);
                CleanupByPrefix("NorvaFen_EOD_", EndOfDayBackupRetention);
                return refreshed;
            }
        }

        /// <summary>
        /// Copies every mirrorable local archive that is missing or differs in size at the network
        /// target, verifies each copy, and trims the target to 90 archives. Failures are logged and
        /// returned as a message, not thrown.
        /// </summary>
        public string SyncPendingNetworkCopies()
        {
            var settings = _settingsService.Load();
            // These two early returns run before the lock and before any disk access.
            if (!settings.NetworkEnabled) return "Мережеве дублювання вимкнено";
            if (string.IsNullOrWhiteSpace(settings.NetworkPath)) return "Не вказано мережеву папку";

            lock (SyncRoot)
            {
                try
                {
                    var target = GetNetworkTarget(settings.NetworkPath);
                    Directory.CreateDirectory(target);
                    var files = Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.zip")
                        .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.zip"))
                        .Where(ShouldMirror)
                        .OrderBy(path => File.GetLastWriteTime(path))
                        .ToList();

                    int copied = 0;
                    foreach (var file in files)
                    {
                        var destination = Path.Combine(target, Path.GetFileName(file));
                        // A destination with the same byte length is taken as already copied and
                        // is neither copied again nor verified.
                        if (!File.Exists(destination) || new FileInfo(destination).Length != new FileInfo(file).Length)
                        {
                            File.Copy(file, destination, true);
                            // A copy that fails verification is deleted and the whole run stops.
                            // Files copied earlier in the loop stay, but the count is lost and
                            // CleanupNetwork does not run.
                            var verification = VerifyBackupFile(destination);
                            if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                            {
                                SafeDelete(destination);
                                throw new InvalidDataException("Мережева копія не пройшла перевірку після копіювання: " + verification);
                            }
                            copied++;
                        }
                    }
                    // Trims the target only after all copies succeeded, keeping the 90 newest
                    // archives across both name prefixes.
                    CleanupNetwork(target);
                    return copied == 0 ? "Мережева копія актуальна" : "Передано в мережу: " + copied;
                }
                catch (Exception ex)
                {
                    LogBackupError("Network sync", ex);
                    return "Мережа недоступна — локальні копії збережені";
                }
            }
        }

        /// <summary>
        /// Checks that the configured folder can be created and written by writing and deleting a
        /// small temp file. It returns the resolved target folder (the path plus
        /// RetailPOS_Backups), and a write failure reaches the caller as an exception.
        /// </summary>
        public string TestNetworkPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Вкажіть шлях до мережевої або синхронізованої папки.");
            var target = GetNetworkTarget(path);
            Directory.CreateDirectory(target);
            // The GUID keeps parallel probes from colliding; the finally block removes the probe
            // whether the write worked or not.
            var probe = Path.Combine(target, ".retailpos-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probe, DateTime.Now.ToString("O"));
                return target;
            }
            finally
            {
                SafeDelete(probe);
            }
        }

        /// <summary>
        /// Restore's safety step: a normal verified PRE_RESTORE archive if the SQLite backup works,
        /// otherwise a raw quarantine archive marked with the quarantine status.
        /// </summary>
        private BackupInfo CreatePreRestoreSafetyCopy()
        {
            try
            {
                return CreateArchiveBackup("PRE_RESTORE");
            }
            catch (Exception ex)
            {
                LogBackupError("PRE_RESTORE SQLite backup failed; creating quarantine", ex);
                // Фіксуємо останній файл бази як є: він може бути пошкоджений,
                // але це останній доступний зліпок поточного стану перед заміною.
                return CreateRawQuarantineArchive();
            }
        }

        /// <summary>
        /// Packs the database file and its -wal and -shm files byte for byte, with no SQLite read
        /// and no check, plus a text note. Missing files are skipped, so the archive may hold only
        /// the note.
        /// </summary>
        private BackupInfo CreateRawQuarantineArchive()
        {
            var archive = BuildArchivePath("QUARANTINE");
            SafeDelete(archive);
            using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                // The entry name retailpos-corrupted.db is the fallback entry that
                // MaterializeDatabase looks for, so this archive can still be unpacked later.
                AddRawFileToZip(zip, AppPaths.DatabasePath, "retailpos-corrupted.db");
                AddRawFileToZip(zip, AppPaths.DatabasePath + "-wal", "retailpos-corrupted.db-wal");
                AddRawFileToZip(zip, AppPaths.DatabasePath + "-shm", "retailpos-corrupted.db-shm");
                // No backup-info.txt is written, so VerifyOptionalArchiveHash finds no checksum
                // and only integrity_check decides whether this archive verifies.
                var info = zip.CreateEntry("quarantine-info.txt", CompressionLevel.Fastest);
                using (var writer = new StreamWriter(info.Open()))
                {
                    writer.WriteLine("NorvaFen quarantine before restore");
                    writer.WriteLine("Version=0.24.4");
                    writer.WriteLine("CreatedAt=" + DateTime.Now.ToString("O"));
                    writer.WriteLine("Important=This archive may contain a damaged database and is NOT an automatic restore point.");
                }
            }
            return ToInfo(archive, "Карантин");
        }

        /// <summary>
        /// Copies one file into a new ZIP entry, or does nothing if the file does not exist.
        /// </summary>
        private static void AddRawFileToZip(ZipArchive zip, string sourcePath, string entryName)
        {
            if (!File.Exists(sourcePath)) return;
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            // FileShare.ReadWrite and Delete let the read go ahead while other handles still hold
            // the database files open.
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var target = entry.Open())
                source.CopyTo(target);
        }

        /// <summary>
        /// Like CreateArchiveBackup, but the date in the name is businessDate and only the time
        /// comes from the clock.
        /// </summary>
        private BackupInfo CreateArchiveBackupForBusinessDate(string kind, DateTime businessDate)
        {
            var archive = Path.Combine(AppPaths.BackupDirectory, "NorvaFen_" + kind + "_" + businessDate.ToString("yyyy-MM-dd") + "_" + DateTime.Now.ToString("HH-mm-ss-fff") + ".zip");
            CreateArchiveBackupAt(archive, kind);
            return ToInfo(archive, "Справна");
        }

        /// <summary>
        /// Names the archive by kind and current local time, builds it, and marks it healthy, since
        /// CreateArchiveBackupAt throws on any failed check.
        /// </summary>
        private BackupInfo CreateArchiveBackup(string kind)
        {
            var archive = BuildArchivePath(kind);
            CreateArchiveBackupAt(archive, kind);
            return ToInfo(archive, "Справна");
        }

        /// <summary>
        /// Takes an SQLite online backup into a temp .db, hashes it, and zips it with
        /// backup-info.txt into a temporary archive beside the target. The temporary archive is
        /// verified, then moved onto archivePath. A failure leaves no partial archive under the
        /// final name.
        /// </summary>
        private static void CreateArchiveBackupAt(string archivePath, string kind)
        {
            var directory = Path.GetDirectoryName(archivePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // The temporary archive sits in the same folder as the target, so the final File.Move
            // is a rename there. The .retailpos-building- prefix lets CleanupStaleBuildArtifacts
            // remove leftovers after 24 hours.
            var temporaryArchive = Path.Combine(string.IsNullOrWhiteSpace(directory) ? Directory.GetCurrentDirectory() : directory, ".retailpos-building-" + Guid.NewGuid().ToString("N") + ".zip");
            // The raw database copy goes to the system temp folder and is removed in the finally
            // block whatever the outcome.
            var tempDatabase = Path.Combine(Path.GetTempPath(), "NorvaFen-backup-" + Guid.NewGuid().ToString("N") + ".db");
            SafeDelete(temporaryArchive);
            try
            {
                CreateDatabaseBackup(tempDatabase);
                // The hash is taken from the exact file being zipped, so verification can later
                // prove the unpacked entry matches byte for byte.
                var hash = ComputeSha256(tempDatabase);
                using (var output = new FileStream(temporaryArchive, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    var dbEntry = zip.CreateEntry("retailpos.db", CompressionLevel.Optimal);
                    using (var target = dbEntry.Open())
                    using (var source = new FileStream(tempDatabase, FileMode.Open, FileAccess.Read, FileShare.Read))
                        source.CopyTo(target);

                    var info = zip.CreateEntry("backup-info.txt", CompressionLevel.Fastest);
                    using (var writer = new StreamWriter(info.Open()))
                    {
                        writer.WriteLine("NorvaFen backup");
                        writer.WriteLine("Version=0.24.4");
                        writer.WriteLine("Kind=" + kind);
                        writer.WriteLine("CreatedAt=" + DateTime.Now.ToString("O"));
                        writer.WriteLine("Machine=" + Environment.MachineName);
                        writer.WriteLine("DatabaseSha256=" + hash);
                    }
                }

                // Verifying the finished ZIP covers the unpack step and the stored hash, not just
                // the temp database that was already checked.
                var verification = VerifyBackupFile(temporaryArchive);
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Створена резервна копія не пройшла перевірку: " + verification);

                // Any file already at the final name is removed first, because File.Move does not
                // overwrite here.
                SafeDelete(archivePath);
                File.Move(temporaryArchive, archivePath);
                // Records this archive for EnsureShutdownBackup; every caller holds SyncRoot while
                // this runs.
                RememberVerifiedBackup(archivePath);
            }
            catch
            {
                // Only the temporary archive is removed on failure; a file already at archivePath
                // is left alone unless the failure comes after the delete step above.
                SafeDelete(temporaryArchive);
                throw;
            }
            finally
            {
                SafeDelete(tempDatabase);
            }
        }

        /// <summary>
        /// Writes a consistent copy of the working database to destinationPath through SQLite's
        /// online backup, then runs a full integrity_check and deletes the copy if it fails.
        /// </summary>
        private static void CreateDatabaseBackup(string destinationPath)
        {
            // Guards against the caller pointing the copy at the live database file.
            if (PathsEqual(destinationPath, AppPaths.DatabasePath))
                throw new InvalidOperationException("Резервну копію не можна зберігати поверх робочої бази NorvaFen.");
            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory)) Directory.CreateDirectory(destinationDirectory);
            SafeDelete(destinationPath);

            // Pooling=False lets the destination file handle close on dispose, so the integrity
            // check and later deletes or moves are not blocked by a pooled connection.
            using (var source = Database.OpenConnection())
            using (var destination = new SqliteConnection("Data Source=" + destinationPath + ";Pooling=False"))
            {
                destination.Open();
                source.BackupDatabase(destination);
            }

            var status = IntegrityCheck(destinationPath, false);
            if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(destinationPath);
                throw new InvalidOperationException("Створена резервна копія не пройшла перевірку цілісності: " + status);
            }
        }

        /// <summary>
        /// Unpacks the backup if needed, compares the stored SHA-256 when there is one, then runs
        /// integrity_check on the unpacked database. The first non-"ok" result is returned as the
        /// status.
        /// </summary>
        private static string VerifyBackupFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Файл резервної копії не знайдено.", path);
            // Stays null if MaterializeDatabase throws; PathsEqual returns false for null and
            // SafeDelete ignores null, so the finally block is harmless in that case.
            string materialized = null;
            try
            {
                materialized = MaterializeDatabase(path);
                var hashStatus = VerifyOptionalArchiveHash(path, materialized);
                if (!string.Equals(hashStatus, "ok", StringComparison.OrdinalIgnoreCase))
                    return hashStatus;
                return IntegrityCheck(materialized, false);
            }
            finally
            {
                // A .db backup is checked in place and must not be deleted; only a temp copy
                // unpacked from a ZIP is removed.
                if (!PathsEqual(materialized, path)) SafeDelete(materialized);
            }
        }

        /// <summary>
        /// Returns "ok" for .db files, for archives without backup-info.txt, and for metadata with
        /// no DatabaseSha256 line. Only a present hash that differs gives a failure status.
        /// </summary>
        private static string VerifyOptionalArchiveHash(string backupPath, string materializedDatabase)
        {
            if (!string.Equals(Path.GetExtension(backupPath), ".zip", StringComparison.OrdinalIgnoreCase))
                return "ok";
            using (var zip = ZipFile.OpenRead(backupPath))
            {
                var info = zip.GetEntry("backup-info.txt");
                if (info == null) return "ok"; // archives without metadata carry no checksum.
                string expected = null;
                using (var reader = new StreamReader(info.Open()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("DatabaseSha256=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the first DatabaseSha256 line is used; trailing spaces are
                            // trimmed before the comparison.
                            expected = line.Substring("DatabaseSha256=".Length).Trim();
                            break;
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(expected)) return "ok";
                var actual = ComputeSha256(materializedDatabase);
                // ComputeSha256 gives upper-case hex, so the case-insensitive comparison also
                // accepts a lower-case stored value.
                return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)
                    ? "ok"
                    : "SHA-256 mismatch: backup database payload was changed or corrupted";
            }
        }

        /// <summary>
        /// Hashes the whole file and returns 64 hex characters with no separators, as
        /// BitConverter's dashes are removed.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(stream);
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Returns a path to a plain database file: a .db backup is returned unchanged, and a .zip
        /// has its database entry unpacked to a new temp file. Any other extension throws. Callers
        /// delete the result only when it differs from the input path.
        /// </summary>
        private static string MaterializeDatabase(string backupPath)
        {
            if (string.Equals(Path.GetExtension(backupPath), ".db", StringComparison.OrdinalIgnoreCase))
                return backupPath;
            if (!string.Equals(Path.GetExtension(backupPath), ".zip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Непідтримуваний формат резервної копії: " + Path.GetExtension(backupPath));

            var tempDb = Path.Combine(Path.GetTempPath(), "NorvaFen-restore-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (var zip = ZipFile.OpenRead(backupPath))
                {
                    // Normal archives hold retailpos.db; quarantine archives hold only
                    // retailpos-corrupted.db, which is used when the first is missing.
                    var entry = zip.GetEntry("retailpos.db") ?? zip.GetEntry("retailpos-corrupted.db");
                    if (entry == null) throw new InvalidOperationException("У ZIP-копії відсутній файл бази NorvaFen.");
                    using (var source = entry.Open())
                    using (var target = new FileStream(tempDb, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        source.CopyTo(target);
                }
                return tempDb;
            }
            catch
            {
                // A half-written temp file is removed before the error is rethrown.
                SafeDelete(tempDb);
                throw;
            }
        }

        /// <summary>
        /// Opens the file read-only, without pooling or a shared cache, and runs quick_check or
        /// integrity_check. It returns "ok" only when exactly one row reading "ok" comes back;
        /// otherwise it joins the messages.
        /// </summary>
        private static string IntegrityCheck(string path, bool quick)
        {
            using (var connection = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False;Cache=Private"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // quick_check does fewer checks than integrity_check; the full check is used
                    // everywhere in this class except VerifyWorkingDatabase with quick set.
                    command.CommandText = quick ? "PRAGMA quick_check;" : "PRAGMA integrity_check;";
                    var messages = new List<string>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var value = Convert.ToString(reader.GetValue(0));
                            if (!string.IsNullOrWhiteSpace(value)) messages.Add(value.Trim());
                            // Reading stops at 20 messages, so a badly damaged file gives at most
                            // 20 parts joined with " | ".
                            if (messages.Count >= 20) break;
                        }
                    }
                    // No rows at all is reported as an unknown result, which every caller treats
                    // as a failure because it is not "ok".
                    if (messages.Count == 0) return "Невідомий результат";
                    if (messages.Count == 1 && string.Equals(messages[0], "ok", StringComparison.OrdinalIgnoreCase)) return "ok";
                    return string.Join(" | ", messages);
                }
            }
        }

        /// <summary>
        /// Swaps incomingPath in as the working database. It copies the file to a staged file
        /// beside the target and checks it, takes exclusive access, deletes the journal sidecars,
        /// then replaces the target and keeps the old file as a rollback until the swap is done.
        /// </summary>
        private static void ReplaceWorkingDatabase(string incomingPath)
        {
            // Pooled connections would keep the database file open and block the exclusive open
            // and the replace below.
            SqliteConnection.ClearAllPools();
            Directory.CreateDirectory(AppPaths.DatabaseDirectory);
            var targetPath = AppPaths.DatabasePath;
            // Staging and rollback files sit beside the target so File.Replace and File.Move stay
            // in one folder; GUID suffixes keep restores from clashing.
            var stagedPath = targetPath + ".restore-incoming-" + Guid.NewGuid().ToString("N");
            var rollbackPath = targetPath + ".restore-previous-" + Guid.NewGuid().ToString("N");
            SafeDelete(stagedPath);
            SafeDelete(rollbackPath);

            try
            {
                // Успіх копіювання у WAL-режимі не гарантує, що активний main DB готовий до Replace.
                // Спочатку готується та перевіряється чистий сирий артефакт, потім робоча база перехоплюється Win32.
                File.Copy(incomingPath, stagedPath, true);
                // Flush(true) pushes the staged copy through to disk before it is checked and
                // swapped in.
                using (var staged = new FileStream(stagedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    staged.Flush(true);
                var stagedStatus = IntegrityCheck(stagedPath, false);
                if (!string.Equals(stagedStatus, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Підготовлена база для відновлення пошкоджена: " + stagedStatus);

                // Throws after a short retry window if another handle still holds the database,
                // before anything has been deleted or moved.
                DemandExclusiveRestoreAccess(targetPath);
                // Unlike SafeDelete, these throw when deletion fails, so a locked -wal or -shm
                // file stops the restore before the main file is touched.
                DeleteRestoreSidecar(targetPath + "-wal");
                DeleteRestoreSidecar(targetPath + "-shm");

                // With no current database, a plain move is enough and no rollback file is
                // created.
                if (File.Exists(targetPath))
                {
                    try
                    {
                        // Keeps the previous database as rollbackPath; true ignores metadata merge
                        // errors.
                        File.Replace(stagedPath, targetPath, rollbackPath, true);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        FallbackReplace(stagedPath, rollbackPath);
                    }
                    catch (IOException ex)
                    {
                        // The low 16 bits of HResult hold the Win32 error code. The two codes
                        // listed fall back to a two-step move; any other code throws a message
                        // saying the safety copy was kept.
                        var code = ex.HResult & 0xFFFF;
                        if (code == 1 || code == 50)
                            FallbackReplace(stagedPath, rollbackPath);
                        else
                            throw new IOException("Не вдалося замінити файл бази. Закрийте інші вікна/екземпляри NorvaFen та повторіть імпорт. Страховочну копію збережено.", ex);
                    }
                }
                else
                {
                    File.Move(stagedPath, targetPath);
                }

                // Sidecars are cleared again after the swap so the new file is not opened with
                // journal files left from the old one.
                SafeDelete(targetPath + "-wal");
                SafeDelete(targetPath + "-shm");
                SafeDelete(rollbackPath);
            }
            catch
            {
                try
                {
                    // Puts the previous file back only when the target is now missing, for example
                    // after a failed two-step move. A target that still exists is left as it is.
                    if (!File.Exists(targetPath) && File.Exists(rollbackPath))
                        File.Move(rollbackPath, targetPath);
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                SafeDelete(stagedPath);
            }
        }

        /// <summary>
        /// Waits until the database file can be opened with no sharing at all. Sharing or lock
        /// errors are retried up to 10 attempts with 100 ms sleeps, up to 9 sleeps or about 0.9 s
        /// in total; other errors throw at once.
        /// </summary>
        private static void DemandExclusiveRestoreAccess(string path)
        {
            if (!File.Exists(path))
                return;

            for (int attempt = 0; attempt < 10; attempt++)
            {
                SqliteConnection.ClearAllPools();
                try
                {
                    // Opening and closing at once only proves exclusive access at that moment;
                    // nothing is held afterwards.
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                    return;
                }
                catch (IOException ex)
                {
                    var code = ex.HResult & 0xFFFF;
                    // The last attempt, number 9, throws even for the retryable codes.
                    if ((code == 32 || code == 33) && attempt < 9)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    throw new IOException("Файл бази зайнятий іншою операцією або програмою. Закрийте інші вікна/екземпляри NorvaFen і повторіть імпорт. Поточну базу не замінено; страховочну копію збережено.", ex);
                }
            }
        }

        /// <summary>
        /// Missing sidecars are fine; a failed delete propagates on purpose.
        /// </summary>
        private static void DeleteRestoreSidecar(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Two-move swap used when File.Replace is unavailable: the current database goes to
        /// rollback, then staged takes its name. If the second move fails and the target is
        /// missing, the original is moved back before rethrowing.
        /// </summary>
        private static void FallbackReplace(string staged, string rollback)
        {
            File.Move(AppPaths.DatabasePath, rollback);
            try
            {
                File.Move(staged, AppPaths.DatabasePath);
            }
            catch
            {
                if (!File.Exists(AppPaths.DatabasePath))
                    File.Move(rollback, AppPaths.DatabasePath);
                throw;
            }
        }

        private void TryMirrorToNetwork(string localPath, bool allowRetrySync)
        {
            var settings = _settingsService.Load();
            if (!settings.NetworkEnabled || string.IsNullOrWhiteSpace(settings.NetworkPath)) return;
            if (!ShouldMirror(localPath)) return;

            try
            {
                var target = GetNetworkTarget(settings.NetworkPath);
                Directory.CreateDirectory(target);
                var destination = Path.Combine(target, Path.GetFileName(localPath));
                File.Copy(localPath, destination, true);
                var copied = VerifyBackupFile(destination);
                if (!string.Equals(copied, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    SafeDelete(destination);
                    throw new InvalidDataException("Мережева копія не пройшла перевірку після копіювання: " + copied);
                }
                CleanupNetwork(target);
                if (allowRetrySync) SyncPendingNetworkCopies();
            }
            catch (Exception ex)
            {
                LogBackupError("Mirror " + localPath, ex);
            }
        }

        /// <summary>
        /// Rolling and quarantine archives, under both prefixes, are kept only locally; every other
        /// name in the backup folder is copied out.
        /// </summary>
        private static bool ShouldMirror(string path)
        {
            var name = Path.GetFileName(path) ?? string.Empty;
            return !name.StartsWith("NorvaFen_ROLLING_", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("NorvaFen_QUARANTINE_", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("RetailPOS_ROLLING_", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("RetailPOS_QUARANTINE_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expands environment variables in the configured path and appends RetailPOS_Backups, so
        /// %NAME%\Copies becomes the expanded folder plus \RetailPOS_Backups. Blank input throws.
        /// </summary>
        private static string GetNetworkTarget(string configuredPath)
        {
            var expanded = Environment.ExpandEnvironmentVariables((configuredPath ?? string.Empty).Trim());
            if (expanded.Length == 0) throw new InvalidOperationException("Не вказано шлях мережевого дублювання.");
            return Path.Combine(expanded, "RetailPOS_Backups");
        }

        /// <summary>
        /// Returns the newest archive with the given prefix and today's local date that passes full
        /// verification, or null.
        /// </summary>
        private static string FindHealthyToday(string prefix)
        {
            Directory.CreateDirectory(AppPaths.BackupDirectory);
            // Matches the yyyy-MM-dd_ part that BuildArchivePath puts after the kind, so
            // "NorvaFen_AUTO_" finds only archives made today.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var datePrefix = prefix + today + "_";
            var candidates = Directory.GetFiles(AppPaths.BackupDirectory, datePrefix + "*.zip").OrderByDescending(File.GetLastWriteTime);
            foreach (var candidate in candidates)
                if (string.Equals(TryVerifyExisting(candidate), "ok", StringComparison.OrdinalIgnoreCase)) return candidate;
            return null;
        }

        /// <summary>
        /// Verifies without throwing: a failed or throwing check is logged and returned as text,
        /// and a pass is recorded as the last verified backup.
        /// </summary>
        private static string TryVerifyExisting(string path)
        {
            try
            {
                var status = VerifyBackupFile(path);
                if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
                    LogBackupError("Existing backup rejected: " + path, new InvalidDataException(status));
                else
                    RememberVerifiedBackup(path);
                return status;
            }
            catch (Exception ex)
            {
                LogBackupError("Existing backup verification failed: " + path, ex);
                // The exception message becomes the status; it never equals "ok", so callers skip
                // the file.
                return ex.Message;
            }
        }

        /// <summary>
        /// Both fields are static and shared by all instances, and every caller holds SyncRoot
        /// while they are written.
        /// </summary>
        private static void RememberVerifiedBackup(string path)
        {
            _lastVerifiedBackupPath = path;
            _lastVerifiedBackupAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Deletes leftover .retailpos-building- archives older than 24 hours from the backup
        /// folder. Younger ones may belong to a build still running, so they are kept. Every error
        /// is ignored.
        /// </summary>
        private static void CleanupStaleBuildArtifacts()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.BackupDirectory);
                foreach (var file in Directory.GetFiles(AppPaths.BackupDirectory, ".retailpos-building-*.zip"))
                {
                    try { if (DateTime.Now - File.GetLastWriteTime(file) > TimeSpan.FromHours(24)) SafeDelete(file); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the backup folder and names the archive
        /// NorvaFen_&lt;kind&gt;_yyyy-MM-dd_HH-mm-ss-fff.zip from local time. The milliseconds keep
        /// names apart, and the date part is what FindHealthyToday matches.
        /// </summary>
        private static string BuildArchivePath(string kind)
        {
            Directory.CreateDirectory(AppPaths.BackupDirectory);
            return Path.Combine(AppPaths.BackupDirectory, "NorvaFen_" + kind + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".zip");
        }

        /// <summary>
        /// Builds display info from the file: the kind comes from the name prefix, and the date and
        /// size come from the file system.
        /// </summary>
        private static BackupInfo ToInfo(string path, string integrityStatus = "Не перевірено")
        {
            var file = new FileInfo(path);
            // Legacy RetailPOS_ names are mapped to NorvaFen_ only to pick the display kind;
            // FileName keeps the name on disk.
            var normalizedName = file.Name.StartsWith("RetailPOS_", StringComparison.OrdinalIgnoreCase)
                ? "NorvaFen_" + file.Name.Substring("RetailPOS_".Length)
                : file.Name;
            // The order of tests does not matter, since no listed prefix is a prefix of another;
            // names with none of them show as "other".
            var kind = normalizedName.StartsWith("NorvaFen_AUTO_", StringComparison.OrdinalIgnoreCase) ? "Автоматична"
                : normalizedName.StartsWith("NorvaFen_ROLLING_", StringComparison.OrdinalIgnoreCase) ? "Проміжна"
                : normalizedName.StartsWith("NorvaFen_EOD_", StringComparison.OrdinalIgnoreCase) ? "Кінець дня"
                : normalizedName.StartsWith("NorvaFen_MANUAL_", StringComparison.OrdinalIgnoreCase) ? "Ручна"
                : normalizedName.StartsWith("NorvaFen_RECOVERY_", StringComparison.OrdinalIgnoreCase) ? "Після аварії"
                : normalizedName.StartsWith("NorvaFen_PRE_IMPORT_", StringComparison.OrdinalIgnoreCase) ? "Перед імпортом"
                : normalizedName.StartsWith("NorvaFen_PRE_RESET_", StringComparison.OrdinalIgnoreCase) ? "Перед очисткою"
                : normalizedName.StartsWith("NorvaFen_PRE_REPAIR_", StringComparison.OrdinalIgnoreCase) ? "Перед виправленням даних"
                : normalizedName.StartsWith("NorvaFen_PRE_NEGATIVE_STOCK_AUDIT_", StringComparison.OrdinalIgnoreCase) ? "Перед інвентаризацією від’ємних залишків"
                : normalizedName.StartsWith("NorvaFen_PRE_UNPOST_", StringComparison.OrdinalIgnoreCase) ? "Перед розпроведенням закупівлі"
                : normalizedName.StartsWith("NorvaFen_PRE_BULK_PRODUCTS_", StringComparison.OrdinalIgnoreCase) ? "Перед масовою зміною товарів"
                : normalizedName.StartsWith("NorvaFen_PRE_RESTORE_", StringComparison.OrdinalIgnoreCase) ? "Перед відновленням"
                : normalizedName.StartsWith("NorvaFen_QUARANTINE_", StringComparison.OrdinalIgnoreCase) ? "Карантин пошкодженої БД"
                : "Інша";

            // A missing file gives DateTime.MinValue and size 0, which puts it last in the
            // newest-first lists.
            return new BackupInfo
            {
                FilePath = file.FullName,
                FileName = file.Name,
                CreatedAt = file.Exists ? file.LastWriteTime : DateTime.MinValue,
                SizeBytes = file.Exists ? file.Length : 0L,
                Kind = kind,
                IntegrityStatus = integrityStatus
            };
        }

        /// <summary>
        /// Keeps the keepCount newest .zip files under prefix by last write time and deletes the
        /// rest, ignoring failures. For example, with 12 PRE_RESET archives and keepCount 10, the 2
        /// oldest are deleted.
        /// </summary>
        private static void CleanupByPrefix(string prefix, int keepCount)
        {
            foreach (var file in Directory.GetFiles(AppPaths.BackupDirectory, prefix + "*.zip")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTime)
                .ToList()
                .Skip(keepCount))
            {
                try { file.Delete(); } catch { }
            }
        }

        /// <summary>
        /// The same trimming at the network target, but for both name prefixes pooled together and
        /// with 90 kept.
        /// </summary>
        private static void CleanupNetwork(string target)
        {
            foreach (var file in Directory.GetFiles(target, "NorvaFen_*.zip").Concat(Directory.GetFiles(target, "RetailPOS_*.zip"))
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTime)
                .ToList()
                .Skip(NetworkBackupRetention))
            {
                try { file.Delete(); } catch { }
            }
        }

        /// <summary>
        /// Compares full paths without case and without trailing separators; null or blank on
        /// either side gives false, never a match.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                 Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes if present and ignores any error, so cleanup never masks the exception that
        /// caused it.
        /// </summary>
        private static void SafeDelete(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Appends a timestamped entry with the full exception text to the backup error log. A
        /// failure to write the log is ignored so logging cannot break a backup or restore.
        /// </summary>
        private static void LogBackupError(string action, Exception ex)
        {
            try
            {
                File.AppendAllText(AppPaths.BackupErrorLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + action + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }
    }
}
