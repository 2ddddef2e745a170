/*
 * Builds a pre-close health report for an organization and a month given as year-month text. It
 * runs two count queries and adds a blocker issue for each one that finds something; when neither
 * does, the report has no issues.
 */
using System;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data
{
    /// <summary>Monthly pre-close blockers: unresolved evidence + fresh reconciliation run.</summary>
    public sealed class SqliteIndirectTaxHealthService
    {
        readonly IAccountingConnectionFactory _c;
        public SqliteIndirectTaxHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        public IndirectTaxHealthReport Build(long org,string ym)
        {
            IndirectTaxHealthReport r=new IndirectTaxHealthReport();
            using(SqliteConnection x=_c.Open()){
                // Any evidence gap row for the organization blocks, whatever month is asked for.
                using(SqliteCommand q=x.CreateCommand()){q.CommandText="SELECT COUNT(*) FROM indirect_tax_evidence_gaps WHERE organization_id=@o;";q.Parameters.AddWithValue("@o",org);if(Convert.ToInt64(q.ExecuteScalar())>0)r.Issues.Add(new IndirectTaxHealthIssue{Code="EVIDENCE_GAP",Message="Indirect-tax evidence gap exists.",Blocker=true});}
                // Month end is ym plus '-01', moved to start of month, plus one month, minus one
                // day, so a February month gives its 28th or 29th. Each currency with movements up
                // to that day needs a reconciliation run for this organization and currency, dated
                // exactly at month end, with status Match and a fresh flag. One currency without
                // such a run raises the blocker.
                using(SqliteCommand q=x.CreateCommand()){q.CommandText="SELECT COUNT(*) FROM (SELECT m.currency_code FROM indirect_tax_movements m WHERE m.organization_id=@o AND date(m.movement_date_local)<=date(@ym||'-01','start of month','+1 month','-1 day') GROUP BY m.currency_code HAVING NOT EXISTS(SELECT 1 FROM indirect_tax_reconciliation_runs rr JOIN indirect_tax_reconciliation_freshness f ON f.run_id=rr.id WHERE rr.organization_id=@o AND rr.currency_code=m.currency_code AND date(rr.as_of_date_local)=date(@ym||'-01','start of month','+1 month','-1 day') AND rr.status='Match' AND f.is_fresh=1));";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@ym",ym);if(Convert.ToInt64(q.ExecuteScalar())>0)r.Issues.Add(new IndirectTaxHealthIssue{Code="RECONCILIATION",Message="Missing/stale indirect-tax reconciliation.",Blocker=true});}
            } return r;
        }
    }
}
