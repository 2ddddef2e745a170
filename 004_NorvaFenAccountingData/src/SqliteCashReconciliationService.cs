/*
 * Reconciles one cash day session by comparing the closing balance of its most recent cash book
 * run with its most recent physical count, all inside one SQLite transaction. It first checks that
 * the book is still current: if the ledger evidence has changed since the book was built, it marks
 * the session NeedsReview, commits, and then throws. Otherwise it stores a reconciliation run and
 * moves the session to Reconciled or NeedsReview. It records a session event through
 * SqliteCashDaySessionService.Event.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using System;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCashReconciliationService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteCashReconciliationService(IAccountingConnectionFactory c){_c=c??throw new System.ArgumentNullException("c");}
        /// <summary>
        /// The session must be Frozen or NeedsReview and must have at least one cash book run and
        /// one count snapshot; otherwise it throws InvalidOperationException. `now` is stored as
        /// round-trip UTC text, and a null `user` is stored as SQL NULL.
        /// </summary>
        public CashReconciliationReport Run(long session, long? user, DateTime now)
        {
            // The staleness check compares the highest evidence id for the cash account up to the
            // session date (0 when there is none) with the watermark the book run recorded. When
            // they differ, the commit comes before the throw, so the NeedsReview state and the
            // StaleCashBook event persist even though the caller sees an exception. The difference
            // is counted minus book closing: for example, 10000 counted against 10250 gives -250,
            // which becomes Mismatch and leaves the session in NeedsReview. An overflow, or a
            // state update that touches a row count other than one, throws before the commit, so
            // the inserted run is not kept.
            using(var cn=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn)){long cashAccount;string date,state;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT cash_account_id,cash_date_local,state FROM cash_day_sessions WHERE id=@s LIMIT 1;";cmd.Parameters.AddWithValue("@s",session);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new System.InvalidOperationException("Cash day session not found.");cashAccount=r.GetInt64(0);date=r.GetString(1);state=r.GetString(2);}}if(state!="Frozen"&&state!="NeedsReview")throw new System.InvalidOperationException("Cash reconciliation requires Frozen/NeedsReview session.");long runId,bookClosing,sourceMax;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT id,closing_minor,source_max_evidence_id FROM cash_book_runs WHERE cash_day_session_id=@s ORDER BY sequence_no DESC LIMIT 1;";cmd.Parameters.AddWithValue("@s",session);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new System.InvalidOperationException("Cash book run is required.");runId=r.GetInt64(0);bookClosing=r.GetInt64(1);sourceMax=r.GetInt64(2);}}long currentMax;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(id),0) FROM cash_ledger_evidence WHERE cash_account_id=@c AND date(entry_date_local)<=date(@d);";cmd.Parameters.AddWithValue("@c",cashAccount);cmd.Parameters.AddWithValue("@d",date);currentMax=System.Convert.ToInt64(cmd.ExecuteScalar());}if(currentMax!=sourceMax){using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE cash_day_sessions SET state='NeedsReview',updated_at_utc=@now WHERE id=@s AND state<>'NeedsReview';";cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@s",session);cmd.ExecuteNonQuery();}SqliteCashDaySessionService.Event(cn,tx,session,"StaleCashBook","Ledger evidence watermark changed; reconciliation requires a rebuilt cash book.",user,now);tx.Commit();throw new System.InvalidOperationException("Cash book is stale: ledger evidence watermark changed. Session was persisted as NeedsReview.");}long snapshot,counted;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT id,counted_total_minor FROM cash_count_snapshots WHERE cash_day_session_id=@s ORDER BY sequence_no DESC LIMIT 1;";cmd.Parameters.AddWithValue("@s",session);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new System.InvalidOperationException("Physical cash count is required.");snapshot=r.GetInt64(0);counted=r.GetInt64(1);}}long diff=checked(counted-bookClosing);string status=diff==0?"Match":"Mismatch";var result=new CashReconciliationReport{SessionId=session,CashBookRunId=runId,CashCountSnapshotId=snapshot,BookClosingMinor=bookClosing,CountedMinor=counted,DifferenceMinor=diff,SourceMaxEvidenceId=sourceMax,Status=status};using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO cash_reconciliation_runs(stable_uid,cash_day_session_id,cash_book_run_id,cash_count_snapshot_id,book_closing_minor,counted_minor,difference_minor,source_max_evidence_id,status,created_at_utc,created_by_user_id) VALUES(@uid,@s,@book,@count,@closing,@counted,@diff,@max,@status,@now,@u);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@uid",System.Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@s",session);cmd.Parameters.AddWithValue("@book",runId);cmd.Parameters.AddWithValue("@count",snapshot);cmd.Parameters.AddWithValue("@closing",bookClosing);cmd.Parameters.AddWithValue("@counted",counted);cmd.Parameters.AddWithValue("@diff",diff);cmd.Parameters.AddWithValue("@max",sourceMax);cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@u",user.HasValue?(object)user.Value:System.DBNull.Value);result.RunId=System.Convert.ToInt64(cmd.ExecuteScalar());}using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE cash_day_sessions SET state=@state,updated_at_utc=@now WHERE id=@s AND state IN('Frozen','NeedsReview');";cmd.Parameters.AddWithValue("@state",status=="Match"?"Reconciled":"NeedsReview");cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@s",session);if(cmd.ExecuteNonQuery()!=1)throw new System.InvalidOperationException("Cash reconciliation session transition failed.");}SqliteCashDaySessionService.Event(cn,tx,session,status=="Match"?"Reconciled":"Mismatch","Cash difference "+diff+" minor.",user,now);tx.Commit();return result;}
        }
    }
}
