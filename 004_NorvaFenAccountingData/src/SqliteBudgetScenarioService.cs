/*
 * Inserts a new budget scenario in Draft state and returns its row id. Before inserting, it
 * validates the identity fields and passes kind, currency, dimension mode, code and name through
 * the policy classes.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBudgetScenarioService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBudgetScenarioService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        public long Create(long org,string code,string name,string kind,int year,string currency,string mode,int revision,long? parent,long? user,DateTime utc){
            // The organization must be positive, the fiscal year from 2000 to 2200 inclusive, and
            // the revision at least 1; for example, a reforecast of a revision 1 budget passes
            // revision 2.
            if(org<=0||year<2000||year>2200||revision<=0)throw new InvalidOperationException("Budget scenario identity invalid.");
            // The policy methods' return values replace the inputs, and all checks finish before
            // any connection is opened.
            kind=BudgetScenarioPolicy.DemandKind(kind);currency=BudgetScenarioPolicy.DemandCurrency(currency);mode=BudgetScenarioPolicy.DemandDimensionMode(mode);code=ManagementDimensionPolicy.DemandCode(code);name=ManagementDimensionPolicy.DemandName(name);
            // The stable uid is an uppercase hyphenated GUID and the timestamp is stored as a
            // round-trip UTC string; a null parent or user becomes SQL NULL.
            using(SqliteConnection cn=_c.Open())using(SqliteTransaction t=SqliteAccountingConnectionFactory.BeginImmediate(cn))using(SqliteCommand x=cn.CreateCommand()){x.Transaction=t;x.CommandText=@"INSERT INTO budget_scenarios(stable_uid,organization_id,code,name,scenario_kind,fiscal_year,currency_code,dimension_mode,revision_no,parent_scenario_id,state,created_at_utc,created_by_user_id)VALUES(@u,@o,@c,@n,@k,@y,@cur,@m,@r,@p,'Draft',@now,@by);SELECT last_insert_rowid();";x.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());x.Parameters.AddWithValue("@o",org);x.Parameters.AddWithValue("@c",code);x.Parameters.AddWithValue("@n",name);x.Parameters.AddWithValue("@k",kind);x.Parameters.AddWithValue("@y",year);x.Parameters.AddWithValue("@cur",currency);x.Parameters.AddWithValue("@m",mode);x.Parameters.AddWithValue("@r",revision);x.Parameters.AddWithValue("@p",(object)parent??DBNull.Value);x.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));x.Parameters.AddWithValue("@by",(object)user??DBNull.Value);
                var id=Convert.ToInt64(x.ExecuteScalar());t.Commit();return id;}
        }
    }
}
