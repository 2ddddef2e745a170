/*
 * Answers whether the newest intercompany reconciliation run for an organization, partner,
 * currency and as-of day both matched and is flagged fresh.
 */
using System;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteIntercompanyFreshnessService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteIntercompanyFreshnessService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }
        /// <summary>
        /// No run, a NULL result or any other outcome gives false. The currency is trimmed and
        /// upper-cased, and only the date part of asOf is compared.
        /// </summary>
        public bool IsFreshMatch(long org, long partner, string cur, DateTime asOf)
        {
            using (var conn = _c.Open()) using (var cmd = conn.CreateCommand())
            {
                // The inner join skips runs without a freshness row, so the highest-id run that
                // has one decides.
                cmd.CommandText = "SELECT CASE WHEN r.status='Match' AND f.is_fresh=1 THEN 1 ELSE 0 END FROM intercompany_reconciliation_runs r JOIN intercompany_reconciliation_freshness f ON f.run_id=r.id WHERE r.organization_id=@o AND r.partner_id=@p AND r.currency_code=@c AND date(r.as_of_date_local)=date(@d) ORDER BY r.id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@o", org); cmd.Parameters.AddWithValue("@p", partner); cmd.Parameters.AddWithValue("@c", cur.Trim().ToUpperInvariant()); cmd.Parameters.AddWithValue("@d", asOf.Date.ToString("yyyy-MM-dd"));
                object v = cmd.ExecuteScalar(); return v != null && v != DBNull.Value && Convert.ToInt64(v) == 1L;
            }
        }
    }
}
