/*
 * Records the fixed-asset movements that a posting document projects, inside a transaction the
 * caller has already opened, and never commits it. For each planned movement, InsertProjected
 * resolves the asset row by organization and stable id, has DemandMovementFits check the asset's
 * status and running balances, then inserts the movement. Afterwards it may move the asset to a
 * target status, and it always writes one evidence row with the movement count and summed deltas.
 * Every read and write uses the same transaction, so a later movement in the plan is checked
 * against balances that already include the earlier ones. When an exception is thrown, rolling
 * back is left to the caller.
 */
using System;
using System.Data;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    /// <summary>Append-only FixedAsset register inside immediate document post transaction.</summary>
    public sealed class SqliteFixedAssetRegisterWriter
    {
        /// <summary>
        /// Returns the plan's fingerprint, movement count and the two summed deltas, matching what
        /// is stored in the evidence row.
        /// </summary>
        public FixedAssetRegisterWriteResult InsertProjected(
            SqliteConnection c,
            SqliteTransaction tx,
            AccountingDocumentSnapshot d,
            FixedAssetProjectionPlan p,
            DateTime now)
        {
            // Connection, transaction, document and plan must all be present before anything is
            // read or written.
            if (c == null || tx == null || d == null || p == null) throw new ArgumentNullException();

            // Running totals of the two deltas across all movements end up in the evidence row and
            // the result, and stay 0 for a plan with no movements.
            long gross = 0L, acc = 0L;
            foreach (FixedAssetMovementDraft m in p.Movements)
            {
                // checked makes a sum beyond the long range throw OverflowException instead of
                // wrapping, which aborts the whole write.
                gross = checked(gross + m.GrossCostDeltaMinor);
                acc = checked(acc + m.AccumulatedDepreciationDeltaMinor);
                // The asset must already exist for the document's organization; a missing master
                // record throws before any row for this movement is written.
                long asset = ResolveAsset(c, tx, d.OrganizationId, m.FixedAssetStableUid);
                // Validation runs before the insert, so the balances it reads include movements
                // inserted by earlier passes of the loop but not this one.
                DemandMovementFits(c, tx, asset, m);
                using (SqliteCommand q = c.CreateCommand())
                {
                    q.Transaction = tx;
                    q.CommandText =
                        "INSERT INTO fixed_asset_movements(" +
                        "stable_uid,organization_id,fixed_asset_id,accounting_document_id,movement_date_local," +
                        "movement_kind,gross_cost_delta_minor,accumulated_depreciation_delta_minor,reverses_movement_id," +
                        "projection_fingerprint,memo,created_at_utc) VALUES(" +
                        "@uid,@o,@a,@d,@date,@kind,@g,@acc,NULL,@sha,@memo,@now);";
                    // Each movement gets a fresh uppercase hyphenated GUID as its stable id, and
                    // reverses_movement_id is always NULL here.
                    q.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    q.Parameters.AddWithValue("@o", d.OrganizationId);
                    q.Parameters.AddWithValue("@a", asset);
                    q.Parameters.AddWithValue("@d", d.Id);
                    // Dates are stored as yyyy-MM-dd text so SQLite's date functions and text
                    // ordering agree.
                    q.Parameters.AddWithValue("@date", m.MovementDateLocal.ToString("yyyy-MM-dd"));
                    q.Parameters.AddWithValue("@kind", m.MovementKind);
                    q.Parameters.AddWithValue("@g", m.GrossCostDeltaMinor);
                    q.Parameters.AddWithValue("@acc", m.AccumulatedDepreciationDeltaMinor);
                    q.Parameters.AddWithValue("@sha", p.Sha256);
                    // Blank or whitespace-only memos are stored as NULL rather than as text.
                    q.Parameters.AddWithValue("@memo", string.IsNullOrWhiteSpace(m.Memo) ? (object)DBNull.Value : m.Memo);
                    q.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                    q.ExecuteNonQuery();
                }
            }

            // The status change happens only for fixed-asset-bearing plans that name a target
            // status, and it takes the asset from the document's FixedAsset analytic, not from the
            // movements.
            if (p.IsFixedAssetBearing && !string.IsNullOrWhiteSpace(p.TargetAssetStatus))
            {
                string assetUid = ResolveAssetUid(d);
                long asset = ResolveAsset(c, tx, d.OrganizationId, assetUid);
                using (SqliteCommand q = c.CreateCommand())
                {
                    q.Transaction = tx;
                    // Lifecycle dates take the document's accounting date: the acquisition and
                    // commissioning dates are set only the first time the asset reaches Acquired
                    // or Active, while Disposed overwrites the disposal date every time.
                    q.CommandText =
                        "UPDATE fixed_assets SET status=@s,updated_at_utc=@now, " +
                        "acquisition_date_local=CASE WHEN @s='Acquired' AND acquisition_date_local IS NULL THEN @date ELSE acquisition_date_local END, " +
                        "commissioning_date_local=CASE WHEN @s='Active' AND commissioning_date_local IS NULL THEN @date ELSE commissioning_date_local END, " +
                        "disposal_date_local=CASE WHEN @s='Disposed' THEN @date ELSE disposal_date_local END " +
                        "WHERE id=@id;";
                    q.Parameters.AddWithValue("@s", p.TargetAssetStatus);
                    q.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                    q.Parameters.AddWithValue("@date", d.AccountingDateLocal.ToString("yyyy-MM-dd"));
                    q.Parameters.AddWithValue("@id", asset);
                    q.ExecuteNonQuery();
                }
            }

            // The evidence row is written on every call, including plans that are not
            // fixed-asset-bearing or have no movements.
            using (SqliteCommand q = c.CreateCommand())
            {
                q.Transaction = tx;
                q.CommandText =
                    "INSERT INTO fixed_asset_application_evidence(" +
                    "accounting_document_id,is_fixed_asset_bearing,projection_sha256,movement_count," +
                    "gross_cost_delta_minor,accumulated_depreciation_delta_minor,created_at_utc) VALUES(" +
                    "@d,@bearing,@sha,@count,@g,@acc,@now);";
                q.Parameters.AddWithValue("@d", d.Id);
                q.Parameters.AddWithValue("@bearing", p.IsFixedAssetBearing ? 1 : 0);
                q.Parameters.AddWithValue("@sha", p.Sha256);
                q.Parameters.AddWithValue("@count", p.Movements.Count);
                q.Parameters.AddWithValue("@g", gross);
                q.Parameters.AddWithValue("@acc", acc);
                q.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                q.ExecuteNonQuery();
            }

            return new FixedAssetRegisterWriteResult { ProjectionSha256 = p.Sha256, MovementCount = p.Movements.Count, GrossDeltaMinor = gross, AccumulatedDeltaMinor = acc };
        }

        /// <summary>
        /// Finds the single FixedAsset analytic among the document's components: repeats of the
        /// same value under ordinal comparison are accepted, two different values throw, and no
        /// value or a blank value throws.
        /// </summary>
        static string ResolveAssetUid(AccountingDocumentSnapshot d)
        {
            string s = null;
            foreach (AccountingDocumentComponentDraft c in d.Components)
            {
                if (c.DimensionTypeCode == "FixedAsset")
                {
                    if (s == null) s = c.DimensionValueStableUid;
                    else if (!string.Equals(s, c.DimensionValueStableUid, StringComparison.Ordinal))
                        throw new InvalidOperationException("One accounting document cannot target multiple FixedAssets.");
                }
            }
            if (string.IsNullOrWhiteSpace(s)) throw new InvalidOperationException("FixedAsset document has no FixedAsset analytic.");
            return s;
        }

        /// <summary>
        /// Rejects a movement that the asset's status or current balances cannot take. Example:
        /// with stored gross 1000 and accumulated 400, a Disposal must carry deltas -1000 and -400.
        /// An Improvement of +200 gives 1200/400 and passes. Depreciation of +700 gives accumulated
        /// 1100, which is above gross 1000, and throws.
        /// </summary>
        static void DemandMovementFits(SqliteConnection c, SqliteTransaction tx, long asset, FixedAssetMovementDraft m)
        {
            using (SqliteCommand q = c.CreateCommand())
            {
                q.Transaction = tx;
                // The LEFT JOIN with COALESCE gives sums of 0 for an asset with no movements yet,
                // so a fresh asset still yields a row.
                q.CommandText =
                    "SELECT a.status," +
                    "COALESCE(SUM(x.gross_cost_delta_minor),0)," +
                    "COALESCE(SUM(x.accumulated_depreciation_delta_minor),0) " +
                    "FROM fixed_assets a LEFT JOIN fixed_asset_movements x ON x.fixed_asset_id=a.id WHERE a.id=@id GROUP BY a.id,a.status;";
                q.Parameters.AddWithValue("@id", asset);
                using (SqliteDataReader r = q.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("FixedAsset missing.");
                    string status = r.GetString(0);
                    long gross = r.GetInt64(1);
                    long acc = r.GetInt64(2);
                    // Commissioning is allowed only from Draft or Acquired; movement kinds other
                    // than the four named in these checks get no status check.
                    if (m.MovementKind == "Commissioning" && status != "Acquired" && status != "Draft")
                        throw new InvalidOperationException("Only Draft/Acquired asset can be commissioned.");
                    if ((m.MovementKind == "Depreciation" || m.MovementKind == "Improvement" || m.MovementKind == "Disposal") && status != "Active" && status != "Suspended")
                        throw new InvalidOperationException("FixedAsset movement requires Active/Suspended asset.");
                    long gross2 = checked(gross + m.GrossCostDeltaMinor);
                    long acc2 = checked(acc + m.AccumulatedDepreciationDeltaMinor);
                    // A Disposal must bring both balances to exactly zero, so partial disposals
                    // are rejected.
                    if (m.MovementKind == "Disposal" && (m.GrossCostDeltaMinor != -gross || m.AccumulatedDepreciationDeltaMinor != -acc))
                        throw new InvalidOperationException("Disposal must derecognize exact current FixedAsset balances.");
                    // After any movement, both balances must stay non-negative and accumulated
                    // depreciation may not exceed gross cost.
                    if (gross2 < 0L || acc2 < 0L || acc2 > gross2)
                        throw new InvalidOperationException("FixedAsset movement would create invalid gross/accumulated balances.");
                }
            }
        }

        /// <summary>
        /// Maps an organization and stable id to the asset's row id; LIMIT 1 takes the first match,
        /// and no match throws with the id in the message.
        /// </summary>
        static long ResolveAsset(SqliteConnection c, SqliteTransaction tx, long o, string uid)
        {
            using (SqliteCommand q = c.CreateCommand())
            {
                q.Transaction = tx;
                q.CommandText = "SELECT id FROM fixed_assets WHERE organization_id=@o AND stable_uid=@uid LIMIT 1;";
                q.Parameters.AddWithValue("@o", o);
                q.Parameters.AddWithValue("@uid", uid);
                object x = q.ExecuteScalar();
                if (x == null) throw new InvalidOperationException("FixedAsset master record not found: " + uid);
                return Convert.ToInt64(x);
            }
        }
    }
}
