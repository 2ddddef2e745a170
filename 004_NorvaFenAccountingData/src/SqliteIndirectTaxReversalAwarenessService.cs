/*
 * Writes reversal counterparts for the indirect-tax movements of a document whose journal is being
 * reversed. It uses the caller's connection and transaction, so its writes commit or roll back
 * with the caller's work. For each original movement it inserts a negated movement and a reversal
 * evidence row linking the two, then returns how many evidence rows were actually inserted.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
public static class SqliteIndirectTaxReversalAwarenessService
{
 public static int CaptureWithin(SqliteConnection c,SqliteTransaction tx,long documentId,long reversalJournal,long?user,DateTime utc){
 int n=0;
 // Only original movements are picked, because rows with reverses_movement_id set are themselves
 // reversals. All matching rows are read into a list before any insert runs.
 using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id,organization_id,movement_date_local,input_delta_minor,output_delta_minor,currency_code FROM indirect_tax_movements WHERE accounting_document_id=@d AND reverses_movement_id IS NULL ORDER BY id;";q.Parameters.AddWithValue("@d",documentId);using(var r=q.ExecuteReader()){var rows=new List<object[]>();while(r.Read())rows.Add(new object[]{r.GetInt64(0),r.GetInt64(1),r.GetString(2),r.GetInt64(3),r.GetInt64(4),r.GetString(5)});
 // Deltas are negated, so an original input delta of 1500 becomes -1500. If the movement insert is
 // ignored, the following SELECT still returns the reversal row already recorded for that
 // original. An ignored evidence insert adds 0 to n.
 foreach(var row in rows){long moveId;using(var ins=c.CreateCommand()){ins.Transaction=tx;ins.CommandText="INSERT OR IGNORE INTO indirect_tax_movements(stable_uid,organization_id,movement_date_local,movement_kind,input_delta_minor,output_delta_minor,currency_code,accounting_document_id,journal_entry_id,reverses_movement_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@date,'Reversal',@i,@out,@cur,@d,@j,@orig,@n,@by);SELECT id FROM indirect_tax_movements WHERE reverses_movement_id=@orig;";ins.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());ins.Parameters.AddWithValue("@o",row[1]);ins.Parameters.AddWithValue("@date",row[2]);ins.Parameters.AddWithValue("@i",-Convert.ToInt64(row[3]));ins.Parameters.AddWithValue("@out",-Convert.ToInt64(row[4]));ins.Parameters.AddWithValue("@cur",row[5]);ins.Parameters.AddWithValue("@d",documentId);ins.Parameters.AddWithValue("@j",reversalJournal);ins.Parameters.AddWithValue("@orig",row[0]);ins.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));ins.Parameters.AddWithValue("@by",(object)user??DBNull.Value);moveId=Convert.ToInt64(ins.ExecuteScalar());}using(var ev=c.CreateCommand()){ev.Transaction=tx;ev.CommandText="INSERT OR IGNORE INTO indirect_tax_reversal_evidence(original_movement_id,reversal_movement_id,reversal_journal_entry_id,created_at_utc,created_by_user_id)VALUES(@o,@r,@j,@n,@by);";ev.Parameters.AddWithValue("@o",row[0]);ev.Parameters.AddWithValue("@r",moveId);ev.Parameters.AddWithValue("@j",reversalJournal);ev.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));ev.Parameters.AddWithValue("@by",(object)user??DBNull.Value);n+=ev.ExecuteNonQuery();}}}}
 return n;}
}
}
