/*
 * Maintains a per-fiscal-profile map from a payment type name to a payform code and name, with a
 * revision number and an audit trail. Save normalizes and validates the mapping, then, in one
 * write transaction, upserts the map row with its revision increased and appends an audit row
 * carrying the same values, user and reason. Reads return null for a missing or blank type.
 * EnsureReviewedCashCardDefaults installs the Cash and Card defaults only for types that have no
 * row.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    public sealed class PrroNativePaymentMappingRepository
    {
        public PrroNativePaymentMappingRepository() { EnsureSchema(); }

        public void EnsureSchema()
        {
            // The composite primary key allows at most one mapping per profile and payment type.
            // The audit table gets one row per Save, and its is_enabled holds 0 or 1 as Bind
            // writes it.
            const string sql = "CREATE TABLE IF NOT EXISTS prro_native_payment_map(fiscal_profile_id INTEGER NOT NULL,norvafen_payment_type TEXT NOT NULL,payform_code INTEGER NOT NULL,payform_name TEXT NOT NULL,is_enabled INTEGER NOT NULL DEFAULT 1,revision INTEGER NOT NULL DEFAULT 1,source TEXT NOT NULL,updated_at TEXT NOT NULL,PRIMARY KEY(fiscal_profile_id,norvafen_payment_type)); CREATE TABLE IF NOT EXISTS prro_native_payment_map_audit(id INTEGER PRIMARY KEY AUTOINCREMENT,fiscal_profile_id INTEGER NOT NULL,norvafen_payment_type TEXT NOT NULL,payform_code INTEGER NOT NULL,payform_name TEXT NOT NULL,is_enabled INTEGER NOT NULL,revision INTEGER NOT NULL,source TEXT NOT NULL,changed_by_user_id INTEGER NULL,reason TEXT NOT NULL,changed_at TEXT NOT NULL);";
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand q = c.CreateCommand()) { q.CommandText = sql; q.ExecuteNonQuery(); }
        }

        /// <summary>
        /// A profile id of zero or less throws. A null or blank type returns null without a query.
        /// The type is trimmed, and SQLite's default text comparison is case-sensitive, so "cash"
        /// does not match "Cash".
        /// </summary>
        public PrroNativePaymentMapping Get(long p, string type)
        {
            if (p <= 0) throw new ArgumentOutOfRangeException("p");
            string t = (type ?? string.Empty).Trim(); if (t.Length == 0) return null;
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand q = c.CreateCommand())
            {
                q.CommandText = "SELECT fiscal_profile_id,norvafen_payment_type,payform_code,payform_name,is_enabled,revision,source,updated_at FROM prro_native_payment_map WHERE fiscal_profile_id=@p AND norvafen_payment_type=@t LIMIT 1;";
                q.Parameters.AddWithValue("@p", p); q.Parameters.AddWithValue("@t", t);
                using (SqliteDataReader r = q.ExecuteReader()) return r.Read() ? Read(r) : null;
            }
        }

        public PrroNativePaymentMapping Save(PrroNativePaymentMapping value, long? userId, string reason)
        {
            PrroNativePaymentMapping v = PrroNativePaymentMappingPolicy.NormalizeAndValidate(value);
            string why = (reason ?? string.Empty).Trim();
            // The trimmed reason must be 1 to 256 characters, otherwise nothing is written.
            if (why.Length == 0 || why.Length > 256) throw new InvalidOperationException("Payment mapping audit reason required.");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                // The previous row is read inside the write transaction, so the revision is worked
                // out from the row being replaced.
                PrroNativePaymentMapping previous = GetForWrite(c, tx, v.FiscalProfileId, v.NorvafenPaymentType);
                // With no previous row the revision is 1. A previous revision 3 becomes 4. The one
                // "now" string timestamps both the map row and the audit row.
                int revision = previous == null ? 1 : previous.Revision + 1; string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand up = c.CreateCommand())
                {
                    up.Transaction = tx;
                    // On a key conflict every non-key column is overwritten with the new values,
                    // including the new revision.
                    up.CommandText = "INSERT INTO prro_native_payment_map(fiscal_profile_id,norvafen_payment_type,payform_code,payform_name,is_enabled,revision,source,updated_at) VALUES(@p,@t,@c,@n,@e,@r,@s,@now) ON CONFLICT(fiscal_profile_id,norvafen_payment_type) DO UPDATE SET payform_code=excluded.payform_code,payform_name=excluded.payform_name,is_enabled=excluded.is_enabled,revision=excluded.revision,source=excluded.source,updated_at=excluded.updated_at;";
                    Bind(up, v); up.Parameters.AddWithValue("@r", revision); up.Parameters.AddWithValue("@now", now); up.ExecuteNonQuery();
                }
                using (SqliteCommand au = c.CreateCommand())
                {
                    au.Transaction = tx;
                    au.CommandText = "INSERT INTO prro_native_payment_map_audit(fiscal_profile_id,norvafen_payment_type,payform_code,payform_name,is_enabled,revision,source,changed_by_user_id,reason,changed_at) VALUES(@p,@t,@c,@n,@e,@r,@s,@u,@why,@now);";
                    // A missing user id is stored as NULL. The audit row repeats the mapping
                    // values and the revision just written.
                    Bind(au, v); au.Parameters.AddWithValue("@r", revision); au.Parameters.AddWithValue("@u", userId.HasValue ? (object)userId.Value : DBNull.Value); au.Parameters.AddWithValue("@why", why); au.Parameters.AddWithValue("@now", now); au.ExecuteNonQuery();
                }
                // The returned mapping is read after the commit on a new connection through the
                // public Get.
                tx.Commit(); return Get(v.FiscalProfileId, v.NorvafenPaymentType);
            }
        }

        public void EnsureReviewedCashCardDefaults(long profileId, long? userId)
        {
            // Only absent types are installed, so an existing mapping, even a disabled one, is
            // left alone. Each install is its own Save with revision 1 and an audit row.
            if (Get(profileId, "Cash") == null) Save(PrroNativePaymentMappingDefaults.Cash(profileId), userId, "Install reviewed SZZD Cash PAYFORMCD default.");
            if (Get(profileId, "Card") == null) Save(PrroNativePaymentMappingDefaults.Card(profileId), userId, "Install reviewed SZZD Card PAYFORMCD default.");
        }

        /// <summary>
        /// This is the same query as Get, but it runs on the caller's connection and transaction.
        /// </summary>
        private static PrroNativePaymentMapping GetForWrite(SqliteConnection c, SqliteTransaction tx, long p, string t)
        {
            using (SqliteCommand q = c.CreateCommand()) { q.Transaction = tx; q.CommandText = "SELECT fiscal_profile_id,norvafen_payment_type,payform_code,payform_name,is_enabled,revision,source,updated_at FROM prro_native_payment_map WHERE fiscal_profile_id=@p AND norvafen_payment_type=@t LIMIT 1;"; q.Parameters.AddWithValue("@p", p); q.Parameters.AddWithValue("@t", t); using (SqliteDataReader r = q.ExecuteReader()) return r.Read() ? Read(r) : null; }
        }
        /// <summary>
        /// The column order must match both SELECT lists. A nonzero is_enabled reads as true, and
        /// updated_at is parsed round-trip and converted to UTC.
        /// </summary>
        private static PrroNativePaymentMapping Read(SqliteDataReader r) { return new PrroNativePaymentMapping { FiscalProfileId = r.GetInt64(0), NorvafenPaymentType = r.GetString(1), PayFormCode = r.GetInt32(2), PayFormName = r.GetString(3), IsEnabled = r.GetInt32(4) != 0, Revision = r.GetInt32(5), Source = r.GetString(6), UpdatedAtUtc = DateTime.Parse(r.GetString(7), null, DateTimeStyles.RoundtripKind).ToUniversalTime() }; }
        private static void Bind(SqliteCommand c, PrroNativePaymentMapping v) { c.Parameters.AddWithValue("@p", v.FiscalProfileId); c.Parameters.AddWithValue("@t", v.NorvafenPaymentType); c.Parameters.AddWithValue("@c", v.PayFormCode); c.Parameters.AddWithValue("@n", v.PayFormName); c.Parameters.AddWithValue("@e", v.IsEnabled ? 1 : 0); c.Parameters.AddWithValue("@s", v.Source); }
    }
}
