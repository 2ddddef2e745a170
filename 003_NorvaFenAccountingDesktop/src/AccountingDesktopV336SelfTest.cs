/*
 * Creates seven backup files in a unique temp folder, prunes them down to five, and checks the
 * before, deleted and after counts in the returned report.
 */
using System;
using System.IO;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV336SelfTest
    {
        public static void Run()
        {
            var root = Path.Combine(Path.GetTempPath(), "norvafen-backup-retention-" + Guid.NewGuid().ToString("N"));
            var dir = Path.Combine(root, "Startup");
            Directory.CreateDirectory(dir);

            try
            {
                // Files pre-v0.330 through pre-v0.336 get write times one day apart, so their
                // order by age is unambiguous.
                for (var i = 0; i < 7; i++)
                {
                    var file = Path.Combine(dir, "pre-v0." + (330 + i).ToString() + "-x.db");
                    File.WriteAllText(file, "x");
                    File.SetLastWriteTimeUtc(file, new DateTime(2026, 8, 20 + i, 0, 0, 0, DateTimeKind.Utc));
                }

                // Prune is given the root rather than the Startup subfolder, yet it must count the
                // seven files there. Seven files with a keep limit of 5 gives 2 deleted and 5
                // left.
                var report = AccountingStartupBackupRetention.Prune(root, 5);
                if (!report.Passed || report.BeforeCount != 7 || report.DeletedCount != 2 || report.AfterCount != 5)
                {
                    throw new InvalidOperationException("Startup backup retention must keep exactly the newest requested snapshots.");
                }
            }
            finally
            {
                // Cleanup errors are swallowed, so a locked file cannot turn a passing test into a
                // failure.
                try { Directory.Delete(root, true); } catch { }
            }
        }
    }
}
