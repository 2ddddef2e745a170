/*
 * Builds a per-period health report for one organization's management cost allocations by running
 * five counting queries, one per check. The queries read rule revisions, source snapshots,
 * allocation runs, supersession events, freshness rows and allocation lines. Build opens one
 * connection and hands it to Add for each check in turn. Add appends an item only when its count
 * is above zero, so a period that passes every check returns an empty Items list.
 */
using System;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data;
public sealed class SqliteManagementAllocationHealthService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteManagementAllocationHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public ManagementAllocationHealthReport Build(long org,int year,int month)
 {
  // p is the period key bound as @p and compared with period_ym on snapshots and runs.
  string p=ManagementAllocationPolicy.Period(year,month);var r=new ManagementAllocationHealthReport();
  using var c=_c.Open();
  // Counts approved revisions whose effective range overlaps the month but that have neither a
  // Sealed nor a Stale snapshot for the period. Overlap means the revision starts on or before
  // @end and either has no end or ends on or after @start.
  Add(c,r,"MissingSourceSnapshot","Warning","SELECT COUNT(*) FROM management_allocation_rule_revisions x WHERE x.organization_id=@o AND x.state='Approved' AND date(x.effective_from)<=date(@end) AND (x.effective_to IS NULL OR date(x.effective_to)>=date(@start)) AND NOT EXISTS(SELECT 1 FROM management_allocation_source_snapshots s WHERE s.rule_revision_id=x.id AND s.period_ym=@p AND s.state IN('Sealed','Stale'));",org,p,year,month,"Approved allocation rule has no source snapshot for period.");
  // A run is current when it is Finalized and no supersession event names it as old_run_id. Only
  // sealed snapshots with a positive source_minor need such a run, so a zero pool raises nothing
  // here.
  Add(c,r,"MissingRun","Warning","SELECT COUNT(*) FROM management_allocation_source_snapshots ss JOIN management_allocation_rule_revisions x ON x.id=ss.rule_revision_id WHERE x.organization_id=@o AND ss.period_ym=@p AND ss.state='Sealed' AND ss.source_minor>0 AND NOT EXISTS(SELECT 1 FROM management_cost_allocation_runs a WHERE a.rule_revision_id=x.id AND a.period_ym=@p AND a.state='Finalized' AND NOT EXISTS(SELECT 1 FROM management_cost_allocation_supersession_events s WHERE s.old_run_id=a.id));",org,p,year,month,"Positive source pool has no current finalized allocation run.");
  // Current runs are grouped by revision and each revision with more than one is counted once, so
  // three current runs for one revision add 1, not 3.
  Add(c,r,"MultipleCurrentRuns","Blocker","SELECT COUNT(*) FROM(SELECT a.rule_revision_id FROM management_cost_allocation_runs a JOIN management_allocation_rule_revisions x ON x.id=a.rule_revision_id WHERE x.organization_id=@o AND a.period_ym=@p AND a.state='Finalized' AND NOT EXISTS(SELECT 1 FROM management_cost_allocation_supersession_events s WHERE s.old_run_id=a.id) GROUP BY a.rule_revision_id HAVING COUNT(*)>1);",org,p,year,month,"More than one current finalized allocation run exists for a rule/period.");
  Add(c,r,"StaleRun","Blocker","SELECT COUNT(*) FROM management_cost_allocation_runs a JOIN management_allocation_rule_revisions x ON x.id=a.rule_revision_id JOIN management_allocation_run_freshness f ON f.run_id=a.id WHERE x.organization_id=@o AND a.period_ym=@p AND a.state='Finalized' AND f.is_fresh=0 AND NOT EXISTS(SELECT 1 FROM management_cost_allocation_supersession_events s WHERE s.old_run_id=a.id);",org,p,year,month,"Finalized allocation run is stale.");
  // Balanced means source_minor equals both the run's allocated_minor and the sum of its lines,
  // and a run with no lines sums to 0. For example, source 1000, allocated 1000 and lines summing
  // to 999 are counted. This check does not filter out superseded runs.
  Add(c,r,"Unbalanced","Blocker","SELECT COUNT(*) FROM management_cost_allocation_runs a JOIN management_allocation_rule_revisions x ON x.id=a.rule_revision_id WHERE x.organization_id=@o AND a.period_ym=@p AND a.state='Finalized' AND (a.source_minor<>a.allocated_minor OR a.source_minor<>COALESCE((SELECT SUM(l.allocated_minor) FROM management_cost_allocation_lines l WHERE l.run_id=a.id),0));",org,p,year,month,"Finalized allocation is unbalanced.");
  return r;
 }
 private static void Add(Microsoft.Data.Sqlite.SqliteConnection c,ManagementAllocationHealthReport r,string code,string sev,string sql,long org,string p,int y,int m,string msg){using var cmd=c.CreateCommand();cmd.CommandText=sql;cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@p",p);cmd.Parameters.AddWithValue("@start",new DateTime(y,m,1).ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@end",new DateTime(y,m,1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"));var n=Convert.ToInt64(cmd.ExecuteScalar());if(n>0)r.Items.Add(new ManagementAllocationHealthItem{Code=code,Severity=sev,Count=n,Message=msg});}
}
