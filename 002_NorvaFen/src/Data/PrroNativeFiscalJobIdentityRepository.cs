/*
 * Keeps one durable identity row per fiscal job in SQLite and hands the same row back on every
 * later request. Capture reads the job's row inside a write transaction. If a row exists, it
 * checks the request against that row. If not, it builds a new identity with a fresh document
 * GUID, inserts it, and re-reads it before committing. Every read, in either Get overload,
 * recomputes the identity SHA-256 from the stored fields and throws if it differs. The constructor
 * creates the table and indexes, so an instance can be used at once.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    public sealed class PrroNativeFiscalJobIdentityRepository
    {
        public PrroNativeFiscalJobIdentityRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // The fiscal job id is the primary key, and the unique index on document_uid stops
                // two jobs from sharing a document GUID, so such an insert fails with a constraint
                // error. The second index covers lookups by store, profile and source.
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS prro_native_fiscal_job_identity(
 fiscal_job_id INTEGER PRIMARY KEY,
 store_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 source_kind TEXT NOT NULL,
 source_id INTEGER NOT NULL,
 document_uid TEXT NOT NULL,
 document_local_time TEXT NOT NULL,
 identity_sha256 TEXT NOT NULL,
 created_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_fiscal_job_uid
 ON prro_native_fiscal_job_identity(document_uid);
CREATE INDEX IF NOT EXISTS ix_prro_native_fiscal_job_source
 ON prro_native_fiscal_job_identity(store_id,fiscal_profile_id,source_kind,source_id);";
                cmd.ExecuteNonQuery();
            }
        }

        public PrroNativeFiscalJobIdentity Capture(
            PrroNativeFiscalJobIdentityCaptureRequest request,
            DateTime utcNow)
        {
            // The existence check, insert and re-read all run on one connection and one
            // transaction, so the row written is the row checked. An exception before Commit
            // disposes the transaction uncommitted.
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            {
                PrroNativeFiscalJobIdentity existing =
                    Get(conn, tx, request.FiscalJobId);

                if (existing != null)
                {
                    // An existing row wins: its stored GUID and timestamps are returned, not new
                    // ones. A repeated capture for the same job therefore yields the same
                    // identity, provided this policy call does not throw.
                    PrroNativeFiscalJobIdentityPolicy.DemandSameImmutableSource(
                        existing,
                        request);

                    tx.Commit();

                    return existing;
                }

                // A GUID is generated only here, when no row exists yet for the job.
                PrroNativeFiscalJobIdentity candidate =
                    PrroNativeFiscalJobIdentityPolicy.CreateNew(
                        request,
                        Guid.NewGuid(),
                        utcNow);

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO prro_native_fiscal_job_identity(
fiscal_job_id,store_id,fiscal_profile_id,source_kind,source_id,
document_uid,document_local_time,identity_sha256,created_at)
VALUES(@job,@store,@profile,@kind,@source,@uid,@local,@sha,@created);";

                    cmd.Parameters.AddWithValue("@job", candidate.FiscalJobId);
                    cmd.Parameters.AddWithValue("@store", candidate.StoreId);
                    cmd.Parameters.AddWithValue("@profile", candidate.FiscalProfileId);
                    cmd.Parameters.AddWithValue("@kind", candidate.SourceKind);
                    cmd.Parameters.AddWithValue("@source", candidate.SourceId);
                    // Stored in "D" form in upper case, for example 36 characters with hyphens.
                    // The unique index then compares this exact text.
                    cmd.Parameters.AddWithValue(
                        "@uid",
                        candidate.DocumentUid.ToString("D").ToUpperInvariant());
                    // The local time is kept to milliseconds with no offset. Finer ticks are lost,
                    // and the private Get parses exactly this pattern back.
                    cmd.Parameters.AddWithValue(
                        "@local",
                        candidate.DocumentLocalTime.ToString(
                            "yyyy-MM-ddTHH:mm:ss.fff",
                            CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue(
                        "@sha",
                        candidate.IdentitySha256);
                    cmd.Parameters.AddWithValue(
                        "@created",
                        candidate.CreatedAtUtc.ToString("o"));

                    cmd.ExecuteNonQuery();
                }

                // This re-read goes through the private Get, so the stored values must reproduce
                // the stored hash before the transaction commits.
                PrroNativeFiscalJobIdentity captured =
                    Get(conn, tx, request.FiscalJobId);

                if (captured == null)
                {
                    throw new InvalidOperationException(
                        "Captured Native PRRO fiscal-job identity could not be re-read.");
                }

                tx.Commit();

                return captured;
            }
        }

        public PrroNativeFiscalJobIdentity Get(long fiscalJobId)
        {
            using (SqliteConnection conn = Database.OpenConnection())
            {
                return Get(conn, null, fiscalJobId);
            }
        }

        /// <summary>
        /// Takes an optional transaction so Capture can read inside its own. It returns null when
        /// no row matches. Malformed GUID or time text makes the parse calls throw.
        /// </summary>
        private static PrroNativeFiscalJobIdentity Get(
            SqliteConnection conn,
            SqliteTransaction tx,
            long fiscalJobId)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT fiscal_job_id,store_id,fiscal_profile_id,source_kind,source_id,
document_uid,document_local_time,identity_sha256,created_at
FROM prro_native_fiscal_job_identity
WHERE fiscal_job_id=@job LIMIT 1;";
                cmd.Parameters.AddWithValue("@job", fiscalJobId);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    var value = new PrroNativeFiscalJobIdentity
                    {
                        FiscalJobId = reader.GetInt64(0),
                        StoreId = reader.GetInt64(1),
                        FiscalProfileId = reader.GetInt64(2),
                        SourceKind = reader.GetString(3),
                        SourceId = reader.GetInt64(4),
                        DocumentUid = Guid.Parse(reader.GetString(5)),
                        DocumentLocalTime = DateTime.SpecifyKind(
                            DateTime.ParseExact(
                                reader.GetString(6),
                                "yyyy-MM-ddTHH:mm:ss.fff",
                                CultureInfo.InvariantCulture),
                            DateTimeKind.Unspecified),
                        IdentitySha256 = reader.GetString(7),
                        CreatedAtUtc = DateTime.Parse(
                            reader.GetString(8),
                            null,
                            DateTimeStyles.RoundtripKind).ToUniversalTime()
                    };

                    // The hash is recomputed from the values as read and compared ignoring case. A
                    // row changed outside this code throws instead of being returned.
                    if (!string.Equals(
                        PrroNativeFiscalJobIdentityPolicy.ComputeIdentitySha256(value),
                        value.IdentitySha256,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "Durable Native PRRO fiscal-job identity SHA mismatch.");
                    }

                    return value;
                }
            }
        }
    }
}
