/*
 * Builds a monthly budget-versus-actual report for one approved budget scenario. It first reads
 * the scenario's organization, fiscal year, currency and state, then runs one query that returns
 * every budget line of the month with its actual amount. Actuals are summed from posted or
 * reversed journal lines that share the line's account, the scenario's year, month and currency,
 * and any cost center or project set on the budget line. Revenue and expense totals are
 * accumulated with overflow checks.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
	public sealed class SqliteBudgetActualService
	{
		/// <summary>
		/// Each Build call opens and disposes its own connection; no transaction is used.
		/// </summary>
		private readonly IAccountingConnectionFactory _c;
		public SqliteBudgetActualService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }

		public BudgetActualMonth Build(long scenario, int month)
		{
			// The month is validated before the database is opened.
			BudgetLinePolicy.DemandMonth(month);
			using (var connection = _c.Open())
			{
				long organizationId; int fiscalYear; string currency, state;
				using (var cmd = connection.CreateCommand())
				{
					// The scenario's organization, fiscal year and currency become the filters for
					// the actuals.
					cmd.CommandText = "SELECT organization_id,fiscal_year,currency_code,state FROM budget_scenarios WHERE id=@s;";
					cmd.Parameters.AddWithValue("@s", scenario);
					using (var r = cmd.ExecuteReader())
					{
						if (!r.Read()) throw new InvalidOperationException("Budget scenario not found.");
						organizationId = r.GetInt64(0); fiscalYear = r.GetInt32(1); currency = r.GetString(2); state = r.GetString(3);
					}
				}
				// Only Approved is allowed here; every other scenario state is refused.
				if (state != "Approved") throw new InvalidOperationException("Actual comparison requires an approved scenario.");
				var result = new BudgetActualMonth { ScenarioId = scenario, Month = month };
				using (var cmd = connection.CreateCommand())
				{
					// Revenue sums credit minus debit and Expense sums debit minus credit; other
					// account types give 0. For example, a revenue line with credit 500 and debit
					// 100 counts 400. COALESCE turns "no matching journal lines" into 0. A NULL
					// cost center or project means no dimension filter.
					cmd.CommandText =
@"SELECT b.id,b.account_id,a.code,a.account_type,b.cost_center_id,b.project_id,b.plan_minor,
COALESCE((SELECT SUM(CASE a.account_type WHEN 'Revenue' THEN jl.credit_minor-jl.debit_minor WHEN 'Expense' THEN jl.debit_minor-jl.credit_minor ELSE 0 END)
FROM journal_entries je JOIN journal_entry_lines jl ON jl.journal_entry_id=je.id
WHERE je.organization_id=@o AND je.state IN('Posted','Reversed') AND strftime('%Y',je.entry_date_local)=@y
AND CAST(strftime('%m',je.entry_date_local) AS INTEGER)=@m AND jl.account_id=b.account_id AND jl.currency_code=@cur
AND (b.cost_center_id IS NULL OR EXISTS(SELECT 1 FROM journal_line_dimensions d JOIN management_cost_centers cc ON cc.dimension_value_id=d.dimension_value_id JOIN analytic_dimension_types t ON t.id=d.dimension_type_id WHERE d.journal_entry_line_id=jl.id AND t.code='CostCenter' AND cc.id=b.cost_center_id))
AND (b.project_id IS NULL OR EXISTS(SELECT 1 FROM journal_line_dimensions d JOIN management_projects p ON p.dimension_value_id=d.dimension_value_id JOIN analytic_dimension_types t ON t.id=d.dimension_type_id WHERE d.journal_entry_line_id=jl.id AND t.code='Project' AND p.id=b.project_id))),0) actual
FROM budget_lines b JOIN accounts a ON a.id=b.account_id WHERE b.scenario_id=@s AND b.month=@m ORDER BY a.code,b.id;";
					cmd.Parameters.AddWithValue("@o", organizationId);
					// The year is padded to four digits so it matches strftime's text output,
					// while the month is compared as an integer after CAST.
					cmd.Parameters.AddWithValue("@y", fiscalYear.ToString("D4"));
					cmd.Parameters.AddWithValue("@m", month);
					cmd.Parameters.AddWithValue("@cur", currency);
					cmd.Parameters.AddWithValue("@s", scenario);
					using (var r = cmd.ExecuteReader())
						while (r.Read())
						{
							var line = new BudgetActualLine
							{
								BudgetLineId = r.GetInt64(0), Month = month, AccountId = r.GetInt64(1), AccountCode = r.GetString(2), AccountType = r.GetString(3),
								CostCenterId = r.IsDBNull(4) ? (long?)null : r.GetInt64(4), ProjectId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
								PlanMinor = r.GetInt64(6), ActualMinor = r.GetInt64(7)
							};
							result.Lines.Add(line);
							// Only Revenue and Expense lines feed the totals, and an overflow
							// throws OverflowException instead of wrapping. Lines of other account
							// types still appear in Lines.
							if (line.AccountType == "Revenue") result.ActualRevenueMinor = checked(result.ActualRevenueMinor + line.ActualMinor);
							else if (line.AccountType == "Expense") result.ActualExpenseMinor = checked(result.ActualExpenseMinor + line.ActualMinor);
						}
				}
				return result;
			}
		}
	}
}
