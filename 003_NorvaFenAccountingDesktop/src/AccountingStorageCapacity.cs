/*
 * Measures free space on the volume that holds a given path and reports whether it meets a
 * minimum, 256 MiB by default.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStorageCapacityReport
    {
        public long MinimumBytes { get; set; }
        public long AvailableBytes { get; set; }
        public string Error { get; set; }

        public bool Passed
        {
            // Both parts are needed. Error paths leave AvailableBytes at 0, and an explicit check
            // of the numbers still fails if an Error was recorded.
            get { return string.IsNullOrWhiteSpace(Error) && AvailableBytes >= MinimumBytes; }
        }
    }

    public static class AccountingStorageCapacityProbe
    {
        public const long MinimumFreeBytes = 268435456L; // 256 MiB

        public static AccountingStorageCapacityReport Probe(string path, long minimumBytes = MinimumFreeBytes)
        {
            // A minimum below 1 byte is rejected outside the try, so this exception reaches the
            // caller instead of becoming Error.
            if (minimumBytes < 1L) throw new ArgumentOutOfRangeException("minimumBytes");
            var report = new AccountingStorageCapacityReport { MinimumBytes = minimumBytes };
            try
            {
                // Only the root of the path is used, such as "C:\" for "C:\Data\Accounting". Any
                // exception, from the path functions or DriveInfo, is stored as Error.
                string root = Path.GetPathRoot(Path.GetFullPath(path ?? string.Empty));
                if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Storage volume root is unavailable.");
                var drive = new DriveInfo(root);
                if (!drive.IsReady) throw new InvalidOperationException("Storage volume is not ready.");
                report.AvailableBytes = drive.AvailableFreeSpace;
                if (report.AvailableBytes < minimumBytes)
                    report.Error = "Accounting data volume has less than " + minimumBytes.ToString() + " bytes free.";
            }
            catch (Exception ex) { report.Error = ex.Message; }
            return report;
        }
    }
}
