/*
 * Builds an acceptance gate result entirely in memory from sub-reports that should all count as
 * green, asserts that it reports Passed with no failure codes, then asserts that the build
 * checkpoint is at least 0.330. The green values are one required preflight item that passed, one
 * existing payload item, a database report whose second migration pass applied nothing, two
 * identical fingerprints and a cleanup report marked passed. No migration runs, no payload file is
 * read and no database is written.
 */
using System;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Fixture-only v0.330 checks. It intentionally does not run migrations,
    /// read installed payload files or write to an operator database.
    /// </summary>
    public static class AccountingDesktopV330SelfTest
    {
        public static void Run()
        {
            // One required item that passed is needed, because a preflight report with no items
            // does not pass (see the v0.370 test).
            var preflight = new AccountingRuntimePreflightReport();
            preflight.Items.Add(new AccountingRuntimePreflightItem { Code = "SYNTHETIC", Required = true, Passed = true, Message = "ok" });

            var payload = new AccountingRuntimePayloadReport { AggregateSha256 = new string('a', 64) };
            payload.Items.Add(new AccountingRuntimePayloadItem { Name = "synthetic", Exists = true, SizeBytes = 1, Sha256 = new string('b', 64) });

            // The first pass applied one migration and the second applied none, the shape of a
            // repeated run that changed nothing, with integrity ok and zero foreign key
            // violations.
            var db = new AccountingDatabaseAcceptanceReport
            {
                FirstPassApplied = 1,
                SecondPassApplied = 0,
                MigrationHistoryCount = 1,
                IntegrityCheck = "ok",
                ForeignKeyViolationCount = 0,
                JournalMode = "wal"
            };

            var fp1 = new ReleaseCandidateDatabaseFingerprint
            {
                Checkpoint = "0.402",
                SchemaObjectCount = 1,
                MigrationCount = 1,
                SchemaSha256 = new string('c', 64),
                MigrationSha256 = new string('d', 64)
            };
            // fp2 repeats every field of fp1, so the shadow fingerprint in the determinism report
            // agrees with the primary one, matching FingerprintsMatch = true.
            var fp2 = new ReleaseCandidateDatabaseFingerprint
            {
                Checkpoint = "0.402",
                SchemaObjectCount = 1,
                MigrationCount = 1,
                SchemaSha256 = new string('c', 64),
                MigrationSha256 = new string('d', 64)
            };

            var determinism = new AccountingAcceptanceDeterminismReport
            {
                ShadowDatabase = db,
                ShadowFingerprint = fp2,
                FingerprintsMatch = true
            };

            var suite = new AccountingSelfTestSuiteReport();
            suite.Results.Add(new AccountingSelfTestResult { Id = "synthetic", Passed = true });

            // The same db object feeds both Database and the determinism shadow, so both views
            // carry identical values.
            var result = new AccountingWindowsAcceptanceGateResult
            {
                Preflight = preflight,
                Payload = payload,
                Database = db,
                Fingerprint = fp1,
                Determinism = determinism,
                Recovery = new AccountingRecoverySnapshot(),
                SelfTests = suite,
                Cleanup = new AccountingAcceptanceCleanupReport { Passed = true },
                VersionMatchesCheckpoint = true
            };

            // Both conditions are checked, so a gate that sets Passed while still listing failure
            // codes is caught, and so is the reverse.
            if (!result.Passed || result.FailureCodes().Count != 0)
            {
                throw new InvalidOperationException("Synthetic all-green v0.330 RC gate must pass with no failure codes.");
            }

            // Ties this test to builds whose checkpoint is at or past 0.330.
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.330"))
            {
                throw new InvalidOperationException("Current checkpoint must include the v0.330 RC gate.");
            }
        }
    }
}
