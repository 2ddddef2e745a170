/*
 * Records an integrity proof for a checkpoint. Capture reads three facts on one connection:
 * SQLite's integrity_check result, the number of foreign_key_check rows and the count of applied
 * migrations. It then derives pass or fail, hashes a canonical text of those facts and inserts a
 * proof row of kind Integrity on a second connection. The row is stored whether the check passed
 * or failed.
 */
using System;
using System.Text;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseCandidateIntegrityProofService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteReleaseCandidateIntegrityProofService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        public ReleaseCandidateProof Capture(string checkpoint, long? user, DateTime utc)
        {
            checkpoint = ReleaseCandidatePolicy.DemandCheckpoint(checkpoint);

            string integrity;
            var fkCount = 0;
            var migrationCount = 0;

            using (var c = _c.Open())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA integrity_check;";
                    // integrity_check returns the single row ok when it finds no problems;
                    // otherwise its first row, which ExecuteScalar reads here, holds the first
                    // problem message.
                    integrity = Convert.ToString(cmd.ExecuteScalar());
                }

                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA foreign_key_check;";

                    // foreign_key_check returns one row per violating row, so the number of rows
                    // read is the number of violations, and zero rows means none.
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            fkCount++;
                        }
                    }
                }

                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT COUNT(*) FROM accounting_schema_migrations;";

                    migrationCount =
                        Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            // Passing needs integrity text ok, in any letter case, and no foreign key violations;
            // the migration count is recorded and hashed but does not affect the result.
            var passed =
                string.Equals(
                    integrity,
                    "ok",
                    StringComparison.OrdinalIgnoreCase)
                && fkCount == 0;

            // For checkpoint X on a clean database with 12 migrations, the text is X|ok|0|12|1.
            // Its SHA-256 becomes the evidence hash that Seal reads for a passed Integrity proof.
            var text =
                checkpoint + "|" +
                (integrity ?? "") + "|" +
                fkCount + "|" +
                migrationCount + "|" +
                (passed ? "1" : "0");

            string sha;

            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                sha = BitConverter.ToString(
                    hash.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }

            long id;

            using (var c = _c.Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"INSERT INTO release_candidate_proofs(
 stable_uid,checkpoint,proof_kind,passed,evidence_sha256,
 migration_count,foreign_key_violation_count,
 notes,created_at_utc,created_by_user_id)
VALUES(@u,@p,'Integrity',@ok,@h,@mc,@fk,@no,@n,@by);
SELECT last_insert_rowid();";

                cmd.Parameters.AddWithValue("@u", Guid.NewGuid().ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@p", checkpoint);
                cmd.Parameters.AddWithValue("@ok", passed ? 1 : 0);
                cmd.Parameters.AddWithValue("@h", sha);
                cmd.Parameters.AddWithValue("@mc", migrationCount);
                cmd.Parameters.AddWithValue("@fk", fkCount);
                // The raw integrity_check text is kept as the notes, so a failure's first message
                // is stored alongside the hash.
                cmd.Parameters.AddWithValue("@no", integrity);
                cmd.Parameters.AddWithValue("@n", utc.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@by", (object)user ?? DBNull.Value);

                id = Convert.ToInt64(cmd.ExecuteScalar());
            }

            return new ReleaseCandidateProof
            {
                Id = id,
                Kind = "Integrity",
                Passed = passed,
                EvidenceSha256 = sha,
                Notes = integrity
            };
        }
    }
}
