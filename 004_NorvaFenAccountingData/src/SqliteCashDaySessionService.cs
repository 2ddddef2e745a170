/*
 * Opens and reads per-day sessions for one cash account, freezing the ledger balance before that
 * day as the session's opening figure. Open does all its work on one transaction. It returns an
 * existing session for the same organization, account and date if there is one. Otherwise it
 * checks the account is active, sums journal lines tagged with the account's CashAccount
 * dimension, inserts the session, logs an "Opened" event and commits. Get reads a session back as
 * a snapshot. Event is also called by the evidence writer inside that writer's transaction.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;

public sealed class SqliteCashDaySessionService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteCashDaySessionService(IAccountingConnectionFactory c)
 {
 _c=c ??throw new ArgumentNullException(nameof(c));
 }
 public long Open(long org,long cash,DateTime date,long? user,DateTime now)
 {
 // Non-positive ids are rejected before any connection is opened.
 if(org<=0||cash<=0)throw new InvalidOperationException("Cash day identity is invalid.");
 // The time part is dropped, so an afternoon timestamp and midnight of the same day find the same
 // yyyy-MM-dd session key.
 date=date.Date;
 using SqliteConnection cn=_c.Open();
 using SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(cn);
 using(SqliteCommand q=cn.CreateCommand())
 {
 q.Transaction=tx;q.CommandText="SELECT id FROM cash_day_sessions WHERE organization_id=@o AND cash_account_id=@c AND cash_date_local=@d LIMIT 1;";
 q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@c",cash);q.Parameters.AddWithValue("@d",date.ToString("yyyy-MM-dd"));
 // An existing session is returned unchanged and its opening balance is not recomputed, which
 // makes repeated Open calls idempotent.
 object existing=q.ExecuteScalar();if(existing!=null){tx.Commit();return Convert.ToInt64(existing);}
 }
 // Convert.ToString of a missing row gives an empty string, so "not found" and "inactive" both
 // reach the whitespace check. The account's stable_uid is what links it to journal dimension
 // values.
 string uid;using(SqliteCommand q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT stable_uid FROM cash_accounts WHERE id=@c AND organization_id=@o AND is_active=1 LIMIT 1;";q.Parameters.AddWithValue("@c",cash);q.Parameters.AddWithValue("@o",org);uid=Convert.ToString(q.ExecuteScalar())!;if(string.IsNullOrWhiteSpace(uid))throw new InvalidOperationException("Cash account not found/inactive.");}
 // Opening balance is debit minus credit over Posted and Reversed lines dated strictly before the
 // day. For example, earlier debits of 5000 and credits of 1200 give 3800. COALESCE turns "no
 // lines" into 0.
 long opening;using(SqliteCommand q=cn.CreateCommand()){q.Transaction=tx;q.CommandText=@"
SELECT COALESCE(SUM(l.debit_minor-l.credit_minor),0)
FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id
JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id
JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='CashAccount'
JOIN analytic_dimension_values dv ON dv.id=ld.dimension_value_id AND dv.stable_uid=@uid
WHERE j.organization_id=@o AND j.state IN('Posted','Reversed') AND date(j.entry_date_local)<date(@d);";q.Parameters.AddWithValue("@uid",uid);q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@d",date.ToString("yyyy-MM-dd"));opening=Convert.ToInt64(q.ExecuteScalar());}
 // created_at and updated_at get the same UTC round-trip timestamp. last_insert_rowid in the same
 // command returns the new session id.
 long id;using(SqliteCommand q=cn.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO cash_day_sessions(stable_uid,organization_id,cash_account_id,cash_date_local,opening_ledger_minor,state,created_at_utc,created_by_user_id,updated_at_utc) VALUES(@uid,@o,@c,@d,@opening,'Open',@now,@u,@now);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@c",cash);q.Parameters.AddWithValue("@d",date.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@opening",opening);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@u",user.HasValue?user.Value:(object)DBNull.Value);id=Convert.ToInt64(q.ExecuteScalar());}
 // The event is written before Commit, so a session never exists without its first event.
 Event(cn,tx,id,"Opened","Opening ledger balance frozen at "+opening+" minor.",user,now);tx.Commit();return id;
 }
 /// <summary>
 /// Returns null when no row matches. The lookup runs without a transaction and is not filtered by
 /// organization.
 /// </summary>
 public CashDaySessionSnapshot? Get(long id)
 {using SqliteConnection cn=_c.Open();using SqliteCommand q=cn.CreateCommand();q.CommandText="SELECT id,organization_id,cash_account_id,cash_date_local,opening_ledger_minor,state FROM cash_day_sessions WHERE id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",id);using SqliteDataReader r=q.ExecuteReader();if(!r.Read())return null;return new CashDaySessionSnapshot{Id=r.GetInt64(0),OrganizationId=r.GetInt64(1),CashAccountId=r.GetInt64(2),CashDateLocal=DateTime.Parse(r.GetString(3)),OpeningLedgerMinor=r.GetInt64(4),State=r.GetString(5)};}
 /// <summary>
 /// event_no is the session's current maximum plus one, starting at 1. The number is only unique
 /// while the caller's transaction serializes writers. A blank message is stored as NULL.
 /// </summary>
 internal static void Event(SqliteConnection c,SqliteTransaction tx,long session,string kind,string msg,long? user,DateTime now){using SqliteCommand q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT INTO cash_day_events(cash_day_session_id,event_no,event_kind,message,created_at_utc,created_by_user_id) VALUES(@s,COALESCE((SELECT MAX(event_no) FROM cash_day_events WHERE cash_day_session_id=@s),0)+1,@k,@m,@now,@u);";q.Parameters.AddWithValue("@s",session);q.Parameters.AddWithValue("@k",kind);q.Parameters.AddWithValue("@m",string.IsNullOrWhiteSpace(msg)?(object)DBNull.Value:msg);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@u",user.HasValue?user.Value:(object)DBNull.Value);q.ExecuteNonQuery();}
}
