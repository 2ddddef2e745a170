/*
 * Reconciles one allocation run against its source snapshot and stores the outcome. Inside one
 * transaction it reads the run's source amount, the sum of its lines, the snapshot's journal
 * watermark and the freshness flag. It then inserts a reconciliation row, commits, and returns the
 * same figures.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data;
public sealed class SqliteManagementAllocationReconciliationService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteManagementAllocationReconciliationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public ManagementAllocationReconciliation Check(long run,long? user,DateTime utc)
 {
  using var c=_c.Open();using var t=SqliteAccountingConnectionFactory.BeginImmediate(c);
  long s,a,w,fresh;
  // Because the snapshot is joined with an inner join, a run without a matching snapshot also
  // reads as not found. The left joins give 0 for a run with no lines and 0 freshness when there
  // is no freshness row.
  using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT r.source_minor,COALESCE(SUM(l.allocated_minor),0),s.journal_watermark_entry_id,COALESCE(f.is_fresh,0) FROM management_cost_allocation_runs r JOIN management_allocation_source_snapshots s ON s.id=r.source_snapshot_id LEFT JOIN management_cost_allocation_lines l ON l.run_id=r.id LEFT JOIN management_allocation_run_freshness f ON f.run_id=r.id WHERE r.id=@i GROUP BY r.id;";q.Parameters.AddWithValue("@i",run);using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Allocation run not found.");s=r.GetInt64(0);a=r.GetInt64(1);w=r.GetInt64(2);fresh=r.GetInt64(3);}
  // Staleness is checked first, so a stale run is Stale even when its totals match. Otherwise,
  // source 1000 with lines summing to 1000 gives Match, and lines summing to 990 give Difference.
  string status=fresh==0?"Stale":s==a?"Match":"Difference";
  // difference_minor is allocated minus source, so the 990 case stores -10. A null user is stored
  // as NULL.
  using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="INSERT INTO management_allocation_reconciliation_runs(run_id,source_minor,allocated_minor,difference_minor,status,journal_watermark_entry_id,checked_at_utc,checked_by_user_id)VALUES(@r,@s,@a,@d,@st,@w,@n,@by);";q.Parameters.AddWithValue("@r",run);q.Parameters.AddWithValue("@s",s);q.Parameters.AddWithValue("@a",a);q.Parameters.AddWithValue("@d",a-s);q.Parameters.AddWithValue("@st",status);q.Parameters.AddWithValue("@w",w);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);q.ExecuteNonQuery();}
  t.Commit();return new ManagementAllocationReconciliation{RunId=run,SourceMinor=s,AllocatedMinor=a,Status=status,IsFresh=fresh==1};
 }
}
