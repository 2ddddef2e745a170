/*
 * Holds the outcome of every startup step and turns it into a line-based text report,
 * startup-last.txt in the diagnostics folder. The caller fills an AccountingStartupEvidence with
 * each step's report as the steps run, then calls Write. Write renders the text with BuildText and
 * hands it to the acceptance report writer, then copies the paths and hash it returns into a
 * startup-specific result. Steps left null are reported as FAIL, with empty or zero detail values,
 * so a startup that stopped early still produces a report with every key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Any report may be null when its step did not run; BuildText and the JSON renderer both treat
    /// null as not passed.
    /// </summary>
    public sealed class AccountingStartupEvidence
    {
        public DateTime StartedUtc { get; set; }
        public DateTime CompletedUtc { get; set; }
        public AccountingStartupPathReport Paths { get; set; }
        public AccountingRuntimePreflightReport RuntimePreflight { get; set; }
        public AccountingRuntimePayloadReport RuntimePayload { get; set; }
        public AccountingStartupDatabaseInspectionReport PreDatabase { get; set; }
        public AccountingStartupMigrationExpectationReport MigrationExpectation { get; set; }
        /// <summary>
        /// Printed only as a detail line; it does not enter the overall verdict.
        /// </summary>
        public bool SafetyBackupRequired { get; set; }
        public AccountingStartupSafetyBackupResult SafetyBackup { get; set; }
        public AccountingStartupMigrationVerificationReport Migrations { get; set; }
        public AccountingStartupPostMigrationHealthReport PostDatabase { get; set; }
        public NorvaFen.Accounting.Core.AccountingRecoverySnapshot Recovery { get; set; }
        public AccountingStartupBackupRetentionReport Retention { get; set; }
        /// <summary>
        /// Also printed for information only; it does not change the overall verdict.
        /// </summary>
        public bool PreviousStartupIncomplete { get; set; }
    }

    public sealed class AccountingStartupEvidenceWrittenReport
    {
        public string ReportPath { get; set; }
        public string HashPath { get; set; }
        public string Sha256 { get; set; }
    }

    public static class AccountingStartupEvidenceWriter
    {
        public static AccountingStartupEvidenceWrittenReport Write(
            string dataRoot, AccountingStartupEvidence evidence)
        {
            if (evidence == null) throw new ArgumentNullException("evidence");
            string path = Path.Combine(AccountingStartupDiagnostics.DiagnosticsRoot(dataRoot), "startup-last.txt");
            // The report path, hash path and digest come back from the shared report writer and
            // are passed through unchanged.
            AccountingAcceptanceWrittenReport w = AccountingAcceptanceReportWriter.Write(path, BuildText(evidence));
            return new AccountingStartupEvidenceWrittenReport
            {
                ReportPath = w.ReportPath,
                HashPath = w.HashPath,
                Sha256 = w.Sha256
            };
        }

        /// <summary>
        /// Emits one key=value line per fact in a fixed order and ends with the overall line, the
        /// format AccountingStartupEvidenceStatus scans.
        /// </summary>
        public static string BuildText(AccountingStartupEvidence e)
        {
            if (e == null) throw new ArgumentNullException("e");
            StringBuilder b = new StringBuilder();
            b.AppendLine("NorvaFen Accounting startup evidence");
            b.AppendLine("checkpoint=0.402");
            // ToUniversalTime converts Local and Unspecified values as if they were local time and
            // leaves Utc values unchanged; the round-trip format then prints them with a Z suffix.
            b.AppendLine("started_utc=" + e.StartedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            b.AppendLine("completed_utc=" + e.CompletedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            b.AppendLine("paths=" + Pass(e.Paths != null && e.Paths.Passed));
            b.AppendLine("runtime_preflight=" + Pass(e.RuntimePreflight != null && e.RuntimePreflight.Passed));
            b.AppendLine("runtime_payload=" + Pass(e.RuntimePayload != null && e.RuntimePayload.Passed));
            // When the payload report is missing, concatenating null leaves the value empty, the
            // same output as a missing hash.
            b.AppendLine("runtime_payload_sha256=" + (e.RuntimePayload == null ? null : e.RuntimePayload.AggregateSha256 ?? string.Empty));
            b.AppendLine("pre_database=" + Pass(e.PreDatabase != null && e.PreDatabase.Passed));
            b.AppendLine("pre_database_existed=" + Bool(e.PreDatabase != null && e.PreDatabase.Exists));
            b.AppendLine("expected_migration_count=" + (e.MigrationExpectation == null ? 0 : e.MigrationExpectation.ExpectedMigrationCount));
            b.AppendLine("expected_latest_migration=" + (e.MigrationExpectation == null ? null : e.MigrationExpectation.ExpectedLatestMigrationId ?? string.Empty));
            b.AppendLine("safety_backup_required=" + Bool(e.SafetyBackupRequired));
            b.AppendLine("safety_backup=" + Pass(e.SafetyBackup != null && e.SafetyBackup.Passed));
            b.AppendLine("safety_backup_sha256=" + (e.SafetyBackup == null ? null : e.SafetyBackup.Sha256 ?? string.Empty));
            b.AppendLine("migrations=" + Pass(e.Migrations != null && e.Migrations.Passed));
            // Counts only the migrations applied by the first pass; the verification pass is
            // expected to apply none.
            b.AppendLine("migrations_applied=" + (e.Migrations == null || e.Migrations.FirstPass == null ? 0 : e.Migrations.FirstPass.AppliedCount));
            b.AppendLine("migration_verification_executed=" + Bool(e.Migrations != null && e.Migrations.VerificationExecuted));
            b.AppendLine("post_database=" + Pass(e.PostDatabase != null && e.PostDatabase.Passed));
            b.AppendLine("integrity=" + (e.PostDatabase == null ? null : e.PostDatabase.IntegrityCheck ?? string.Empty));
            b.AppendLine("foreign_key_violations=" + (e.PostDatabase == null ? 0 : e.PostDatabase.ForeignKeyViolationCount));
            b.AppendLine("migration_count=" + (e.PostDatabase == null ? 0 : e.PostDatabase.MigrationCount));
            b.AppendLine("latest_migration=" + (e.PostDatabase == null ? null : e.PostDatabase.LatestMigrationId ?? string.Empty));
            b.AppendLine("recovery_attention=" + Bool(e.Recovery != null && e.Recovery.HasAttention));
            b.AppendLine("retention=" + Pass(e.Retention != null && e.Retention.Passed));
            b.AppendLine("previous_startup_incomplete=" + Bool(e.PreviousStartupIncomplete));
            // Same conjunction as the JSON renderer. A backup that was not required still needs a
            // SafetyBackup result that passed, and Recovery only has to be present.
            bool overall =
                e.Paths != null && e.Paths.Passed &&
                e.RuntimePreflight != null && e.RuntimePreflight.Passed &&
                e.RuntimePayload != null && e.RuntimePayload.Passed &&
                e.PreDatabase != null && e.PreDatabase.Passed &&
                e.MigrationExpectation != null && e.MigrationExpectation.Passed &&
                e.SafetyBackup != null && e.SafetyBackup.Passed &&
                e.Migrations != null && e.Migrations.Passed &&
                e.PostDatabase != null && e.PostDatabase.Passed &&
                e.Recovery != null && e.Retention != null && e.Retention.Passed;
            b.AppendLine("overall=" + Pass(overall));
            return b.ToString();
        }
        
        /// <summary>
        /// These fixed tokens are what IsOverallPass looks for, so changing them changes how saved
        /// reports are read back.
        /// </summary>
        private static string Pass(bool value) { return value ? "PASS" : "FAIL"; }
        private static string Bool(bool value) { return value ? "true" : "false"; }
    }
}
