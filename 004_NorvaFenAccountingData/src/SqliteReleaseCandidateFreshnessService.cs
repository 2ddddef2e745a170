/*
 * Decides whether a sealed evidence pack still matches the live database. It reads the schema and
 * migration hashes of the baseline the pack points at and compares them with fingerprints
 * recomputed now by the schema and migration manifest services. Each of those services opens its
 * own connection from the same factory.
 */
using System;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseCandidateFreshnessService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteReleaseCandidateSchemaManifestService _s;

        public SqliteReleaseCandidateFreshnessService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
            _s = new SqliteReleaseCandidateSchemaManifestService(c);
        }

        /// <summary>
        /// Returns false for an unknown or unsealed pack. Otherwise it returns true only when both
        /// hashes match: the schema hash is compared ignoring letter case and the migration hash
        /// exactly. The migration fingerprint is computed only when the schema one matches.
        /// </summary>
        public bool IsFresh(long packId)
        {
            using (var c = _c.Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"SELECT b.schema_sha256,b.migration_sha256
FROM release_candidate_evidence_packs p
JOIN release_candidate_baselines b ON b.id=p.baseline_id
WHERE p.id=@id AND p.state='Sealed';";

                cmd.Parameters.AddWithValue("@id", packId);

                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        return false;
                    }

                    var schemaSha = r.GetString(0);
                    var migrationSha = r.GetString(1);

                    return string.Equals(
                               schemaSha,
                               _s.Fingerprint(),
                               StringComparison.OrdinalIgnoreCase)
                           && MigrationFingerprint(c) == migrationSha;
                }
            }
        }

        private string MigrationFingerprint(Microsoft.Data.Sqlite.SqliteConnection c)
        {
            var service = new SqliteReleaseCandidateMigrationManifestService(_c);
            return service.Fingerprint();
        }
    }
}
