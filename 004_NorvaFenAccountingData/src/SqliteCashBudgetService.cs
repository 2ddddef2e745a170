/*
 * Compares a budget scenario's planned cash inflows and outflows for one month with actual cash
 * movements from the journal, per cash-flow category. It first loads the scenario's organization,
 * fiscal year and currency. It then sums actual flows by category code into a dictionary, and
 * finally walks that month's budget lines, pairing each with its actuals. All of this runs on one
 * connection without a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
public sealed class SqliteCashBudgetService{private readonly IAccountingConnectionFactory _c;public SqliteCashBudgetService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
public CashBudgetVarianceReport Build(long scenario,int month){using(var c=_c.Open()){long org;int year;string cur;
// Any state other than Draft counts as approved. A missing or Draft scenario throws.
using(var q=c.CreateCommand()){q.CommandText="SELECT organization_id,fiscal_year,currency_code FROM budget_scenarios WHERE id=@s AND state<>'Draft';";q.Parameters.AddWithValue("@s",scenario);using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Approved budget required.");org=r.GetInt64(0);year=r.GetInt32(1);cur=r.GetString(2);}
// The window runs to 23:59:59 on the month's last day. For example, February 2024 spans 2024-02-01
// 00:00:00 to 2024-02-29 23:59:59. A month outside 1 to 12 makes the DateTime constructor throw.
var actual=new Dictionary<string,long[]>(StringComparer.Ordinal);var from=new DateTime(year,month,1);var to=new DateTime(year,month,DateTime.DaysInMonth(year,month),23,59,59);
// money lists journal lines tagged with a CashAccount or BankAccount dimension. On those lines,
// debit counts as inflow and credit as outflow. An entry contributes only if it also has at least
// one untagged line. A mapping applies when its effective range overlaps the month, and only
// active categories of the organization are summed. Bounds are passed as text, so the
// entry_date_local filter compares strings.
using(var q=c.CreateCommand()){q.CommandText="WITH money AS(SELECT DISTINCT jl.journal_entry_line_id line_id FROM journal_line_dimensions jl JOIN analytic_dimension_types dt ON dt.id=jl.dimension_type_id WHERE dt.code IN('CashAccount','BankAccount')), flows AS(SELECT d.document_type,ml.debit_minor inflow,ml.credit_minor outflow FROM journal_entries e JOIN accounting_documents d ON d.id=e.accounting_document_id JOIN journal_entry_lines ml ON ml.journal_entry_id=e.id JOIN money m ON m.line_id=ml.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.entry_date_local>=@f AND e.entry_date_local<=@t AND ml.currency_code=@cur AND EXISTS(SELECT 1 FROM journal_entry_lines x LEFT JOIN money xm ON xm.line_id=x.id WHERE x.journal_entry_id=e.id AND xm.line_id IS NULL)) SELECT c.code,COALESCE(SUM(f.inflow),0),COALESCE(SUM(f.outflow),0) FROM flows f JOIN cash_flow_document_type_mappings m ON m.document_type=f.document_type AND date(m.effective_from)<=date(@t) AND (m.effective_to IS NULL OR date(m.effective_to)>=date(@f)) JOIN cash_flow_categories c ON c.id=m.category_id AND c.organization_id=@o AND c.is_active=1 GROUP BY c.code;";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-ddTHH:mm:ss.fff"));q.Parameters.AddWithValue("@t",to.ToString("yyyy-MM-ddTHH:mm:ss.fff"));q.Parameters.AddWithValue("@cur",cur);using var r=q.ExecuteReader();while(r.Read())actual[r.GetString(0)]=new[]{r.GetInt64(1),r.GetInt64(2)};}
var report=new CashBudgetVarianceReport{ScenarioId=scenario,Month=month};
// Only categories that have a budget line appear in the report. Actuals for unbudgeted categories
// are dropped, and budgeted categories with no actuals get 0.
using(var q=c.CreateCommand()){q.CommandText="SELECT c.code,b.planned_inflow_minor,b.planned_outflow_minor FROM cash_budget_lines b JOIN cash_flow_categories c ON c.id=b.cash_flow_category_id WHERE b.scenario_id=@s AND b.month=@m ORDER BY c.sort_order,c.code;";q.Parameters.AddWithValue("@s",scenario);q.Parameters.AddWithValue("@m",month);using var r=q.ExecuteReader();while(r.Read()){string code=r.GetString(0);long[] a;actual.TryGetValue(code,out a);report.Lines.Add(new CashBudgetVarianceLine{CategoryCode=code,PlannedInflowMinor=r.GetInt64(1),PlannedOutflowMinor=r.GetInt64(2),ActualInflowMinor=a==null?0:a[0],ActualOutflowMinor=a==null?0:a[1]});}}
return report;}}}}
