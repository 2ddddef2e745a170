/*
 * Writes cash ledger evidence rows for one Posted or Reversed journal entry inside the caller's
 * connection and transaction. It reads each line tagged with a CashAccount dimension whose value
 * matches a cash account of the same organization by stable uid. For each line it derives
 * direction, amount and a fingerprint. Existing evidence must match that fingerprint, or the call
 * throws and the caller's transaction is left to roll back. New evidence is inserted, and any
 * Frozen or Reconciled session for that account and day moves to NeedsReview with an event. The
 * return value is the number of rows inserted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;

public sealed class SqliteCashLedgerEvidenceWriter
{
 public int InsertForPostedEntry(SqliteConnection c,SqliteTransaction tx,long entryId,DateTime now)
 {
 if(c is null||tx is null||entryId<=0)throw new InvalidOperationException("Cash evidence writer requires transaction and JournalEntry.");
 // All rows are read and the reader closed before the per-line commands run. An entry in any other
 // state yields no rows and a result of 0.
 var rows=new List<Row>();using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT j.organization_id,j.accounting_document_id,j.entry_date_local,l.id,l.debit_minor,l.credit_minor,l.currency_code,ca.id,ca.stable_uid FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='CashAccount' JOIN analytic_dimension_values dv ON dv.id=ld.dimension_value_id JOIN cash_accounts ca ON ca.stable_uid=dv.stable_uid AND ca.organization_id=j.organization_id WHERE j.id=@e AND j.state IN('Posted','Reversed') ORDER BY l.id;";q.Parameters.AddWithValue("@e",entryId);using var r=q.ExecuteReader();while(r.Read())rows.Add(new(){Org=r.GetInt64(0),Doc=r.GetInt64(1),Date=Parse(r.GetString(2)),Line=r.GetInt64(3),Debit=r.GetInt64(4),Credit=r.GetInt64(5),Currency=r.GetString(6),Cash=r.GetInt64(7),CashUid=r.GetString(8)});}
 // A line with a zero debit is treated as "Out" for its credit amount.
 int n=0;foreach(var row in rows){string dir=row.Debit>0?"In":"Out";long amount=row.Debit>0?row.Debit:row.Credit;string sha=CashLedgerEvidencePolicy.Fingerprint(row.Line,row.CashUid,row.Date,dir,amount,row.Currency);
  // A matching fingerprint skips the line, so rerunning for the same entry inserts nothing. The
  // comparison is ordinal.
  using(var ex=c.CreateCommand()){ex.Transaction=tx;ex.CommandText="SELECT verification_sha256 FROM cash_ledger_evidence WHERE journal_entry_line_id=@l LIMIT 1;";ex.Parameters.AddWithValue("@l",row.Line);var old=ex.ExecuteScalar();if(old!=null){if(!string.Equals(Convert.ToString(old),sha,StringComparison.Ordinal))throw new InvalidOperationException("Existing cash evidence fingerprint mismatch for JournalLine #"+row.Line+".");continue;}}
  // The entry date is stored with its time in invariant format. Each inserted line triggers
  // Invalidate for its account and day.
  using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO cash_ledger_evidence(stable_uid,organization_id,cash_account_id,cash_account_stable_uid,accounting_document_id,journal_entry_id,journal_entry_line_id,entry_date_local,direction,amount_minor,currency_code,verification_sha256,created_at_utc) VALUES(@uid,@o,@cash,@cashUid,@doc,@entry,@line,@date,@dir,@amount,@cur,@sha,@now);";q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",row.Org);q.Parameters.AddWithValue("@cash",row.Cash);q.Parameters.AddWithValue("@cashUid",row.CashUid);q.Parameters.AddWithValue("@doc",row.Doc);q.Parameters.AddWithValue("@entry",entryId);q.Parameters.AddWithValue("@line",row.Line);q.Parameters.AddWithValue("@date",row.Date.ToString("yyyy-MM-ddTHH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));q.Parameters.AddWithValue("@dir",dir);q.Parameters.AddWithValue("@amount",amount);q.Parameters.AddWithValue("@cur",row.Currency.Trim().ToUpperInvariant());q.Parameters.AddWithValue("@sha",sha);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.ExecuteNonQuery();n++;Invalidate(c,tx,row.Cash,row.Date,now);}
 }
 return n;
 }
 /// <summary>
 /// Sessions are matched by account and day only. Open and NeedsReview sessions are left unchanged.
 /// </summary>
 private static void Invalidate(SqliteConnection c,SqliteTransaction tx,long cash,DateTime date,DateTime now)
 {var ids=new List<long>();using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id FROM cash_day_sessions WHERE cash_account_id=@c AND cash_date_local=@d AND state IN('Frozen','Reconciled') ORDER BY id;";q.Parameters.AddWithValue("@c",cash);q.Parameters.AddWithValue("@d",date.Date.ToString("yyyy-MM-dd"));using var r=q.ExecuteReader();while(r.Read())ids.Add(r.GetInt64(0));}
 foreach(long id in ids){
  // The state condition is repeated in the UPDATE, so the change only applies while the session is
  // still Frozen or Reconciled.
  using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="UPDATE cash_day_sessions SET state='NeedsReview',updated_at_utc=@now WHERE id=@id AND state IN('Frozen','Reconciled');";q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@id",id);q.ExecuteNonQuery();}
 // The event carries no user because this path is system-triggered.
 SqliteCashDaySessionService.Event(c,tx,id,"LateLedgerEvidence","Cash ledger changed after count/reconciliation; review required.",null,now);}
 }
 /// <summary>
 /// Parsing uses invariant culture, and Kind is set to Unspecified so the value stays a plain local
 /// calendar date.
 /// </summary>
 private static DateTime Parse(string s){return DateTime.SpecifyKind(DateTime.Parse(s,System.Globalization.CultureInfo.InvariantCulture),DateTimeKind.Unspecified);}
 private sealed class Row {public long Org,Doc,Line,Debit,Credit,Cash;public string Currency=null!,CashUid=null!;public DateTime Date;}
}
