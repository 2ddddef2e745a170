/*
 * Reads month-end checklist runs for an organization, both as a newest-first list with task counts
 * and as a readiness verdict for one period. Both methods open their own connection from the
 * injected factory and only run SELECT statements. Check first finds the checklist revision in
 * force on the period's last day. It then judges the newest run of that revision by its state, its
 * freshness flag and its count of unfinished required tasks.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
public sealed class SqliteMonthEndControlReadService{
readonly IAccountingConnectionFactory _c;
public SqliteMonthEndControlReadService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
/// <summary>
/// Returns one row per run, newest period first and highest run id first within a period. Tasks are
/// LEFT JOINed, so a run without tasks still appears, with Total, Completed and PendingRequired all
/// 0. A run without a freshness row reads as not fresh. PendingRequired counts required tasks in
/// any state other than Completed.
/// </summary>
public System.Collections.Generic.List<MonthEndWorkbenchRow> Load(long org){var r=new System.Collections.Generic.List<MonthEndWorkbenchRow>();using(var k=_c.Open())using(var c=k.CreateCommand()){c.CommandText="SELECT x.id,x.year,x.month,x.state,COALESCE(f.is_fresh,0),SUM(CASE WHEN t.is_required=1 AND t.state<>'Completed' THEN 1 ELSE 0 END),SUM(CASE WHEN t.state='Completed' THEN 1 ELSE 0 END),COUNT(t.id) FROM month_end_checklist_runs x LEFT JOIN month_end_checklist_freshness f ON f.run_id=x.id LEFT JOIN month_end_checklist_run_tasks t ON t.run_id=x.id WHERE x.organization_id=@o GROUP BY x.id,x.year,x.month,x.state,f.is_fresh ORDER BY x.year DESC,x.month DESC,x.id DESC;";c.Parameters.AddWithValue("@o",org);using(var d=c.ExecuteReader())while(d.Read())r.Add(new MonthEndWorkbenchRow{RunId=d.GetInt64(0),Year=d.GetInt32(1),Month=d.GetInt32(2),State=d.GetString(3),IsFresh=d.GetInt32(4)==1,PendingRequired=d.GetInt32(5),Completed=d.GetInt32(6),Total=d.GetInt32(7)});}return r;}
/// <summary>
/// The as-of date is the period's last day; for example, 2024 and 2 give 2024-02-29. The newest
/// approved revision of an active template that covers that date is chosen. With no such revision
/// the report is Ready with ChecklistConfigured false. With no run for that revision it is not
/// Ready and carries CHECKLIST_RUN_MISSING. Otherwise Ready holds only when no issue was added: a
/// fresh run in state Open with 2 pending required tasks yields CHECKLIST_NOT_FINALIZED and
/// REQUIRED_TASKS_PENDING. Runs tied to other revisions are ignored.
/// </summary>
public MonthEndReadinessReport Check(long org,int year,int month){MonthEndControlPolicy.DemandPeriod(year,month);string asOf=new DateTime(year,month,DateTime.DaysInMonth(year,month)).ToString("yyyy-MM-dd");using(var c=_c.Open()){var r=new MonthEndReadinessReport();long revision;using(var q=c.CreateCommand()){q.CommandText="SELECT r.id FROM month_end_checklist_revisions r JOIN month_end_checklist_templates t ON t.id=r.template_id WHERE t.organization_id=@o AND t.state='Active' AND r.state='Approved' AND date(r.effective_from)<=date(@d) AND (r.effective_to IS NULL OR date(r.effective_to)>=date(@d)) ORDER BY r.revision_no DESC,r.id DESC LIMIT 1;";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@d",asOf);var v=q.ExecuteScalar();if(v==null){r.ChecklistConfigured=false;r.Ready=true;r.Message="No approved manual month-end checklist is configured; automatic period-close gates remain authoritative.";return r;}revision=Convert.ToInt64(v);r.ChecklistConfigured=true;}using(var q=c.CreateCommand()){q.CommandText="SELECT x.id,x.state,COALESCE(f.is_fresh,0),COALESCE((SELECT SUM(CASE WHEN t.is_required=1 AND t.state<>'Completed' THEN 1 ELSE 0 END) FROM month_end_checklist_run_tasks t WHERE t.run_id=x.id),0) FROM month_end_checklist_runs x LEFT JOIN month_end_checklist_freshness f ON f.run_id=x.id WHERE x.organization_id=@o AND x.year=@y AND x.month=@m AND x.revision_id=@r ORDER BY x.id DESC LIMIT 1;";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@y",year);q.Parameters.AddWithValue("@m",month);q.Parameters.AddWithValue("@r",revision);using(var z=q.ExecuteReader()){if(!z.Read()){r.Ready=false;r.Message="Month-end checklist run has not been prepared.";r.Issues.Add("CHECKLIST_RUN_MISSING");return r;}r.LatestRunId=z.GetInt64(0);string sstate=z.GetString(1);bool fresh=z.GetInt32(2)==1;int pending=z.GetInt32(3);if(sstate!="Finalized")r.Issues.Add("CHECKLIST_NOT_FINALIZED");if(!fresh)r.Issues.Add("CHECKLIST_STALE");if(pending!=0)r.Issues.Add("REQUIRED_TASKS_PENDING");r.Ready=r.Issues.Count==0;r.Message=r.Ready?"Month-end manual checklist is finalized and fresh.":"Month-end manual checklist requires attention.";return r;}}}}}
}
