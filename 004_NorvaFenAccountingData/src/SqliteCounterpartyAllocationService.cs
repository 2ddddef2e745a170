/*
 * Allocates part of a counterparty settlement source against one obligation inside a single
 * transaction. Allocate reads both rows and checks currency, kind compatibility and counterparty.
 * It then works out what each side still has open through Sum, lets
 * CounterpartyAllocationPolicy.DemandAllocation rule on the amount, inserts the allocation and
 * commits. An exception before Commit leaves nothing written, because disposing an uncommitted
 * SqliteTransaction rolls it back.
 */
using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data {
 public sealed class SqliteCounterpartyAllocationService {
  private readonly IAccountingConnectionFactory _c; public SqliteCounterpartyAllocationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
  public CounterpartyAllocationResult Allocate(long sourceId,long obligationId,long amount,string kind,long? user,DateTime now){
   // Every command below is enlisted in this transaction, so the reads behind the remaining
   // amounts and the insert see one state.
   using(var conn=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(conn)){
    long org,cp,srcAmt,oblAmt; string skind,okind,scur,ocur;
    // The join pairs the source with the obligation by id alone, so a missing row on either side
    // reads nothing and throws.
    using(var cmd=conn.CreateCommand()){ cmd.Transaction=tx;cmd.CommandText="SELECT s.organization_id,s.counterparty_id,s.source_kind,s.amount_minor,s.currency_code,o.obligation_kind,o.amount_minor,o.currency_code FROM counterparty_settlement_sources s JOIN counterparty_settlement_obligations o ON o.id=@o WHERE s.id=@s;"; cmd.Parameters.AddWithValue("@s",sourceId);cmd.Parameters.AddWithValue("@o",obligationId); using(var r=cmd.ExecuteReader()){ if(!r.Read()) throw new InvalidOperationException("Settlement source/obligation not found.");org=r.GetInt64(0);cp=r.GetInt64(1);skind=r.GetString(2);srcAmt=r.GetInt64(3);scur=r.GetString(4);okind=r.GetString(5);oblAmt=r.GetInt64(6);ocur=r.GetString(7);} }
    if(scur!=ocur||!CounterpartyAllocationPolicy.Compatible(skind,okind))throw new InvalidOperationException("Settlement source and obligation are incompatible.");
    // The obligation must belong to the source's counterparty. The new row is stamped with the
    // source's organization and counterparty.
    using(var cmd=conn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT CASE WHEN (SELECT counterparty_id FROM counterparty_settlement_obligations WHERE id=@o)=@cp THEN 1 ELSE 0 END;";cmd.Parameters.AddWithValue("@o",obligationId);cmd.Parameters.AddWithValue("@cp",cp);if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Settlement counterparty mismatch.");}
    // Only unreversed allocations count as used, and checked subtraction throws OverflowException
    // instead of wrapping. For example, a source of 10000 with 2500 used leaves 7500, and an
    // obligation of 6000 with 1000 due leaves 5000; allocating 4000 leaves 3500 and 1000.
    long used=Sum(conn,tx,"source_id",sourceId), due=Sum(conn,tx,"obligation_id",obligationId); long sr=checked(srcAmt-used),or=checked(oblAmt-due); CounterpartyAllocationPolicy.DemandAllocation(amount,sr,or);
    long id;using(var cmd=conn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO counterparty_settlement_allocations(stable_uid,organization_id,counterparty_id,source_id,obligation_id,amount_minor,allocation_kind,created_at_utc,created_by_user_id) VALUES(@uid,@org,@cp,@s,@o,@a,@k,@now,@u);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@org",org);cmd.Parameters.AddWithValue("@cp",cp);cmd.Parameters.AddWithValue("@s",sourceId);cmd.Parameters.AddWithValue("@o",obligationId);cmd.Parameters.AddWithValue("@a",amount);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@u",user.HasValue?(object)user.Value:DBNull.Value);id=Convert.ToInt64(cmd.ExecuteScalar());}
    tx.Commit();return new CounterpartyAllocationResult{AllocationId=id,AmountMinor=amount,SourceRemainingMinor=sr-amount,ObligationRemainingMinor=or-amount};
   }
  }
  /// <summary>
  /// col is spliced into the SQL as a column name, and callers here pass only source_id or
  /// obligation_id. COALESCE makes the sum 0 when there are no allocations.
  /// </summary>
  private static long Sum(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,string col,long id){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(a.amount_minor),0) FROM counterparty_settlement_allocations a WHERE a."+col+"=@id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals r WHERE r.allocation_id=a.id);";cmd.Parameters.AddWithValue("@id",id);return Convert.ToInt64(cmd.ExecuteScalar());}}
 }}
