/*
 * Checks that database setup repeats exactly. A database is fingerprinted by its schema and
 * migration manifests, then a second, shadow database is built in the same work root and the two
 * fingerprints are compared. Capture produces a fingerprint and the static Passed judges one on
 * its own. AccountingAcceptanceDeterminism.Run combines a fresh shadow runtime, its acceptance
 * report and SameFingerprint into a report whose Passed needs all three to hold.
 */
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingAcceptanceDatabaseFingerprint
    {
        /// <summary>
        /// The counts are the numbers of manifest rows read, while the hashes come from each
        /// service's Fingerprint call. The checkpoint is only a label copied into the result.
        /// </summary>
        public static ReleaseCandidateDatabaseFingerprint Capture(IAccountingConnectionFactory connections, string checkpoint)
        {
            if (connections == null)
            {
                throw new ArgumentNullException("connections");
            }

            SqliteReleaseCandidateSchemaManifestService schemaService =
                new SqliteReleaseCandidateSchemaManifestService(connections);
            SqliteReleaseCandidateMigrationManifestService migrationService =
                new SqliteReleaseCandidateMigrationManifestService(connections);

            System.Collections.Generic.IList<Tuple<string, string, string>> schemaRows = schemaService.Read();
            System.Collections.Generic.IList<Tuple<string, string>> migrationRows = migrationService.Read();

            return new ReleaseCandidateDatabaseFingerprint
            {
                Checkpoint = checkpoint,
                SchemaSha256 = schemaService.Fingerprint(),
                MigrationSha256 = migrationService.Fingerprint(),
                SchemaObjectCount = schemaRows.Count,
                MigrationCount = migrationRows.Count
            };
        }

        /// <summary>
        /// Passes only if the value is non-null, carries exactly the expected checkpoint (ordinal,
        /// so case matters), has at least one schema object and one migration, and both hashes pass
        /// IsSha256.
        /// </summary>
        public static bool Passed(ReleaseCandidateDatabaseFingerprint value, string checkpoint)
        {
            return value != null &&
                string.Equals(value.Checkpoint, checkpoint, StringComparison.Ordinal) &&
                value.SchemaObjectCount > 0 &&
                value.MigrationCount > 0 &&
                AccountingRuntimePayloadInspector.IsSha256(value.SchemaSha256) &&
                AccountingRuntimePayloadInspector.IsSha256(value.MigrationSha256);
        }
    }

    public sealed class AccountingAcceptanceDeterminismReport
    {
        public string ShadowDatabasePath { get; set; }
        public AccountingDatabaseAcceptanceReport ShadowDatabase { get; set; }
        public ReleaseCandidateDatabaseFingerprint ShadowFingerprint { get; set; }
        public bool FingerprintsMatch { get; set; }

        public bool Passed
        {
            get
            {
                // Judged against the fixed label "0.402", the same one Run passes to Capture, so a
                // shadow fingerprint taken under any other label fails here.
                return ShadowDatabase != null &&
                    ShadowDatabase.Passed &&
                    AccountingAcceptanceDatabaseFingerprint.Passed(ShadowFingerprint, "0.402") &&
                    FingerprintsMatch;
            }
        }
    }

    public static class AccountingAcceptanceDeterminism
    {
        public static AccountingAcceptanceDeterminismReport Run(
            string workRoot,
            ReleaseCandidateDatabaseFingerprint primary,
            DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(workRoot))
            {
                throw new ArgumentException("Acceptance work root is required.", "workRoot");
            }

            // The shadow file sits in workRoot beside the primary database, so it goes with that
            // directory when cleanup deletes it.
            string shadowPath = Path.Combine(workRoot, "Accounting-Acceptance-Shadow.db");
            // A separate runtime is composed over the shadow path, so its migrations and
            // acceptance checks run against a separate file from the primary one.
            AccountingRuntimeComposition runtime = AccountingRuntimeComposition.Create(shadowPath);
            AccountingDatabaseAcceptanceReport shadow = runtime.DatabaseAcceptance.Run(utcNow);
            ReleaseCandidateDatabaseFingerprint fingerprint = AccountingAcceptanceDatabaseFingerprint.Capture(runtime.Connections, "0.402");
            return new AccountingAcceptanceDeterminismReport
            {
                ShadowDatabasePath = shadowPath,
                ShadowDatabase = shadow,
                ShadowFingerprint = fingerprint,
                FingerprintsMatch = SameFingerprint(primary, fingerprint)
            };
        }

        public static bool SameFingerprint(ReleaseCandidateDatabaseFingerprint first, ReleaseCandidateDatabaseFingerprint second)
        {
            // A null on either side means no match, so a missing primary fingerprint makes
            // determinism fail.
            if (first == null || second == null)
            {
                return false;
            }

            // Checkpoints are not compared. Two fingerprints match when both counts and both
            // hashes are equal, with hashes compared ordinally.
            return first.SchemaObjectCount == second.SchemaObjectCount &&
                first.MigrationCount == second.MigrationCount &&
                string.Equals(first.SchemaSha256, second.SchemaSha256, StringComparison.Ordinal) &&
                string.Equals(first.MigrationSha256, second.MigrationSha256, StringComparison.Ordinal);
        }
    }
}
