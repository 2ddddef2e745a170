/*
 * Builds a diagnostic ZIP in the export directory and appends to the application's rolling text
 * log. `CreateSupportBundle` writes several entries in sequence: a key=value environment report,
 * aggregate health, connector status, the newest self-test, a README, selected settings files and
 * the tail of each log. Most sources are wrapped so that a failure becomes an `.error.txt` entry
 * instead of aborting the bundle. After the archive is closed, `VerifySupportBundle` reopens it to
 * check for required entries and forbidden file names. `WriteOperationalLog` is independent; it
 * appends exception text and trims the log so it stays bounded.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class DiagnosticsService
    {
        /// <summary>
        /// Per-log cap inside the bundle: 512 × 1024 = 524,288 bytes, taken from the end of each
        /// file.
        /// </summary>
        private const int MaxLogBytes = 512 * 1024;

        /// <summary>
        /// Returns the full path of the finished ZIP. If verification throws, the written archive
        /// stays on disk and no path is returned.
        /// </summary>
        public string CreateSupportBundle()
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The name has one-second resolution. With `FileMode.CreateNew`, a second bundle in
            // the same second throws instead of overwriting the first.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string path = Path.Combine(AppPaths.ExportDirectory, "NorvaFen-Diagnostics-" + timestamp + ".zip");
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // `diagnostics.txt` has no try/catch here because `BuildDiagnosticsText` catches
                // its own per-section failures.
                AddText(zip, "diagnostics.txt", BuildDiagnosticsText());
                try
                {
                    AddText(zip, "system-health.txt", new SystemDiagnosticsService().BuildSanitizedText(false, true));
                }
                catch (Exception ex)
                {
                    // The error entry keeps the required health slot filled, so verification still
                    // passes when health building fails.
                    AddText(zip, "system-health.error.txt", "Could not build aggregate system health: " + OneLine(ex.Message));
                }
                try
                {
                    AddText(zip, "accounting-connector.txt", BuildAccountingConnectorText());
                }
                catch (Exception ex)
                {
                    AddText(zip, "accounting-connector.error.txt", "Could not build Accounting Connector diagnostics: " + OneLine(ex.Message));
                }
                AddLatestSelfTest(zip);
                AddText(zip, "README.txt", @"NorvaFen diagnostic bundle
=========================

This archive is intended for troubleshooting.
It DOES NOT copy retailpos.db, login-settings.txt or any file from Secrets.
system-health.txt contains aggregate PASS/WARN/FAIL state only and deliberately excludes business-row details.
accounting-connector.txt contains status, stable public identifiers and authenticated-client activity only; it excludes bearer-token material and business payloads.
The newest self-test report may be included; Self-Test uses synthetic temporary data only.
Technical logs may contain login names, document numbers, product names/codes or other text that appeared in an error message; review the ZIP before sharing it.
Log files are truncated to their newest 512 KB to keep the bundle small.
");
                AddOptionalTextFile(zip, AppPaths.AppearanceSettingsPath, "settings/appearance-settings.ini");
                // Every per-user dashboard file at the top level of the data directory is copied
                // under `settings/` with its original name.
                foreach (string dashboardSettings in Directory.GetFiles(AppPaths.DataDirectory, "dashboard-user-*.ini", SearchOption.TopDirectoryOnly))
                    AddOptionalTextFile(zip, dashboardSettings, "settings/" + Path.GetFileName(dashboardSettings));
                AddOptionalTextFile(zip, AppPaths.BackupSettingsPath, "settings/backup-settings.ini");
                AddOptionalTextFile(zip, AppPaths.CheckBoxSettingsPath, "settings/checkbox-settings.ini");
                AddOptionalTextFile(zip, AppPaths.MiniT400SettingsPath, "settings/mini-t400-settings.ini");
                if (Directory.Exists(AppPaths.LogDirectory))
                {
                    // Logs are added in case-insensitive name order, so the entry order is stable
                    // between bundles.
                    foreach (string log in Directory.GetFiles(AppPaths.LogDirectory, "*.log", SearchOption.TopDirectoryOnly).OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
                        AddLogTail(zip, log, "logs/" + Path.GetFileName(log));
                }
            }
            // Verification runs only after the `using` blocks close, so it reads a fully flushed
            // archive.
            VerifySupportBundle(path);
            return path;
        }

        /// <summary>
        /// Never throws: every failure, including directory creation and trimming, is swallowed. A
        /// null area is logged as "app" and a null exception as "unknown error".
        /// </summary>
        public static void WriteOperationalLog(string area, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogDirectory);
                string line = DateTime.Now.ToString("O") + " [" + (area ?? "app") + "] " + (ex == null ? "unknown error" : ex.ToString()) + Environment.NewLine;
                File.AppendAllText(AppPaths.ApplicationLogPath, line, Encoding.UTF8);
                // The log is trimmed after each append once it passes 4 MiB (see `TrimTextLog`).
                TrimTextLog(AppPaths.ApplicationLogPath, 4L * 1024 * 1024);
            }
            catch
            {
            }
        }

        private static string BuildDiagnosticsText()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Prefers the informational version attribute and falls back to the numeric assembly
            // version when it is absent or blank.
            string version = informationalVersion == null || string.IsNullOrWhiteSpace(informationalVersion.InformationalVersion)
                ? assembly.GetName().Version.ToString()
                : informationalVersion.InformationalVersion;
            var values = new List<string>
            {
                "GeneratedAt=" + DateTime.Now.ToString("O"),
                "NorvaFenVersion=" + version,
                "ProcessArchitecture=" + (Environment.Is64BitProcess ? "x64" : "x86"),
                "OperatingSystem=" + Environment.OSVersion?.ToString(),
                "OS64Bit=" + Environment.Is64BitOperatingSystem,
                "MachineName=" + Environment.MachineName,
                "BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory,
                "DataDirectory=" + AppPaths.DataDirectory,
                "DatabaseExists=" + File.Exists(AppPaths.DatabasePath),
                "SessionMarkerPresent=" + File.Exists(AppPaths.SessionMarkerPath)
            };
            try
            {
                // Free space is reported for the drive holding the data directory. A missing root
                // skips these lines, and an exception becomes a `DriveInfoError` line.
                string root = Path.GetPathRoot(AppPaths.DataDirectory);
                if (!string.IsNullOrWhiteSpace(root))
                {
                    var drive = new DriveInfo(root);
                    values.Add("DataDriveFreeBytes=" + drive.AvailableFreeSpace);
                    values.Add("DataDriveTotalBytes=" + drive.TotalSize);
                }
            }
            catch (Exception ex)
            {
                values.Add("DriveInfoError=" + OneLine(ex.Message));
            }

            // Database health is queried only when the database file exists. Any failure becomes
            // one `SQLiteHealthError` line, so the rest of the report is still written.
            if (File.Exists(AppPaths.DatabasePath))
            {
                try
                {
                    DatabaseHealthReport report = new DatabaseHealthService().CheckWorkingDatabase(false);
                    values.Add("DatabaseBytes=" + report.DatabaseBytes);
                    values.Add("WalBytes=" + report.WalBytes);
                    values.Add("ShmBytes=" + report.ShmBytes);
                    values.Add("SQLiteQuickCheck=" + OneLine(report.IntegrityStatus));
                    values.Add("SQLiteForeignKeyViolations=" + report.ForeignKeyViolationCount);
                    values.Add("SchemaVersion=" + OneLine(report.SchemaVersion));
                    values.Add("JournalMode=" + OneLine(report.JournalMode));
                    values.Add("PageCount=" + report.PageCount);
                    values.Add("FreePageCount=" + report.FreePageCount);
                    values.Add("PageSize=" + report.PageSize);
                }
                catch (Exception ex) { values.Add("SQLiteHealthError=" + OneLine(ex.Message)); }
            }
            try
            {
                NetworkIdentitySnapshot snapshot = new NetworkIdentityService().GetSnapshot(false);
                values.Add("NetworkSyncEnabled=" + snapshot.SyncEnabled);
                values.Add("NetworkSyncMode=" + OneLine(snapshot.SyncMode));
                values.Add("CompanyGlobalId=" + OneLine(snapshot.CompanyGlobalId));
                values.Add("StoreGlobalId=" + OneLine(snapshot.StoreGlobalId));
                values.Add("DeviceId=" + OneLine(snapshot.DeviceId));
                values.Add("SyncIdentityCount=" + snapshot.IdentityCount);
                values.Add("SyncOutboxPending=" + snapshot.PendingOutboxCount);
                values.Add("SyncOutboxFailed=" + snapshot.FailedOutboxCount);
                values.Add("SyncInboxCount=" + snapshot.InboxCount);
            }
            catch (Exception ex) { values.Add("NetworkFoundationError=" + OneLine(ex.Message)); }
            // These two flags are written unconditionally and describe what this code path never
            // adds to the bundle.
            values.Add("SecretsIncluded=false");
            values.Add("DatabaseIncluded=false");
            return string.Join(Environment.NewLine, values) + Environment.NewLine;
        }

        private static string BuildAccountingConnectorText()
        {
            // Every text value passes through `OneLine` so it cannot break the line-per-key
            // format.
            var state = new NorvaFen.Infrastructure.Accounting.AccountingConnectorLifecycleService().GetState();
            var values = new List<string>
            {
                "AccountingConnectorEnabled=" + state.Enabled,
                "AccountingConnectorConfigured=" + state.Configured,
                "AccountingConnectorAutostart=" + state.AutostartConfigured,
                "AccountingConnectorMode=" + OneLine(state.Mode),
                "AccountingConnectorEndpoint=" + OneLine(state.EndpointUrl),
                "AccountingConnectorLocalHealth=" + state.LocalHealthPassed,
                    "AccountingLanVpnSystemOwned=" + NorvaFen.Infrastructure.Accounting.AccountingLanVpnSystemProvisioner.HasOwnershipManifest,
                "GatewayInstanceId=" + OneLine(state.GatewayInstanceId),
                "SourceInstallationId=" + (state.SourceInstallationId == Guid.Empty ? string.Empty : state.SourceInstallationId.ToString("D").ToUpperInvariant()),
                "StoreGlobalId=" + OneLine(state.StoreGlobalId),
                "SchemaVersion=" + OneLine(state.SchemaVersion),
                "OutboxEventCount=" + state.OutboxEventCount,
                "OutboxMaxId=" + state.OutboxMaxId,
                "LastSuccessfulRequestAtUtc=" + OneLine(state.LastSuccessfulRequestAtUtc),
                "LastError=" + OneLine(state.LastError),
                "ProtectedSecretPresent=" + File.Exists(AppPaths.AccountingConnectorSecretsPath),
                "SecretOrTokenValueIncluded=false",
                "BusinessPayloadIncluded=false"
            };
            // A null client list is treated as empty, so the count line is still written as 0.
            var clients = state.ConnectedClients ?? new List<NorvaFen.Infrastructure.Accounting.AccountingConnectorClientActivity>();
            values.Add("AuthenticatedClientCount=" + clients.Count);
            for (int index = 0; index < clients.Count; index++)
            {
                var client = clients[index];
                // Clients are numbered from 1, so the second client's lines start with
                // "AuthenticatedClient.2.".
                string prefix = "AuthenticatedClient." + (index + 1) + ".";
                values.Add(prefix + "Id=" + OneLine(client.ClientId));
                values.Add(prefix + "Name=" + OneLine(client.DisplayName));
                values.Add(prefix + "RemoteAddress=" + OneLine(client.RemoteAddress));
                values.Add(prefix + "FirstSeenAtUtc=" + OneLine(client.FirstSeenAtUtc));
                values.Add(prefix + "LastSeenAtUtc=" + OneLine(client.LastSeenAtUtc));
                values.Add(prefix + "RequestCount=" + client.RequestCount);
            }
            return string.Join(Environment.NewLine, values) + Environment.NewLine;
        }

        /// <summary>
        /// Backslashes are converted to slashes first, so checks such as "secrets/" match entries
        /// written with either separator.
        /// </summary>
        private static void VerifySupportBundle(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var names = zip.Entries.Select(x => x.FullName.Replace('\\', '/')).ToList();
                // Either the health report or its error placeholder satisfies the health
                // requirement.
                bool hasHealth = names.Contains("system-health.txt") || names.Contains("system-health.error.txt");
                if (!names.Contains("README.txt") || !names.Contains("diagnostics.txt") || !hasHealth)
                    throw new InvalidDataException("Пакет діагностики не містить обов'язкових службових файлів.");
                foreach (string name in names)
                {
                    // Matching is case-insensitive. For example, "Logs/Credentials.log" is
                    // rejected because it contains "credentials".
                    string lower = name.ToLowerInvariant();
                    if (lower.EndsWith(".db") || lower.EndsWith(".db-wal") || lower.EndsWith(".db-shm") || lower.Contains("/secrets/") || lower.StartsWith("secrets/") ||
                        lower.EndsWith("login-settings.txt") || lower.Contains("token.dat") || lower.Contains("credentials"))
                        throw new InvalidDataException("Заборонений файл у diagnostics ZIP: " + name);
                }
            }
        }

        private static void AddLatestSelfTest(ZipArchive zip)
        {
            try
            {
                if (!Directory.Exists(AppPaths.ExportDirectory)) return;
                // Picks the `self-test-*.txt` file with the latest write time. The bundle being
                // written is a .zip file, so it never matches.
                FileInfo latest = new DirectoryInfo(AppPaths.ExportDirectory).GetFiles("self-test-*.txt").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
                if (latest != null) AddOptionalTextFile(zip, latest.FullName, "self-test/" + latest.Name);
            }
            catch (Exception ex) { AddText(zip, "self-test/error.txt", "Could not include latest self-test report: " + OneLine(ex.Message)); }
        }

        private static void AddOptionalTextFile(ZipArchive zip, string source, string entryName)
        {
            // A missing source file adds nothing. A read failure adds `entryName + ".error.txt"`
            // holding the exception message instead.
            if (!File.Exists(source)) return;
            try { AddText(zip, entryName, File.ReadAllText(source)); }
            catch (Exception ex) { AddText(zip, entryName + ".error.txt", "Could not read source file: " + ex.Message); }
        }

        private static void AddLogTail(ZipArchive zip, string source, string entryName)
        {
            try
            {
                byte[] contents;
                // Sharing ReadWrite and Delete lets the log be read while another writer holds it
                // open.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // For a 2 MB log, length is 524,288 and the seek below starts that many bytes
                    // before the end. The tail can therefore begin mid-line or mid-character,
                    // since raw bytes are copied.
                    int length = (int)Math.Min(input.Length, MaxLogBytes);
                    contents = new byte[length];
                    if (length > 0)
                    {
                        input.Seek(-length, SeekOrigin.End);
                        int offset = 0;
                        // `Read` may return fewer bytes than requested, so it loops. If the file
                        // shrinks meanwhile, the loop stops early and the unread bytes stay zero.
                        while (offset < length)
                        {
                            int read = input.Read(contents, offset, length - offset);
                            if (read <= 0) break;
                            offset += read;
                        }
                    }
                }
                using (var target = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                    target.Write(contents, 0, contents.Length);
            }
            catch (Exception ex)
            {
                AddText(zip, entryName + ".error.txt", "Could not read log: " + ex.Message);
            }
        }

        private static void AddText(ZipArchive zip, string entryName, string text)
        {
            // Writes UTF-8 without a byte order mark. Null text produces an empty entry.
            using (var target = new StreamWriter(zip.CreateEntry(entryName, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                target.Write(text ?? string.Empty);
        }

        private static string OneLine(string value)
        {
            // Each CR and LF becomes a space before trimming, so "a\r\nb" becomes "a  b".
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// When the file exceeds `maxBytes`, only its newest half is kept. For example, with a 4
        /// MiB limit a 4.1 MiB log is rewritten as its last 2 MiB. Errors are swallowed, leaving
        /// the file unchanged.
        /// </summary>
        private static void TrimTextLog(string path, long maxBytes)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists || file.Length <= maxBytes) return;
                // The cap at `int.MaxValue` keeps the cast and the buffer size valid for very
                // large limits.
                int keepBytes = (int)Math.Min(maxBytes / 2, int.MaxValue);
                byte[] contents = new byte[keepBytes];
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    input.Seek(-keepBytes, SeekOrigin.End);
                    int offset = 0;
                    while (offset < keepBytes)
                    {
                        int read = input.Read(contents, offset, keepBytes - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                }
                File.WriteAllBytes(path, contents);
            }
            catch
            {
            }
        }
    }
}
