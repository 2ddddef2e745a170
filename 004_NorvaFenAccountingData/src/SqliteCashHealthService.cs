/*
 * Builds a cash health report for one organization from six COUNT queries run in sequence on a
 * single connection without a transaction. Count binds the organization and returns the scalar,
 * and Add appends an issue with a fixed code, severity and message. Every check is appended even
 * when its count is 0, so callers must read Count rather than the list length.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data;
public sealed class SqliteCashHealthService
{
private readonly IAccountingConnectionFactory _c;
public SqliteCashHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
public CashHealthReport Check(long org)
{
var rep=new CashHealthReport();
using var cn=_c.Open();
// The same join as the recovery service uses, but this counts lines, not entries.
Add(rep,"CASH_EVIDENCE_MISSING","Blocker",Count(cn,"SELECT COUNT(*) FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='CashAccount' WHERE j.organization_id=@o AND j.state IN('Posted','Reversed') AND NOT EXISTS(SELECT 1 FROM cash_ledger_evidence e WHERE e.journal_entry_line_id=l.id);",org),"Posted/Reversed CashAccount journal line lacks immutable evidence.");
// Expected values come from the line. A positive debit means "In" for the debit amount, otherwise
// "Out" for the credit. For example, debit 0 and credit 700 expects Out 700.
Add(rep,"CASH_EVIDENCE_MISMATCH","Blocker",Count(cn,"SELECT COUNT(*) FROM cash_ledger_evidence e JOIN journal_entry_lines l ON l.id=e.journal_entry_line_id JOIN journal_entries j ON j.id=l.journal_entry_id WHERE e.organization_id=@o AND (e.journal_entry_id<>j.id OR e.accounting_document_id<>j.accounting_document_id OR e.amount_minor<>CASE WHEN l.debit_minor>0 THEN l.debit_minor ELSE l.credit_minor END OR e.direction<>CASE WHEN l.debit_minor>0 THEN 'In' ELSE 'Out' END);",org),"Cash evidence disagrees with its journal line.");
Add(rep,"CASH_DAY_REVIEW","Blocker",Count(cn,"SELECT COUNT(*) FROM cash_day_sessions WHERE organization_id=@o AND state='NeedsReview';",org),"Cash day requires review after mismatch/late evidence.");
Add(rep,"CASH_DAY_FROZEN","Warning",Count(cn,"SELECT COUNT(*) FROM cash_day_sessions WHERE organization_id=@o AND state='Frozen';",org),"Physical cash count is frozen but not reconciled.");
// Only each session's latest run, meaning the highest id, is checked, so a later successful run
// clears an earlier mismatch.
Add(rep,"CASH_RECON_MISMATCH","Blocker",Count(cn,"SELECT COUNT(*) FROM cash_reconciliation_runs r JOIN cash_day_sessions s ON s.id=r.cash_day_session_id WHERE s.organization_id=@o AND r.id=(SELECT MAX(x.id) FROM cash_reconciliation_runs x WHERE x.cash_day_session_id=s.id) AND r.status='Mismatch';",org),"Latest cash reconciliation is Mismatch.");
// Balance is In minus Out evidence per account. Through the LEFT JOIN, accounts without evidence
// sum to 0 and are not counted.
Add(rep,"CASH_NEGATIVE_BALANCE","Warning",Count(cn,"SELECT COUNT(*) FROM (SELECT ca.id,COALESCE(SUM(CASE WHEN e.direction='In' THEN e.amount_minor ELSE -e.amount_minor END),0) bal FROM cash_accounts ca LEFT JOIN cash_ledger_evidence e ON e.cash_account_id=ca.id WHERE ca.organization_id=@o GROUP BY ca.id HAVING bal<0);",org),"Cash ledger has a negative balance; allowed as diagnostic warning but requires attention.");
return rep;
}
private static long Count(SqliteConnection c,string sql,long org){using var q=c.CreateCommand();q.CommandText=sql;q.Parameters.AddWithValue("@o",org);return Convert.ToInt64(q.ExecuteScalar());}
private static void Add(CashHealthReport r,string code,string sev,long count,string msg){r.Issues.Add(new CashHealthIssue{Code=code,Severity=sev,Count=count,Message=msg});}
}
