/*
 * Stores one CHECKHEAD header profile snapshot per fiscal job and returns it unchanged on later
 * captures. Capture first checks that the candidate's identity hash is well formed and matches a
 * recomputation, before any database work. Inside a write transaction it returns an existing
 * snapshot after an immutability check, or inserts the candidate and re-reads it. Optional tax
 * fields are stored as NULL when blank and read back as null. The constructor creates the table
 * and index.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    public sealed class PrroNativeHeaderProfileSnapshotRepository
    {
        public PrroNativeHeaderProfileSnapshotRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            // tax_id and vat_number are the only nullable columns. The index on profile and job
            // serves lookups of snapshots by fiscal profile.
            const string ddl =
                "CREATE TABLE IF NOT EXISTS prro_native_header_profile_snapshots(\r\n" +
                " fiscal_job_id INTEGER PRIMARY KEY,\r\n" +
                " fiscal_profile_id INTEGER NOT NULL,\r\n" +
                " fiscal_number TEXT NOT NULL,\r\n" +
                " tax_id TEXT NULL,\r\n" +
                " vat_number TEXT NULL,\r\n" +
                " organization_name TEXT NOT NULL,\r\n" +
                " point_name TEXT NOT NULL,\r\n" +
                " point_address TEXT NOT NULL,\r\n" +
                " cash_desk_number INTEGER NOT NULL,\r\n" +
                " cashier_name TEXT NOT NULL,\r\n" +
                " format_version TEXT NOT NULL,\r\n" +
                " source_provider_id TEXT NOT NULL,\r\n" +
                " source_revision TEXT NOT NULL,\r\n" +
                " identity_sha256 TEXT NOT NULL,\r\n" +
                " captured_at TEXT NOT NULL\r\n" +
                ");\r\n" +
                "CREATE INDEX IF NOT EXISTS ix_prro_native_header_snapshot_profile\r\n" +
                " ON prro_native_header_profile_snapshots(fiscal_profile_id,fiscal_job_id);";
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = ddl;
                cmd.ExecuteNonQuery();
            }
        }

        public PrroNativeHeaderProfileSnapshot Capture(
            PrroNativeHeaderProfileSnapshot candidate)
        {
            if (candidate == null)
            {
                throw new ArgumentNullException("candidate");
            }

            // The candidate's hash must pass the SHA-256 format check and equal the recomputed
            // value, ignoring case. For example, an upper-case hash that recomputes equal passes
            // and is stored in lower case below. A failure throws before any connection is opened.
            string expectedSha =
                PrroNativeHeaderProfileSnapshotPolicy.ComputeIdentitySha256(candidate);
            if (!PrroTransportHandoffPolicy.IsSha256(candidate.IdentitySha256)
                || !StringComparer.OrdinalIgnoreCase.Equals(
                    expectedSha,
                    candidate.IdentitySha256))
            {
                throw new InvalidOperationException(
                    "CHECKHEAD snapshot identity SHA mismatch.");
            }

            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            {
                // Reading inside the write transaction keeps the check and the insert together. An
                // existing snapshot is returned as stored, provided the match check does not
                // throw, so an identical retry does not fail on the primary key.
                PrroNativeHeaderProfileSnapshot existing =
                    Get(conn, tx, candidate.FiscalJobId);
                if (existing != null)
                {
                    PrroNativeHeaderProfileSnapshotPolicy.DemandImmutableMatch(
                        existing,
                        candidate);
                    tx.Commit();
                    return existing;
                }

                const string ddl =
                    "INSERT INTO prro_native_header_profile_snapshots(\r\n" +
                    "fiscal_job_id,fiscal_profile_id,fiscal_number,tax_id,vat_number,\r\n" +
                    "organization_name,point_name,point_address,cash_desk_number,cashier_name,\r\n" +
                    "format_version,source_provider_id,source_revision,identity_sha256,captured_at)\r\n" +
                    "VALUES(@job,@profile,@fn,@tin,@ipn,@org,@point,@addr,@desk,@cashier,\r\n" +
                    "@ver,@provider,@revision,@sha,@captured);";
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = ddl;
                    cmd.Parameters.AddWithValue("@job", candidate.FiscalJobId);
                    cmd.Parameters.AddWithValue("@profile", candidate.FiscalProfileId);
                    cmd.Parameters.AddWithValue("@fn", candidate.FiscalNumber);
                    // Db turns blank optional values into NULL and trims the rest, so "  123 " is
                    // stored as "123".
                    cmd.Parameters.AddWithValue(
                        "@tin",
                        Db(candidate.TaxId));
                    cmd.Parameters.AddWithValue(
                        "@ipn",
                        Db(candidate.VatNumber));
                    cmd.Parameters.AddWithValue(
                        "@org",
                        candidate.OrganizationName);
                    cmd.Parameters.AddWithValue(
                        "@point",
                        candidate.PointName);
                    cmd.Parameters.AddWithValue(
                        "@addr",
                        candidate.PointAddress);
                    cmd.Parameters.AddWithValue(
                        "@desk",
                        candidate.CashDeskNumber);
                    cmd.Parameters.AddWithValue(
                        "@cashier",
                        candidate.CashierName);
                    cmd.Parameters.AddWithValue(
                        "@ver",
                        candidate.FormatVersion);
                    cmd.Parameters.AddWithValue(
                        "@provider",
                        candidate.SourceProviderId);
                    cmd.Parameters.AddWithValue(
                        "@revision",
                        candidate.SourceRevision);
                    cmd.Parameters.AddWithValue(
                        "@sha",
                        candidate.IdentitySha256.ToLowerInvariant());
                    // ToUniversalTime treats a Local or Unspecified value as local time before
                    // converting. A Utc value is written as is, in round-trip "o" form.
                    cmd.Parameters.AddWithValue(
                        "@captured",
                        candidate.CapturedAtUtc.ToUniversalTime().ToString("o"));
                    cmd.ExecuteNonQuery();
                }

                // The inserted row is read back inside the same transaction, so the caller
                // receives values in their stored form, such as trimmed tax fields and a
                // lower-case hash.
                PrroNativeHeaderProfileSnapshot captured =
                    Get(conn, tx, candidate.FiscalJobId);
                tx.Commit();
                return captured;
            }
        }

        public PrroNativeHeaderProfileSnapshot Get(long fiscalJobId)
        {
            using (SqliteConnection conn = Database.OpenConnection())
            {
                return Get(conn, null, fiscalJobId);
            }
        }

        private static PrroNativeHeaderProfileSnapshot Get(
            SqliteConnection conn,
            SqliteTransaction tx,
            long fiscalJobId)
        {
            // COALESCE turns NULL tax fields into empty text so reader.GetString always receives a
            // string. EmptyToNull then maps empty text back to null, so a null written by Capture
            // reads back as null.
            const string sql =
                "SELECT fiscal_job_id,fiscal_profile_id,fiscal_number,\r\n" +
                "COALESCE(tax_id,''),COALESCE(vat_number,''),organization_name,\r\n" +
                "point_name,point_address,cash_desk_number,cashier_name,format_version,\r\n" +
                "source_provider_id,source_revision,identity_sha256,captured_at\r\n" +
                "FROM prro_native_header_profile_snapshots\r\n" +
                "WHERE fiscal_job_id=@job\r\nLIMIT 1;";
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@job", fiscalJobId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    return new PrroNativeHeaderProfileSnapshot
                    {
                        FiscalJobId = reader.GetInt64(0),
                        FiscalProfileId = reader.GetInt64(1),
                        FiscalNumber = reader.GetString(2),
                        TaxId = EmptyToNull(reader.GetString(3)),
                        VatNumber = EmptyToNull(reader.GetString(4)),
                        OrganizationName = reader.GetString(5),
                        PointName = reader.GetString(6),
                        PointAddress = reader.GetString(7),
                        CashDeskNumber = reader.GetInt32(8),
                        CashierName = reader.GetString(9),
                        FormatVersion = reader.GetString(10),
                        SourceProviderId = reader.GetString(11),
                        SourceRevision = reader.GetString(12),
                        IdentitySha256 = reader.GetString(13),
                        CapturedAtUtc = ReadDate(reader.GetString(14))
                    };
                }
            }
        }

        /// <summary>
        /// Whitespace-only input is treated as absent, the same rule EmptyToNull applies on the way
        /// back.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? (object)DBNull.Value
                : value.Trim();
        }

        private static string EmptyToNull(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim();
        }

        /// <summary>
        /// A parse failure is reported as InvalidOperationException rather than a FormatException.
        /// A parsed value is converted to UTC, so a stored "o" timestamp with an offset still
        /// yields its UTC instant.
        /// </summary>
        private static DateTime ReadDate(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(
                value,
                null,
                DateTimeStyles.RoundtripKind,
                out parsed))
            {
                throw new InvalidOperationException(
                    "Invalid Native PRRO header snapshot timestamp.");
            }
            return parsed.ToUniversalTime();
        }
    }
}
