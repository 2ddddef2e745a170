/*
 * Lists each approved rule revision of one organization for a month, next to its current finalized
 * run for that period, if it has one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data;
public sealed class SqliteManagementAllocationWorkbenchService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteManagementAllocationWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public IList<ManagementAllocationWorkbenchRow> Get(long org,int year,int month)
 {
  string p=ManagementAllocationPolicy.Period(year,month);var rows=new List<ManagementAllocationWorkbenchRow>();
  // A run counts as current when no supersession event names it as the old run. The left joins
  // keep revisions without a current run; these show 0 amounts, state Missing and IsFresh false. A
  // revision with two current runs yields two rows. Rows are sorted by rule code, newest revision
  // first.
  using var c=_c.Open();using var cmd=c.CreateCommand();cmd.CommandText=@"SELECT rr.id,rr.rule_code,@p,COALESCE(r.source_minor,0),COALESCE(r.allocated_minor,0),COALESCE(r.state,'Missing'),COALESCE(f.is_fresh,0) FROM management_allocation_rule_revisions rr LEFT JOIN management_cost_allocation_runs r ON r.rule_revision_id=rr.id AND r.period_ym=@p AND r.state='Finalized' AND NOT EXISTS(SELECT 1 FROM management_cost_allocation_supersession_events s WHERE s.old_run_id=r.id) LEFT JOIN management_allocation_run_freshness f ON f.run_id=r.id WHERE rr.organization_id=@o AND rr.state='Approved' ORDER BY rr.rule_code,rr.revision_no DESC;";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@p",p);using var x=cmd.ExecuteReader();while(x.Read())rows.Add(new ManagementAllocationWorkbenchRow{RuleRevisionId=x.GetInt64(0),RuleCode=x.GetString(1),PeriodYm=x.GetString(2),SourceMinor=x.GetInt64(3),AllocatedMinor=x.GetInt64(4),RunState=x.GetString(5),IsFresh=x.GetInt64(6)==1});
  return rows;
 }
}
