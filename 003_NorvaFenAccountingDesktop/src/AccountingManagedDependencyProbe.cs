using System;
using System.IO;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingManagedDependencyProbeOptions
    {
        public bool Enabled { get; set; }
        public string ReportPath { get; set; }
    }

    public sealed class AccountingManagedDependencyProbeResult
    {
        public bool Passed { get; set; }
        public string ReportPath { get; set; }
        public string HashPath { get; set; }
        public AccountingManagedDependencyClosureReport Closure { get; set; }
    }

    public static class AccountingManagedDependencyProbeCommandLine
    {
        /// <summary>Same rules as the other modes: unknown arguments are ignored, the last value wins.</summary>
        public static AccountingManagedDependencyProbeOptions Parse(string[] args)
        {
            var options = new AccountingManagedDependencyProbeOptions();
            foreach (string raw in args ?? new string[0])
            {
                string arg = raw ?? string.Empty;
                if (string.Equals(arg, "--dependency-probe", StringComparison.OrdinalIgnoreCase))
                    options.Enabled = true;
                else if (arg.StartsWith("--dependency-probe-report=", StringComparison.OrdinalIgnoreCase))
                    options.ReportPath = Path.GetFullPath(arg.Substring("--dependency-probe-report=".Length).Trim('"'));
            }
            return options;
        }
    }

    /// <summary>
    /// Inspects the managed dependency closure of the program folder and writes a hashed text
    /// report; it touches no data root.
    /// </summary>
    public static class AccountingManagedDependencyProbeRunner
    {
        public static AccountingManagedDependencyProbeResult Run(AccountingManagedDependencyProbeOptions options)
        {
            if (options == null || !options.Enabled) throw new InvalidOperationException("Dependency probe mode is not enabled.");
            string report = string.IsNullOrWhiteSpace(options.ReportPath)
                ? Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-DependencyProbe", "dependency-probe.txt")
                : Path.GetFullPath(options.ReportPath);
            AccountingManagedDependencyClosureReport closure = null;
            Exception failure = null;
            try { closure = AccountingManagedDependencyClosure.Inspect(AppDomain.CurrentDomain.BaseDirectory); }
            catch (Exception ex) { failure = ex; }

            var text = new StringBuilder();
            text.AppendLine("NorvaFen Accounting managed dependency probe");
            text.AppendLine("checkpoint=0.402");
            text.AppendLine("base directory: " + AppDomain.CurrentDomain.BaseDirectory);
            if (closure != null)
            {
                text.AppendLine("REFERENCES: " + closure.References.Count.ToString());
                text.AppendLine("UNRESOLVED: " + closure.UnresolvedCount.ToString());
                foreach (AccountingManagedDependencyReference item in closure.References)
                    text.AppendLine("- " + item.Referrer + " -> " + item.Reference + ": " + (item.Resolved ? "PASS" : "FAIL") + " — " + item.Resolver + (item.ResolvedPath == null ? string.Empty : " " + item.ResolvedPath));
            }
            if (failure != null) text.AppendLine("ERROR: " + failure.GetBaseException().Message);
            bool passed = failure == null && closure.Passed;
            text.AppendLine("OVERALL: " + (passed ? "PASS" : "FAIL"));
            AccountingAcceptanceWrittenReport written = AccountingAcceptanceReportWriter.Write(report, text.ToString());
            return new AccountingManagedDependencyProbeResult { Passed = passed, ReportPath = written.ReportPath, HashPath = written.HashPath, Closure = closure };
        }
    }
}
