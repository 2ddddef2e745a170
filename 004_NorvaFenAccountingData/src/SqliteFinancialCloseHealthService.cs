/*
 * Checks whether an organization's month is ready to close and returns a report of coded findings.
 * Each check runs one parameterized count query on a single opened connection, and Add turns that
 * count into an item and a blocker or warning tally.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{public sealed class SqliteFinancialCloseHealthService{private readonly IAccountingConnectionFactory _c;public SqliteFinancialCloseHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}public FinancialCloseHealthReport Check(long org,int year,int month){var r=new FinancialCloseHealthReport();using(var c=_c.Open()){
// A pack counts only if it is sealed, has a seal row, and its recorded maximum entry and line ids
// equal the current maxima for entries dated up to month end, which is the month's first day plus
// one month minus one day. COALESCE makes an empty ledger match 0.
long ready=Scalar(c,"SELECT COUNT(*) FROM financial_statement_packs p WHERE p.organization_id=@o AND p.year=@y AND p.month=@m AND p.state='Sealed' AND EXISTS(SELECT 1 FROM financial_statement_seals s WHERE s.pack_id=p.id) AND p.source_max_journal_entry_id=(SELECT COALESCE(MAX(e.id),0) FROM journal_entries e WHERE e.organization_id=@o AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day')) AND p.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entry_lines l JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=@o AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day'));",org,year,month);
// One or more qualifying packs give 0 blockers; none gives exactly 1.
Add(r,"SEALED_FRESH_PACK","Blocker",ready==0?1:0,"A fresh sealed management financial statement pack is required.");
long unclassified=Scalar(c,"SELECT COUNT(*) FROM financial_statement_packs WHERE organization_id=@o AND year=@y AND month=@m AND state='Sealed' AND cash_unclassified_net_minor<>0;",org,year,month);
// The warning count is the number of sealed packs with nonzero unclassified cash, whether or not
// they are fresh.
Add(r,"UNCLASSIFIED_CASH_FLOW","Warning",unclassified,"Unclassified net cash movement remains visible in the sealed pack.");return r;}}
private static long Scalar(Microsoft.Data.Sqlite.SqliteConnection c,string sql,long o,int y,int m){using(var q=c.CreateCommand()){q.CommandText=sql;q.Parameters.AddWithValue("@o",o);q.Parameters.AddWithValue("@y",y);q.Parameters.AddWithValue("@m",m);return Convert.ToInt64(q.ExecuteScalar());}}
/// <summary>
/// Only the exact string "Blocker" adds to Blockers; any other severity adds to Warnings.
/// </summary>
private static void Add(FinancialCloseHealthReport r,string code,string sev,long n,string msg){r.Items.Add(new FinancialCloseHealthItem{Code=code,Severity=sev,Count=n,Message=msg});if(sev=="Blocker")r.Blockers+=n;else r.Warnings+=n;}}}
