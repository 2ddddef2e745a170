/*
 * Builds a month-end provision health report for an organization from three read-only counts on
 * one connection. Each nonzero count adds one blocking issue: runs up to the period that are still
 * unresolved, active policies with movements by month end but no fresh matching reconciliation for
 * that exact date, and evidence gaps dated by month end. An empty Issues list means all three
 * checks passed.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
 public sealed class SqliteProvisionHealthService
 {
  private readonly IAccountingConnectionFactory _c;
  public SqliteProvisionHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
  /// <summary>
  /// The month-end date is the period text plus the two-digit last day, so February 2024 ends in
  /// "-29". For the reconciliation check, only the highest-id reconciliation run as of month end
  /// counts. An older matching run does not clear the issue if a later run mismatched or is stale.
  /// </summary>
  public ProvisionHealthReport Check(long org,int year,int month){string p=ProvisionPolicy.Period(year,month);string e=p+"-"+DateTime.DaysInMonth(year,month).ToString("00");var rep=new ProvisionHealthReport();using(var c=_c.Open()){using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM provision_runs WHERE organization_id=@o AND period_ym<=@p AND state IN('Prepared','Applying','NeedsReview');";m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@p",p);if(Convert.ToInt64(m.ExecuteScalar())>0)rep.Issues.Add(new ProvisionHealthIssue{Code="RUN",Message="Unresolved provision run exists.",Blocker=true});}using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM provision_policies p WHERE p.organization_id=@o AND p.state='Active' AND EXISTS(SELECT 1 FROM provision_movements m WHERE m.policy_id=p.id AND date(m.movement_date_local)<=date(@e)) AND NOT EXISTS(SELECT 1 FROM provision_reconciliation_runs rr JOIN provision_reconciliation_freshness f ON f.run_id=rr.id WHERE rr.id=(SELECT MAX(x.id) FROM provision_reconciliation_runs x WHERE x.policy_id=p.id AND date(x.as_of_date_local)=date(@e)) AND rr.status='Match' AND f.is_fresh=1);";m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@e",e);if(Convert.ToInt64(m.ExecuteScalar())>0)rep.Issues.Add(new ProvisionHealthIssue{Code="RECON",Message="Provision month-end reconciliation is missing, stale or mismatched.",Blocker=true});}using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM provision_document_evidence_gaps WHERE organization_id=@o AND date(accounting_date_local)<=date(@e);";m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@e",e);if(Convert.ToInt64(m.ExecuteScalar())>0)rep.Issues.Add(new ProvisionHealthIssue{Code="EVIDENCE",Message="Posted provision document is missing immutable subledger evidence.",Blocker=true});}}return rep;}
 }
}
