/*
 * Creates a reforecast scenario from an approved budget. It reads the source's organization, year,
 * currency and dimension mode, then creates a new draft scenario one revision higher through the
 * scenario service. Finally, in one immediate transaction, it copies the budget and cash lines and
 * writes a change event linking both scenarios.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBudgetReforecastService
    {
        private readonly IAccountingConnectionFactory _c;private readonly SqliteBudgetScenarioService _scenarios;
        public SqliteBudgetReforecastService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");_scenarios=new SqliteBudgetScenarioService(c);}
        public long CreateFromApproved(long source,string code,string name,string reason,long? user,DateTime utc){
            // The reason is trimmed and must have at least three characters; null is treated as
            // empty and rejected.
            reason=(reason??string.Empty).Trim();if(reason.Length<3)throw new InvalidOperationException("Reforecast reason required.");
            // Only a scenario in state Approved qualifies; for a source at revision 2, the target
            // gets revision 3.
            long org;int year,revision;string currency,mode;using(SqliteConnection cn=_c.Open())using(SqliteCommand c=cn.CreateCommand()){c.CommandText="SELECT organization_id,fiscal_year,currency_code,dimension_mode,revision_no FROM budget_scenarios WHERE id=@s AND state='Approved';";c.Parameters.AddWithValue("@s",source);using(SqliteDataReader r=c.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Approved source budget required.");org=r.GetInt64(0);year=r.GetInt32(1);currency=r.GetString(2);mode=r.GetString(3);revision=r.GetInt32(4)+1;}}
            // Create opens and commits its own connection, so the target scenario already exists
            // before the copy transaction below begins, and it stays if that transaction rolls
            // back.
            long target=_scenarios.Create(org,code,name,"Reforecast",year,currency,mode,revision,source,user,utc);
            // Copied lines get a new 32-character uppercase hex stable_uid and this call's
            // timestamp and user, not the source line's audit values.
            using(SqliteConnection cn=_c.Open())using(SqliteTransaction t=SqliteAccountingConnectionFactory.BeginImmediate(cn)){using(SqliteCommand c=cn.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO budget_lines(stable_uid,scenario_id,month,account_id,cost_center_id,project_id,plan_minor,memo,created_at_utc,created_by_user_id) SELECT upper(hex(randomblob(16))),@t,month,account_id,cost_center_id,project_id,plan_minor,memo,@now,@by FROM budget_lines WHERE scenario_id=@s;";c.Parameters.AddWithValue("@t",target);c.Parameters.AddWithValue("@s",source);c.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);c.ExecuteNonQuery();}
                using(SqliteCommand c=cn.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO cash_budget_lines(stable_uid,scenario_id,month,cash_flow_category_id,planned_inflow_minor,planned_outflow_minor,memo,created_at_utc,created_by_user_id) SELECT upper(hex(randomblob(16))),@t,month,cash_flow_category_id,planned_inflow_minor,planned_outflow_minor,memo,@now,@by FROM cash_budget_lines WHERE scenario_id=@s;";c.Parameters.AddWithValue("@t",target);c.Parameters.AddWithValue("@s",source);c.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);c.ExecuteNonQuery();}
                // The event stores the trimmed reason and ties source to target.
                using(SqliteCommand c=cn.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO budget_change_events(stable_uid,source_scenario_id,target_scenario_id,reason,created_at_utc,created_by_user_id)VALUES(@u,@s,@t,@r,@now,@by);";c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@s",source);c.Parameters.AddWithValue("@t",target);c.Parameters.AddWithValue("@r",reason);c.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);c.ExecuteNonQuery();}
                // The copied budget lines, cash lines and event are all or nothing until this
                // commit; disposing the transaction without it rolls them back.
                t.Commit();}
            return target;
        }
}
}
