/*
 * Judges a safety backup. A skipped backup passes when it has no error; a backup that was taken
 * needs a file path, a nonzero size, a 64-character hash, integrity ok, no foreign key violations
 * and no error.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupSafetyBackupResult
    {
        public bool Skipped { get; set; }
        public string FilePath { get; set; }
        public long FileSizeBytes { get; set; }
        public string Sha256 { get; set; }
        public string IntegrityCheck { get; set; }
        public int ForeignKeyViolationCount { get; set; }
        public string Error { get; set; }

        public bool Passed
        {
            get
            {
                if (Skipped) return string.IsNullOrWhiteSpace(Error);
                return !string.IsNullOrWhiteSpace(FilePath) &&
                       FileSizeBytes > 0 &&
                       Sha256 != null && Sha256.Length == 64 &&
                       string.Equals(IntegrityCheck, "ok", StringComparison.OrdinalIgnoreCase) &&
                       ForeignKeyViolationCount == 0 &&
                       string.IsNullOrWhiteSpace(Error);
            }
        }
    }
}
