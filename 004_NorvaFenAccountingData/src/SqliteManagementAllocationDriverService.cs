/*
 * Writes management allocation data to SQLite, each operation in its own transaction.
 * SqliteManagementAllocationDriverService.Create validates a draft and inserts an Active driver
 * linked to an active CostCenter or Project dimension type.
 * SqliteManagementAllocationDriverSnapshotService.Seal checks a list of target weights in memory,
 * then in one transaction inserts a Draft snapshot header carrying the total and a SHA-256 of the
 * weights, adds one line per weight tied to the rule revision's allowed targets, and flips the
 * header to Sealed. Any failure throws before commit, so no partial snapshot is kept.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteManagementAllocationDriverService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteManagementAllocationDriverService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        public long Create(ManagementAllocationDriverDraft draft, long? user, DateTime utc)
        {
            if (draft == null || draft.OrganizationId <= 0 || string.IsNullOrWhiteSpace(draft.Name))
                throw new InvalidOperationException("Allocation driver is invalid.");

            var code = ManagementAllocationPolicy.Code(draft.Code);
            // A null dimension becomes empty and is rejected. The match is exact and
            // case-sensitive after trimming.
            var dimension = (draft.TargetDimensionTypeCode ?? "").Trim();
            if (dimension != "CostCenter" && dimension != "Project")
                throw new InvalidOperationException("Allocation driver dimension must be CostCenter or Project.");

            using (var cn = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(cn))
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // INSERT ... SELECT inserts a row only when an active dimension type with that
                // code exists. Otherwise zero rows are inserted. A new driver starts Active, with
                // created and updated stamped with the same time.
                cmd.CommandText = @"INSERT INTO management_allocation_drivers(stable_uid,organization_id,code,name,target_dimension_type_id,state,created_at_utc,created_by_user_id,updated_at_utc) SELECT @u,@o,@c,@n,t.id,'Active',@now,@by,@now FROM analytic_dimension_types t WHERE t.code=@d AND t.is_active=1;SELECT CASE WHEN changes()=1 THEN last_insert_rowid() ELSE 0 END;";
                cmd.Parameters.AddWithValue("@u", Guid.NewGuid().ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@o", draft.OrganizationId);
                cmd.Parameters.AddWithValue("@c", code);
                cmd.Parameters.AddWithValue("@n", draft.Name.Trim());
                cmd.Parameters.AddWithValue("@d", dimension);
                cmd.Parameters.AddWithValue("@now", utc.ToUniversalTime().ToString("o"));
                // A null user is stored as SQL NULL.
                cmd.Parameters.AddWithValue("@by", (object)user ?? DBNull.Value);

                long id = Convert.ToInt64(cmd.ExecuteScalar());
                // With no row inserted, changes() is 0 and the query returns 0 instead of the
                // connection's earlier rowid; this check relies on that value.
                if (id <= 0)
                    throw new InvalidOperationException("Allocation dimension not found.");

                // The commit is reached only after the id check, so a missing dimension type
                // leaves nothing committed.
                tx.Commit();
                return id;
            }
        }
    }

    public sealed class SqliteManagementAllocationDriverSnapshotService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteManagementAllocationDriverSnapshotService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// All weights are validated before a connection is opened, so bad input never touches the
        /// database.
        /// </summary>
        public long Seal(long revision, int year, int month, IList<ManagementAllocationWeight> weights, long? user, DateTime utc)
        {
            string period = ManagementAllocationPolicy.Period(year, month);
            if (weights == null || weights.Count == 0)
                throw new InvalidOperationException("Allocation driver weights required.");

            long total = 0;
            var uids = new HashSet<string>(StringComparer.Ordinal);
            var raw = new StringBuilder();
            foreach (var w in weights)
            {
                // Each weight needs a non-blank UID, positive units and a UID that is unique after
                // trimming. The comparison is ordinal, so UIDs that differ only in case count as
                // distinct.
                if (w == null || string.IsNullOrWhiteSpace(w.TargetStableUid) || w.WeightUnits <= 0 || !uids.Add(w.TargetStableUid.Trim()))
                    throw new InvalidOperationException("Allocation driver weight is invalid or duplicated.");
                total = checked(total + w.WeightUnits);
                // The canonical text follows input order. Weights A=3 and B=1 give "A=3;B=1;" with
                // a total of 4, and for revision 7 the hashed string is "7|" + period +
                // "|4|A=3;B=1;". Reordering the weights changes the hash.
                raw.Append(w.TargetStableUid.Trim()).Append('=').Append(w.WeightUnits).Append(';');
            }

            using (var cn = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(cn))
            {
                string sha = Sha(revision + "|" + period + "|" + total + "|" + raw);
                long id;
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO management_allocation_driver_snapshots(stable_uid,rule_revision_id,period_ym,total_weight_units,state,driver_sha256,created_at_utc,created_by_user_id)VALUES(@u,@r,@p,@t,'Draft',@s,@n,@by);SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@u", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@r", revision);
                    cmd.Parameters.AddWithValue("@p", period);
                    cmd.Parameters.AddWithValue("@t", total);
                    cmd.Parameters.AddWithValue("@s", sha);
                    cmd.Parameters.AddWithValue("@n", utc.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@by", (object)user ?? DBNull.Value);
                    id = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // Lines are numbered from 1 in input order. Each insert selects the dimension
                // value only if it is a target of this rule revision, so an unknown or disallowed
                // UID inserts zero rows. Anything other than exactly one row throws and abandons
                // the transaction.
                for (int i = 0; i < weights.Count; i++)
                {
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO management_allocation_driver_snapshot_lines(snapshot_id,line_no,target_dimension_value_id,weight_units) SELECT @s,@no,v.id,@w FROM analytic_dimension_values v JOIN management_allocation_rule_targets t ON t.target_dimension_value_id=v.id WHERE t.rule_revision_id=@r AND v.stable_uid=@u;";
                        cmd.Parameters.AddWithValue("@s", id);
                        cmd.Parameters.AddWithValue("@no", i + 1);
                        cmd.Parameters.AddWithValue("@w", weights[i].WeightUnits);
                        cmd.Parameters.AddWithValue("@r", revision);
                        cmd.Parameters.AddWithValue("@u", weights[i].TargetStableUid.Trim());
                        if (cmd.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Allocation target stable UID not allowed by rule.");
                    }
                }

                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The state='Draft' guard makes the update touch exactly the header just
                    // inserted. Any other count throws before commit.
                    cmd.CommandText = "UPDATE management_allocation_driver_snapshots SET state='Sealed' WHERE id=@i AND state='Draft';";
                    cmd.Parameters.AddWithValue("@i", id);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Allocation driver seal failed.");
                }

                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters with no
        /// separators.
        /// </summary>
        private static string Sha(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }
    }
}
