/*
 * Builds the provisioning workbench list for one organization. It returns one row per provision
 * policy, ordered by code, with the policy's subledger balance as of a day and the state of its
 * latest run and reconciliation.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data {
  public sealed class SqliteProvisionWorkbenchService {
    private readonly IAccountingConnectionFactory _c;
    public SqliteProvisionWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
    /// <summary>
    /// The balance sums movement deltas dated on or before the date part of asOf. The run state is
    /// taken from the highest run id across all of the policy's revisions. Status and freshness
    /// come from the highest-id reconciliation run. With no runs these show 'Missing', and a
    /// missing freshness record reads as not fresh.
    /// </summary>
    public IList<ProvisionWorkbenchRow> Get(long org,DateTime asOf){ var r=new List<ProvisionWorkbenchRow>(); using(SqliteConnection k=_c.Open()){using(SqliteCommand c=k.CreateCommand()){c.CommandText="SELECT p.id,p.code,p.provision_kind,p.currency_code,COALESCE((SELECT SUM(m.delta_minor) FROM provision_movements m WHERE m.policy_id=p.id AND date(m.movement_date_local)<=date(@d)),0),COALESCE((SELECT r.state FROM provision_runs r JOIN provision_policy_revisions pr ON pr.id=r.policy_revision_id WHERE pr.policy_id=p.id ORDER BY r.id DESC LIMIT 1),'Missing'),COALESCE((SELECT rr.status FROM provision_reconciliation_runs rr WHERE rr.policy_id=p.id ORDER BY rr.id DESC LIMIT 1),'Missing'),COALESCE((SELECT f.is_fresh FROM provision_reconciliation_runs rr LEFT JOIN provision_reconciliation_freshness f ON f.run_id=rr.id WHERE rr.policy_id=p.id ORDER BY rr.id DESC LIMIT 1),0) FROM provision_policies p WHERE p.organization_id=@o ORDER BY p.code;";c.Parameters.AddWithValue("@o",org);c.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd"));using(SqliteDataReader x=c.ExecuteReader())while(x.Read())r.Add(new ProvisionWorkbenchRow{PolicyId=x.GetInt64(0),Code=x.GetString(1),Kind=x.GetString(2),CurrencyCode=x.GetString(3),BalanceMinor=x.GetInt64(4),LatestRunState=x.GetString(5),ReconciliationStatus=x.GetString(6),IsFresh=x.GetInt64(7)==1});}} return r; }
  }
}
