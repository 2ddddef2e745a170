/*
 * Moves a financing instrument between lifecycle states with a compare-and-set on its current
 * state. Each move writes a state event holding the trimmed reason in the same transaction. Close
 * goes from Active to Closed and first requires zero net principal and zero net interest.
 * CancelDraft goes from Draft to Cancelled without that balance check.
 */
using System;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data {
public sealed class SqliteFinancingLifecycleService {
 private readonly IAccountingConnectionFactory _c;
 public SqliteFinancingLifecycleService(IAccountingConnectionFactory c){_c=c;}
 public void Close(long id,string reason,long? user,DateTime utc)=>Change(id,"Active","Closed",reason,user,utc,true);
 public void CancelDraft(long id,string reason,long? user,DateTime utc)=>Change(id,"Draft","Cancelled",reason,user,utc,false);
 /// <summary>
 /// Whitespace is trimmed before the length test, so the reason needs at least three other
 /// characters. The check runs before any connection is opened.
 /// </summary>
 private void Change(long id,string from,string to,string reason,long? user,DateTime utc,bool requireZero){if(string.IsNullOrWhiteSpace(reason)||reason.Trim().Length<3)throw new InvalidOperationException("Financing lifecycle reason is required.");
  using(var connection=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection)){
   // Column 0 is net principal: the sum of deltas with no reversal event. Column 1 is non-reversed
   // interest evidence minus non-reversed settlements. Neither is limited by date. Example: 300
   // accrued and 300 settled gives 0 and allows closing.
   if(requireZero){using(var check=connection.CreateCommand()){check.Transaction=tx;check.CommandText="SELECT COALESCE((SELECT SUM(e.delta_minor) FROM financing_principal_evidence e WHERE e.instrument_id=@i AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events r WHERE r.principal_evidence_id=e.id)),0),COALESCE((SELECT SUM(e.amount_minor) FROM financing_interest_evidence e WHERE e.instrument_id=@i AND NOT EXISTS(SELECT 1 FROM financing_interest_reversal_events r WHERE r.interest_evidence_id=e.id)),0)-COALESCE((SELECT SUM(e.amount_minor) FROM financing_interest_settlement_evidence e WHERE e.instrument_id=@i AND NOT EXISTS(SELECT 1 FROM financing_interest_settlement_reversal_events r WHERE r.settlement_evidence_id=e.id)),0);";check.Parameters.AddWithValue("@i",id);using(var r=check.ExecuteReader()){r.Read();if(r.GetInt64(0)!=0||r.GetInt64(1)!=0)throw new InvalidOperationException("Financing instrument cannot close with outstanding principal or interest.");}}}
   // Matches only when the instrument is still in the expected from state. Zero rows, because the
   // id is unknown or the state has changed, throws before the event insert, and nothing is
   // committed. closed_at_utc changes only on a move to Closed.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE financing_instruments SET state=@to,closed_at_utc=CASE WHEN @to='Closed' THEN @n ELSE closed_at_utc END WHERE id=@i AND state=@from;";cmd.Parameters.AddWithValue("@to",to);cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@i",id);cmd.Parameters.AddWithValue("@from",from);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Financing lifecycle compare-and-set failed.");}
   // The event row follows the successful update, so a failed compare-and-set never leaves an
   // event behind.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO financing_instrument_state_events(instrument_id,from_state,to_state,reason,created_at_utc,created_by_user_id)VALUES(@i,@f,@t,@r,@n,@by);";cmd.Parameters.AddWithValue("@i",id);cmd.Parameters.AddWithValue("@f",from);cmd.Parameters.AddWithValue("@t",to);cmd.Parameters.AddWithValue("@r",reason.Trim());cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);cmd.ExecuteNonQuery();}
   tx.Commit();
  }
 }
}}
