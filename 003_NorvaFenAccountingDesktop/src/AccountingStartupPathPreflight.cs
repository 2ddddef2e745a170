/*
 * Checks that the data root, the database file and the backup folder are usable before the
 * database is touched. Run resolves the three paths to absolute form, then records one required
 * item per check: containment in the data root, the database file name, a local non-UNC root that
 * is not a volume root, write probes on both folders, and at least 256 MiB free. Once the paths
 * resolve, every later check runs even if an earlier one fails, so the report lists every problem.
 * DemandPassed turns a failing report into an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupPathItem
    {
        public string Code { get; set; }
        public bool Required { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }
    }

    public sealed class AccountingStartupPathReport
    {
        public string DataRoot { get; set; }
        public string DatabasePath { get; set; }
        public string BackupRoot { get; set; }
        /// <summary>
        /// Created in the constructor, so it is never null.
        /// </summary>
        public List<AccountingStartupPathItem> Items { get; private set; }

        public bool Passed
        {
            get
            {
                // An empty list counts as failed; in a non-empty report, only Required items that
                // failed can fail it.
                if (Items.Count == 0) return false;
                foreach (AccountingStartupPathItem i in Items) if (i.Required && !i.Passed) return false;
                return true;
            }
        }

        public AccountingStartupPathReport() { Items = new List<AccountingStartupPathItem>(); }
    }

    public static class AccountingStartupPathPreflight
    {
        public static AccountingStartupPathReport Run(string dataRoot, string databasePath, string backupRoot)
        {
            var report = new AccountingStartupPathReport();
            try
            {
                // A null or blank path becomes an empty string, which Path.GetFullPath rejects;
                // the catch then ends the run with a single failed item.
                report.DataRoot = Path.GetFullPath((dataRoot ?? string.Empty).Trim());
                report.DatabasePath = Path.GetFullPath((databasePath ?? string.Empty).Trim());
                report.BackupRoot = Path.GetFullPath((backupRoot ?? string.Empty).Trim());
                Add(report, "PATHS_ABSOLUTE", true, true, "Accounting paths resolved to absolute paths.");
            }
            catch (Exception ex) { Add(report, "PATHS_ABSOLUTE", true, false, "Accounting paths are invalid: " + ex.Message); return report; }
            Add(report, "DATABASE_IN_DATA_ROOT", true, IsWithinRoot(report.DataRoot, report.DatabasePath), "Accounting.db is inside the accounting data root.");
            Add(report, "BACKUPS_IN_DATA_ROOT", true, IsWithinRoot(report.DataRoot, report.BackupRoot), "Backup directory is inside the accounting data root.");
            Add(report, "DATABASE_FILE_NAME", true, string.Equals(Path.GetFileName(report.DatabasePath), "Accounting.db", StringComparison.OrdinalIgnoreCase), "Database file name is Accounting.db.");
            Add(report, "DATA_ROOT_LOCAL", true, !AccountingStoragePathPolicy.IsUncPath(report.DataRoot), "Accounting data root is local; network/UNC SQLite storage is not used.");
            Add(report, "DATA_ROOT_NOT_VOLUME_ROOT", true, !AccountingStoragePathPolicy.IsVolumeRoot(report.DataRoot), "Accounting data root is not the root of a Windows volume.");
            ProbeDirectory(report, "DATA_ROOT_WRITE", report.DataRoot);
            ProbeDirectory(report, "BACKUP_ROOT_WRITE", report.BackupRoot);
            // 256 MiB is 268,435,456 bytes.
            AccountingStorageCapacityReport capacity = AccountingStorageCapacityProbe.Probe(report.DataRoot, 256L * 1024L * 1024L);
            Add(report, "DATA_ROOT_FREE_SPACE", true, capacity.Passed,
                capacity.Passed ? "Accounting data volume has at least 256 MiB free." : (capacity.Error ?? "Accounting data volume capacity check failed."));
            return report;
        }

        public static void DemandPassed(AccountingStartupPathReport report)
        {
            // A null report fails the same way as a failing one.
            if (report == null || !report.Passed) throw new InvalidOperationException("Accounting startup path preflight failed.");
        }

        public static bool IsWithinRoot(string root, string candidate)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(candidate)) return false;
            // The appended separator prevents prefix matches. With root C:\Data,
            // C:\Data2\Accounting.db fails while C:\Data\Accounting.db passes, and the root itself
            // does not count as inside itself.
            string normalizedRoot = Path.GetFullPath(root.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Path.GetFullPath(candidate.Trim()).StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static void ProbeDirectory(AccountingStartupPathReport report, string code, string directory)
        {
            // Creates the folder if needed, then writes and deletes a uniquely named file, so the
            // check shows that a write actually succeeds, not just that the folder exists.
            try { Directory.CreateDirectory(directory); string probe = Path.Combine(directory, ".startup-write-probe-" + Guid.NewGuid().ToString("N")); File.WriteAllText(probe, "ok"); File.Delete(probe); Add(report, code, true, true, directory + " is writable."); }
            catch (Exception ex) { Add(report, code, true, false, directory + " is not writable: " + ex.Message); }
        }

        private static void Add(AccountingStartupPathReport report, string code, bool required, bool passed, string message)
        {
            report.Items.Add(new AccountingStartupPathItem { Code = code, Required = required, Passed = passed, Message = message });
        }
    }
}
