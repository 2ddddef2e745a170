/*
 * Creates or updates one budget plan line, keyed by scenario, month, account, cost center and
 * project, after checking the month and plan amount with the policy. The lookup and the resulting
 * update or insert run in one transaction and commit together. The line id is returned in both
 * cases, so callers can repeat the same key to change the amount.
 */
using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
 public sealed class SqliteBudgetLineService{private readonly IAccountingConnectionFactory _c;public SqliteBudgetLineService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public long Upsert(long scenario,int month,long account,long?cc,long?project,long plan,string memo,long?user,DateTime utc){BudgetLinePolicy.DemandMonth(month);BudgetLinePolicy.DemandPlan(plan);using var c=_c.Open();using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);
 // COALESCE to 0 on both sides lets a null cost center or project match a stored null, which a
 // plain equality test would never match.
 object found;using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT id FROM budget_lines WHERE scenario_id=@s AND month=@m AND account_id=@a AND COALESCE(cost_center_id,0)=COALESCE(@cc,0) AND COALESCE(project_id,0)=COALESCE(@p,0);";cmd.Parameters.AddWithValue("@s",scenario);cmd.Parameters.AddWithValue("@m",month);cmd.Parameters.AddWithValue("@a",account);cmd.Parameters.AddWithValue("@cc",(object?)cc??DBNull.Value);cmd.Parameters.AddWithValue("@p",(object?)project??DBNull.Value);found=cmd.ExecuteScalar();}
 // An update replaces only the plan amount and memo, keeping the stable uid, creation time and
 // creator. A null memo clears the column.
 if(found!=null&&found!=DBNull.Value){long id=Convert.ToInt64(found);using var u=c.CreateCommand();u.Transaction=tx;u.CommandText="UPDATE budget_lines SET plan_minor=@v,memo=@memo WHERE id=@id;";u.Parameters.AddWithValue("@v",plan);u.Parameters.AddWithValue("@memo",(object?)memo??DBNull.Value);u.Parameters.AddWithValue("@id",id);u.ExecuteNonQuery();tx.Commit();return id;}
 // A new line gets a fresh upper-case GUID and a UTC round-trip timestamp, and a null user is
 // stored as NULL. last_insert_rowid returns the new id.
 using var cmd2=c.CreateCommand();cmd2.Transaction=tx;cmd2.CommandText="INSERT INTO budget_lines(stable_uid,scenario_id,month,account_id,cost_center_id,project_id,plan_minor,memo,created_at_utc,created_by_user_id)VALUES(@u,@s,@m,@a,@cc,@p,@v,@memo,@now,@by);SELECT last_insert_rowid();";cmd2.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd2.Parameters.AddWithValue("@s",scenario);cmd2.Parameters.AddWithValue("@m",month);cmd2.Parameters.AddWithValue("@a",account);cmd2.Parameters.AddWithValue("@cc",(object?)cc??DBNull.Value);cmd2.Parameters.AddWithValue("@p",(object?)project??DBNull.Value);cmd2.Parameters.AddWithValue("@v",plan);cmd2.Parameters.AddWithValue("@memo",(object?)memo??DBNull.Value);cmd2.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd2.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);long newId=Convert.ToInt64(cmd2.ExecuteScalar());tx.Commit();return newId;}
}}
