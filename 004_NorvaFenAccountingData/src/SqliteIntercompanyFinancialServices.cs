/*
 * Reconciles intercompany subledger evidence against general-ledger balances in SQLite, records
 * what reversing an accounting document means for that evidence, and builds summary and readiness
 * views for an organization. The reconciliation run adds opening-balance evidence to posting
 * evidence and compares the result with journal lines that are tagged by account role and partner
 * dimension. Every read and the insert of the run row share one immediate transaction. Rows that
 * the reversal service writes to intercompany_reversal_events are the rows the reconciliation
 * leaves out of its subledger sums. The workbench reads the stored runs, and readiness regroups
 * the health-check items.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{public sealed class SqliteIntercompanyReconciliationService{private readonly IAccountingConnectionFactory _c;public SqliteIntercompanyReconciliationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 /// <summary>
 /// The subledger sides are opening evidence of one kind plus posting-evidence deltas. The ledger
 /// sides come from Ledger, with DueFrom debit-normal and DueTo credit-normal. Each difference is
 /// ledger minus subledger: ld=1000 and df=1200 store due_from_difference_minor=-200. Besides the
 /// figures, the run records the highest posting, opening, reversal and journal-line ids that were
 /// in scope. The last of these is the larger of the two maxima returned by Ledger. Reading
 /// everything inside the immediate transaction keeps the sums and ids in one consistent state.
 /// </summary>
 public IntercompanyReconciliationResult Run(long org,long partner,string cur,DateTime asOf,long? user,DateTime utc){cur=IntercompanyPolicy.Currency(cur);using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){long df=Opening(c,tx,org,partner,cur,asOf,"DueFrom")+Posting(c,tx,org,partner,cur,asOf,"due_from_delta_minor");long dt=Opening(c,tx,org,partner,cur,asOf,"DueTo")+Posting(c,tx,org,partner,cur,asOf,"due_to_delta_minor");long ld=Ledger(c,tx,org,partner,cur,asOf,"IntercompanyDueFrom",true,out var a);long lt=Ledger(c,tx,org,partner,cur,asOf,"IntercompanyDueTo",false,out var b);string s=IntercompanyReconciliationPolicy.Status(df,ld,dt,lt);long id;using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="INSERT INTO intercompany_reconciliation_runs(stable_uid,organization_id,partner_id,currency_code,as_of_date_local,due_from_subledger_minor,due_from_ledger_minor,due_from_difference_minor,due_to_subledger_minor,due_to_ledger_minor,due_to_difference_minor,status,source_max_posting_evidence_id,source_max_opening_evidence_id,source_max_reversal_event_id,source_max_journal_line_id,created_at_utc,created_by_user_id)VALUES(upper(hex(randomblob(16))),@o,@p,@c,@d,@df,@ldf,@ddf,@dt,@ldt,@ddt,@s,@mp,@mo,@mr,@ml,@n,@by);SELECT last_insert_rowid();";cm.Parameters.AddWithValue("@o",org);cm.Parameters.AddWithValue("@p",partner);cm.Parameters.AddWithValue("@c",cur);cm.Parameters.AddWithValue("@d",asOf.Date.ToString("yyyy-MM-dd"));cm.Parameters.AddWithValue("@df",df);cm.Parameters.AddWithValue("@ldf",ld);cm.Parameters.AddWithValue("@ddf",ld-df);cm.Parameters.AddWithValue("@dt",dt);cm.Parameters.AddWithValue("@ldt",lt);cm.Parameters.AddWithValue("@ddt",lt-dt);cm.Parameters.AddWithValue("@s",s);cm.Parameters.AddWithValue("@mp",Max(c,tx,"intercompany_posting_evidence",org,partner,cur,asOf));cm.Parameters.AddWithValue("@mo",Max(c,tx,"intercompany_opening_balance_evidence",org,partner,cur,asOf));cm.Parameters.AddWithValue("@mr",MaxReversal(c,tx,org,partner,asOf));cm.Parameters.AddWithValue("@ml",Math.Max(a,b));cm.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cm.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);id=Convert.ToInt64(cm.ExecuteScalar());}tx.Commit();return new IntercompanyReconciliationResult{RunId=id,PartnerId=partner,CurrencyCode=cur,DueFromSubledgerMinor=df,DueFromLedgerMinor=ld,DueToSubledgerMinor=dt,DueToLedgerMinor=lt,Status=s};}}
 /// <summary>
 /// The column name is concatenated into the SQL, so only the two known delta columns are accepted.
 /// Evidence counts when its accounting document is dated on or before the as-of date and it has no
 /// Posting reversal event. No matching rows gives 0.
 /// </summary>
 static long Posting(SqliteConnection c,SqliteTransaction tx,long o,long p,string cur,DateTime d,string col){if(col!="due_from_delta_minor"&&col!="due_to_delta_minor")throw new InvalidOperationException("Intercompany delta column invalid.");using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="SELECT COALESCE(SUM(e."+col+"),0) FROM intercompany_posting_evidence e JOIN accounting_documents ad ON ad.id=e.accounting_document_id WHERE e.organization_id=@o AND e.partner_id=@p AND e.currency_code=@c AND date(ad.accounting_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM intercompany_reversal_events rv WHERE rv.evidence_kind='Posting' AND rv.evidence_id=e.id);";cm.Parameters.AddWithValue("@o",o);cm.Parameters.AddWithValue("@p",p);cm.Parameters.AddWithValue("@c",cur);cm.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(cm.ExecuteScalar());}}
 /// <summary>
 /// Unlike Posting, this filters on the evidence's own as_of_date_local and on balance_kind, and it
 /// excludes only evidence with an Opening reversal event.
 /// </summary>
 static long Opening(SqliteConnection c,SqliteTransaction tx,long o,long p,string cur,DateTime d,string kind){using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="SELECT COALESCE(SUM(amount_minor),0) FROM intercompany_opening_balance_evidence e WHERE e.organization_id=@o AND e.partner_id=@p AND e.currency_code=@c AND e.balance_kind=@k AND date(e.as_of_date_local)<=date(@d) AND NOT EXISTS(SELECT 1 FROM intercompany_reversal_events rv WHERE rv.evidence_kind='Opening' AND rv.evidence_id=e.id);";cm.Parameters.AddWithValue("@o",o);cm.Parameters.AddWithValue("@p",p);cm.Parameters.AddWithValue("@c",cur);cm.Parameters.AddWithValue("@k",kind);cm.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(cm.ExecuteScalar());}}
 /// <summary>
 /// Sums lines on accounts bound to the role on the entry's date and carrying a dimension value
 /// that maps to the partner. Debit 500 and credit 200 give 300 when debit-normal and -300
 /// otherwise. Entries in state Reversed are still summed, so an original and its posted reversal
 /// both count. The aggregate always yields one row, which makes the unchecked Read valid. max is 0
 /// when no line matches.
 /// </summary>
 static long Ledger(SqliteConnection c,SqliteTransaction tx,long o,long p,string cur,DateTime d,string role,bool debitNormal,out long max){using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="SELECT COALESCE(SUM(CASE WHEN @dn=1 THEN l.debit_minor-l.credit_minor ELSE l.credit_minor-l.debit_minor END),0),COALESCE(MAX(l.id),0) FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN account_role_bindings b ON b.organization_id=j.organization_id AND b.account_id=l.account_id AND b.role_code=@r AND date(b.effective_from)<=date(j.entry_date_local) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(j.entry_date_local)) JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id JOIN intercompany_partners ip ON ip.dimension_value_id=ld.dimension_value_id WHERE j.organization_id=@o AND ip.id=@p AND j.state IN('Posted','Reversed') AND l.currency_code=@c AND date(j.entry_date_local)<=date(@d);";cm.Parameters.AddWithValue("@dn",debitNormal?1:0);cm.Parameters.AddWithValue("@r",role);cm.Parameters.AddWithValue("@o",o);cm.Parameters.AddWithValue("@p",p);cm.Parameters.AddWithValue("@c",cur);cm.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));using(var r=cm.ExecuteReader()){r.Read();max=r.GetInt64(1);return r.GetInt64(0);}}}
 /// <summary>
 /// Any table name other than posting evidence selects the opening-evidence query. Reversal events
 /// are not excluded here, so reversed evidence still raises the maximum.
 /// </summary>
 static long Max(SqliteConnection c,SqliteTransaction tx,string table,long o,long p,string cur,DateTime d){using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText=table=="intercompany_posting_evidence"?"SELECT COALESCE(MAX(e.id),0) FROM intercompany_posting_evidence e JOIN accounting_documents ad ON ad.id=e.accounting_document_id WHERE e.organization_id=@o AND e.partner_id=@p AND e.currency_code=@c AND date(ad.accounting_date_local)<=date(@d);":"SELECT COALESCE(MAX(id),0) FROM intercompany_opening_balance_evidence WHERE organization_id=@o AND partner_id=@p AND currency_code=@c AND date(as_of_date_local)<=date(@d);";cm.Parameters.AddWithValue("@o",o);cm.Parameters.AddWithValue("@p",p);cm.Parameters.AddWithValue("@c",cur);cm.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(cm.ExecuteScalar());}}
 /// <summary>
 /// The date filter uses the reversal journal's entry date and no currency filter applies. The
 /// partner is matched through the evidence row that each event points to.
 /// </summary>
 static long MaxReversal(SqliteConnection c,SqliteTransaction tx,long o,long p,DateTime d){using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="SELECT COALESCE(MAX(rv.id),0) FROM intercompany_reversal_events rv JOIN journal_entries j ON j.id=rv.reversal_journal_entry_id WHERE rv.organization_id=@o AND date(j.entry_date_local)<=date(@d) AND ((rv.evidence_kind='Posting' AND EXISTS(SELECT 1 FROM intercompany_posting_evidence e WHERE e.id=rv.evidence_id AND e.partner_id=@p)) OR (rv.evidence_kind='Opening' AND EXISTS(SELECT 1 FROM intercompany_opening_balance_evidence e WHERE e.id=rv.evidence_id AND e.partner_id=@p)));";cm.Parameters.AddWithValue("@o",o);cm.Parameters.AddWithValue("@p",p);cm.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(cm.ExecuteScalar());}}}

/// <summary>
/// Records which intercompany evidence is neutralised by an exact reversal, and flags the transfer
/// pairs that touch the reversed document.
/// </summary>
public sealed class SqliteIntercompanyReversalAwarenessService{private readonly IAccountingConnectionFactory _c;public SqliteIntercompanyReversalAwarenessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 /// <summary>
 /// Opens its own immediate transaction. Callers that already hold one use CaptureWithin so the
 /// capture commits or rolls back with their work.
 /// </summary>
 public int Capture(long originalDocumentId,long reversalJournal,long? user,DateTime utc){using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){int n=CaptureWithin(c,tx,originalDocumentId,reversalJournal,user,utc);tx.Commit();return n;}}
 /// <summary>
 /// Returns the number of reversal events inserted across both evidence kinds. Pairs updated by the
 /// later statement are not counted.
 /// </summary>
 internal static int CaptureWithin(SqliteConnection c,SqliteTransaction tx,long originalDocumentId,long reversalJournal,long? user,DateTime utc){
   int n=0;
   n+=Insert(c,tx,"Posting","intercompany_posting_evidence",originalDocumentId,reversalJournal,user,utc);
   n+=Insert(c,tx,"Opening","intercompany_opening_balance_evidence",originalDocumentId,reversalJournal,user,utc);
   // Runs even when neither insert added a row, so every transfer pair whose source or target is
   // the document becomes NeedsReview.
   using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="UPDATE intercompany_transfer_pairs SET state='NeedsReview',last_error='One side was exactly reversed; paired accounting must be reviewed.',updated_at_utc=@n WHERE source_document_id=@d OR target_document_id=@d;";cm.Parameters.AddWithValue("@d",originalDocumentId);cm.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cm.ExecuteNonQuery();}return n;
 }
 /// <summary>
 /// Inserts one event per evidence row of the document. It does so only if the given journal entry
 /// is Posted and reverses another entry; otherwise the join matches nothing and 0 is returned. OR
 /// IGNORE skips rows the table's constraints reject instead of failing, so the count can be lower
 /// than the number of evidence rows. The table name is concatenated and comes only from the two
 /// fixed call sites.
 /// </summary>
 static int Insert(SqliteConnection c,SqliteTransaction tx,string kind,string table,long doc,long rev,long? user,DateTime utc){using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="INSERT OR IGNORE INTO intercompany_reversal_events(stable_uid,organization_id,evidence_kind,evidence_id,reversal_journal_entry_id,created_at_utc,created_by_user_id) SELECT upper(hex(randomblob(16))),e.organization_id,@k,e.id,@r,@n,@by FROM "+table+" e JOIN journal_entries j ON j.id=@r WHERE e.accounting_document_id=@d AND j.state='Posted' AND j.reverses_entry_id IS NOT NULL;";cm.Parameters.AddWithValue("@k",kind);cm.Parameters.AddWithValue("@r",rev);cm.Parameters.AddWithValue("@d",doc);cm.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cm.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);return cm.ExecuteNonQuery();}}}

public sealed class SqliteIntercompanyWorkbenchService{private readonly IAccountingConnectionFactory _c;public SqliteIntercompanyWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 /// <summary>
 /// Reads without a transaction. The due totals add up only the newest run, by highest id, per
 /// partner for this organization, currency and date. Runs 10 and 14 for the same partner
 /// contribute only run 14. With no runs, both totals are 0.
 /// </summary>
 public IntercompanyWorkbenchSummary Summary(long org,string cur,DateTime asOf){cur=IntercompanyPolicy.Currency(cur);var r=new IntercompanyWorkbenchSummary{OrganizationId=org};using(var c=_c.Open()){r.ActivePartnerCount=(int)S(c,"SELECT COUNT(*) FROM intercompany_partners WHERE organization_id=@o AND state='Active';",org,cur,asOf);r.NeedsReviewPairCount=(int)S(c,"SELECT COUNT(*) FROM intercompany_transfer_pairs WHERE (source_organization_id=@o OR target_organization_id=@o) AND state='NeedsReview';",org,cur,asOf);r.StaleReconciliationCount=(int)S(c,"SELECT COUNT(*) FROM intercompany_reconciliation_runs r JOIN intercompany_reconciliation_freshness f ON f.run_id=r.id WHERE r.organization_id=@o AND r.currency_code=@c AND date(r.as_of_date_local)=date(@d) AND f.is_fresh=0;",org,cur,asOf);using(var cm=c.CreateCommand()){cm.CommandText="SELECT COALESCE(SUM(due_from_subledger_minor),0),COALESCE(SUM(due_to_subledger_minor),0) FROM intercompany_reconciliation_runs r WHERE r.id IN(SELECT MAX(x.id) FROM intercompany_reconciliation_runs x WHERE x.organization_id=@o AND x.currency_code=@c AND date(x.as_of_date_local)=date(@d) GROUP BY x.partner_id,x.currency_code);";cm.Parameters.AddWithValue("@o",org);cm.Parameters.AddWithValue("@c",cur);cm.Parameters.AddWithValue("@d",asOf.Date.ToString("yyyy-MM-dd"));using(var rd=cm.ExecuteReader()){rd.Read();r.DueFromMinor=rd.GetInt64(0);r.DueToMinor=rd.GetInt64(1);}}}return r;}
 static long S(SqliteConnection c,string sql,long o,string cur,DateTime d){using(var cm=c.CreateCommand()){cm.CommandText=sql;cm.Parameters.AddWithValue("@o",o);if(sql.Contains("@c"))cm.Parameters.AddWithValue("@c",cur);if(sql.Contains("@d"))cm.Parameters.AddWithValue("@d",d.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(cm.ExecuteScalar());}}}

/// <summary>
/// The factory is stored without a null check and is only passed on to the health service.
/// </summary>
public sealed class SqliteIntercompanyReadinessService{private readonly IAccountingConnectionFactory _c;public SqliteIntercompanyReadinessService(IAccountingConnectionFactory c){_c=c;}
 /// <summary>
 /// Items with a zero count are dropped. Severity "Blocker" goes to Blockers and any other severity
 /// goes to Warnings, each formatted as "Code: Message".
 /// </summary>
 public IntercompanyReadinessReport Check(long org,int y,int m){var h=new SqliteIntercompanyHealthService(_c).Check(org,y,m);var r=new IntercompanyReadinessReport();foreach(var i in h.Items){if(i.Count>0){if(i.Severity=="Blocker")r.Blockers.Add(i.Code+": "+i.Message);else r.Warnings.Add(i.Code+": "+i.Message);}}return r;}}
/// <summary>
/// Carries the document and the original and reversal journal entry ids, plus how many reversal
/// movements or evidence rows each area produced.
/// </summary>
public sealed class AccountingExactReversalResult{public long AccountingDocumentId{get;set;}public long OriginalJournalEntryId{get;set;}public long ReversalJournalEntryId{get;set;}public int InventoryReversalMovementCount{get;set;}public int FixedAssetReversalMovementCount{get;set;}public int FinancingReversalEvidenceCount{get;set;}public int PayrollReversalEvidenceCount{get;set;}}}
