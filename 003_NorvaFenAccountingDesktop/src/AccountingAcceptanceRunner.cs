/*
 * Runs the full acceptance pass once and leaves evidence on disk. It lays out a unique run
 * directory with a disposable work folder and an evidence folder, runs each check against a
 * database in the work folder, and gathers the results into a gate result. Cleanup then decides
 * whether to delete the work folder, after which a plain-text report and a JSON summary are
 * written, each with a SHA-256 sidecar. The order matters: cleanup needs the gate's core result,
 * the overall result is read after cleanup is attached, and the JSON embeds the text report's
 * hash.
 */
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Holds the paths and hashes of everything one run produced, plus the overall result.
    /// DatabasePath is filled in whether or not cleanup deleted the file.
    /// </summary>
    public sealed class AccountingAcceptanceRunResult
    {
        public bool Passed { get; set; }
        public string ReportPath { get; set; }
        public string DatabasePath { get; set; }
        public string ReportHashPath { get; set; }
        public string ReportSha256 { get; set; }
        public string JsonPath { get; set; }
        public string JsonHashPath { get; set; }
        public string JsonSha256 { get; set; }
        public string RunRoot { get; set; }
    }

    public static class AccountingAcceptanceRunner
    {
        public static AccountingAcceptanceRunResult Run(AccountingAcceptanceOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // A UTC stamp to the second plus a GUID keeps run folders distinct, e.g.
            // run-yyyyMMdd-HHmmss-<32 hex digits>.
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // Without an explicit root, runs collect under a NorvaFen-Accounting-Acceptance folder
            // in the temp directory.
            string acceptanceRoot = string.IsNullOrWhiteSpace(options.AcceptanceRoot)
                ? Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-Acceptance")
                : Path.GetFullPath(options.AcceptanceRoot);
            Directory.CreateDirectory(acceptanceRoot);
            string runRoot = Path.Combine(acceptanceRoot, "run-" + stamp + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(runRoot);
            // Work and evidence are siblings, so deleting work during cleanup leaves the default
            // report location intact.
            string workRoot = Path.Combine(runRoot, "work");
            string evidenceRoot = Path.Combine(runRoot, "evidence");
            Directory.CreateDirectory(workRoot);
            Directory.CreateDirectory(evidenceRoot);
            string databasePath = Path.Combine(workRoot, "Accounting-Acceptance.db");
            // A --report path is used as given and may lie outside the run folder; its directory
            // is created just below.
            string reportPath = string.IsNullOrWhiteSpace(options.ReportPath)
                ? Path.Combine(evidenceRoot, "ACCEPTANCE.txt")
                : options.ReportPath;
            string reportDirectory = Path.GetDirectoryName(Path.GetFullPath(reportPath));
            if (!string.IsNullOrWhiteSpace(reportDirectory))
            {
                Directory.CreateDirectory(reportDirectory);
            }

            AccountingAcceptanceEnvironmentSnapshot environment = AccountingAcceptanceEnvironment.Capture();
            // Preflight runs on the database path before any runtime is composed over it.
            AccountingRuntimePreflightReport preflight = AccountingRuntimePreflight.Run(databasePath);
            // The payload is inspected in the directory the application was loaded from, not in
            // the run folder.
            AccountingRuntimePayloadReport payload = AccountingRuntimePayloadInspector.Inspect(AppDomain.CurrentDomain.BaseDirectory);
            AccountingRuntimeComposition runtime = AccountingRuntimeComposition.Create(databasePath);
            AccountingDatabaseAcceptanceReport database = runtime.DatabaseAcceptance.Run(DateTime.UtcNow);
            // The label "0.402" must match the one the determinism report and the text report
            // check, or the fingerprint section fails.
            ReleaseCandidateDatabaseFingerprint fingerprint = AccountingAcceptanceDatabaseFingerprint.Capture(runtime.Connections, "0.402");
            // The shadow database is built in the same work folder with a clock two seconds later
            // than now, then compared with the primary fingerprint.
            AccountingAcceptanceDeterminismReport determinism = AccountingAcceptanceDeterminism.Run(workRoot, fingerprint, DateTime.UtcNow.AddSeconds(2));
            AccountingSelfTestSuiteReport selfTests = AccountingSelfTestRunner.RunAll();
            // Self tests and recovery inspection run after both databases are built, and recovery
            // reads through the primary runtime.
            AccountingRecoverySnapshot recovery = runtime.RecoveryInspection.Inspect();
            bool versionMatches = AccountingWindowsAcceptanceGate.VersionMatches("0.402", AccountingBuildIdentity.FileVersion);
            AccountingWindowsAcceptanceGateResult gate = new AccountingWindowsAcceptanceGateResult
            {
                Preflight = preflight,
                Database = database,
                Fingerprint = fingerprint,
                Determinism = determinism,
                SelfTests = selfTests,
                Payload = payload,
                Recovery = recovery,
                VersionMatchesCheckpoint = versionMatches
            };

            // Cleanup must come after the gate is assembled, because it reads CorePassed. It must
            // also come before Passed is read below, since the gate's Cleanup is only set on the
            // next line. With --keep-acceptance-db or a failed core, the work folder stays and
            // Cleanup still reports PASS.
            AccountingAcceptanceCleanupReport cleanup = AccountingAcceptanceCleanup.Run(workRoot, gate.CorePassed, options.KeepDatabase);
            gate.Cleanup = cleanup;
            bool passed = gate.Passed;

            // The text report is built only from values already collected; nothing below reruns a
            // check.
            StringBuilder b = new StringBuilder();
            b.AppendLine("NorvaFen Accounting Windows Acceptance");
            b.AppendLine("Prepared checkpoint: 0.402");
            b.AppendLine("Assembly: " + AccountingBuildIdentity.AssemblyVersion);
            b.AppendLine("File: " + AccountingBuildIdentity.FileVersion);
            b.AppendLine("Informational: " + AccountingBuildIdentity.InformationalVersion);
            // The clock is read again here, so this time falls after all checks and cleanup.
            b.AppendLine("UTC: " + DateTime.UtcNow.ToString("o"));
            b.AppendLine("Run root: " + runRoot);
            b.AppendLine("Database: " + databasePath);
            b.AppendLine();
            b.AppendLine("ENVIRONMENT:");
            b.AppendLine("- OS: " + environment.OsVersion);
            b.AppendLine("- CLR: " + environment.ClrVersion);
            b.AppendLine("- process architecture: " + environment.ProcessArchitecture);
            b.AppendLine("- OS architecture: " + environment.OperatingSystemArchitecture);
            b.AppendLine("- processors: " + environment.ProcessorCount.ToString());
            b.AppendLine("- base directory: " + environment.BaseDirectory);
            b.AppendLine();
            b.AppendLine("PREFLIGHT: " + (preflight.Passed ? "PASS" : "FAIL"));
            // Each preflight item prints as "- code: PASS — message".
            foreach (AccountingRuntimePreflightItem item in preflight.Items)
            {
                b.AppendLine("- " + item.Code + ": " + (item.Passed ? "PASS" : "FAIL") + " — " + item.Message);
            }
            b.AppendLine();
            b.AppendLine("RUNTIME PAYLOAD: " + (payload.Passed ? "PASS" : "FAIL"));
            foreach (AccountingRuntimePayloadItem item in payload.Items)
            {
                b.AppendLine("- " + item.Name + ": " + (item.Passed ? "PASS" : "FAIL") + "; bytes=" + item.SizeBytes.ToString() + "; sha256=" + (item.Sha256 ?? string.Empty));
            }
            b.AppendLine("- aggregate sha256: " + payload.AggregateSha256);
            b.AppendLine();
            b.AppendLine("DATABASE: " + (database.Passed ? "PASS" : "FAIL"));
            b.AppendLine("- first pass applied: " + database.FirstPassApplied.ToString());
            b.AppendLine("- second pass applied: " + database.SecondPassApplied.ToString());
            b.AppendLine("- migration history: " + database.MigrationHistoryCount.ToString());
            b.AppendLine("- latest migration: " + database.LatestMigrationId);
            b.AppendLine("- integrity: " + database.IntegrityCheck);
            b.AppendLine("- foreign-key violations: " + database.ForeignKeyViolationCount.ToString());
            b.AppendLine("- journal mode: " + database.JournalMode);
            b.AppendLine();
            b.AppendLine("DATABASE FINGERPRINT: " + (AccountingAcceptanceDatabaseFingerprint.Passed(fingerprint, "0.402") ? "PASS" : "FAIL"));
            b.AppendLine("- schema objects: " + fingerprint.SchemaObjectCount.ToString());
            b.AppendLine("- migrations: " + fingerprint.MigrationCount.ToString());
            b.AppendLine("- schema sha256: " + fingerprint.SchemaSha256);
            b.AppendLine("- migration sha256: " + fingerprint.MigrationSha256);
            b.AppendLine();
            b.AppendLine("DATABASE DETERMINISM: " + (determinism.Passed ? "PASS" : "FAIL"));
            // A missing shadow report prints -1 for its pass counts.
            b.AppendLine("- shadow first pass applied: " + (determinism.ShadowDatabase == null ? -1 : determinism.ShadowDatabase.FirstPassApplied).ToString());
            b.AppendLine("- shadow second pass applied: " + (determinism.ShadowDatabase == null ? -1 : determinism.ShadowDatabase.SecondPassApplied).ToString());
            b.AppendLine("- fingerprints match: " + determinism.FingerprintsMatch.ToString());
            b.AppendLine("- shadow schema sha256: " + (determinism.ShadowFingerprint == null ? string.Empty : determinism.ShadowFingerprint.SchemaSha256));
            b.AppendLine("- shadow migration sha256: " + (determinism.ShadowFingerprint == null ? string.Empty : determinism.ShadowFingerprint.MigrationSha256));
            b.AppendLine();
            b.AppendLine("BUILD IDENTITY: " + (versionMatches ? "PASS" : "FAIL"));
            b.AppendLine("- prepared checkpoint: 0.402");
            b.AppendLine("- file version: " + AccountingBuildIdentity.FileVersion);
            b.AppendLine();
            // The text report calls an unhealthy recovery snapshot ATTENTION, while the JSON
            // recovery entry writes FAIL for the same state.
            b.AppendLine("RECOVERY SNAPSHOT: " + (!recovery.HasAttention ? "PASS" : "ATTENTION"));
            b.AppendLine("- stocktake Creating: " + recovery.StocktakeCreating.ToString());
            b.AppendLine("- stocktake PartiallyPosted: " + recovery.StocktakePartiallyPosted.ToString());
            b.AppendLine("- stocktake NeedsReview: " + recovery.StocktakeNeedsReview.ToString());
            b.AppendLine("- integration Received/Processing: " + recovery.IntegrationUnresolved.ToString());
            b.AppendLine("- integration NeedsReview: " + recovery.IntegrationNeedsReview.ToString());
            b.AppendLine();
            b.AppendLine("SELF TESTS: " + (selfTests.Passed ? "PASS" : "FAIL"));
            foreach (AccountingSelfTestResult test in selfTests.Results)
            {
                b.AppendLine("- " + test.Id + ": " + (test.Passed ? "PASS" : "FAIL") + (string.IsNullOrWhiteSpace(test.Error) ? string.Empty : " — " + test.Error));
            }
            b.AppendLine();
            b.AppendLine("CLEANUP: " + (cleanup.Passed ? "PASS" : "FAIL"));
            b.AppendLine("- attempted: " + cleanup.Attempted.ToString());
            b.AppendLine("- retained: " + cleanup.Retained.ToString());
            b.AppendLine("- message: " + cleanup.Message);
            b.AppendLine();
            System.Collections.Generic.IList<string> failureCodes = gate.FailureCodes();
            // An empty code list prints "none" here, whereas the JSON writes an empty string for
            // it.
            b.AppendLine("FAILURE CODES: " + (failureCodes.Count == 0 ? "none" : string.Join(",", failureCodes)));
            b.AppendLine("OVERALL: " + (passed ? "PASS" : "FAIL"));

            // The text report is written first because its SHA-256 is embedded in the JSON.
            AccountingAcceptanceWrittenReport due = AccountingAcceptanceReportWriter.Write(reportPath, b.ToString());
            // The JSON sits beside the text report with the extension swapped, e.g. ACCEPTANCE.txt
            // becomes ACCEPTANCE.json, and each file gets its own .sha256 sidecar.
            string jsonPath = Path.ChangeExtension(due.ReportPath, ".json");
            string json = AccountingAcceptanceJsonWriter.Render("0.402", gate, environment, due.Sha256);
            AccountingAcceptanceWrittenReport jsonDue = AccountingAcceptanceReportWriter.Write(jsonPath, json);
            // Passed was fixed before the reports were written, so a failure while publishing them
            // throws rather than changing the result.
            return new AccountingAcceptanceRunResult
            {
                Passed = passed,
                ReportPath = due.ReportPath,
                ReportHashPath = due.HashPath,
                ReportSha256 = due.Sha256,
                JsonPath = jsonDue.ReportPath,
                JsonHashPath = jsonDue.HashPath,
                JsonSha256 = jsonDue.Sha256,
                DatabasePath = databasePath,
                RunRoot = runRoot
            };
        }
    }
}
