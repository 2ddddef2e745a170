/*
 * Runs a headless "normal start" of the accounting app against a chosen data root and writes a
 * pass/fail text report. Parse turns command-line switches into options. Run performs the same
 * startup sequence in order: path preflight, single-instance guard, run marker, startup
 * coordinator, then marker completion. It then summarises the AccountingStartupResult and writes
 * the report through the acceptance report writer, which also yields a hash file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupSmokeOptions
    {
        public bool Enabled { get; set; }
        public string Root { get; set; }
        public string ReportPath { get; set; }
    }

    public sealed class AccountingStartupSmokeRunResult
    {
        public bool Passed { get; set; }
        public string ReportPath { get; set; }
        public string HashPath { get; set; }
    }

    public static class AccountingStartupSmokeCommandLine
    {
        /// <summary>
        /// Unknown arguments are ignored, and a repeated switch keeps its last value. Surrounding
        /// quotes are trimmed and the path is made absolute. Path.GetFullPath can throw on a
        /// malformed path, and that exception escapes Parse.
        /// </summary>
        public static AccountingStartupSmokeOptions Parse(string[] args)
        {
            var options = new AccountingStartupSmokeOptions();
            foreach (var original in args ?? new string[0])
            {
                string arg = original ?? string.Empty;
                if (string.Equals(arg, "--startup-smoke", StringComparison.OrdinalIgnoreCase))
                    options.Enabled = true;
                else if (arg.StartsWith("--startup-smoke-root=", StringComparison.OrdinalIgnoreCase))
                    options.Root = Path.GetFullPath(arg.Substring("--startup-smoke-root=".Length).Trim('"'));
                else if (arg.StartsWith("--startup-smoke-report=", StringComparison.OrdinalIgnoreCase))
                    options.ReportPath = Path.GetFullPath(arg.Substring("--startup-smoke-report=".Length).Trim('"'));
            }
            return options;
        }
    }

    public static class AccountingStartupSmokeRunner
    {
        public static AccountingStartupSmokeRunResult Run(AccountingStartupSmokeOptions options)
        {
            if (options == null || !options.Enabled) throw new InvalidOperationException("Startup smoke mode is not enabled.");
            if (string.IsNullOrWhiteSpace(options.Root)) throw new InvalidOperationException("Startup smoke root is required.");
            string root = Path.GetFullPath(options.Root);
            string db = Path.Combine(root, "Accounting.db");
            string backups = Path.Combine(root, "Backups");
            // With no report path given, the report goes to Diagnostics\startup-smoke.txt under
            // the root.
            string report = string.IsNullOrWhiteSpace(options.ReportPath) ? Path.Combine(root, "Diagnostics", "startup-smoke.txt") : Path.GetFullPath(options.ReportPath);

            AccountingSingleInstanceGuard guard = null;
            AccountingStartupRunMarkerReport marker = null;
            AccountingStartupResult result = null;
            Exception failure = null;
            try
            {
                var preflight = AccountingStartupPathPreflight.Run(root, db, backups);
                AccountingStartupPathPreflight.DemandPassed(preflight);
                // Failing to get the guard means another instance owns this root. The run fails
                // before any marker or database work.
                if (!AccountingSingleInstanceGuard.TryAcquire(root, out guard)) throw new InvalidOperationException("Startup smoke single-instance guard is already owned.");
                marker = AccountingStartupRunMarker.Begin(root, DateTime.UtcNow);
                result = AccountingStartupCoordinator.Run(root, db, backups, DateTime.UtcNow, preflight, marker.PreviousMarkerFound);
                // Clearing marker only after Complete means a failed run never completes its
                // marker, so that run stays marked as incomplete.
                AccountingStartupRunMarker.Complete(marker); marker = null;
            }
            catch (Exception ex) { failure = ex; AccountingStartupDiagnostics.TryWriteFailure(root, "STARTUP_SMOKE", ex); }
            finally { if (guard != null) guard.Dispose(); }

            var text = new StringBuilder();
            text.AppendLine("NorvaFen Accounting normal-start smoke");
            text.AppendLine("checkpoint=0.402");
            text.AppendLine("FIRST_DATABASE_CREATION: " + Bool(result != null && result.IsFirstDatabaseCreation));
            text.AppendLine("PREVIOUS_STARTUP_INCOMPLETE: " + Bool(result != null && result.PreviousStartupIncomplete));
            // -1 means the migration count is unknown because startup produced no first-pass
            // migration result.
            text.AppendLine("MIGRATIONS_APPLIED: " + ((result == null || result.Migrations == null || result.Migrations.FirstPass == null) ? "-1" : result.Migrations.FirstPass.AppliedCount.ToString(CultureInfo.InvariantCulture)));
            text.AppendLine("SAFETY_BACKUP_REQUIRED: " + Bool(result != null && result.SafetyBackupRequired));
            text.AppendLine("TEXT_EVIDENCE: " + Pass(result != null && result.Evidence != null && AccountingStartupEvidenceVerifier.Verify(result.Evidence.ReportPath, result.Evidence.HashPath)));
            text.AppendLine("JSON_EVIDENCE: " + Pass(result != null && result.EvidenceJson != null && AccountingStartupEvidenceVerifier.Verify(result.EvidenceJson.ReportPath, result.EvidenceJson.HashPath)));
            if (failure != null) text.AppendLine("ERROR: " + failure.GetBaseException().Message);
            // OVERALL requires no failure, a passing post-start database check, and both evidence
            // objects present. The Verify results only appear on their own report lines.
            bool passed = failure == null && result != null && result.PostDatabase != null && result.PostDatabase.Passed && result.Evidence != null && result.EvidenceJson != null;
            text.AppendLine("OVERALL: " + Pass(passed));
            // Exceptions from the report writer are not caught here and reach the caller.
            var written = AccountingAcceptanceReportWriter.Write(report, text.ToString());
            return new AccountingStartupSmokeRunResult { Passed = passed, ReportPath = written.ReportPath, HashPath = written.HashPath };
        }

        private static string Pass(bool value) { return value ? "PASS" : "FAIL"; }
        private static string Bool(bool value) { return value ? "true" : "false"; }
    }
}
