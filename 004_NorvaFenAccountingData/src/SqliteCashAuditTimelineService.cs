/*
 * Builds one cash day session's audit timeline by merging two event sources into one list.
 * Cash-day events and reconciliation runs are each read on the same connection and mapped to
 * CashAuditItem with a Kind tag of CashDay or Reconciliation. The combined list is then sorted by
 * creation time.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{public sealed class SqliteCashAuditTimelineService{private readonly IAccountingConnectionFactory _c;public SqliteCashAuditTimelineService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
public CashAuditTimeline Load(long session){var result=new CashAuditTimeline();
using(var c=_c.Open()){
using(var q=c.CreateCommand()){q.CommandText="SELECT event_kind,message,created_at_utc FROM cash_day_events WHERE cash_day_session_id=@s ORDER BY event_no;";q.Parameters.AddWithValue("@s",session);using(var r=q.ExecuteReader())while(r.Read())result.Items.Add(new CashAuditItem{Kind="CashDay",State=r.GetString(0),Message=r.IsDBNull(1)?null:r.GetString(1),CreatedAtUtc=DateTime.Parse(r.GetString(2)).ToUniversalTime()});}
// The message is concatenated in SQL from the stored minor-unit amounts. For stored values 1000,
// 950 and -50 it reads 'Book=1000; Count=950; Difference=-50'.
using(var q=c.CreateCommand()){q.CommandText="SELECT status,'Book='||book_closing_minor||'; Count='||counted_minor||'; Difference='||difference_minor,created_at_utc FROM cash_reconciliation_runs WHERE cash_day_session_id=@s ORDER BY id;";q.Parameters.AddWithValue("@s",session);using(var r=q.ExecuteReader())while(r.Read())result.Items.Add(new CashAuditItem{Kind="Reconciliation",State=r.GetString(0),Message=r.GetString(1),CreatedAtUtc=DateTime.Parse(r.GetString(2)).ToUniversalTime()});}}
// Sorting uses only CreatedAtUtc, and List.Sort is not stable. Items that share a timestamp may
// therefore lose the per-source order given by event_no or id.
result.Items.Sort(delegate(CashAuditItem a,CashAuditItem b){return a.CreatedAtUtc.CompareTo(b.CreatedAtUtc);});
return result;}}}
