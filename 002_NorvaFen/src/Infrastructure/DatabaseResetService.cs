using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Replaces the working database with a clean one (account Адмін / 0000) after a checked
    /// PRE_RESET backup. Only the chief administrator may, and only while business writes are open.
    /// </summary>
    public sealed class DatabaseResetService
    {
        public BackupInfo ResetToCleanDatabase(User actor)
        {
            if (actor == null || !actor.IsSuperAdmin) throw new UnauthorizedAccessException(LocalizationService.T("Очистити базу може лише Головний адміністратор."));
            DesktopEntitlement.DemandBusinessWrite();
            BackupInfo backup = new BackupService().CreatePreResetBackup();
            string path = Database.EffectiveDatabasePath;
            SqliteConnection.ClearAllPools();
            foreach (string file in new[] { path, path + "-wal", path + "-shm" })
                if (File.Exists(file)) File.Delete(file);
            Database.Initialize();
            DatabaseHealthReport health = new DatabaseHealthService().CheckWorkingDatabase(true);
            File.AppendAllText(AppPaths.DatabaseResetLogPath, DateTime.Now.ToString("O") + " reset by #" + actor.Id + "; backup " + backup?.FilePath + "; " + health.ToDisplayText() + Environment.NewLine);
            if (!health.IsHealthy) throw new InvalidOperationException(LocalizationService.T("Нова база не пройшла перевірку") + ": " + health.IntegrityStatus);
            return backup;
        }
    }
}
