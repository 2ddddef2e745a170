using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Live data locations of the normal start: %USERPROFILE%\NorvaFen_Accounting_Data with
    /// Accounting.db and Backups inside. NORVAFEN_ACCOUNTING_DATA_ROOT, which the client identity
    /// stores read too, moves the whole root.
    /// </summary>
    public static class AccountingAppPaths
    {
        public static string DataRoot
        {
            get
            {
                string raw = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT");
                return Path.GetFullPath(string.IsNullOrWhiteSpace(raw)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "NorvaFen_Accounting_Data")
                    : raw.Trim());
            }
        }

        public static string DatabasePath { get { return Path.Combine(DataRoot, "Accounting.db"); } }

        public static string BackupRoot { get { return Path.Combine(DataRoot, "Backups"); } }
    }
}
