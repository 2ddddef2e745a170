/*
 * Keeps one fiscal metadata row per product in SQLite with a revision counter, and appends an
 * audit row on every save. Save validates through the policy, then within one write transaction
 * reads the stored revision with GetForWrite, upserts the row with the next revision and writes an
 * audit row sharing the same bound values, revision and timestamp. Get reads the current row by
 * product id on its own connection, and Save uses it to return the stored result after commit.
 * GetMissingProductIds calls Get once per id to report which products have no metadata yet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    public sealed class PrroNativeProductFiscalMetadataRepository
    {
        /// <summary>
        /// Each instance runs the idempotent schema script so both tables and the audit index exist
        /// before use.
        /// </summary>
        public PrroNativeProductFiscalMetadataRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            using (var c = Infrastructure.Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // product_id is the primary key of the main table, so each product has at most one
                // current row, while the audit table keeps one row per saved revision.
                cmd.CommandText =
@"CREATE TABLE IF NOT EXISTS prro_native_product_fiscal_meta(
 product_id INTEGER PRIMARY KEY,
 fiscal_code TEXT NOT NULL,
 barcode TEXT NULL,
 uktzed TEXT NULL,
 unit_code TEXT NOT NULL,
 unit_name TEXT NOT NULL,
 tax_letters TEXT NOT NULL,
 source TEXT NOT NULL,
 revision INTEGER NOT NULL DEFAULT 1,
 updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS prro_native_product_fiscal_meta_audit(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 product_id INTEGER NOT NULL,
 revision INTEGER NOT NULL,
 fiscal_code TEXT NOT NULL,
 barcode TEXT NULL,
 uktzed TEXT NULL,
 unit_code TEXT NOT NULL,
 unit_name TEXT NOT NULL,
 tax_letters TEXT NOT NULL,
 source TEXT NOT NULL,
 changed_by_user_id INTEGER NULL,
 reason TEXT NOT NULL,
 changed_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_product_fiscal_meta_audit_product
 ON prro_native_product_fiscal_meta_audit(product_id,revision,id);";
                cmd.ExecuteNonQuery();
            }
        }

        public PrroNativeProductFiscalMetadata Get(long productId)
        {
            // Non-positive ids are rejected before a connection is opened.
            if (productId <= 0) throw new ArgumentOutOfRangeException(nameof(productId));
            using (var c = Infrastructure.Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"SELECT product_id,fiscal_code,COALESCE(barcode,''),COALESCE(uktzed,''),
unit_code,unit_name,tax_letters,source
FROM prro_native_product_fiscal_meta
WHERE product_id=@id
LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", productId);
                // Null barcode and UKTZED come back as empty strings via COALESCE and are turned
                // back into null by Read.
                using (var r = cmd.ExecuteReader()) return r.Read() ? Read(r) : null;
            }
        }

        public PrroNativeProductFiscalMetadata Save(PrroNativeProductFiscalMetadata value, long? userId, string reason)
        {
            var clean = PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(value);
            // The reason is checked before the transaction opens, so a bad reason throws without
            // touching the tables.
            var cleanReason = DemandReason(reason);
            using (var c = Infrastructure.Database.OpenConnection())
            using (var tx = Infrastructure.Database.BeginWriteTransaction(c))
            {
                // Reading the stored revision on the same transaction as the upsert keeps the
                // increment tied to the write; no row gives revision 1, stored revision 3 gives 4.
                StoredRow before = GetForWrite(c, tx, clean.ProductId);
                int revision = before == null ? 1 : before.Revision + 1;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // ON CONFLICT turns a second save for the same product into an update of every
                    // column, including the new revision and timestamp.
                    cmd.CommandText =
@"INSERT INTO prro_native_product_fiscal_meta(
product_id,fiscal_code,barcode,uktzed,unit_code,unit_name,tax_letters,source,revision,updated_at)
VALUES(@id,@code,@barcode,@uktzed,@unitCode,@unitName,@letters,@source,@revision,@now)
ON CONFLICT(product_id) DO UPDATE SET
fiscal_code=excluded.fiscal_code,
barcode=excluded.barcode,
uktzed=excluded.uktzed,
unit_code=excluded.unit_code,
unit_name=excluded.unit_name,
tax_letters=excluded.tax_letters,
source=excluded.source,
revision=excluded.revision,
updated_at=excluded.updated_at;";
                    Bind(cmd, clean);
                    cmd.Parameters.AddWithValue("@revision", revision);
                    // One timestamp string is shared by the upsert and the audit insert so both
                    // rows carry the same changed time.
                    string now = DateTime.UtcNow.ToString("o");
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.ExecuteNonQuery();

                    using (var audit = c.CreateCommand())
                    {
                        audit.Transaction = tx;
                        audit.CommandText =
@"INSERT INTO prro_native_product_fiscal_meta_audit(
product_id,revision,fiscal_code,barcode,uktzed,unit_code,unit_name,tax_letters,source,
changed_by_user_id,reason,changed_at)
VALUES(@id,@revision,@code,@barcode,@uktzed,@unitCode,@unitName,@letters,@source,
@user,@reason,@now);";
                        // Bind adds the same parameter names to the audit statement, so both SQL
                        // texts must keep those names.
                        Bind(audit, clean);
                        audit.Parameters.AddWithValue("@revision", revision);
                        audit.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                        audit.Parameters.AddWithValue("@reason", cleanReason);
                        audit.Parameters.AddWithValue("@now", now);
                        audit.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            // Read after the transaction closes, on a new connection, and returns the row as
            // stored.
            return Get(clean.ProductId);
        }

        public List<long> GetMissingProductIds(IEnumerable<long> productIds)
        {
            if (productIds == null) throw new ArgumentNullException(nameof(productIds));
            var missing = new List<long>();
            foreach (long id in productIds)
            {
                // An invalid id throws as soon as it is reached, after earlier ids have already
                // been looked up; nothing is returned in that case.
                if (id <= 0) throw new InvalidOperationException("ProductId list contains invalid id.");
                if (Get(id) == null) missing.Add(id);
            }
            return missing;
        }

        /// <summary>
        /// Same query as Get plus the revision column, run on the caller's transaction; the
        /// revision is carried next to the value in StoredRow.
        /// </summary>
        static StoredRow GetForWrite(SqliteConnection c, SqliteTransaction tx, long productId)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"SELECT product_id,fiscal_code,COALESCE(barcode,''),COALESCE(uktzed,''),
unit_code,unit_name,tax_letters,source,revision
FROM prro_native_product_fiscal_meta
WHERE product_id=@id
LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", productId);
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? new StoredRow
                    {
                        Value = new PrroNativeProductFiscalMetadata
                        {
                            ProductId = r.GetInt64(0),
                            FiscalCode = r.GetString(1),
                            Barcode = EmptyToNull(r.GetString(2)),
                            Uktzed = EmptyToNull(r.GetString(3)),
                            UnitCode = r.GetString(4),
                            UnitName = r.GetString(5),
                            TaxLetters = r.GetString(6),
                            Source = r.GetString(7)
                        },
                        Revision = r.GetInt32(8)
                    } : null;
            }
        }

        static PrroNativeProductFiscalMetadata Read(SqliteDataReader r) => new PrroNativeProductFiscalMetadata
        {
            ProductId = r.GetInt64(0),
            FiscalCode = r.GetString(1),
            Barcode = EmptyToNull(r.GetString(2)),
            Uktzed = EmptyToNull(r.GetString(3)),
            UnitCode = r.GetString(4),
            UnitName = r.GetString(5),
            TaxLetters = r.GetString(6),
            Source = r.GetString(7)
        };

        static void Bind(SqliteCommand cmd, PrroNativeProductFiscalMetadata value)
        {
            Add(cmd, "@id", value.ProductId);
            Add(cmd, "@code", value.FiscalCode);
            Add(cmd, "@barcode", Db(value.Barcode));
            Add(cmd, "@uktzed", Db(value.Uktzed));
            Add(cmd, "@unitCode", value.UnitCode);
            Add(cmd, "@unitName", value.UnitName);
            Add(cmd, "@letters", value.TaxLetters);
            Add(cmd, "@source", value.Source);
        }
        /// <summary>
        /// A null value is bound as DBNull so the parameter is still sent.
        /// </summary>
        static void Add(SqliteCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        /// <summary>
        /// Blank strings are written as SQL NULL; other values are trimmed.
        /// </summary>
        static object Db(string value) => string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        /// <summary>
        /// Unlike Db, this does not trim the value it returns.
        /// </summary>
        static string EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
        /// <summary>
        /// The trimmed reason must be 1 to 256 characters; longer input throws instead of being
        /// cut.
        /// </summary>
        static string DemandReason(string value)
        {
            string reason = (value ?? string.Empty).Trim();
            if (reason.Length == 0 || reason.Length > 256) throw new InvalidOperationException("Native PRRO metadata audit reason is required and must be <=256 chars.");
            return reason;
        }
        sealed class StoredRow
        {
            public PrroNativeProductFiscalMetadata Value { get; set; }
            public int Revision { get; set; }
        }
    }
}
