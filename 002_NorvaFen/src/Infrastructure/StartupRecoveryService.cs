/*
 * Detects whether the previous run ended cleanly and checks the working database before anything
 * opens it. BeginSession writes a marker file and EndSession deletes it, so a marker still present
 * at the next start means the last run never reached EndSession. InspectPreviousSession asks
 * DatabaseHealthService for a full check in that case and builds a message. After an unclean but
 * healthy end it takes a recovery backup. For an unhealthy database the caller can look up the
 * latest healthy backup and restore it; every step logs to a recovery file.
 */
using System;
using System.Diagnostics;
using System.IO;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class StartupRecoveryResult
    {
        public bool PreviousSessionWasUnclean { get; set; }
        public bool DatabaseWasHealthy { get; set; }
        public string Message { get; set; } = string.Empty;
        public DatabaseHealthReport Health { get; set; }
    }

    /// <summary>
    /// The session marker tells whether the last run ended cleanly; the database is checked
    /// (fully after an unclean end) before anything opens it, and a healthy backup can replace it.
    /// </summary>
    public sealed class StartupRecoveryService
    {
        private readonly BackupService _backups = new BackupService();

        public StartupRecoveryResult InspectPreviousSession()
        {
            // Only the marker's presence matters here; its contents are not read.
            var result = new StartupRecoveryResult { PreviousSessionWasUnclean = File.Exists(AppPaths.SessionMarkerPath) };
            result.Health = new DatabaseHealthService().CheckWorkingDatabase(result.PreviousSessionWasUnclean);
            result.DatabaseWasHealthy = result.Health.IsHealthy;
            if (!result.DatabaseWasHealthy)
            {
                // The list of broken relations is added only when the foreign-key check failed.
                result.Message = LocalizationService.T("Робоча база NorvaFen не пройшла перевірку цілісності.") + "\n" + result.Health.IntegrityStatus +
                    (result.Health.ForeignKeysOk ? string.Empty : "\n" + LocalizationService.T("Порушені зв'язки") + ": " + result.Health.ForeignKeySample);
                Log("unhealthy database: " + result.Health.ToDisplayText());
            }
            else if (result.PreviousSessionWasUnclean)
            {
                result.Message = LocalizationService.T("Попередній запуск завершився некоректно; база пройшла повну перевірку.");
                Log("unclean previous session, database healthy");
                // The safety copy is taken before this session writes anything.
                if (result.Health.Exists) _backups.CreateRecoveryBackup();
            }
            return result;
        }

        public BackupInfo FindLatestHealthyBackup()
        {
            return _backups.FindLatestHealthyBackup();
        }

        public void Restore(StartupRecoveryResult recovery, BackupInfo backup)
        {
            if (backup == null) throw new ArgumentNullException(nameof(backup));
            // The recovery result may be null; its message is flattened to one line for the log.
            Log("restore from " + backup.FilePath + " after: " + (recovery?.Message ?? string.Empty).Replace("\n", " "));
            _backups.Restore(backup.FilePath);
        }

        public void BeginSession()
        {
            // Records the process id and a round-trip timestamp for whoever reads the file.
            File.WriteAllText(AppPaths.SessionMarkerPath, Process.GetCurrentProcess().Id + " " + DateTime.Now.ToString("O"));
        }

        public void EndSession()
        {
            if (File.Exists(AppPaths.SessionMarkerPath)) File.Delete(AppPaths.SessionMarkerPath);
        }

        public void LogFatal(Exception exception)
        {
            Log("fatal: " + exception);
        }

        private static void Log(string text)
        {
            try
            {
                // All errors are swallowed so that a failed log write cannot stop startup or a
                // restore.
                File.AppendAllText(AppPaths.RecoveryLogPath, DateTime.Now.ToString("O") + " " + text + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
