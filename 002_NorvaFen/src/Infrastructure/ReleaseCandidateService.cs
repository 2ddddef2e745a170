/*
 * Runs three gates in a fixed order: runtime assemblies, full diagnostics, then fiscal queue
 * counts. Each gate goes through Gate, so one throwing check does not stop the others. After that
 * it writes the report as UTF-8 text into the export directory. If writing fails with an IO or
 * access error, the report is still returned, but with ReportPath null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;

namespace NorvaFen.Infrastructure;

/// <summary>
/// The release-candidate gate: the runtime payload loads, the full diagnostics pass, and the
/// fiscal queues hold nothing unsent or for review. Read-only; the report is saved as text.
/// </summary>
public sealed class ReleaseCandidateService
{
    public ReleaseCandidateReport Run()
    {
        // The version is the executing assembly's version; StartedAt and FinishedAt use local
        // time.
        var report = new ReleaseCandidateReport { StartedAt = DateTime.Now, ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString() };
        Gate(report, "RUNTIME", "Runtime / payload", () =>
        {
            // Each type forces its assembly to load, so a missing DLL in the payload fails here.
            var assemblies = new[] { typeof(SqliteConnection), typeof(FbConnection), typeof(Google.Protobuf.MessageParser), typeof(QRCoder.QRCodeGenerator) }.Select(x => x.Assembly.GetName());
            // This gate only passes or throws: if any of the listed assemblies cannot load,
            // touching its type throws, and Gate records a failure.
            return Check(ReleaseGateSeverity.Pass, ".NET " + Environment.Version, string.Join("; ", assemblies.Select(x => x.Name + " " + x.Version)));
        });
        Gate(report, "DIAGNOSTICS", "Повна діагностика", () =>
        {
            var diagnostics = new SystemDiagnosticsService().Run(true, true, true);
            // Any failing diagnostic fails the gate, while warnings alone make it a warning; the
            // details list only the checks that did not pass.
            var severity = diagnostics.FailureCount > 0 ? ReleaseGateSeverity.Failure : diagnostics.WarningCount > 0 ? ReleaseGateSeverity.Warning : ReleaseGateSeverity.Pass;
            return Check(severity, diagnostics.ToDisplayText(), string.Join("; ", diagnostics.Checks.Where(x => x.Severity != DiagnosticSeverity.Pass).Select(x => x.Area + ": " + x.Summary)));
        });
        Gate(report, "FISCAL_QUEUE", "Фіскальні черги", () =>
        {
            var stats = new FiscalRepository().GetQueueStats();
            // Errors or documents under review fail the release, pending documents only warn, and
            // delivered ones never affect the severity. Example: 0 errors, 0 under review and 3
            // pending gives Warning.
            var severity = stats.Errors > 0 || stats.NeedsReview > 0 ? ReleaseGateSeverity.Failure : stats.Pending > 0 ? ReleaseGateSeverity.Warning : ReleaseGateSeverity.Pass;
            return Check(severity, "очікують " + stats.Pending + " · помилки " + stats.Errors + " · на перевірці " + stats.NeedsReview + " · передано " + stats.Done, string.Empty);
        });
        report.FinishedAt = DateTime.Now;
        try
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The file name carries a timestamp down to the second, so runs in different seconds
            // get separate files.
            report.ReportPath = Path.Combine(AppPaths.ExportDirectory, "release-candidate-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            var text = new StringBuilder(report.ToDisplayText()).AppendLine().AppendLine("Version=" + report.ApplicationVersion);
            foreach (var check in report.Checks) text.AppendLine("[" + check.SeverityText + "] " + check.Code + " · " + check.Name + " · " + check.Summary + (string.IsNullOrWhiteSpace(check.Details) ? string.Empty : " · " + check.Details));
            // UTF8Encoding(false) writes the text without a byte-order mark.
            File.WriteAllText(report.ReportPath, text.ToString(), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { report.ReportPath = null; }
        return report;
    }

    private static ReleaseGateCheck Check(ReleaseGateSeverity severity, string summary, string details) => new ReleaseGateCheck { Severity = severity, Summary = summary, Details = details };

    /// <summary>
    /// A gate that throws is a failure with the exception's message; the other gates still run.
    /// </summary>
    private static void Gate(ReleaseCandidateReport report, string code, string name, Func<ReleaseGateCheck> gate)
    {
        ReleaseGateCheck check;
        try { check = gate(); }
        catch (Exception ex) { check = Check(ReleaseGateSeverity.Failure, "Перевірку не вдалося завершити.", ex.Message); }
        // Code and name are set here after the gate runs, so a gate that threw still gets its code
        // and name in the report.
        check.Code = code; check.Name = name;
        report.Checks.Add(check);
    }
}
