using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
/// <summary>
/// Writes the reversal movements of a reversed provision document inside the caller's transaction
/// and never commits it itself.
/// </summary>
public static class SqliteProvisionReversalAwarenessService
{
 /// <summary>
 /// Each original movement of the document gets one 'Reversal' movement with the negated delta,
 /// linked to the reversal journal. Returns the number of movements inserted; a repeated call adds
 /// none.
 /// </summary>
 public static int CaptureWithin(SqliteConnection c,SqliteTransaction tx,long documentId,long reversalJournal,long?user,DateTime utc){
 var rows=new List<object[]>();
 using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT m.id,m.organization_id,m.policy_id,m.movement_date_local,m.delta_minor,m.currency_code,m.movement_sha256 FROM provision_movements m WHERE m.accounting_document_id=@d AND m.reverses_movement_id IS NULL AND NOT EXISTS(SELECT 1 FROM provision_movements r WHERE r.reverses_movement_id=m.id) ORDER BY m.id;";q.Parameters.AddWithValue("@d",documentId);using(var r=q.ExecuteReader())while(r.Read())rows.Add(new object[]{r.GetInt64(0),r.GetInt64(1),r.GetInt64(2),r.GetString(3),r.GetInt64(4),r.GetString(5),r.GetString(6)});}
 int n=0;
 foreach(var row in rows){using(var ins=c.CreateCommand()){ins.Transaction=tx;ins.CommandText="INSERT INTO provision_movements(stable_uid,organization_id,policy_id,movement_date_local,movement_kind,delta_minor,currency_code,accounting_document_id,journal_entry_id,reverses_movement_id,movement_sha256,created_at_utc,created_by_user_id)VALUES(@u,@o,@p,@date,'Reversal',@x,@c,@d,@j,@orig,@s,@n,@by);";ins.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());ins.Parameters.AddWithValue("@o",row[1]);ins.Parameters.AddWithValue("@p",row[2]);ins.Parameters.AddWithValue("@date",row[3]);ins.Parameters.AddWithValue("@x",-Convert.ToInt64(row[4]));ins.Parameters.AddWithValue("@c",row[5]);ins.Parameters.AddWithValue("@d",documentId);ins.Parameters.AddWithValue("@j",reversalJournal);ins.Parameters.AddWithValue("@orig",row[0]);ins.Parameters.AddWithValue("@s",Sha("REV|"+row[6]));ins.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));ins.Parameters.AddWithValue("@by",(object)user??DBNull.Value);n+=ins.ExecuteNonQuery();}}
 return n;}
 static string Sha(string s){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
}
}
