/*
 * Holds the result of a release readiness run. Each gate check carries a severity, and the report
 * collects the checks, derives the pass, warning and failure counts from them and renders a
 * one-line status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure;

public sealed class ReleaseGateCheck
{
    public string Code { get; set; }
    public string Name { get; set; }
    public ReleaseGateSeverity Severity { get; set; }
    public string Summary { get; set; }
    public string Details { get; set; }
    /// <summary>
    /// Any severity other than Failure or Warning shows as PASS.
    /// </summary>
    public string SeverityText
    {
        get
        {
            return Severity == ReleaseGateSeverity.Failure ? "FAIL"
                : Severity == ReleaseGateSeverity.Warning ? "WARN" : "PASS";
        }
    }
}

public sealed class ReleaseCandidateReport
{
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public string ApplicationVersion { get; set; }
    public string ReportPath { get; set; }
    public List<ReleaseGateCheck> Checks { get; } = new List<ReleaseGateCheck>();
    /// <summary>
    /// The counts are recomputed from Checks on every access, so they always reflect the current
    /// list.
    /// </summary>
    public int FailureCount { get { return Checks.Count(x => x.Severity == ReleaseGateSeverity.Failure); } }
    public int WarningCount { get { return Checks.Count(x => x.Severity == ReleaseGateSeverity.Warning); } }
    public int PassedCount { get { return Checks.Count(x => x.Severity == ReleaseGateSeverity.Pass); } }
    /// <summary>Ready means all blocking gates passed; warnings remain operator-visible.</summary>
    public bool Ready { get { return FailureCount == 0; } }
    public string ToDisplayText()
    {
        // The state ignores warnings when a failure exists: 0 failures with 2 warnings gives
        // "READY WITH WARNINGS", and any failure gives "NOT READY".
        var state = Ready ? (WarningCount > 0 ? "READY WITH WARNINGS" : "READY") : "NOT READY";
        // The duration is shown in seconds to one decimal with the invariant culture, so a run
        // lasting 12.34 s shows "12.3".
        var duration = (FinishedAt - StartedAt).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        return "RC gate: " + state + " · PASS " + PassedCount + " · WARN " + WarningCount +
            " · FAIL " + FailureCount + " · " + duration + " с";
    }
}
