/*
 * Spreads a settlement source's unapplied amount over the counterparty's open obligations, oldest
 * due date first. ApplyFifo loads the unreversed source, subtracts the unreversed allocations
 * found by Allocated and lists candidates with Open. It then hands each slice to
 * SqliteCounterpartyAllocationService.Allocate, which checks and commits that slice in its own
 * transaction. Earlier allocations therefore stay committed if a later one throws.
 */
using System; using System.Collections.Generic; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data {
 public sealed class SqliteCounterpartyAutoAllocationService {
  private readonly IAccountingConnectionFactory _c; private readonly SqliteCounterpartyAllocationService _alloc;
  public SqliteCounterpartyAutoAllocationService(IAccountingConnectionFactory c,SqliteCounterpartyAllocationService a){_c=c??throw new ArgumentNullException("c");_alloc=a??throw new ArgumentNullException("a");}
  public CounterpartyAutoAllocationResult ApplyFifo(long sourceId,long?user,DateTime now){
   long cp,remaining;string kind,cur;
   using(var conn=_c.Open()) using(var cmd=conn.CreateCommand()){ cmd.CommandText="SELECT counterparty_id,amount_minor,source_kind,currency_code FROM counterparty_settlement_sources s WHERE id=@id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_source_reversals r WHERE r.source_id=s.id);";cmd.Parameters.AddWithValue("@id",sourceId);using(var r=cmd.ExecuteReader()){ if(!r.Read())throw new InvalidOperationException("Active settlement source not found.");cp=r.GetInt64(0);remaining=r.GetInt64(1);kind=r.GetString(2);cur=r.GetString(3);} }
   long allocated=Allocated(sourceId); var result=new CounterpartyAutoAllocationResult{SourceId=sourceId,AppliedMinor=0,UnappliedMinor=remaining-allocated};
   // A ReceivableCredit source settles Receivable obligations, and any other source kind is
   // matched to Payable ones.
   var want=kind=="ReceivableCredit"?"Receivable":"Payable";
   // Each slice is the smaller of the unapplied amount and what the obligation has open. For
   // example, 7000 unapplied against obligations with 3000 and 5000 open allocates 3000 and then
   // 4000, and the loop stops at 0.
   foreach(var open in Open(cp,want,cur)){ if(result.UnappliedMinor<=0)break; long amount=Math.Min(result.UnappliedMinor,open.Item2); var allocation=_alloc.Allocate(sourceId,open.Item1,amount,"AutoFIFO",user,now); result.Allocations.Add(allocation); result.AppliedMinor+=amount; result.UnappliedMinor-=amount; }
   return result;
  }
  private long Allocated(long id){using(var conn=_c.Open()) using(var cmd=conn.CreateCommand()){cmd.CommandText="SELECT COALESCE(SUM(a.amount_minor),0) FROM counterparty_settlement_allocations a WHERE a.source_id=@id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals r WHERE r.allocation_id=a.id);";cmd.Parameters.AddWithValue("@id",id);return Convert.ToInt64(cmd.ExecuteScalar());}}
  /// <summary>
  /// Open amounts are computed once, before any allocation, net of unreversed allocations. Reversed
  /// obligations and fully settled obligations are left out, and ties on due date are ordered by
  /// id.
  /// </summary>
  private List<Tuple<long,long>> Open(long cp,string kind,string cur){var list=new List<Tuple<long,long>>(); using(var conn=_c.Open()) using(var cmd=conn.CreateCommand()){ cmd.CommandText="SELECT id,rem FROM (SELECT o.id,o.due_date_local,o.amount_minor-COALESCE((SELECT SUM(x.amount_minor) FROM counterparty_settlement_allocations x WHERE x.obligation_id=o.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals ar WHERE ar.allocation_id=x.id)),0) rem FROM counterparty_settlement_obligations o WHERE o.counterparty_id=@cp AND o.obligation_kind=@k AND o.currency_code=@cur AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals rv WHERE rv.obligation_id=o.id)) WHERE rem>0 ORDER BY due_date_local,id;";cmd.Parameters.AddWithValue("@cp",cp);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@cur",cur);using(var r=cmd.ExecuteReader())while(r.Read())list.Add(Tuple.Create(r.GetInt64(0),r.GetInt64(1)));} return list;}
 }}
