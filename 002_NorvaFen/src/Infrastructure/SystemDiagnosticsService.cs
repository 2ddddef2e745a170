/*
 * Builds a read-only health report by running a fixed sequence of checks: application, disk,
 * database, backups, optional business audit, security, cloud foundation, recovery logs and
 * self-test. Each check returns a DiagnosticCheckResult with a code, area, severity, summary and
 * details. RunCheck wraps every check, so an exception becomes a Failure entry and the remaining
 * checks still run. Checks share the report only in two places: CheckApplication reads
 * ApplicationVersion, which Run sets first, and CheckDatabase writes SchemaVersion, which
 * FormatReport prints. The result is rendered as plain text of counts, sizes and statuses, and is
 * optionally saved to the export directory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure
{
    /// <summary>Read-only operational health summary. Does not expose personal/business row data.</summary>
    public sealed class SystemDiagnosticsService
    {
        /// <summary>
        /// Binary megabyte (1,048,576 bytes), used both for the severity thresholds and for
        /// FormatBytes.
        /// </summary>
        private const long OneMb = 1024L * 1024L;

        public SystemDiagnosticsReport Run(
            bool fullDatabaseCheck = true,
            bool includeBusinessAudit = true,
            bool saveTextReport = true)
        {
            // ApplicationVersion is filled in here, before any check runs, because the APP check
            // embeds it in its summary.
            var report = new SystemDiagnosticsReport
            {
                StartedAt = DateTime.Now,
                ApplicationVersion = GetApplicationVersion()
            };

            // Checks are appended in call order, and the text report lists them in that same
            // order.
            RunCheck(report, "APP", "Програма", () => CheckApplication(report));
            RunCheck(report, "DISK", "Сховище", CheckDisk);
            // Besides returning its result, this check stores the schema version on the report.
            RunCheck(report, "DATABASE", "SQLite", () => CheckDatabase(report, fullDatabaseCheck));
            RunCheck(report, "BACKUP", "Резервні копії", CheckBackups);
            // When the audit is disabled, no BUSINESS entry appears at all; it is not recorded as
            // skipped.
            if (includeBusinessAudit)
                RunCheck(report, "BUSINESS", "Бізнес-логіка", CheckBusinessLogic);
            RunCheck(report, "SECURITY", "Права / Security", CheckSecurity);
            RunCheck(report, "CLOUD", "Cloud foundation", CheckCloudFoundation);
            RunCheck(report, "RECOVERY", "Recovery / журнали", CheckRecoveryAndLogs);
            RunCheck(report, "SELFTEST", "Regression Self-Test", CheckLatestSelfTest);

            report.FinishedAt = DateTime.Now;
            // ReportPath stays unset when the text report is not saved.
            if (saveTextReport)
                report.ReportPath = SaveReport(report);
            return report;
        }

        /// <summary>
        /// Unlike Run, this defaults to the quicker database check and never writes a file.
        /// </summary>
        public string BuildSanitizedText(bool fullDatabaseCheck = false, bool includeBusinessAudit = true)
        {
            return FormatReport(Run(fullDatabaseCheck, includeBusinessAudit, saveTextReport: false));
        }

        private static DiagnosticCheckResult CheckApplication(SystemDiagnosticsReport report)
        {
            string processMode = Environment.Is64BitProcess ? "x64" : "x86";
            bool appFolder = Directory.Exists(AppDomain.CurrentDomain.BaseDirectory);
            bool dataFolder = Directory.Exists(AppPaths.DataDirectory);
            // Pass requires a 32-bit process and both folders to exist. A 64-bit process is
            // reported as Warning even when both folders are present.
            var severity = processMode == "x86" && appFolder && dataFolder
                ? DiagnosticSeverity.Pass
                : DiagnosticSeverity.Warning;

            return Result(
                "APP",
                "Програма",
                severity,
                "NorvaFen " + report.ApplicationVersion + " · process " + processMode,
                "OS=" + OneLine(Environment.OSVersion.ToString()) +
                "; OS64Bit=" + Environment.Is64BitOperatingSystem +
                "; BaseDirectoryExists=" + appFolder +
                "; DataDirectoryExists=" + dataFolder +
                "; SessionMarkerPresent=" + File.Exists(AppPaths.SessionMarkerPath));
        }

        private static DiagnosticCheckResult CheckDisk()
        {
            string root = Path.GetPathRoot(AppPaths.DataDirectory);
            // An empty root means no drive can be inspected, so the check warns instead of
            // constructing DriveInfo.
            if (string.IsNullOrWhiteSpace(root))
                return Result("DISK", "Сховище", DiagnosticSeverity.Warning, "Не вдалося визначити диск даних.", string.Empty);

            var drive = new DriveInfo(root);
            long free = drive.AvailableFreeSpace;
            long total = drive.TotalSize;
            // A total size of zero is treated as 0% free instead of dividing by zero, which then
            // counts as Failure.
            double percentFree = total <= 0 ? 0 : free * 100.0 / total;
            // Failure when under 512 MB or under 1% is free; Warning when under 2 GB or under 5%.
            // For example, 3 GB free of 100 GB is 3%, which gives Warning; 1 GB free of 500 GB is
            // 0.2%, which gives Failure.
            var severity = free < (512L * OneMb) || percentFree < 1.0
                ? DiagnosticSeverity.Failure
                : free < (2048L * OneMb) || percentFree < 5.0
                    ? DiagnosticSeverity.Warning
                    : DiagnosticSeverity.Pass;

            return Result(
                "DISK",
                "Сховище",
                severity,
                "Вільно " + FormatBytes(free) + " з " + FormatBytes(total) +
                " (" + percentFree.ToString("0.0", CultureInfo.InvariantCulture) + "%).",
                "NorvaFen не виконує автоматичне очищення робочої БД під час цієї перевірки.");
        }

        private static DiagnosticCheckResult CheckDatabase(SystemDiagnosticsReport report, bool full)
        {
            // The full flag selects integrity_check rather than quick_check, and the summary label
            // below reflects which one ran. SchemaVersion is copied before the existence test.
            var health = new DatabaseHealthService().CheckWorkingDatabase(full);
            report.SchemaVersion = health.SchemaVersion;
            if (!health.Exists)
                return Result("DATABASE", "SQLite", DiagnosticSeverity.Failure, "Робочу базу не знайдено.", string.Empty);

            var severity = health.IsHealthy ? DiagnosticSeverity.Pass : DiagnosticSeverity.Failure;
            // The WAL limit is the larger of 128 MB and twice the database size: a 100 MB database
            // allows 200 MB, a 10 MB one allows 128 MB. Exceeding it only lowers Pass to Warning;
            // an unhealthy database stays Failure.
            long suspiciousWal = Math.Max(128L * OneMb, health.DatabaseBytes * 2L);
            if (severity == DiagnosticSeverity.Pass && health.WalBytes > suspiciousWal)
                severity = DiagnosticSeverity.Warning;

            return Result(
                "DATABASE",
                "SQLite",
                severity,
                (full ? "integrity_check" : "quick_check") + "=" + OneLine(health.IntegrityStatus) +
                "; FK=" + health.ForeignKeyViolationCount +
                "; schema=" + OneLine(health.SchemaVersion) +
                "; journal=" + OneLine(health.JournalMode),
                "DB=" + FormatBytes(health.DatabaseBytes) +
                "; WAL=" + FormatBytes(health.WalBytes) +
                "; SHM=" + FormatBytes(health.ShmBytes) +
                "; pages=" + health.PageCount +
                "; freePages=" + health.FreePageCount +
                "; pageSize=" + health.PageSize);
        }

        private static DiagnosticCheckResult CheckBackups()
        {
            var backupService = new BackupService();
            // Newest first by CreatedAt, so the loop below tries the most recent copies first.
            List<BackupInfo> backups = backupService.GetBackups()
                .OrderByDescending(x => x.CreatedAt)
                .ToList();
            if (backups.Count == 0)
                return Result("BACKUP", "Резервні копії", DiagnosticSeverity.Failure, "Локальних резервних копій не знайдено.", "Backups\\Local порожня.");

            BackupInfo healthy = null;
            string lastProblem = null;
            // Verifies at most the three newest copies and stops at the first whose result is
            // "ok", compared case-insensitively. Only the latest problem message is kept; if a
            // healthy copy is found, that message belongs to a newer copy that failed.
            foreach (BackupInfo candidate in backups.Take(3))
            {
                try
                {
                    string verification = backupService.VerifyBackup(candidate.FilePath);
                    if (string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        healthy = candidate;
                        break;
                    }
                    lastProblem = candidate.FileName + ": " + OneLine(verification);
                }
                catch (Exception ex)
                {
                    // An exception from verification is recorded like a failed verification rather
                    // than aborting the whole backup check.
                    lastProblem = candidate.FileName + ": " + OneLine(ex.Message);
                }
            }

            if (healthy == null)
                return Result("BACKUP", "Резервні копії", DiagnosticSeverity.Failure, "Жодна з трьох найновіших локальних копій не пройшла перевірку.", lastProblem ?? string.Empty);

            // Age is measured from the verified copy, not from the newest file. More than 3 days
            // gives Failure and more than 30 hours gives Warning; for example, 36 hours gives
            // Warning.
            var age = DateTime.Now - healthy.CreatedAt;
            var severity = age > TimeSpan.FromDays(3) ? DiagnosticSeverity.Failure
                : age > TimeSpan.FromHours(30) ? DiagnosticSeverity.Warning
                : DiagnosticSeverity.Pass;

            return Result(
                "BACKUP",
                "Резервні копії",
                severity,
                "Остання перевірена: " + healthy.FileName + " · " + FormatAge(age) + " тому · " + healthy.SizeText,
                "Локальних копій=" + backups.Count +
                (string.IsNullOrWhiteSpace(lastProblem) ? string.Empty : "; новіший кандидат мав проблему: " + lastProblem));
        }

        private static DiagnosticCheckResult CheckBusinessLogic()
        {
            BusinessLogicAuditReport report = new BusinessLogicAuditService().CheckWorkingDatabase(false);
            if (report.IsClean)
                return Result("BUSINESS", "Бізнес-логіка", DiagnosticSeverity.Pass, "20 read-only правил: аномалій не знайдено.", string.Empty);

            // Groups issues by code, orders by frequency with ties broken by code, and keeps up to
            // 12 entries shaped "CODE=count".
            var topRules = report.Issues
                .GroupBy(x => x.Code)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Take(12)
                .Select(g => g.Key + "=" + g.Count());

            // Any critical issue gives Failure; a report that is not clean but has no critical
            // issues gives Warning.
            DiagnosticSeverity severity = report.CriticalCount > 0
                ? DiagnosticSeverity.Failure
                : DiagnosticSeverity.Warning;

            return Result(
                "BUSINESS",
                "Бізнес-логіка",
                severity,
                "Аномалій=" + report.Issues.Count + "; критичних=" + report.CriticalCount + ".",
                "Коди: " + string.Join(", ", topRules) + ". Деталі сутностей у зведений diagnostics report навмисно не включаються.");
        }

        private static DiagnosticCheckResult CheckSecurity()
        {
            HashSet<string> permissionKeys = PermissionKeys.AllKeys();
            var unknown = new HashSet<string>(StringComparer.Ordinal);
            long activeSuperAdmins;
            long superAdminRows;
            long customUsers;
            long orphanPermissions;

            // Uses its own read-only connection, which is disposed once all queries have run.
            using (var connection = OpenReadOnly())
            {
                activeSuperAdmins = ScalarLong(connection, "SELECT COUNT(*) FROM users WHERE is_super_admin=1 AND is_active=1;");
                superAdminRows = ScalarLong(connection, "SELECT COUNT(*) FROM users WHERE is_super_admin=1;");
                // Counts users whose role code is 'Custom'. Like superAdminRows, this is reported
                // only and does not affect severity.
                customUsers = ScalarLong(connection, "SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id WHERE r.code='Custom';");
                orphanPermissions = ScalarLong(connection, "SELECT COUNT(*) FROM user_permissions p LEFT JOIN users u ON u.id=p.user_id WHERE u.id IS NULL;");
                using (var command = connection.CreateCommand())
                {
                    // Only allowed grants are checked, so denied rows with unrecognised keys are
                    // ignored. DISTINCT and the HashSet each keep a key from being counted twice.
                    command.CommandText = "SELECT DISTINCT permission_key FROM user_permissions WHERE is_allowed=1;";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string key = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            if (!permissionKeys.Contains(key))
                                unknown.Add(key);
                        }
                    }
                }
            }

            // No active super admin gives Failure regardless of anything else. Orphan permission
            // rows or unknown keys give Warning.
            var severity = activeSuperAdmins == 0
                ? DiagnosticSeverity.Failure
                : orphanPermissions > 0 || unknown.Count > 0
                    ? DiagnosticSeverity.Warning
                    : DiagnosticSeverity.Pass;

            return Result(
                "SECURITY",
                "Права / Security",
                severity,
                "Активних Головних Адмінів=" + activeSuperAdmins +
                "; permission keys=" + PermissionKeys.All.Count +
                "; custom users=" + customUsers + ".",
                "SuperAdmin rows=" + superAdminRows +
                "; orphan permission rows=" + orphanPermissions +
                "; unknown permission keys=" + unknown.Count +
                (unknown.Count == 0 ? string.Empty : " (" + string.Join(",", unknown.Take(10)) + ")") +
                ". PIN/паролі не читаються.");
        }

        private static DiagnosticCheckResult CheckCloudFoundation()
        {
            var identity = new NetworkIdentityService().GetSnapshot(save: false);
            string queueError = "ok";
            // The literal "ok" marks success; any exception from queue validation replaces it with
            // the flattened message.
            try { new NorvaFen.Data.SyncRepository().ValidateLocalQueue(); }
            catch (Exception ex) { queueError = OneLine(ex.Message); }

            // All three identity ids must parse as GUIDs for the identity to count as valid.
            bool guids = Guid.TryParse(identity.CompanyGlobalId, out _) &&
                         Guid.TryParse(identity.StoreGlobalId, out _) &&
                         Guid.TryParse(identity.DeviceId, out _);
            // Both the protocol version and the contract name must equal the SyncProtocol
            // constants.
            bool protocol = identity.ProtocolVersion == SyncProtocol.ProtocolVersion &&
                            string.Equals(identity.PayloadContract, SyncProtocol.ContractName, StringComparison.Ordinal);
            bool queueOk = string.Equals(queueError, "ok", StringComparison.OrdinalIgnoreCase);
            // Failure if GUIDs, protocol, outbox capture or queue validation is wrong. Otherwise,
            // any failed or retry outbox items give Warning. Pending items alone do not lower the
            // severity.
            var severity = guids && protocol && identity.OutboxCaptureEnabled && queueOk
                ? identity.FailedOutboxCount > 0 || identity.RetryOutboxCount > 0
                    ? DiagnosticSeverity.Warning
                    : DiagnosticSeverity.Pass
                : DiagnosticSeverity.Failure;

            return Result(
                "CLOUD",
                "Cloud foundation",
                severity,
                "Transport=Disabled" +
                " · protocol=" + identity.ProtocolVersion +
                " · capture=" + (identity.OutboxCaptureEnabled ? "on" : "off") +
                " · queue=" + (queueOk ? "ok" : "invalid"),
                "identities=" + identity.IdentityCount +
                "; outbox total=" + identity.OutboxTotalCount +
                "; pending=" + identity.PendingOutboxCount +
                "; retry=" + identity.RetryOutboxCount +
                "; failed=" + identity.FailedOutboxCount +
                "; inbox=" + identity.InboxCount +
                "; identity GUIDs=" + (guids ? "ok" : "invalid") +
                (queueOk ? string.Empty : "; queueError=" + queueError));
        }

        private static DiagnosticCheckResult CheckRecoveryAndLogs()
        {
            // Creates the log directory if needed so that enumerating it does not throw on a fresh
            // install.
            Directory.CreateDirectory(AppPaths.LogDirectory);
            var crashLogs = new DirectoryInfo(AppPaths.LogDirectory)
                .GetFiles("crash-*.log")
                .OrderByDescending(x => x.LastWriteTime)
                .ToList();
            FileInfo latestCrash = crashLogs.FirstOrDefault();
            // Only the newest crash log matters here: Warning if it was written within the last 24
            // hours, however many older ones exist.
            bool recentCrash = latestCrash != null && DateTime.Now - latestCrash.LastWriteTime < TimeSpan.FromHours(24);

            // GetFiles with only a pattern searches the top directory, so logs in subfolders are
            // not summed.
            long allLogBytes = new DirectoryInfo(AppPaths.LogDirectory).GetFiles("*.log").Sum(x => x.Length);
            // SafeLength reports 0 for a missing file and -1 when the size cannot be read, so the
            // details may show -1.
            long recoveryBytes = SafeLength(AppPaths.RecoveryLogPath);
            long appBytes = SafeLength(AppPaths.ApplicationLogPath);
            long securityBytes = SafeLength(AppPaths.SecurityLogPath);

            return Result(
                "RECOVERY",
                "Recovery / журнали",
                recentCrash ? DiagnosticSeverity.Warning : DiagnosticSeverity.Pass,
                crashLogs.Count == 0
                    ? "Crash-журналів немає."
                    : "Crash-журналів=" + crashLogs.Count + "; останній=" + latestCrash.Name + " · " + FormatAge(DateTime.Now - latestCrash.LastWriteTime) + " тому.",
                "AllLogBytes=" + allLogBytes +
                "; application.log=" + appBytes +
                "; recovery.log=" + recoveryBytes +
                "; security.log=" + securityBytes +
                "; session marker active=" + File.Exists(AppPaths.SessionMarkerPath) +
                ". Вміст журналів у цей summary не копіюється.");
        }

        private static DiagnosticCheckResult CheckLatestSelfTest()
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            FileInfo latest = new DirectoryInfo(AppPaths.ExportDirectory)
                .GetFiles("self-test-*.txt")
                .OrderByDescending(x => x.LastWriteTime)
                .FirstOrDefault();
            if (latest == null)
                return Result("SELFTEST", "Regression Self-Test", DiagnosticSeverity.Warning, "Self-Test ще не запускався на цьому ПК.", "Перед Release Candidate бажано отримати PASS на Windows / Release x86.");

            // Reads at most the first 16 KB of the newest self-test file and searches that text
            // for the PASS and FAIL markers.
            string prefix = ReadPrefix(latest.FullName, 16 * 1024);
            bool pass = prefix.IndexOf("Self-test: PASS", StringComparison.OrdinalIgnoreCase) >= 0;
            bool fail = prefix.IndexOf("Self-test: FAIL", StringComparison.OrdinalIgnoreCase) >= 0;
            var age = DateTime.Now - latest.LastWriteTime;
            // A FAIL marker wins even if PASS also appears. Pass needs a PASS marker and an age of
            // at most 14 days. A stale pass, or no marker at all (including an unreadable file,
            // which yields empty text), gives Warning.
            var severity = fail
                ? DiagnosticSeverity.Failure
                : pass && age <= TimeSpan.FromDays(14)
                    ? DiagnosticSeverity.Pass
                    : DiagnosticSeverity.Warning;

            return Result(
                "SELFTEST",
                "Regression Self-Test",
                severity,
                latest.Name + " · " + (pass ? "PASS" : fail ? "FAIL" : "невідомий результат") + " · " + FormatAge(age) + " тому.",
                "Self-Test використовує лише синтетичну тимчасову SQLite-базу.");
        }

        private static void RunCheck(
            SystemDiagnosticsReport report,
            string code,
            string area,
            Func<DiagnosticCheckResult> action)
        {
            // The catch keeps one failing check from stopping the others. It records a Failure
            // under the same code and area, with the exception message flattened to one line.
            try { report.Checks.Add(action()); }
            catch (Exception ex)
            {
                report.Checks.Add(Result(
                    code,
                    area,
                    DiagnosticSeverity.Failure,
                    "Перевірку не вдалося завершити.",
                    OneLine(ex.Message)));
            }
        }

        private static DiagnosticCheckResult Result(
            string code,
            string area,
            DiagnosticSeverity severity,
            string summary,
            string details)
        {
            return new DiagnosticCheckResult
            {
                Code = code,
                Area = area,
                Severity = severity,
                Summary = summary ?? string.Empty,
                Details = details ?? string.Empty
            };
        }

        private static SqliteConnection OpenReadOnly()
        {
            // Opens the effective database path read-only, with pooling off so the connection is
            // not held in a pool after it is disposed.
            var connection = new SqliteConnection("Data Source=" + Database.EffectiveDatabasePath + ";Mode=ReadOnly;Pooling=False;Cache=Private");
            connection.Open();
            return connection;
        }

        private static long ScalarLong(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private static string SaveReport(SystemDiagnosticsReport report)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The local-time stamp has one-second resolution, so two saves within the same second
            // write to the same file name.
            string fileName = "system-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
            string path = Path.Combine(AppPaths.ExportDirectory, fileName);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, FormatReport(report), new UTF8Encoding(false));
            return path;
        }

        private static string FormatReport(SystemDiagnosticsReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("NorvaFen System Diagnostics / Pre-1.0 Health Snapshot");
            sb.AppendLine("Started=" + report.StartedAt.ToString("O"));
            sb.AppendLine("Finished=" + report.FinishedAt.ToString("O"));
            sb.AppendLine("ApplicationVersion=" + OneLine(report.ApplicationVersion));
            sb.AppendLine("SchemaVersion=" + OneLine(report.SchemaVersion));
            // Maps Failure to FAIL and Warning to WARN; any other value prints PASS.
            sb.AppendLine("Overall=" + (report.OverallSeverity == DiagnosticSeverity.Failure ? "FAIL" : report.OverallSeverity == DiagnosticSeverity.Warning ? "WARN" : "PASS"));
            sb.AppendLine("Passed=" + report.PassedCount + "; Warnings=" + report.WarningCount + "; Failures=" + report.FailureCount);
            sb.AppendLine("Privacy=aggregate diagnostics only; no PIN/password/token/secret/product/customer rows included");
            sb.AppendLine();
            foreach (DiagnosticCheckResult check in report.Checks)
            {
                sb.AppendLine("[" + check.SeverityText + "] " + check.Code + " · " + check.Area);
                // Summary and details are flattened with OneLine, so each check takes two or three
                // lines of output.
                sb.AppendLine("  " + OneLine(check.Summary));
                if (!string.IsNullOrWhiteSpace(check.Details))
                    sb.AppendLine("  " + OneLine(check.Details));
            }
            return sb.ToString();
        }

        private static string GetApplicationVersion()
        {
            // Prefers a non-blank informational version and falls back to the assembly's numeric
            // version otherwise.
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyInformationalVersionAttribute info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                return info.InformationalVersion;
            return assembly.GetName().Version.ToString();
        }

        private static string FormatBytes(long bytes)
        {
            // Binary units, choosing the largest unit that fits. For example, 1,572,864 bytes
            // becomes "1.5 MB" and 500 becomes "500 B".
            if (bytes >= 1024L * 1024L * 1024L)
                return (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= OneMb)
                return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024L)
                return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        private static string FormatAge(TimeSpan age)
        {
            // Floors to the largest whole unit: 1 day 23 hours gives 1 day and 90 minutes gives 1
            // hour. A negative age, from a future timestamp, falls to the minutes branch and is
            // clamped to 0.
            if (age.TotalDays >= 1)
                return Math.Floor(age.TotalDays).ToString("0", CultureInfo.InvariantCulture) + " дн";
            if (age.TotalHours >= 1)
                return Math.Floor(age.TotalHours).ToString("0", CultureInfo.InvariantCulture) + " год";
            return Math.Max(0, Math.Floor(age.TotalMinutes)).ToString("0", CultureInfo.InvariantCulture) + " хв";
        }

        private static long SafeLength(string path)
        {
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
            catch { return -1; }
        }

        private static string ReadPrefix(string path, int maxBytes)
        {
            try
            {
                // The share flags let the read succeed while another process has the file open for
                // writing or deletion.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    int length = (int)Math.Min(stream.Length, maxBytes);
                    var bytes = new byte[length];
                    int read = 0;
                    // Read may return fewer bytes than requested, so it loops until the prefix is
                    // filled or the stream ends early. Any exception yields an empty string.
                    while (read < length)
                    {
                        int part = stream.Read(bytes, read, length - read);
                        if (part <= 0) break;
                        read += part;
                    }
                    return Encoding.UTF8.GetString(bytes, 0, read);
                }
            }
            catch { return string.Empty; }
        }

        private static string OneLine(string value)
        {
            // Each CR and LF becomes a space before trimming, so a CRLF inside the text becomes
            // two spaces.
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
