/*
 * Finalizes a draft month acceptance run inside one transaction. It requires the run to have
 * checks, evidence artifacts and no failed blocker checks. It then builds a text payload from the
 * run header, each check's line hash and each artifact, and hashes that payload with SHA-256.
 * Finally it marks the run Finalized, stores the failure counts and the hash, and returns the hash
 * as hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBusinessMonthAcceptanceFinalizeService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBusinessMonthAcceptanceFinalizeService(IAccountingConnectionFactory c)
        {
            if (c == null) throw new ArgumentNullException("c");
            _c = c;
        }

        /// <summary>
        /// The order of the checks decides which error is reported. Counts come first, so an
        /// unknown run id fails with "no checks" before the Draft lookup runs. Failed warnings
        /// never block; they are only counted and stored.
        /// </summary>
        public string Finalize(long run, long? user, DateTime utc)
        {
            using (var c = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                long b = Count(c, tx, "SELECT COUNT(*) FROM business_month_acceptance_checks WHERE run_id=@r AND severity='Blocker' AND result='Fail';", run);
                long w = Count(c, tx, "SELECT COUNT(*) FROM business_month_acceptance_checks WHERE run_id=@r AND severity='Warning' AND result='Fail';", run);
                long checks = Count(c, tx, "SELECT COUNT(*) FROM business_month_acceptance_checks WHERE run_id=@r;", run);
                long artifacts = Count(c, tx, "SELECT COUNT(*) FROM business_month_acceptance_artifacts WHERE run_id=@r;", run);
                if (checks == 0) throw new InvalidOperationException("Acceptance run has no checks.");
                if (artifacts == 0) throw new InvalidOperationException("Acceptance run has no evidence artifacts.");
                if (b > 0) throw new InvalidOperationException("Acceptance run has blocker failures.");
                var payload = new StringBuilder();
                string hash;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT organization_id,year,month,source_period_state,source_max_document_id,source_max_journal_entry_id,source_max_journal_line_id FROM business_month_acceptance_runs WHERE id=@r AND state='Draft';";
                    cmd.Parameters.AddWithValue("@r", run);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Draft acceptance run not found.");
                        // Each of the seven header columns is appended followed by '|'. A NULL
                        // column appends DBNull, whose text is empty, so the field stays present
                        // but blank.
                        for (int i = 0; i < 7; i++) payload.Append(reader.GetValue(i)).Append('|');
                    }
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Ordering by line_no makes the payload, and so the hash, independent of the
                    // order rows are stored in. Each check adds "C|", its line number, '|', its
                    // line hash and '|', as in "C|1|<hash>|".
                    cmd.CommandText = "SELECT line_no,line_sha256 FROM business_month_acceptance_checks WHERE run_id=@r ORDER BY line_no;";
                    cmd.Parameters.AddWithValue("@r", run);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read()) payload.Append("C|").Append(reader.GetInt32(0)).Append('|').Append(reader.GetString(1)).Append('|');
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Artifacts follow the checks, each with an "A|" prefix and four fields. A
                    // changed kind, reference or artifact hash therefore changes the run hash.
                    cmd.CommandText = "SELECT line_no,artifact_kind,artifact_ref,artifact_sha256 FROM business_month_acceptance_artifacts WHERE run_id=@r ORDER BY line_no;";
                    cmd.Parameters.AddWithValue("@r", run);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read()) payload.Append("A|").Append(reader.GetInt32(0)).Append('|').Append(reader.GetString(1)).Append('|').Append(reader.GetString(2)).Append('|').Append(reader.GetString(3)).Append('|');
                }
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload.ToString()))).Replace("-", string.Empty).ToLowerInvariant();
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The state='Draft' guard makes finalization one-way. A run finalized
                    // meanwhile matches no row, and the throw below abandons the transaction.
                    cmd.CommandText = "UPDATE business_month_acceptance_runs SET state='Finalized',blocker_fail_count=@b,warning_fail_count=@w,run_sha256=@s,finalized_at_utc=@n,finalized_by_user_id=@u WHERE id=@r AND state='Draft';";
                    cmd.Parameters.AddWithValue("@b", b);
                    cmd.Parameters.AddWithValue("@w", w);
                    cmd.Parameters.AddWithValue("@s", hash);
                    cmd.Parameters.AddWithValue("@n", utc.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@u", user ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@r", run);
                    if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Acceptance finalization lost Draft state.");
                }
                tx.Commit();
                return hash;
            }
        }

        private static long Count(Microsoft.Data.Sqlite.SqliteConnection c, SqliteTransaction tx, string sql, long run)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@r", run);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
    }
}
