/*
 * Rules for whether a folder may hold the accounting data. It must be non-blank, not a UNC or "//"
 * network path, and not a bare volume root.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStoragePathPolicy
    {
        public static bool IsUncPath(string path)
        {
            string p = (path ?? string.Empty).Trim();
            return p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank input counts as a root, so it is rejected as a data root. Trailing separators are
        /// trimmed on both sides before a case-insensitive compare. "C:\" becomes "C:" and equals
        /// its root, so it returns true. "C:\Data" returns false.
        /// </summary>
        public static bool IsVolumeRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return true;
            string full = Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = (Path.GetPathRoot(full) ?? string.Empty)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return root.Length > 0 && string.Equals(full, root, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSafeLocalDataRoot(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && !IsUncPath(path) && !IsVolumeRoot(path);
        }
    }
}
