/*
 * Builds a read-only health report for one scenario and month. It adds an error when the scenario
 * is not Approved, a warning when the month has no budget lines, and a warning when the newest
 * forecast snapshot is Stale. All checks run on one connection and nothing is written.
 */
using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
 public sealed class SqliteBudgetHealthService{private readonly IAccountingConnectionFactory _c;public SqliteBudgetHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
   public BudgetHealthReport Check(long scenario,int month){BudgetLinePolicy.DemandMonth(month);var r=new BudgetHealthReport{ScenarioId=scenario,Month=month};using var cn=_c.Open();
     // A missing scenario yields a null scalar, which Convert.ToString turns into an empty string,
     // so it is reported as not approved.
     string state;using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT state FROM budget_scenarios WHERE id=@s;";cmd.Parameters.AddWithValue("@s",scenario);state=Convert.ToString(cmd.ExecuteScalar())!;}
     if(state!="Approved")r.Issues.Add(new BudgetHealthIssue{Severity="Error",Code="SCENARIO_NOT_APPROVED",Message="Management review requires approved budget/reforecast."});
     using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COUNT(*) FROM budget_lines WHERE scenario_id=@s AND month=@m;";cmd.Parameters.AddWithValue("@s",scenario);cmd.Parameters.AddWithValue("@m",month);if(Convert.ToInt64(cmd.ExecuteScalar())==0)r.Issues.Add(new BudgetHealthIssue{Severity="Warning",Code="NO_PNL_PLAN",Message="No P&L budget lines for the month."});}
     // Only the snapshot with the highest id is examined. No snapshot at all counts as Prepared
     // and adds no warning.
     using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT CASE WHEN COALESCE((SELECT state FROM budget_forecast_snapshots WHERE scenario_id=@s ORDER BY id DESC LIMIT 1),'Prepared')='Stale' THEN 1 ELSE 0 END;";cmd.Parameters.AddWithValue("@s",scenario);if(Convert.ToInt64(cmd.ExecuteScalar())>0)r.Issues.Add(new BudgetHealthIssue{Severity="Warning",Code="STALE_FORECAST",Message="At least one forecast snapshot is stale."});}
     return r;}
}}
