/*
 * Builds a summary for one budget scenario over a single connection: the scenario header, annual
 * planned revenue and expense, forecast snapshot counts, and the number of reviewed months.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBudgetWorkbenchService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBudgetWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// An unknown scenario id throws before any totals are queried.
        /// </summary>
        public BudgetWorkbenchSummary Get(long scenario){using(var cn=_c.Open()){var s=new BudgetWorkbenchSummary{ScenarioId=scenario};using(var c=cn.CreateCommand()){c.CommandText="SELECT fiscal_year,currency_code,state FROM budget_scenarios WHERE id=@s;";c.Parameters.AddWithValue("@s",scenario);using(var r=c.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Budget scenario not found.");s.FiscalYear=r.GetInt32(0);s.CurrencyCode=r.GetString(1);s.State=r.GetString(2);}}
                // Sums all months of the year by account type. The inner join drops lines whose
                // account is missing, and types other than Revenue and Expense are ignored.
                using(var c=cn.CreateCommand()){c.CommandText="SELECT a.account_type,COALESCE(SUM(b.plan_minor),0) FROM budget_lines b JOIN accounts a ON a.id=b.account_id WHERE b.scenario_id=@s GROUP BY a.account_type;";c.Parameters.AddWithValue("@s",scenario);using(var r=c.ExecuteReader())while(r.Read()){if(r.GetString(0)=="Revenue")s.AnnualPlannedRevenueMinor=r.GetInt64(1);else if(r.GetString(0)=="Expense")s.AnnualPlannedExpenseMinor=r.GetInt64(1);}}
                // COUNT always yields one row, so Read always finds a row; COALESCE turns the
                // stale sum into 0 when there are no snapshots.
                using(var c=cn.CreateCommand()){c.CommandText="SELECT COUNT(*),COALESCE(SUM(CASE WHEN state='Stale' THEN 1 ELSE 0 END),0) FROM budget_forecast_snapshots WHERE scenario_id=@s;";c.Parameters.AddWithValue("@s",scenario);using(var r=c.ExecuteReader()){r.Read();s.ForecastSnapshotCount=r.GetInt32(0);s.StaleForecastCount=r.GetInt32(1);}}
                // Several reviewed runs for the same month count once.
                using(var c=cn.CreateCommand()){c.CommandText="SELECT COUNT(DISTINCT month) FROM budget_month_review_runs WHERE scenario_id=@s AND state='Reviewed';";c.Parameters.AddWithValue("@s",scenario);s.ReviewedMonthCount=Convert.ToInt32(c.ExecuteScalar());}
                return s;}}
    }
}
