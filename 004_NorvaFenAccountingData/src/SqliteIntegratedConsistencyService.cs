/*
 * Runs four SQL count checks for one organization over one connection from the factory and adds
 * one issue per check to a new report, even when the count is zero. Each query binds the
 * organization id to @o. Count runs it as a scalar, and Add wraps the result with a code, severity
 * and message. Three checks are blockers and one is a warning.
 */
using System; using System.Collections.Generic; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core; namespace NorvaFen.Accounting.Data { public sealed class SqliteIntegratedConsistencyService { private readonly IAccountingConnectionFactory _c; public SqliteIntegratedConsistencyService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));} public IntegratedConsistencyReport Inspect(long org){var r=new IntegratedConsistencyReport();using(var c=_c.Open()){
Add(r,"POSTED_WITHOUT_LEDGER","Blocker",Count(c,"SELECT COUNT(*) FROM accounting_documents d WHERE d.organization_id=@o AND d.status IN('Posted','Reversed') AND NOT EXISTS(SELECT 1 FROM journal_entries e WHERE e.accounting_document_id=d.id AND e.state IN('Posted','Reversed'));",org),"Posted/Reversed document without effective ledger evidence.");
// An entry counts when it has fewer than two lines or its debit and credit sums differ; lines of
// 500/0 and 0/400 give 500<>400. The inner join leaves out entries with no lines.
Add(r,"UNBALANCED_LEDGER","Blocker",Count(c,"SELECT COUNT(*) FROM (SELECT e.id FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') GROUP BY e.id HAVING COUNT(*)<2 OR SUM(l.debit_minor)<>SUM(l.credit_minor));",org),"Unbalanced effective journal entry.");
// A closed period passes only if a pack for the same organization, year and month has a status row
// marked CurrentCloseEvidence.
Add(r,"CLOSED_WITHOUT_PACK","Blocker",Count(c,"SELECT COUNT(*) FROM accounting_periods p WHERE p.organization_id=@o AND p.status='Closed' AND NOT EXISTS(SELECT 1 FROM month_end_close_packs x JOIN month_end_close_pack_status s ON s.pack_id=x.id WHERE x.organization_id=p.organization_id AND x.year=p.year AND x.month=p.month AND s.evidence_state='CurrentCloseEvidence');",org),"Closed accounting period without current month-end close pack.");
Add(r,"STALE_FINAL_ACCEPTANCE","Warning",Count(c,"SELECT COUNT(*) FROM business_month_acceptance_runs a JOIN business_month_acceptance_freshness f ON f.run_id=a.id WHERE a.organization_id=@o AND a.state='Finalized' AND f.is_fresh=0;",org),"Finalized business-month acceptance snapshot is stale.");
}return r;}
/// <summary>
/// COUNT(*) always yields one row, so the scalar is never null here.
/// </summary>
private static long Count(Microsoft.Data.Sqlite.SqliteConnection c,string sql,long org){using(var q=c.CreateCommand()){q.CommandText=sql;q.Parameters.AddWithValue("@o",org);return Convert.ToInt64(q.ExecuteScalar());}}
private static void Add(IntegratedConsistencyReport r,string code,string severity,long count,string message){r.Issues.Add(new IntegratedConsistencyIssue{Code=code,Severity=severity,Count=count,Message=message});}
}}
