/*
 * Holds backup-and-restore screen state: the chosen folder, the last backup result and a validated
 * restore candidate.
 */
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class BackupRestoreViewState
    {
        public string BackupDirectory { get; set; }
        public AccountingBackupResult LastBackup { get; set; }
        public AccountingBackupValidation RestoreCandidate { get; set; }

        /// <summary>
        /// False for a null candidate or a failed integrity check.
        /// </summary>
        public bool RestoreRequiresRestart { get { return RestoreCandidate != null && RestoreCandidate.IntegrityOk; } }
    }
}
