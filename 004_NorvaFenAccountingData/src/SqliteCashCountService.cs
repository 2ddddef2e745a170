/*
 * Freezes a physical cash count for a cash day session. In one transaction it stores a numbered
 * snapshot with its denomination lines, moves the session to Frozen and logs a CountFrozen event.
 * The counted total comes from CashCountPolicy.Demand before any connection is opened. The session
 * state is checked both when read and again in the compare-and-set update.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
public sealed class SqliteCashCountService{private readonly IAccountingConnectionFactory _c;public SqliteCashCountService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
/// <summary>
/// Returns the id of the new snapshot row. The total from Demand is stored as counted_total_minor.
/// </summary>
public long Freeze(CashCountDraft x,long?user,DateTime now){long total=CashCountPolicy.Demand(x);using var c=_c.Open();using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);
// A missing session yields no state, so it is rejected by the check below.
string state;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT state FROM cash_day_sessions WHERE id=@s LIMIT 1;";q.Parameters.AddWithValue("@s",x.CashDaySessionId);state=Convert.ToString(q.ExecuteScalar());}
if(state!="Open"&&state!="NeedsReview")throw new InvalidOperationException("Cash count can be frozen only from Open/NeedsReview session.");
// The next sequence number is one past the session's highest, so the first snapshot gets 1.
long seq;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(MAX(sequence_no),0)+1 FROM cash_count_snapshots WHERE cash_day_session_id=@s;";q.Parameters.AddWithValue("@s",x.CashDaySessionId);seq=Convert.ToInt64(q.ExecuteScalar());}
// A null, empty or whitespace-only note is stored as NULL; any other note is trimmed.
long id;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO cash_count_snapshots(stable_uid,cash_day_session_id,sequence_no,counted_total_minor,note,counted_at_utc,counted_by_user_id) VALUES(@uid,@s,@seq,@total,@note,@now,@u);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@s",x.CashDaySessionId);q.Parameters.AddWithValue("@seq",seq);q.Parameters.AddWithValue("@total",total);q.Parameters.AddWithValue("@note",string.IsNullOrWhiteSpace(x.Note)?(object)DBNull.Value:x.Note.Trim());q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@u",user.HasValue?(object)user.Value:DBNull.Value);id=Convert.ToInt64(q.ExecuteScalar());}
// Each line total is denomination times quantity with overflow checking, for example 500 × 12 =
// 6000. Lines are numbered from 1 in draft order.
int no=0;foreach(var d in x.Denominations){no++;using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT INTO cash_count_denominations(cash_count_snapshot_id,line_no,denomination_minor,quantity,line_total_minor) VALUES(@id,@line,@denom,@qty,@total);";q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@line",no);q.Parameters.AddWithValue("@denom",d.DenominationMinor);q.Parameters.AddWithValue("@qty",d.Quantity);q.Parameters.AddWithValue("@total",checked(d.DenominationMinor*d.Quantity));q.ExecuteNonQuery();}
// The WHERE clause repeats the state condition, so exactly one row changes only if the session is
// still Open or NeedsReview. Otherwise this throws before Commit, and the snapshot inserts are not
// committed.
using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="UPDATE cash_day_sessions SET state='Frozen',updated_at_utc=@now WHERE id=@s AND state IN('Open','NeedsReview');";q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@s",x.CashDaySessionId);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("CashDay freeze compare-and-set failed.");}
// The event shares c and tx, so the log entry commits together with the snapshot and the state
// change.
SqliteCashDaySessionService.Event(c,tx,x.CashDaySessionId,"CountFrozen","Physical cash count frozen at "+total+" minor.",user,now);
tx.Commit();return id;}}}
