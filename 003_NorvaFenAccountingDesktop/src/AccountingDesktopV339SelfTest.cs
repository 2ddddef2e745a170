/*
 * Fills every section of a startup evidence record with passing values, renders it to text, and
 * checks that the text reports an overall pass and no recovery attention. The sections follow the
 * startup flow: paths and runtime checks, payload hashes, a pre-migration inspection, the
 * migration expectation, a skipped safety backup, two migration passes, post-migration health,
 * recovery and backup retention. The markers are found by substring, so other lines can change
 * without breaking this test.
 */
using System;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV339SelfTest
    {
        public static void Run()
        {
            // Paths and RuntimePreflight start out empty and get their single passing item further
            // down, after all sections have been assigned.
            var result = new AccountingStartupEvidence
            {
                StartedUtc = new DateTime(2026, 8, 27, 12, 0, 0, DateTimeKind.Utc),
                CompletedUtc = new DateTime(2026, 8, 27, 12, 0, 1, DateTimeKind.Utc),
                Paths = new AccountingStartupPathReport(),
                RuntimePreflight = new AccountingRuntimePreflightReport()
            };
            result.RuntimePayload = new AccountingRuntimePayloadReport { AggregateSha256 = new string('b', 64) };
            // The pre-database report is left at its defaults, yet the overall result must still
            // be PASS, so a default inspection report has to count as passing here.
            result.PreDatabase = new AccountingStartupDatabaseInspectionReport();
            result.MigrationExpectation = new AccountingStartupMigrationExpectationReport { ExpectedMigrationCount = 1, ExpectedLatestMigrationId = "x" };
            result.SafetyBackupRequired = false;
            result.SafetyBackup = new AccountingStartupSafetyBackupResult { Skipped = true };
            // Both passes report latest id x and the verification pass applies nothing, the
            // idempotent shape that the v0.337 test accepts.
            result.Migrations = new AccountingStartupMigrationVerificationReport { FirstPass = new AccountingMigrationResult { LatestMigrationId = "x" }, VerificationPass = new AccountingMigrationResult { AppliedCount = 0, LatestMigrationId = "x" } };
            // Actual and expected migration count and latest id agree, so the health section
            // matches.
            result.PostDatabase = new AccountingStartupPostMigrationHealthReport { IntegrityCheck = "ok", JournalMode = "wal", MigrationCount = 1, LatestMigrationId = "x", ExpectedMigrationCount = 1, ExpectedLatestMigrationId = "x" };
            result.Recovery = new AccountingRecoverySnapshot();
            // An AfterCount of 0 is within KeepLatest 5, so retention is within its limit.
            result.Retention = new AccountingStartupBackupRetentionReport { KeepLatest = 5, AfterCount = 0 };
            // Each list gets one required item that passed, because an empty preflight report does
            // not pass (see the v0.370 test).
            result.Paths.Items.Add(new AccountingStartupPathItem { Required = true, Passed = true });
            result.RuntimePreflight.Items.Add(new AccountingRuntimePreflightItem { Code = "SYNTHETIC", Required = true, Passed = true, Message = "ok" });
            result.RuntimePayload.Items.Add(new AccountingRuntimePayloadItem { Name = "synthetic.dll", Exists = true, SizeBytes = 1, Sha256 = new string('a', 64) });

            var text = AccountingStartupEvidenceWriter.BuildText(result);
            if (text.IndexOf("overall=PASS", StringComparison.Ordinal) < 0 || text.IndexOf("recovery_attention=false", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Startup evidence contract changed.");
            }
        }
    }
}
