/*
 * Command-line options and result type for a workspace smoke run, with an optional data root,
 * report path and PDF sample path.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingWorkspaceSmokeOptions
    {
        public bool Enabled { get; set; }
        public string RootPath { get; set; }
        public string ReportPath { get; set; }
        public string PdfSamplePath { get; set; }
    }

    public static class AccountingWorkspaceSmokeCommandLine
    {
        /// <summary>
        /// Null args give default options with Enabled false. Later switches overwrite earlier
        /// ones. Unlike the startup smoke parser, paths stay as typed and are not made absolute.
        /// </summary>
        public static AccountingWorkspaceSmokeOptions Parse(string[] args)
        {
            AccountingWorkspaceSmokeOptions options = new AccountingWorkspaceSmokeOptions();
            if (args == null) return options;
            foreach (string raw in args)
            {
                string arg = raw ?? string.Empty;
                if (string.Equals(arg, "--workspace-smoke", StringComparison.OrdinalIgnoreCase))
                    options.Enabled = true;
                else if (arg.StartsWith("--workspace-smoke-root=", StringComparison.OrdinalIgnoreCase))
                    options.RootPath = Unquote(arg.Substring("--workspace-smoke-root=".Length));
                else if (arg.StartsWith("--workspace-smoke-report=", StringComparison.OrdinalIgnoreCase))
                    options.ReportPath = Unquote(arg.Substring("--workspace-smoke-report=".Length));
                else if (arg.StartsWith("--workspace-smoke-pdf=", StringComparison.OrdinalIgnoreCase))
                    options.PdfSamplePath = Unquote(arg.Substring("--workspace-smoke-pdf=".Length));
            }
            return options;
        }

        /// <summary>
        /// Trims whitespace, then removes quotes only when both ends are quotes. "  \"C:\\a b\"  "
        /// becomes C:\a b, while a lone quote character is kept.
        /// </summary>
        private static string Unquote(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2);
            return value;
        }
    }

    public sealed class AccountingWorkspaceSmokeResult
    {
        public bool Passed { get; set; }
        public string ReportPath { get; set; }
        public string HashPath { get; set; }
    }
}
