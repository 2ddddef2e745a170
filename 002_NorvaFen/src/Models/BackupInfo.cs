/*
 * Describes one backup file. SizeText shows megabytes from 1048576 bytes up and kilobytes below,
 * e.g. 1572864 bytes gives 1.5 MB and 2048 gives 2.0 KB.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class BackupInfo
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public DateTime CreatedAt { get; set; }
        public long SizeBytes { get; set; }
        public string Kind { get; set; }
        public string IntegrityStatus { get; set; }
        public string SizeText => SizeBytes >= 1048576 ? (SizeBytes / 1048576.0).ToString("0.0") + " MB" : (SizeBytes / 1024.0).ToString("0.0") + " KB";
    }
}
