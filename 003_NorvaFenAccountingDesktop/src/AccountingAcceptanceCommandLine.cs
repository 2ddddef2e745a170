/*
 * Turns process arguments into acceptance options. --acceptance and --keep-acceptance-db set
 * flags, while --report= and --acceptance-root= take a path that is stripped of surrounding quotes
 * and made absolute against the current directory. Matching ignores case, unrecognised arguments
 * are skipped, and a null array or null element is read as empty.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingAcceptanceOptions
    {
        public bool Enabled { get; set; }
        public string ReportPath { get; set; }
        public bool KeepDatabase { get; set; }
        public string AcceptanceRoot { get; set; }
    }

    public static class AccountingAcceptanceCommandLine
    {
        public static AccountingAcceptanceOptions Parse(string[] args)
        {
            AccountingAcceptanceOptions options = new AccountingAcceptanceOptions();
            foreach (string raw in args ?? new string[0])
            {
                string arg = raw ?? string.Empty;
                if (string.Equals(arg, "--acceptance", StringComparison.OrdinalIgnoreCase))
                {
                    options.Enabled = true;
                }
                else if (string.Equals(arg, "--keep-acceptance-db", StringComparison.OrdinalIgnoreCase))
                {
                    options.KeepDatabase = true;
                }
                else if (arg.StartsWith("--report=", StringComparison.OrdinalIgnoreCase))
                {
                    // A repeated option overwrites the earlier one. An empty value such as
                    // --report= makes Path.GetFullPath throw.
                    options.ReportPath = Path.GetFullPath(arg.Substring("--report=".Length).Trim('"'));
                }
                else if (arg.StartsWith("--acceptance-root=", StringComparison.OrdinalIgnoreCase))
                {
                    options.AcceptanceRoot = Path.GetFullPath(arg.Substring("--acceptance-root=".Length).Trim('"'));
                }
            }

            return options;
        }
    }
}
