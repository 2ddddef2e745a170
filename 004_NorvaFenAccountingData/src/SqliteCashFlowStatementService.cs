using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;

/// <summary>
/// Builds a monthly cash-flow statement over cash and bank lines, with classified flows reported
/// alongside the remainder that no category covers.
/// </summary>
public sealed class SqliteCashFlowStatementService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteCashFlowStatementService(IAccountingConnectionFactory c)
 {
 _c=c??throw new ArgumentNullException(nameof(c));
 }
 public CashFlowStatementReport Build(long org,int year,int month)
 {
 var rep=new CashFlowStatementReport{OrganizationId=org,Year=year,Month=month};
 // The window runs from the first day at 00:00:00 to the last day at 23:59:59, e.g. 2024-02 spans
 // 2024-02-01T00:00:00 to 2024-02-29T23:59:59.
 DateTime from=new DateTime(year,month,1),to=new DateTime(year,month,DateTime.DaysInMonth(year,month),23,59,59);
 using SqliteConnection cn=_c.Open();
 // Opening is the balance one millisecond before the month begins, so entries dated exactly at
 // midnight on the first count only inside the month.
 rep.OpeningMoneyMinor=MoneyBalance(cn,org,from.AddMilliseconds(-1));
 rep.ClosingMoneyMinor=MoneyBalance(cn,org,to);
 using SqliteCommand q=cn.CreateCommand();q.CommandText=@"
WITH money AS(SELECT DISTINCT jl.journal_entry_line_id line_id FROM journal_line_dimensions jl JOIN analytic_dimension_types dt ON dt.id=jl.dimension_type_id WHERE dt.code IN('CashAccount','BankAccount')),
flows AS(SELECT e.id entry_id,d.document_type,ml.id money_line_id,ml.debit_minor inflow,ml.credit_minor outflow FROM journal_entries e JOIN accounting_documents d ON d.id=e.accounting_document_id JOIN journal_entry_lines ml ON ml.journal_entry_id=e.id JOIN money m ON m.line_id=ml.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.entry_date_local>=@f AND e.entry_date_local<=@t AND EXISTS(SELECT 1 FROM journal_entry_lines x LEFT JOIN money xm ON xm.line_id=x.id WHERE x.journal_entry_id=e.id AND xm.line_id IS NULL)),
mapped AS(SELECT f.*,c.code,c.name,c.activity_type,c.sort_order FROM flows f LEFT JOIN cash_flow_document_type_mappings m ON m.document_type=f.document_type AND date(m.effective_from)<=date(@t) AND (m.effective_to IS NULL OR date(m.effective_to)>=date(@f)) LEFT JOIN cash_flow_categories c ON c.id=m.category_id AND c.organization_id=@o AND c.is_active=1)
SELECT code,name,activity_type,sort_order,COALESCE(SUM(inflow),0),COALESCE(SUM(outflow),0) FROM mapped WHERE code IS NOT NULL GROUP BY code,name,activity_type,sort_order ORDER BY sort_order,code;";
 // Dates are bound as text and compared as strings, so they must keep this exact fixed-width
 // format to sort correctly.
 q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-ddTHH:mm:ss.fff"));q.Parameters.AddWithValue("@t",to.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
 using SqliteDataReader r=q.ExecuteReader();
 // Checked sums throw on long overflow instead of wrapping the totals.
 while(r.Read()){var l=new CashFlowStatementLine{CategoryCode=r.GetString(0),CategoryName=r.GetString(1),ActivityType=r.GetString(2),InflowMinor=r.GetInt64(4),OutflowMinor=r.GetInt64(5)};rep.Lines.Add(l);rep.InflowMinor=checked(rep.InflowMinor+l.InflowMinor);rep.OutflowMinor=checked(rep.OutflowMinor+l.OutflowMinor);rep.ClassifiedNetMinor=checked(rep.ClassifiedNetMinor+l.NetMinor);}
 // Unclassified is whatever net movement the mapped categories do not explain, e.g. a change of
 // 10000 with 7500 classified leaves 2500.
 long totalNet=checked(rep.ClosingMoneyMinor-rep.OpeningMoneyMinor);rep.UnclassifiedNetMinor=checked(totalNet-rep.ClassifiedNetMinor);return rep;
 }
 /// <summary>
 /// Debit counts positive and credit negative for any line tagged CashAccount or BankAccount, up to
 /// and including asOf.
 /// </summary>
 private long MoneyBalance(SqliteConnection c,long org,DateTime asOf){using SqliteCommand q=c.CreateCommand();q.CommandText="SELECT COALESCE(SUM(CASE WHEN l.debit_minor>0 THEN l.debit_minor ELSE -l.credit_minor END),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND e.entry_date_local<=@d AND EXISTS(SELECT 1 FROM journal_line_dimensions ld JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id WHERE ld.journal_entry_line_id=l.id AND dt.code IN('CashAccount','BankAccount'));";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-ddTHH:mm:ss.fff"));return Convert.ToInt64(q.ExecuteScalar());}
}
