/*
 * Reports whether an organization's budget features can be used: each of five required tables is
 * looked up in sqlite_master, and any absent one becomes a blocker; then, if the scenarios table
 * is present, having no approved scenario adds a warning.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBudgetReadinessService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBudgetReadinessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// A name counts as present only when exactly one table entry matches it, so a view with
        /// that name is reported missing. The blocker text is checked verbatim by the guard below,
        /// so both strings must stay identical.
        /// </summary>
        public BudgetReadinessReport Check(long org){var r=new BudgetReadinessReport();using(SqliteConnection cn=_c.Open()){foreach(string n in new[]{"budget_scenarios","budget_lines","budget_forecast_snapshots","management_cost_centers","management_projects"}){using(SqliteCommand c=cn.CreateCommand()){c.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n;";c.Parameters.AddWithValue("@n",n);if(Convert.ToInt64(c.ExecuteScalar())!=1L)r.Blockers.Add("Missing table: "+n);}}
                // This query runs whenever the scenarios table exists; no approved budget is only a
                // warning, not a blocker.
                if(!r.Blockers.Contains("Missing table: budget_scenarios"))
                using(SqliteCommand c=cn.CreateCommand()){c.CommandText="SELECT COUNT(*) FROM budget_scenarios WHERE organization_id=@o AND state='Approved';";c.Parameters.AddWithValue("@o",org);if(Convert.ToInt64(c.ExecuteScalar())==0L)r.Warnings.Add("No approved management budget yet.");}}
            return r;}
    }
}
