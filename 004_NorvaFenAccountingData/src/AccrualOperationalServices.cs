/*
 * Writes accrual workflow records into SQLite for one organization. These are recognition runs
 * that list what is still owed for a month, reconciliation snapshots that compare a subledger
 * balance with the general ledger, flags on run items whose posted document lacks recognition
 * evidence, and reversal events that cancel evidence. Every method opens its own connection from
 * the injected factory. Prepare, Run and Capture do their reads and writes inside one transaction
 * and commit only at the end, so an exception leaves none of their rows behind. Recognition
 * evidence counts toward the sums only while no reversal event points at it, so what Capture
 * records changes what Prepare and Run subtract.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Builds a recognition run for one organization and month, together with its pending items.
    /// </summary>
    public sealed class SqliteAccrualRecognitionRunService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualRecognitionRunService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }
        /// <summary>
        /// Returns the id of the run for the given organization, year and month, and creates the
        /// run only when none exists. A second call for the same period returns the first run
        /// unchanged, even if installments were added later, because the lookup happens before
        /// anything is computed.
        /// </summary>
        public long Prepare(long org, int year, int month, long? user, DateTime utc)
        {
            using (var cn = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(cn))
            {
                long max;
                // When a run already exists, the transaction is committed with no writes and the
                // stored id is returned.
                using (var cmd = cn.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="SELECT id FROM accrual_recognition_runs WHERE organization_id=@o AND year=@y AND month=@m;"; cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@y",year);cmd.Parameters.AddWithValue("@m",month); var existing=cmd.ExecuteScalar(); if(existing!=null&&existing!=DBNull.Value){tx.Commit();return Convert.ToInt64(existing);} }
                // Captures the highest installment id due at or before the period across Active
                // schedules, or 0 when there is none. The value is stored on the run and also
                // bounds which installments the item insert may pick up.
                using (var cmd = cn.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="SELECT COALESCE(MAX(i.id),0) FROM accrual_schedule_installments i JOIN accrual_schedules s ON s.id=i.schedule_id WHERE s.organization_id=@o AND s.state='Active' AND (i.year<@y OR (i.year=@y AND i.month<=@m));";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@y",year);cmd.Parameters.AddWithValue("@m",month);max=Convert.ToInt64(cmd.ExecuteScalar());}
                long id;
                // The run gets a fresh uppercase GUID as its stable uid. The timestamp is
                // converted to UTC and written as round-trip ISO text, and a null user is written
                // as SQL NULL.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accrual_recognition_runs(stable_uid,organization_id,year,month,state,source_max_installment_id,prepared_at_utc,created_by_user_id)VALUES(@u,@o,@y,@m,'Prepared',@max,@now,@by);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@y",year);cmd.Parameters.AddWithValue("@m",month);cmd.Parameters.AddWithValue("@max",max);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);id=Convert.ToInt64(cmd.ExecuteScalar());}
                // Creates one Pending item for each installment of exactly this month whose
                // planned amount exceeds its unreversed recognition evidence, and uses that
                // shortfall as the amount. For example, planned 1000 with evidence of 400 plus a
                // reversed 200 gives 1000-400=600. A fully covered installment gets no item, so a
                // run can end up with zero items.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accrual_recognition_run_items(run_id,installment_id,amount_minor,state,created_at_utc) SELECT @r,i.id,i.planned_minor-COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.installment_id=i.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id)),0),'Pending',@now FROM accrual_schedule_installments i JOIN accrual_schedules s ON s.id=i.schedule_id WHERE s.organization_id=@o AND s.state='Active' AND i.year=@y AND i.month=@m AND i.id<=@max AND i.planned_minor>COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.installment_id=i.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id)),0);";cmd.Parameters.AddWithValue("@r",id);cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@y",year);cmd.Parameters.AddWithValue("@m",month);cmd.Parameters.AddWithValue("@max",max);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.ExecuteNonQuery();}
                tx.Commit(); return id;
            }
        }
    }

    /// <summary>
    /// Stores a new reconciliation snapshot on every call, comparing one accrual kind's subledger
    /// balance with its bound ledger accounts as of the end of a month.
    /// </summary>
    public sealed class SqliteAccrualReconciliationService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualReconciliationService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }
        /// <summary>
        /// Maps an accrual kind to the account role whose bindings select the ledger accounts. Any
        /// string other than the four kinds throws.
        /// </summary>
        private static string Role(string kind) => kind == "PrepaidExpense" ? "PrepaidExpense" : kind == "AccruedExpense" ? "AccruedExpenseLiability" : kind == "DeferredRevenue" ? "DeferredRevenue" : kind == "AccruedRevenue" ? "AccruedRevenueReceivable" : throw new InvalidOperationException("Unknown accrual kind.");
        public AccrualReconciliationResult Run(long org, string currency, int y, int m, string kind, long? user, DateTime utc)
        {
            kind = AccrualScheduleKinds.Demand(kind);
            // Trimming and uppercasing makes " usd" and "USD" select the same rows. A null
            // currency throws here, before any connection opens.
            currency = currency.Trim().ToUpperInvariant();
            using (var cn = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(cn))
            {
                // st is the subledger balance, led the ledger balance and ml the highest journal
                // line id in scope. The other four are the highest evidence, settlement and
                // reversal ids in scope, and each stays 0 when nothing matches.
                long st=0,led=0,me=0,mse=0,mrr=0,msr=0,ml=0;
                // For prepaid expense and deferred revenue, the balance is the schedule total less
                // unreversed recognition up to the period: total 1200 with 300 recognized gives
                // 900. For the accrued kinds, it is unreversed recognition less unreversed
                // settlement on Posted documents dated by month end. The printf/date expression
                // yields the last day of the month, so month 2 of a leap year compares against the
                // 29th.
                using (var cmd=cn.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="SELECT COALESCE(SUM(CASE WHEN s.kind IN('PrepaidExpense','DeferredRevenue') THEN s.total_minor-COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.schedule_id=s.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id) AND (e.year<@y OR(e.year=@y AND e.month<=@m))),0) ELSE COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.schedule_id=s.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id) AND (e.year<@y OR(e.year=@y AND e.month<=@m))),0)-COALESCE((SELECT SUM(se.amount_minor) FROM accrual_settlement_evidence se JOIN accounting_documents d ON d.id=se.accounting_document_id WHERE se.schedule_id=s.id AND d.status='Posted' AND NOT EXISTS(SELECT 1 FROM accrual_settlement_reversal_events srv WHERE srv.settlement_evidence_id=se.id) AND date(d.accounting_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day')),0) END),0) FROM accrual_schedules s WHERE s.organization_id=@o AND s.kind=@k AND s.currency_code=@cur AND s.state IN('Active','Completed');"; cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@y",y);cmd.Parameters.AddWithValue("@m",m);st=Convert.ToInt64(cmd.ExecuteScalar());}
                // Sums lines on accounts bound to the role as of the entry's date, in Posted or
                // Reversed entries up to the period. Year, month and date are read from the entry
                // date by character position, so that text must start in yyyy-MM-dd form. Prepaid
                // expense and accrued revenue take debit minus credit, and the other kinds take
                // credit minus debit, so each balance is positive in its normal direction.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(CASE WHEN @kind IN('PrepaidExpense','AccruedRevenue') THEN l.debit_minor-l.credit_minor ELSE l.credit_minor-l.debit_minor END),0),COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN account_role_bindings b ON b.account_id=l.account_id AND b.organization_id=e.organization_id AND b.role_code=@role AND b.effective_from<=substr(e.entry_date_local,1,10) AND (b.effective_to IS NULL OR b.effective_to>=substr(e.entry_date_local,1,10)) WHERE e.organization_id=@o AND e.state IN('Posted','Reversed') AND l.currency_code=@cur AND (CAST(substr(e.entry_date_local,1,4) AS INTEGER)<@y OR (CAST(substr(e.entry_date_local,1,4) AS INTEGER)=@y AND CAST(substr(e.entry_date_local,6,2) AS INTEGER)<=@m));";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@kind",kind);cmd.Parameters.AddWithValue("@role",Role(kind));cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@y",y);cmd.Parameters.AddWithValue("@m",m);using(var r=cmd.ExecuteReader())if(r.Read()){led=r.GetInt64(0);ml=r.GetInt64(1);}}
                // Highest recognition evidence id in scope. This value and the next three
                // high-water marks are written to the run beside the balances.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(e.id),0) FROM accrual_recognition_evidence e JOIN accrual_schedules s ON s.id=e.schedule_id WHERE e.organization_id=@o AND e.currency_code=@cur AND s.kind=@k AND (e.year<@y OR (e.year=@y AND e.month<=@m));"; cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@y",y);cmd.Parameters.AddWithValue("@m",m);me=Convert.ToInt64(cmd.ExecuteScalar());}
                // Settlement evidence is cut off by its document's accounting date, not by a year
                // and month pair, the same way as in the settlement part of the subledger query.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(se.id),0) FROM accrual_settlement_evidence se JOIN accrual_schedules s ON s.id=se.schedule_id JOIN accounting_documents d ON d.id=se.accounting_document_id WHERE se.organization_id=@o AND se.currency_code=@cur AND s.kind=@k AND date(d.accounting_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day');"; cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@y",y);cmd.Parameters.AddWithValue("@m",m);mse=Convert.ToInt64(cmd.ExecuteScalar());}
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(rv.id),0) FROM accrual_recognition_reversal_events rv JOIN accrual_recognition_evidence e ON e.id=rv.recognition_evidence_id JOIN accrual_schedules s ON s.id=e.schedule_id WHERE e.organization_id=@o AND e.currency_code=@cur AND s.kind=@k AND (e.year<@y OR(e.year=@y AND e.month<=@m));"; cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@y",y);cmd.Parameters.AddWithValue("@m",m);mrr=Convert.ToInt64(cmd.ExecuteScalar());}
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(rv.id),0) FROM accrual_settlement_reversal_events rv JOIN accrual_settlement_evidence se ON se.id=rv.settlement_evidence_id JOIN accrual_schedules s ON s.id=se.schedule_id JOIN accounting_documents d ON d.id=se.accounting_document_id WHERE se.organization_id=@o AND se.currency_code=@cur AND s.kind=@k AND date(d.accounting_date_local)<=date(printf('%04d-%02d-01',@y,@m),'start of month','+1 month','-1 day');"; cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@y",y);cmd.Parameters.AddWithValue("@m",m);msr=Convert.ToInt64(cmd.ExecuteScalar());}
                // A positive difference means the ledger holds more than the subledger: ledger 950
                // against subledger 900 gives 50 and status Difference. Only an exact 0 is Match.
                var diff=led-st;
                long id;
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accrual_reconciliation_runs(stable_uid,organization_id,currency_code,as_of_year,as_of_month,kind,subledger_minor,ledger_minor,difference_minor,status,source_max_evidence_id,source_max_settlement_evidence_id,source_max_recognition_reversal_id,source_max_settlement_reversal_id,source_max_journal_line_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@cur,@y,@m,@k,@s,@l,@d,@st,@me,@mse,@mrr,@msr,@ml,@now,@by);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@cur",currency);cmd.Parameters.AddWithValue("@y",y);cmd.Parameters.AddWithValue("@m",m);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@s",st);cmd.Parameters.AddWithValue("@l",led);cmd.Parameters.AddWithValue("@d",diff);cmd.Parameters.AddWithValue("@st",diff==0?"Match":"Difference");cmd.Parameters.AddWithValue("@me",me);cmd.Parameters.AddWithValue("@mse",mse);cmd.Parameters.AddWithValue("@mrr",mrr);cmd.Parameters.AddWithValue("@msr",msr);cmd.Parameters.AddWithValue("@ml",ml);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);id=Convert.ToInt64(cmd.ExecuteScalar());}
                tx.Commit();
                // The result repeats the inserted values without reading the row back.
                return new AccrualReconciliationResult{RunId=id,Kind=kind,CurrencyCode=currency,SubledgerMinor=st,LedgerMinor=led,DifferenceMinor=diff,Status=diff==0?"Match":"Difference"};
            }
        }
    }

    /// <summary>
    /// Flags recognition run items whose linked document is Posted but has no recognition evidence
    /// for the same installment and document.
    /// </summary>
    public sealed class SqliteAccrualRecoveryService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualRecoveryService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        /// <summary>
        /// Runs as a single UPDATE without an explicit transaction and returns the number of rows
        /// changed. Items already flagged match again on later calls, so they count again and get
        /// the same error text rewritten.
        /// </summary>
        public int MarkOrphansNeedsReview(long org){using(var cn=_c.Open())using(var cmd=cn.CreateCommand()){cmd.CommandText="UPDATE accrual_recognition_run_items SET state='NeedsReview',error_text='Posted recognition document exists without immutable recognition evidence.' WHERE id IN(SELECT ri.id FROM accrual_recognition_run_items ri JOIN accrual_recognition_runs rr ON rr.id=ri.run_id JOIN accounting_documents d ON d.id=ri.accounting_document_id WHERE rr.organization_id=@o AND d.status='Posted' AND NOT EXISTS(SELECT 1 FROM accrual_recognition_evidence e WHERE e.installment_id=ri.installment_id AND e.accounting_document_id=d.id));";cmd.Parameters.AddWithValue("@o",org);return cmd.ExecuteNonQuery();}}
    }

    /// <summary>
    /// Records that recognition and settlement evidence was undone by a reversal document.
    /// </summary>
    public sealed class SqliteAccrualReversalAwarenessService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualReversalAwarenessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        /// <summary>
        /// Returns the total rows inserted across both evidence kinds. Nothing is inserted unless
        /// the original document is Reversed and the reversal document is Posted, so a call made
        /// before both statuses are set returns 0. INSERT OR IGNORE skips rows a table constraint
        /// would reject instead of failing the call.
        /// </summary>
        public int Capture(long originalDocumentId,long reversalDocumentId,string reason,long? user,DateTime utc)
        {
            using(var cn=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn))
            {
                int n=0;
                // Each recognition evidence row on the original document gets its own event, which
                // removes that row from the unreversed-evidence sums used by Prepare and Run.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO accrual_recognition_reversal_events(recognition_evidence_id,reversal_document_id,reason,created_at_utc,created_by_user_id) SELECT e.id,@r,@reason,@now,@by FROM accrual_recognition_evidence e JOIN accounting_documents o ON o.id=e.accounting_document_id JOIN accounting_documents r ON r.id=@r WHERE e.accounting_document_id=@o AND o.status='Reversed' AND r.status='Posted';";cmd.Parameters.AddWithValue("@o",originalDocumentId);cmd.Parameters.AddWithValue("@r",reversalDocumentId);cmd.Parameters.AddWithValue("@reason",(object)reason??DBNull.Value);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);n+=cmd.ExecuteNonQuery();}
                // Same pattern for settlement evidence; an event here removes the settlement from
                // the accrued-kind subledger balance in Run.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO accrual_settlement_reversal_events(settlement_evidence_id,reversal_document_id,reason,created_at_utc,created_by_user_id) SELECT e.id,@r,@reason,@now,@by FROM accrual_settlement_evidence e JOIN accounting_documents o ON o.id=e.accounting_document_id JOIN accounting_documents r ON r.id=@r WHERE e.accounting_document_id=@o AND o.status='Reversed' AND r.status='Posted';";cmd.Parameters.AddWithValue("@o",originalDocumentId);cmd.Parameters.AddWithValue("@r",reversalDocumentId);cmd.Parameters.AddWithValue("@reason",(object)reason??DBNull.Value);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);n+=cmd.ExecuteNonQuery();}
                tx.Commit(); return n;
            }
        }
    }
}
