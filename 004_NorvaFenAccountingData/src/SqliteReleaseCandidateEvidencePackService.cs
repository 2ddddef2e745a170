/*
 * Seals a release-candidate evidence pack and builds an export manifest from a sealed one. Seal
 * works inside one transaction: it reads a sealed baseline's schema and migration hashes and,
 * through ProofSha, the evidence hashes of three passed proofs. It lists them, plus an optional
 * readiness hash, as kind|key|hash items and hashes a canonical text of those items. It then
 * inserts the pack as Draft, inserts the items and flips the pack to Sealed before committing. The
 * manifest service reads only a Sealed pack and hashes a two-line text of its checkpoint and pack
 * hash.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseCandidateEvidencePackService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteReleaseCandidateEvidencePackService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// Each id must point at a row for this same checkpoint. The baseline must be Sealed, and
        /// each proof must have passed and have the matching kind; otherwise
        /// InvalidOperationException is thrown before anything is written. A blank readinessSha
        /// counts as absent and adds no item.
        /// </summary>
        public ReleaseCandidateEvidencePack Seal(
            string checkpoint,
            long baseline,
            long backup,
            long restore,
            long integrity,
            string readinessSha,
            long? user,
            DateTime utc)
        {
            // The value returned by the policy replaces the argument, so the lookups, the hashed
            // text and the stored row all use the same form.
            checkpoint = ReleaseCandidatePolicy.DemandCheckpoint(checkpoint);
            readinessSha = string.IsNullOrWhiteSpace(readinessSha)
                ? null
                : ReleaseCandidatePolicy.DemandSha(readinessSha);

            // Reads and writes share this transaction. If any step throws, Commit is never reached
            // and disposing the transaction discards the Draft row and its items.
            using (var c = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                string schema;
                string migration;

                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"SELECT schema_sha256,migration_sha256
FROM release_candidate_baselines
WHERE id=@i AND checkpoint=@p AND state='Sealed';";
                    cmd.Parameters.AddWithValue("@i", baseline);
                    cmd.Parameters.AddWithValue("@p", checkpoint);

                    using (var r = cmd.ExecuteReader())
                    {
                        // No row means the id is unknown, belongs to another checkpoint or is not
                        // Sealed; all three cases give the same error.
                        if (!r.Read())
                        {
                            throw new InvalidOperationException(
                                "Sealed RC baseline not found.");
                        }

                        schema = r.GetString(0);
                        migration = r.GetString(1);
                    }
                }

                var backupSha = ProofSha(c, tx, backup, checkpoint, "Backup");
                var restoreSha = ProofSha(c, tx, restore, checkpoint, "RestoreCandidate");
                var integritySha = ProofSha(c, tx, integrity, checkpoint, "Integrity");

                // The order of this list is part of the pack hash, so reordering or renaming an
                // entry changes packSha for the same evidence.
                var items = new List<Tuple<string, string, string>>
                {
                    Tuple.Create("Baseline", "schema", schema),
                    Tuple.Create("Baseline", "migrations", migration),
                    Tuple.Create("Proof", "backup", backupSha),
                    Tuple.Create("Proof", "restore", restoreSha),
                    Tuple.Create("Proof", "integrity", integritySha)
                };

                // The readiness item goes last, so a pack with it hashes differently from one
                // without it and holds six items instead of five.
                if (readinessSha != null)
                {
                    items.Add(Tuple.Create("Readiness", "snapshot", readinessSha));
                }

                // The hashed text is the checkpoint and a newline, then one newline-terminated
                // kind|key|hash line per item. For checkpoint X it begins with X, a newline,
                // Baseline|schema| and the schema hash.
                var b = new StringBuilder(checkpoint).Append('\n');

                foreach (var item in items)
                {
                    b.Append(item.Item1).Append('|')
                     .Append(item.Item2).Append('|')
                     .Append(item.Item3).Append('\n');
                }

                string packSha;

                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // The dash-separated upper-case hex from BitConverter becomes 64 lower-case
                    // hex characters once the dashes are removed and the case is lowered.
                    packSha = BitConverter.ToString(
                        sha.ComputeHash(Encoding.UTF8.GetBytes(b.ToString())))
                        .Replace("-", "")
                        .ToLowerInvariant();
                }

                long packId;

                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The pack is inserted as Draft and is flipped to Sealed only after its items
                    // exist; last_insert_rowid returns the new id on this connection.
                    cmd.CommandText =
@"INSERT INTO release_candidate_evidence_packs(
 stable_uid,checkpoint,baseline_id,backup_proof_id,restore_proof_id,integrity_proof_id,
 release_readiness_sha256,state,pack_sha256,created_at_utc,created_by_user_id)
VALUES(@u,@p,@b,@bp,@rp,@ip,@rr,'Draft',@h,@n,@by);
SELECT last_insert_rowid();";

                    cmd.Parameters.AddWithValue("@u", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@p", checkpoint);
                    cmd.Parameters.AddWithValue("@b", baseline);
                    cmd.Parameters.AddWithValue("@bp", backup);
                    cmd.Parameters.AddWithValue("@rp", restore);
                    cmd.Parameters.AddWithValue("@ip", integrity);
                    cmd.Parameters.AddWithValue("@rr", (object)readinessSha ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@h", packSha);
                    cmd.Parameters.AddWithValue("@n", utc.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@by", (object)user ?? DBNull.Value);

                    packId = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // One row per item, holding the same kind, key and hash that went into packSha, so
                // the hash can be rebuilt from these rows plus the checkpoint.
                foreach (var item in items)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
@"INSERT INTO release_candidate_pack_items(
 pack_id,item_kind,item_key,item_sha256)
VALUES(@p,@k,@i,@h);";

                        cmd.Parameters.AddWithValue("@p", packId);
                        cmd.Parameters.AddWithValue("@k", item.Item1);
                        cmd.Parameters.AddWithValue("@i", item.Item2);
                        cmd.Parameters.AddWithValue("@h", item.Item3);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Sealed is set last, inside the transaction, so readers filtering on
                // state='Sealed' never see a pack without its items.
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        "UPDATE release_candidate_evidence_packs SET state='Sealed' WHERE id=@i;";
                    cmd.Parameters.AddWithValue("@i", packId);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();

                // IsFresh is reported as true without comparing fingerprints;
                // SqliteReleaseCandidateFreshnessService makes that comparison on later reads.
                return new ReleaseCandidateEvidencePack
                {
                    Id = packId,
                    Checkpoint = checkpoint,
                    State = "Sealed",
                    PackSha256 = packSha,
                    IsFresh = true
                };
            }
        }

        /// <summary>
        /// Returns the evidence hash only when the proof has this checkpoint, this kind and
        /// passed=1. ExecuteScalar gives null for no row and DBNull for a null column, and both
        /// cases throw with the kind named, e.g. Passed RC proof not found: Integrity.
        /// </summary>
        private static string ProofSha(
            SqliteConnection c,
            SqliteTransaction tx,
            long id,
            string checkpoint,
            string kind)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"SELECT evidence_sha256
FROM release_candidate_proofs
WHERE id=@i AND checkpoint=@p AND proof_kind=@k AND passed=1;";

                cmd.Parameters.AddWithValue("@i", id);
                cmd.Parameters.AddWithValue("@p", checkpoint);
                cmd.Parameters.AddWithValue("@k", kind);

                var value = cmd.ExecuteScalar();

                if (value == null || value == DBNull.Value)
                {
                    throw new InvalidOperationException(
                        "Passed RC proof not found: " + kind);
                }

                return Convert.ToString(value);
            }
        }
    }

    /// <summary>
    /// Builds a manifest from a sealed pack by hashing a short canonical text; it writes nothing
    /// and uses no transaction.
    /// </summary>
    public sealed class SqliteReleaseCandidateExportManifestService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteReleaseCandidateExportManifestService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        public ReleaseCandidateExportManifest Build(long packId)
        {
            using (var c = _c.Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"SELECT checkpoint,pack_sha256
FROM release_candidate_evidence_packs
WHERE id=@id AND state='Sealed';";

                cmd.Parameters.AddWithValue("@id", packId);

                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        throw new InvalidOperationException(
                            "Sealed RC evidence pack not found.");
                    }

                    var checkpoint = r.GetString(0);
                    var packSha = r.GetString(1);

                    // The text is two newline-terminated lines, e.g. checkpoint=X and then
                    // pack_sha256= with the pack hash. The manifest hash covers only these lines,
                    // not the items. CanonicalText returns the exact hashed text so it can be
                    // hashed again to check ManifestSha256.
                    var text =
                        "checkpoint=" + checkpoint + "\n" +
                        "pack_sha256=" + packSha + "\n";

                    string manifestSha;

                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        manifestSha = BitConverter.ToString(
                            sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                            .Replace("-", "")
                            .ToLowerInvariant();
                    }

                    return new ReleaseCandidateExportManifest
                    {
                        Checkpoint = checkpoint,
                        PackSha256 = packSha,
                        ManifestSha256 = manifestSha,
                        CanonicalText = text
                    };
                }
            }
        }
    }
}
