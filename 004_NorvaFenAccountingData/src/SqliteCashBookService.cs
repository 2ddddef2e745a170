/*
 * Rebuilds the cash book for one cash day session and saves it as a new numbered run, all within
 * one SQLite transaction. It reads the session and replays that day's ledger evidence for its cash
 * account into running-balance lines. It then fingerprints the lines, writes a run header and its
 * lines, and records a BookBuilt event. Commit happens only at the end, so an exception at any
 * step leaves the transaction uncommitted and nothing from this call is kept.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data{
public sealed class SqliteCashBookService{private readonly IAccountingConnectionFactory _c;public SqliteCashBookService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
/// <summary>
/// Every command below is bound to tx, so the session read, sequence number and inserts all belong
/// to one transaction.
/// </summary>
public CashBookRunReport Build(long sessionId,long? user,DateTime now){using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){long account;string date;long opening;string state;
using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT cash_account_id,cash_date_local,opening_ledger_minor,state FROM cash_day_sessions WHERE id=@s LIMIT 1;";q.Parameters.AddWithValue("@s",sessionId);using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Cash day session not found.");account=r.GetInt64(0);date=r.GetString(1);opening=r.GetInt64(2);state=r.GetString(3);}
// Only sessions in the Open, Frozen or NeedsReview state may be rebuilt. Any other state is
// rejected before anything is written.
if(state!="Open"&&state!="Frozen"&&state!="NeedsReview")throw new InvalidOperationException("Reconciled CashDay must be reopened by new evidence before rebuilding the book.");
var report=new CashBookRunReport{SessionId=sessionId,OpeningMinor=opening};long balance=opening;
// Evidence is matched on calendar date through date(), so the time of day within entry_date_local
// does not matter. Each In line adds to the balance and any other direction subtracts. Example:
// opening 1000, then In 300 and Out 200, gives running balances 1300 and 1100, receipts 300 and
// expenses 200. Checked arithmetic turns a long overflow into an OverflowException, which aborts
// the build.
using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id,direction,amount_minor FROM cash_ledger_evidence WHERE cash_account_id=@c AND date(entry_date_local)=date(@d) ORDER BY entry_date_local,journal_entry_id,journal_entry_line_id,id;";q.Parameters.AddWithValue("@c",account);q.Parameters.AddWithValue("@d",date);using var r=q.ExecuteReader();while(r.Read()){string dir=r.GetString(1);long amount=r.GetInt64(2);balance=checked(balance+(dir=="In"?amount:-amount));if(dir=="In")report.ReceiptMinor=checked(report.ReceiptMinor+amount);else report.ExpenseMinor=checked(report.ExpenseMinor+amount);report.Lines.Add(new CashBookLineRow{EvidenceId=r.GetInt64(0),Direction=dir,AmountMinor=amount,RunningBalanceMinor=balance});}}
report.ClosingMinor=balance;
// SourceMaxEvidenceId covers evidence on or before the session date, not only that day. It is 0
// when no such evidence exists.
using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(MAX(id),0) FROM cash_ledger_evidence WHERE cash_account_id=@c AND date(entry_date_local)<=date(@d);";q.Parameters.AddWithValue("@c",account);q.Parameters.AddWithValue("@d",date);report.SourceMaxEvidenceId=Convert.ToInt64(q.ExecuteScalar());}
report.BookSha256=CashBookFingerprint.Compute(sessionId,opening,report.Lines);
// The next sequence number is one past the session's highest, so a session's first run gets 1.
long seq;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(MAX(sequence_no),0)+1 FROM cash_book_runs WHERE cash_day_session_id=@s;";q.Parameters.AddWithValue("@s",sessionId);seq=Convert.ToInt64(q.ExecuteScalar());}
// The timestamp is stored as round-trip ISO text in UTC, and a missing user is stored as NULL. The
// trailing SELECT last_insert_rowid() returns the new row id, which becomes RunId.
using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO cash_book_runs(stable_uid,cash_day_session_id,sequence_no,opening_minor,receipt_minor,expense_minor,closing_minor,line_count,source_max_evidence_id,book_sha256,created_at_utc,created_by_user_id) VALUES(@uid,@s,@seq,@opening,@receipt,@expense,@closing,@count,@max,@sha,@now,@u);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@s",sessionId);q.Parameters.AddWithValue("@seq",seq);q.Parameters.AddWithValue("@opening",opening);q.Parameters.AddWithValue("@receipt",report.ReceiptMinor);q.Parameters.AddWithValue("@expense",report.ExpenseMinor);q.Parameters.AddWithValue("@closing",report.ClosingMinor);q.Parameters.AddWithValue("@count",report.Lines.Count);q.Parameters.AddWithValue("@max",report.SourceMaxEvidenceId);q.Parameters.AddWithValue("@sha",report.BookSha256);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@u",user.HasValue?(object)user.Value:DBNull.Value);report.RunId=Convert.ToInt64(q.ExecuteScalar());}
// line_no counts from 1 in the order the lines were built, which follows the evidence query's
// ordering.
int no=0;foreach(var l in report.Lines){no++;using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT INTO cash_book_lines(cash_book_run_id,line_no,cash_ledger_evidence_id,direction,amount_minor,running_balance_minor) VALUES(@run,@no,@e,@dir,@amount,@bal);";q.Parameters.AddWithValue("@run",report.RunId);q.Parameters.AddWithValue("@no",no);q.Parameters.AddWithValue("@e",l.EvidenceId);q.Parameters.AddWithValue("@dir",l.Direction);q.Parameters.AddWithValue("@amount",l.AmountMinor);q.Parameters.AddWithValue("@bal",l.RunningBalanceMinor);q.ExecuteNonQuery();}
// The event is written on the same connection and transaction, so it commits or is discarded
// together with the run.
SqliteCashDaySessionService.Event(c,tx,sessionId,"BookBuilt","Cash book closing balance "+report.ClosingMinor+" minor, evidence max #"+report.SourceMaxEvidenceId+".",user,now);
tx.Commit();return report;}}}}
