/*
 * Defines the severity scale for diagnostic checks, the result of one check, and a report that
 * derives its counts and overall verdict from the Checks list each time they are read.
 * ReleaseGateSeverity repeats the same three values as a separate enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Ok is the name the settings screen reads for Pass.
    /// </summary>
    public enum DiagnosticSeverity
    {
        Pass = 0,
        Warning = 1,
        Failure = 2,
        /// <summary>
        /// Ok shares the value 0 with Pass, so a result set to Ok compares equal to Pass and is
        /// counted as passed.
        /// </summary>
        Ok = Pass
    }

    public enum ReleaseGateSeverity
    {
        Pass = 0,
        Warning = 1,
        Failure = 2
    }

    public sealed class DiagnosticCheckResult
    {
        public string Code { get; set; }
        public string Area { get; set; }
        public DiagnosticSeverity Severity { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }
        /// <summary>
        /// Any value other than Failure or Warning, Ok included, shows as PASS.
        /// </summary>
        public string SeverityText => Severity == DiagnosticSeverity.Failure ? "FAIL" : Severity == DiagnosticSeverity.Warning ? "WARN" : "PASS";
    }

    public sealed class SystemDiagnosticsReport
    {
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public string ApplicationVersion { get; set; }
        public string SchemaVersion { get; set; }
        public string ReportPath { get; set; }
        public List<DiagnosticCheckResult> Checks { get; } = new List<DiagnosticCheckResult>();
        public int PassedCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Pass);
        public int WarningCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Warning);
        public int FailureCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Failure);
        /// <summary>
        /// The worst severity wins: 5 passes and 2 warnings give Warning, a single failure gives
        /// Failure whatever else is present, and an empty list gives Pass.
        /// </summary>
        public DiagnosticSeverity OverallSeverity => FailureCount > 0 ? DiagnosticSeverity.Failure : WarningCount > 0 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Pass;
        /// <summary>
        /// Example: WARN · Passed=5; Warnings=2; Failures=0, with the report path on a second line
        /// only when one is set.
        /// </summary>
        public string ToDisplayText() => (OverallSeverity == DiagnosticSeverity.Failure ? "FAIL" : OverallSeverity == DiagnosticSeverity.Warning ? "WARN" : "PASS")
            + " · Passed=" + PassedCount + "; Warnings=" + WarningCount + "; Failures=" + FailureCount
            + (string.IsNullOrWhiteSpace(ReportPath) ? string.Empty : Environment.NewLine + ReportPath);
    }
}
