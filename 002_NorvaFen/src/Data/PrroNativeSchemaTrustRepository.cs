/*
 * Stores pinned schema bundles, each a family plus bundle id that names a root directory and a
 * list of local XSD files with their SHA-256 hashes. Activation first normalizes the bundle and
 * checks the files on disk through the bundle policy; only then does it touch the database. In one
 * transaction it disables the family's enabled bundles, inserts or updates this bundle's row with
 * a higher revision, replaces its file list and appends an audit row. GetEnabled reads the
 * highest-id enabled row for a family and then loads that bundle's files with a second query on
 * the same connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    public sealed class PrroNativeSchemaTrustRepository
    {
        /// <summary>
        /// Construction runs the idempotent schema batch, so the three tables and the index exist
        /// before any read or save.
        /// </summary>
        public PrroNativeSchemaTrustRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // UNIQUE(family,bundle_id) keeps one row per pair, which is reused with a higher
                // revision on each reactivation. The files primary key rejects a repeated
                // relative_path within one bundle. Audit rows copy family, bundle_id and revision,
                // so they keep the values in force at activation after the bundle row later
                // changes.
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS prro_native_schema_bundles(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 family TEXT NOT NULL,
 bundle_id TEXT NOT NULL,
 root_directory TEXT NOT NULL,
 root_schema_relative_path TEXT NOT NULL,
 official_api_version TEXT NOT NULL,
 official_landing_url TEXT NOT NULL,
 official_package_url TEXT NOT NULL,
 official_package_sha256 TEXT NULL,
 is_enabled INTEGER NOT NULL DEFAULT 0,
 revision INTEGER NOT NULL DEFAULT 1,
 source_note TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 UNIQUE(family,bundle_id)
);
CREATE TABLE IF NOT EXISTS prro_native_schema_bundle_files(
 bundle_id_fk INTEGER NOT NULL,
 relative_path TEXT NOT NULL,
 sha256 TEXT NOT NULL,
 PRIMARY KEY(bundle_id_fk,relative_path)
);
CREATE TABLE IF NOT EXISTS prro_native_schema_bundle_audit(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 bundle_id_fk INTEGER NOT NULL,
 family TEXT NOT NULL,
 bundle_id TEXT NOT NULL,
 revision INTEGER NOT NULL,
 action TEXT NOT NULL,
 changed_by_user_id INTEGER NULL,
 reason TEXT NOT NULL,
 changed_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_schema_bundle_active
 ON prro_native_schema_bundles(family,is_enabled,id);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// family is trimmed and must be 1 to 64 characters. Returns null when the family has no
        /// enabled row. The reader is disposed before LoadFiles issues a second command on the same
        /// connection.
        /// </summary>
        public PrroNativeSchemaBundle GetEnabled(string family)
        {
            string safeFamily = DemandText(family, "family", 64);
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT id,family,bundle_id,root_directory,root_schema_relative_path,
official_api_version,official_landing_url,official_package_url,
COALESCE(official_package_sha256,''),is_enabled,revision,source_note,updated_at
FROM prro_native_schema_bundles
WHERE family=@family AND is_enabled=1
ORDER BY id DESC
LIMIT 1;";
                cmd.Parameters.AddWithValue("@family", safeFamily);
                PrroNativeSchemaBundle bundle;
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;
                    bundle = ReadBundle(r);
                }
                // A null transaction is passed because this read runs outside any transaction.
                LoadFiles(conn, null, bundle);
                return bundle;
            }
        }

        /// <summary>
        /// Normalization and disk verification come first, so an untrusted bundle throws with its
        /// errors joined by " | " and leaves the enabled bundle untouched. The reason must be 1 to
        /// 256 characters after trimming.
        /// </summary>
        public PrroNativeSchemaBundle SaveAndActivate(
            PrroNativeSchemaBundle candidate,
            long? userId,
            string reason)
        {
            PrroNativeSchemaBundle normalized =
                PrroNativeSchemaBundlePolicy.Normalize(candidate);
            PrroNativeSchemaBundleVerification local =
                PrroNativeSchemaBundlePolicy.VerifyLocalBundle(normalized);
            if (!local.Trusted)
                throw new InvalidOperationException(
                    "Schema bundle cannot be activated until every pinned local XSD file exists and matches SHA-256. " +
                    string.Join(" | ", local.Errors.ToArray()));
            string safeReason = DemandText(reason, "reason", 256);

            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            {
                // A new family/bundle pair starts at revision 1. An existing row at revision 3 is
                // saved as 4 and reuses its id.
                int nextRevision = 1;
                long? existingId = null;
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"SELECT id,revision
FROM prro_native_schema_bundles
WHERE family=@family AND bundle_id=@bundle
LIMIT 1;";
                    cmd.Parameters.AddWithValue("@family", normalized.Family);
                    cmd.Parameters.AddWithValue("@bundle", normalized.BundleId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            existingId = r.GetInt64(0);
                            nextRevision = r.GetInt32(1) + 1;
                        }
                    }
                }

                // Every enabled row of the family is disabled before the upsert. The saved bundle
                // therefore ends up the family's only enabled row, even if it was enabled already,
                // because the next write sets is_enabled=1 again.
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE prro_native_schema_bundles
SET is_enabled=0,updated_at=@now
WHERE family=@family AND is_enabled=1;";
                    cmd.Parameters.AddWithValue("@family", normalized.Family);
                    // Timestamps come from DateTime.UtcNow at each step, so updated_at here, in
                    // BindBundle and in the audit row can differ slightly.
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }

                long bundleId;
                if (existingId.HasValue)
                {
                    bundleId = existingId.Value;
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"UPDATE prro_native_schema_bundles
SET root_directory=@root,root_schema_relative_path=@rootSchema,
official_api_version=@api,official_landing_url=@landing,
official_package_url=@package,official_package_sha256=@packageSha,
is_enabled=1,revision=@revision,source_note=@note,updated_at=@now
WHERE id=@id;";
                        BindBundle(cmd, normalized, nextRevision, bundleId);
                        cmd.ExecuteNonQuery();
                    }
                    // The old file list is deleted before the new one is inserted. Paths dropped
                    // from the bundle do not linger, and reinserted paths do not hit the primary
                    // key.
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "DELETE FROM prro_native_schema_bundle_files WHERE bundle_id_fk=@id;";
                        cmd.Parameters.AddWithValue("@id", bundleId);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO prro_native_schema_bundles(
family,bundle_id,root_directory,root_schema_relative_path,official_api_version,
official_landing_url,official_package_url,official_package_sha256,is_enabled,
revision,source_note,updated_at)
VALUES(@family,@bundle,@root,@rootSchema,@api,@landing,@package,@packageSha,1,
@revision,@note,@now);
SELECT last_insert_rowid();";
                        // With no id, BindBundle adds no @id, matching the INSERT statement, which
                        // does not use it.
                        BindBundle(cmd, normalized, nextRevision, null);
                        bundleId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                }

                // A repeated RelativePath in normalized.Files violates the primary key and rolls
                // back the whole activation.
                foreach (PrroNativeSchemaBundleFile file in normalized.Files)
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO prro_native_schema_bundle_files(bundle_id_fk,relative_path,sha256)
VALUES(@id,@path,@sha);";
                        cmd.Parameters.AddWithValue("@id", bundleId);
                        cmd.Parameters.AddWithValue("@path", file.RelativePath);
                        cmd.Parameters.AddWithValue("@sha", file.Sha256);
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO prro_native_schema_bundle_audit(
bundle_id_fk,family,bundle_id,revision,action,changed_by_user_id,reason,changed_at)
VALUES(@id,@family,@bundle,@revision,'ActivatePinnedBundle',@user,@reason,@now);";
                    cmd.Parameters.AddWithValue("@id", bundleId);
                    cmd.Parameters.AddWithValue("@family", normalized.Family);
                    cmd.Parameters.AddWithValue("@bundle", normalized.BundleId);
                    cmd.Parameters.AddWithValue("@revision", nextRevision);
                    // A missing user is stored as NULL in changed_by_user_id.
                    cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@reason", safeReason);
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }

                // Disposing the transaction without reaching Commit rolls back the disable,
                // upsert, file and audit writes together.
                tx.Commit();
            }

            // The bundle is read back on a new connection, so the caller gets the stored row id,
            // revision, timestamp and file list rather than the candidate object.
            return GetEnabled(normalized.Family);
        }

        /// <summary>
        /// Appends the stored files to bundle.Files in relative_path order. The transaction
        /// parameter lets it join a caller's transaction; GetEnabled passes null.
        /// </summary>
        static void LoadFiles(
            SqliteConnection c,
            SqliteTransaction tx,
            PrroNativeSchemaBundle bundle)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT relative_path,sha256
FROM prro_native_schema_bundle_files
WHERE bundle_id_fk=@id
ORDER BY relative_path;";
                cmd.Parameters.AddWithValue("@id", bundle.Id);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        bundle.Files.Add(new PrroNativeSchemaBundleFile
                        {
                            RelativePath = r.GetString(0),
                            Sha256 = r.GetString(1)
                        });
                }
            }
        }

        /// <summary>
        /// Column ordinals follow GetEnabled's SELECT list. An empty package hash from the COALESCE
        /// becomes null, and any nonzero is_enabled reads as true.
        /// </summary>
        static PrroNativeSchemaBundle ReadBundle(SqliteDataReader r)
        {
            return new PrroNativeSchemaBundle
            {
                Id = r.GetInt64(0),
                Family = r.GetString(1),
                BundleId = r.GetString(2),
                RootDirectory = r.GetString(3),
                RootSchemaRelativePath = r.GetString(4),
                OfficialApiVersion = r.GetString(5),
                OfficialLandingUrl = r.GetString(6),
                OfficialPackageUrl = r.GetString(7),
                OfficialPackageSha256 = EmptyToNull(r.GetString(8)),
                IsEnabled = r.GetInt32(9) != 0,
                Revision = r.GetInt32(10),
                SourceNote = r.GetString(11),
                UpdatedAtUtc = DateTime.Parse(
                    r.GetString(12), null,
                    DateTimeStyles.RoundtripKind).ToUniversalTime()
            };
        }

        static void BindBundle(
            SqliteCommand cmd,
            PrroNativeSchemaBundle b,
            int revision,
            long? id)
        {
            cmd.Parameters.AddWithValue("@family", b.Family);
            cmd.Parameters.AddWithValue("@bundle", b.BundleId);
            cmd.Parameters.AddWithValue("@root", b.RootDirectory);
            cmd.Parameters.AddWithValue("@rootSchema", b.RootSchemaRelativePath);
            cmd.Parameters.AddWithValue("@api", b.OfficialApiVersion);
            cmd.Parameters.AddWithValue("@landing", b.OfficialLandingUrl);
            cmd.Parameters.AddWithValue("@package", b.OfficialPackageUrl);
            cmd.Parameters.AddWithValue("@packageSha",
                string.IsNullOrWhiteSpace(b.OfficialPackageSha256)
                    ? (object)DBNull.Value
                    : b.OfficialPackageSha256);
            cmd.Parameters.AddWithValue("@revision", revision);
            cmd.Parameters.AddWithValue("@note", b.SourceNote);
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            if (id.HasValue)
                cmd.Parameters.AddWithValue("@id", id.Value);
        }

        /// <summary>
        /// Maps null or whitespace to null and trims any other value.
        /// </summary>
        static string EmptyToNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Trims the value and requires 1 to max characters, otherwise throws
        /// InvalidOperationException naming the argument.
        /// </summary>
        static string DemandText(string value, string name, int max)
        {
            string safe = (value ?? string.Empty).Trim();
            if (safe.Length == 0 || safe.Length > max)
                throw new InvalidOperationException(name + " is invalid.");
            return safe;
        }
    }
}
