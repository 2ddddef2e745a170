/*
 * Freezes a monthly management profitability report into a sealed snapshot. Capture asks the
 * profitability service to build the report. Then, inside one immediate transaction, it resolves
 * the dimension type and records two watermarks: the newest journal entry dated within the month
 * and the newest finalized allocation run for the period. It hashes the totals, watermarks and
 * lines into a SHA-256 seal, then writes a header row plus one row per line. A failure before
 * Commit leaves nothing written.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteManagementProfitabilitySnapshotService
    {
        readonly IAccountingConnectionFactory _c; readonly SqliteManagementProfitabilityService _p;
        public SqliteManagementProfitabilitySnapshotService(IAccountingConnectionFactory c,SqliteManagementProfitabilityService p){_c=c??throw new ArgumentNullException("c");_p=p??throw new ArgumentNullException("p");}
        public long Capture(long org,int year,int month,string dim,string cur,long? user,DateTime utc)
        {
            // The report is built before the connection opens, so it is computed outside the
            // transaction that stores it; the watermarks below are read later, inside that
            // transaction.
            var r=_p.Build(org,year,month,dim,cur);long dt,je,ar,id;using(var c=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id FROM analytic_dimension_types WHERE code=@d;";q.Parameters.AddWithValue("@d",dim);dt=Convert.ToInt64(q.ExecuteScalar());}
            // The cutoff is the month's last day: the first of the month plus one month minus one
            // day, so month 4 gives the 30th and month 2 of a leap year the 29th. COALESCE yields
            // 0 when the organization has no entries up to then.
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(MAX(id),0) FROM journal_entries WHERE organization_id=@o AND date(entry_date_local)<=date(@d);";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@d",new DateTime(year,month,1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"));je=Convert.ToInt64(q.ExecuteScalar());}
            // Only Finalized runs whose rule revision belongs to this organization count; 0 means
            // none exist for the period.
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(MAX(r.id),0) FROM management_cost_allocation_runs r JOIN management_allocation_rule_revisions x ON x.id=r.rule_revision_id WHERE x.organization_id=@o AND r.period_ym=@p AND r.state='Finalized';";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@p",r.PeriodYm);ar=Convert.ToInt64(q.ExecuteScalar());}
            // Each line contributes 'uid=revenue,direct,allocated,margin;' in report order, so a
            // different line order gives a different seal.
            var body=new StringBuilder();foreach(var l in r.Lines)body.Append(l.TargetStableUid).Append('=').Append(l.RevenueMinor).Append(',').Append(l.DirectExpenseMinor).Append(',').Append(l.AllocatedExpenseMinor).Append(',').Append(l.MarginMinor).Append(';');
            // The seed holds the dimension code rather than its id, plus both watermarks, so the
            // seal changes whenever either watermark changes, even when the totals match.
            var seed=org+"|"+r.PeriodYm+"|"+dim+"|"+r.CurrencyCode+"|"+r.TotalRevenueMinor+"|"+r.TotalExpenseMinor+"|"+r.TotalMarginMinor+"|"+je+"|"+ar+"|"+body;var sha=Sha(seed);
            // The snapshot gets a fresh upper-case GUID as stable uid, and a missing user is
            // stored as NULL. last_insert_rowid returns the new header id, which the lines
            // reference.
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO management_profitability_snapshots(stable_uid,organization_id,period_ym,dimension_type_id,currency_code,revenue_minor,expense_minor,margin_minor,journal_watermark_entry_id,allocation_watermark_run_id,seal_sha256,created_at_utc,created_by_user_id)VALUES(@u,@o,@p,@d,@c,@r,@e,@m,@j,@a,@s,@n,@by);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@p",r.PeriodYm);q.Parameters.AddWithValue("@d",dt);q.Parameters.AddWithValue("@c",r.CurrencyCode);q.Parameters.AddWithValue("@r",r.TotalRevenueMinor);q.Parameters.AddWithValue("@e",r.TotalExpenseMinor);q.Parameters.AddWithValue("@m",r.TotalMarginMinor);q.Parameters.AddWithValue("@j",je);q.Parameters.AddWithValue("@a",ar);q.Parameters.AddWithValue("@s",sha);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",user??(object)DBNull.Value);id=Convert.ToInt64(q.ExecuteScalar());}
            // Each line resolves its target by stable uid within the same dimension type, and
            // line_no starts at 1. If no value matches, zero rows are inserted and the throw
            // abandons the transaction, discarding the header too.
            for(int i=0;i<r.Lines.Count;i++){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO management_profitability_snapshot_lines(snapshot_id,line_no,target_dimension_value_id,revenue_minor,direct_expense_minor,allocated_expense_minor,margin_minor) SELECT @s,@no,v.id,@r,@d,@a,@m FROM analytic_dimension_values v WHERE v.dimension_type_id=@dt AND v.stable_uid=@u;";q.Parameters.AddWithValue("@s",id);q.Parameters.AddWithValue("@no",i+1);q.Parameters.AddWithValue("@r",r.Lines[i].RevenueMinor);q.Parameters.AddWithValue("@d",r.Lines[i].DirectExpenseMinor);q.Parameters.AddWithValue("@a",r.Lines[i].AllocatedExpenseMinor);q.Parameters.AddWithValue("@m",r.Lines[i].MarginMinor);q.Parameters.AddWithValue("@dt",dt);q.Parameters.AddWithValue("@u",r.Lines[i].TargetStableUid);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Profitability snapshot target missing.");}}
            tx.Commit();return id;}}
        }
        /// <summary>
        /// Lower-case hex of the SHA-256 digest of the UTF-8 bytes, 64 characters long.
        /// </summary>
        static string Sha(string s){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
    }
}
