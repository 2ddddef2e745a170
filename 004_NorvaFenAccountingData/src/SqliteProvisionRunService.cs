/*
 * Prepares a provisioning run for one sealed measurement snapshot and one calendar month. Prepare
 * reads the snapshot with its policy and organization, and checks that the snapshot's as-of date
 * falls in the run's period. It then totals the policy's subledger movements up to month end, asks
 * ProvisionRemeasurementPolicy for the delta to the snapshot target, and records the run as
 * Prepared. Every step uses one connection and one transaction, so a failure before commit writes
 * nothing.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data {
  public sealed class SqliteProvisionRunService {
    private readonly IAccountingConnectionFactory _c;
    public SqliteProvisionRunService(IAccountingConnectionFactory c){ _c=c??throw new ArgumentNullException("c"); }
    /// <summary>
    /// Returns the run id. The first seven characters of the snapshot's as-of date must equal the
    /// period string. Movements count only in the snapshot's currency and up to the month's last
    /// day, so month 2 of a leap year sums through day 29. INSERT OR IGNORE is followed by a SELECT
    /// on revision, period and snapshot. If the insert is ignored, the returned id is that of the
    /// row already there, which keeps its earlier balance and delta.
    /// </summary>
    public long Prepare(long snapshotId,int year,int month,long?user,DateTime utc){ string period=ProvisionPolicy.Period(year,month); using(SqliteConnection k=_c.Open()){ using(SqliteTransaction t=SqliteAccountingConnectionFactory.BeginImmediate(k)){ long rev,pid,org,target; string cur,day; using(SqliteCommand c=k.CreateCommand()){ c.Transaction=t; c.CommandText="SELECT s.policy_revision_id,r.policy_id,p.organization_id,s.target_minor,s.currency_code,s.as_of_date_local FROM provision_measurement_snapshots s JOIN provision_policy_revisions r ON r.id=s.policy_revision_id JOIN provision_policies p ON p.id=r.policy_id WHERE s.id=@s AND s.state='Sealed';"; c.Parameters.AddWithValue("@s",snapshotId); using(SqliteDataReader r=c.ExecuteReader()){ if(!r.Read()) throw new InvalidOperationException("Sealed provision measurement not found."); rev=r.GetInt64(0); pid=r.GetInt64(1); org=r.GetInt64(2); target=r.GetInt64(3); cur=r.GetString(4); day=r.GetString(5); }} if(day.Substring(0,7)!=period) throw new InvalidOperationException("Provision measurement must belong to run period."); long bal; using(SqliteCommand c=k.CreateCommand()){ c.Transaction=t; c.CommandText="SELECT COALESCE(SUM(delta_minor),0) FROM provision_movements WHERE policy_id=@p AND currency_code=@c AND date(movement_date_local)<=date(@end);"; c.Parameters.AddWithValue("@p",pid); c.Parameters.AddWithValue("@c",cur); c.Parameters.AddWithValue("@end",new DateTime(year,month,DateTime.DaysInMonth(year,month)).ToString("yyyy-MM-dd")); bal=Convert.ToInt64(c.ExecuteScalar()); } if(bal<0) throw new InvalidOperationException("Provision subledger balance cannot be negative."); var d=ProvisionRemeasurementPolicy.Decide(bal,target); using(SqliteCommand c=k.CreateCommand()){ c.Transaction=t; c.CommandText="INSERT OR IGNORE INTO provision_runs(stable_uid,organization_id,policy_revision_id,period_ym,measurement_snapshot_id,current_balance_minor,target_minor,delta_minor,state,created_at_utc,created_by_user_id)VALUES(@u,@o,@r,@p,@s,@c,@t,@d,'Prepared',@n,@by);SELECT id FROM provision_runs WHERE policy_revision_id=@r AND period_ym=@p AND measurement_snapshot_id=@s;"; c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant()); c.Parameters.AddWithValue("@o",org); c.Parameters.AddWithValue("@r",rev); c.Parameters.AddWithValue("@p",period); c.Parameters.AddWithValue("@s",snapshotId); c.Parameters.AddWithValue("@c",bal); c.Parameters.AddWithValue("@t",target); c.Parameters.AddWithValue("@d",d.DeltaMinor); c.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o")); c.Parameters.AddWithValue("@by",(object)user??DBNull.Value); long id=Convert.ToInt64(c.ExecuteScalar()); t.Commit(); return id; } } } }
  }
}
