/*
 * Records how each stock-transfer item is split across inventory batches, in the SQLite table
 * batch_transfer_allocations. Each row links an item to a source batch and, once goods arrive, to
 * a destination batch, with a JSON snapshot of the batch details. PrepareDraft checks the user's
 * batch choices against a reconciled batch snapshot and SaveSelections inserts them. DispatchItem
 * then takes stock from the source batches, and ReceiveItem adds to an existing destination batch
 * or creates a new one. All methods share the caller's connection and transaction, and
 * EnsureSchema must have created the table before any other call.
 */
using System; using System.Collections.Generic; using System.Data.Common; using System.Globalization; using System.Linq; using System.Web.Script.Serialization; using Microsoft.Data.Sqlite; using NorvaFen.Models;
namespace NorvaFen.Data {
internal static class BatchTransferRepository {
/// <summary>
/// The unique destination_batch_id lets at most one allocation own a destination batch, which
/// Incoming relies on when it keys by that id. UNIQUE(item_id,source_batch_id) matches the
/// distinct-batch check in PrepareDraft. Quantities are TEXT, written by D and read back by N.
/// </summary>
internal static void EnsureSchema(SqliteConnection c){using var a=c.CreateCommand(); a.CommandText=@"CREATE TABLE IF NOT EXISTS batch_transfer_allocations(
id INTEGER PRIMARY KEY AUTOINCREMENT,item_id INTEGER NOT NULL REFERENCES stock_transfer_items(id) ON DELETE CASCADE,
source_batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),destination_batch_id INTEGER NULL UNIQUE REFERENCES inventory_batches(id),
quantity TEXT NOT NULL,received_quantity TEXT NOT NULL DEFAULT '0',group_revision TEXT NOT NULL,
snapshot_json TEXT NOT NULL,dispatched INTEGER NOT NULL DEFAULT 0,root_session_id INTEGER NULL REFERENCES purchase_sessions(id),
UNIQUE(item_id,source_batch_id));
CREATE INDEX IF NOT EXISTS ix_batch_transfer_source ON batch_transfer_allocations(source_batch_id,dispatched);
CREATE INDEX IF NOT EXISTS ix_batch_transfer_root ON batch_transfer_allocations(root_session_id);"; a.ExecuteNonQuery();}
/// <summary>
/// D and N round-trip decimals as invariant-culture text, so "1.5" reads back as 1.5m whatever the
/// thread culture. N also accepts numeric column values by first converting them to a string.
/// </summary>
static string D(decimal x)=>x.ToString(CultureInfo.InvariantCulture); static decimal N(object x)=>decimal.Parse(Convert.ToString(x,CultureInfo.InvariantCulture),CultureInfo.InvariantCulture);
/// <summary>
/// A new serializer is built on every call, with a 16 MiB JSON limit so large snapshots still
/// deserialize.
/// </summary>
static JavaScriptSerializer Serializer()=>new JavaScriptSerializer{MaxJsonLength=16*1024*1024};
/// <summary>
/// Arguments come as name/value pairs, with names at even indexes and values at odd ones. A null
/// value is bound as DBNull. The caller disposes the returned command.
/// </summary>
static SqliteCommand Q(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args){var x=c.CreateCommand();x.Transaction=tx;x.CommandText=sql;for(int i=0;i<args.Length;i+=2)x.Parameters.AddWithValue((string)args[i],args[i+1]??DBNull.Value);return x;}
/// <summary>
/// Rejects negatives, values above 1,000,000 and more than three decimals, and rejects zero unless
/// zero is true. For example, 1.2345 rounds to 1.234, which differs from the input, so it throws.
/// </summary>
static void Quantity(decimal x,bool zero=false){if(x<decimal.Zero||!zero&&x==decimal.Zero||x>1000000||decimal.Round(x,3)!=x)throw new InvalidOperationException("Кількість партії: до 1 млн, максимум три знаки після коми.");}

/// <summary>
/// Returns the allocations of one transfer, grouped by item id in insertion order.
/// </summary>
internal static Dictionary<long,List<TransferBatchAllocation>> Read(SqliteConnection c,SqliteTransaction tx,long transfer){
 var result=new Dictionary<long,List<TransferBatchAllocation>>();
 using var q=Q(c,tx,@"SELECT a.id,a.item_id,a.source_batch_id,a.destination_batch_id,a.quantity,a.received_quantity,a.group_revision,a.snapshot_json
FROM batch_transfer_allocations a JOIN stock_transfer_items i ON i.id=a.item_id WHERE i.stock_transfer_id=@t ORDER BY a.id","@t",transfer);
// The snapshot supplies the batch details. Columns then overwrite the fields that change after
// insert, such as the destination batch and received quantity, or that the snapshot lacks, such as
// the row id.
using var r=q.ExecuteReader(); while(r.Read()){var x=Serializer().Deserialize<TransferBatchAllocation>(r.GetString(7));x.Id=r.GetInt64(0);x.SourceBatchId=r.GetInt64(2);x.DestinationBatchId=r.IsDBNull(3)?(long?)null:r.GetInt64(3);x.Quantity=N(r[4]);x.ReceivedQuantity=N(r[5]);x.GroupRevision=r.GetString(6);if(!result.TryGetValue(r.GetInt64(1),out var list))result.Add(r.GetInt64(1),list=new List<TransferBatchAllocation>());list.Add(x);}return result;}

/// <summary>
/// The inner join on inventory_batches keeps only allocations that already have a destination
/// batch. A null scope adds no filter, so every received allocation is returned, keyed by the batch
/// it created.
/// </summary>
internal static Dictionary<long,TransferBatchAllocation> Incoming(SqliteConnection c,SqliteTransaction tx,BatchReadScope scope){
 var result=new Dictionary<long,TransferBatchAllocation>();
 using var q=Q(c,tx,@"SELECT a.id,a.destination_batch_id,a.quantity,a.received_quantity,a.snapshot_json,t.number
FROM batch_transfer_allocations a JOIN stock_transfer_items i ON i.id=a.item_id JOIN stock_transfers t ON t.id=i.stock_transfer_id
JOIN inventory_batches b ON b.id=a.destination_batch_id"+scope?.Where("b."));
// The transfer number is prefixed to the snapshot's source text, so a received batch shows which
// transfer produced it.
using var r=q.ExecuteReader(); while(r.Read()){var x=Serializer().Deserialize<TransferBatchAllocation>(r.GetString(4));x.Id=r.GetInt64(0);x.DestinationBatchId=r.GetInt64(1);x.Quantity=N(r[2]);x.ReceivedQuantity=N(r[3]);x.SourceDisplay="Переміщення "+r.GetString(5)+" · "+x.SourceDisplay;result.Add(x.DestinationBatchId.Value,x);}return result;}

/// <summary>
/// For each of the newest limit transfers (at least one), returns the batch-cost value minus the
/// item-cost value. Transfers without allocations get no entry.
/// </summary>
internal static Dictionary<long,decimal> CostAdjustments(SqliteConnection c,SqliteTransaction tx,int limit){
 var result=new Dictionary<long,decimal>();var rows=new HashSet<long>();
 using var q=Q(c,tx,@"SELECT i.stock_transfer_id,i.id,i.sent_quantity,i.unit_cost,a.quantity,a.snapshot_json FROM batch_transfer_allocations a JOIN stock_transfer_items i ON i.id=a.item_id
WHERE i.stock_transfer_id IN(SELECT id FROM stock_transfers ORDER BY id DESC LIMIT @limit)","@limit",Math.Max(1,limit));
using var r=q.ExecuteReader(); while(r.Read()){long id=r.GetInt64(0);decimal d=result.TryGetValue(id,out var old)?old:decimal.Zero;if(rows.Add(r.GetInt64(1)))d-=decimal.Round(N(r[2])*N(r[3]),2,MidpointRounding.AwayFromZero);var e=Serializer().Deserialize<TransferBatchAllocation>(r.GetString(5));d+=decimal.Round(N(r[4])*e.UnitCost,2,MidpointRounding.AwayFromZero);result[id]=d;}return result;}

internal static void AddDispatched(SqliteConnection c,SqliteTransaction tx,Dictionary<long,decimal> consumed,BatchReadScope scope){
 // Adds dispatched allocation quantities to the caller's per-source-batch totals. With a null
 // scope, WHERE 1=1 supplies the clause that the AND condition follows.
 using var q=Q(c,tx,@"SELECT a.source_batch_id,a.quantity FROM batch_transfer_allocations a JOIN inventory_batches b ON b.id=a.source_batch_id"+(scope?.Where("b.")??" WHERE 1=1")+" AND a.dispatched=1");using var r=q.ExecuteReader();while(r.Read()){long id=r.GetInt64(0);consumed[id]=(consumed.TryGetValue(id,out var old)?old:0)+N(r[1]);}}

/// <summary>
/// Replaces each item's batch selections with full allocations taken from the current source
/// snapshot, or throws.
/// </summary>
internal static void PrepareDraft(SqliteConnection c,SqliteTransaction tx,StockTransfer t){
 // Incoming with no scope lets a source batch that was itself received by an earlier transfer be
 // traced back to its first purchase.
 var source=BatchExpiryRepository.Read(c,tx,System.Threading.CancellationToken.None,new BatchReadScope(t.SourceWarehouseId,t.Items.Select(x=>x.ProductId)));var incoming=Incoming(c,tx,null);
 foreach(var item in t.Items){
  // A null list, null entries or a repeated source batch throw.
  if(item.Batches==null||item.Batches.Any(x=>x==null)||item.Batches.Select(x=>x.SourceBatchId).Distinct().Count()!=item.Batches.Count)throw new InvalidOperationException("Перевірте унікальні партії товару.");
  // An empty list means the item is moved without batch allocation.
  if(item.Batches.Count==0)continue;
  var group=source.Groups.SingleOrDefault(x=>x.ProductId==item.ProductId&&x.WarehouseId==t.SourceWarehouseId);
  // Batch choice needs the product's batches reconciled, with registered quantity equal to stock.
  if(group==null||!group.IsReconciled||group.Registered!=group.Stock)throw new InvalidOperationException("Для переміщення партій звірте та розподіліть весь залишок товару.");
  if(item.Batches.Sum(x=>x.Quantity)!=item.SentQuantity)throw new InvalidOperationException(item.ProductName+": сума вибраних партій має дорівнювати кількості товару.");
  // The selection's revision must match the group's current revision. This check rejects choices
  // made against a batch state that has since changed.
  item.Batches=item.Batches.Select(selection=>{Quantity(selection.Quantity);var batch=group.Active.SingleOrDefault(x=>x.Id==selection.SourceBatchId);
   if(selection.GroupRevision!=group.Revision||batch==null||!batch.SourceValid||selection.Quantity>batch.Quantity)throw new InvalidOperationException("Партії змінилися або кількості недостатньо. Відкрийте вибір партій знову.");
   // prior stays null for batches not created by a transfer, and the root ids then come from the
   // batch's own purchase.
   incoming.TryGetValue(batch.Id,out var prior);
   return new TransferBatchAllocation{SourceBatchId=batch.Id,GroupRevision=group.Revision,Quantity=selection.Quantity,BatchNumber=batch.BatchNumber,ExpiryDate=batch.ExpiryDate,UnitCost=batch.UnitCost,SupplierId=batch.SupplierId,SupplierName=batch.SupplierName,
    RootSessionId=prior?.RootSessionId??batch.PurchaseSessionId,RootItemId=prior?.RootItemId??batch.PurchaseItemId,SourceDisplay=batch.SourceDisplay,Comment=batch.Comment};
  }).ToList();
 }
}

/// <summary>
/// Inserts one row per allocation, serializing the whole allocation as its snapshot.
/// received_quantity, dispatched and destination_batch_id keep their defaults until dispatch and
/// receipt.
/// </summary>
internal static void SaveSelections(SqliteConnection c,SqliteTransaction tx,long item,IEnumerable<TransferBatchAllocation> rows){foreach(var b in rows){using var q=Q(c,tx,"INSERT INTO batch_transfer_allocations(item_id,source_batch_id,quantity,group_revision,snapshot_json,root_session_id)VALUES(@i,@b,@q,@r,@s,@root)",
 "@i",item,"@b",b.SourceBatchId,"@q",D(b.Quantity),"@r",b.GroupRevision,"@s",Serializer().Serialize(b),"@root",b.RootSessionId);q.ExecuteNonQuery();}}
/// <summary>
/// Reads the batch snapshot of the source or destination warehouse, limited to the transfer's
/// products.
/// </summary>
internal static BatchSnapshot Capture(SqliteConnection c,SqliteTransaction tx,StockTransfer t,bool source)=>BatchExpiryRepository.Read(c,tx,System.Threading.CancellationToken.None,new BatchReadScope(source?t.SourceWarehouseId:t.DestinationWarehouseId,t.Items.Select(x=>x.ProductId)));

/// <summary>
/// Returns false for an item without allocations and true after dispatching its allocations. before
/// is the source snapshot taken beforehand, and every checked revision and quantity comes from it.
/// </summary>
internal static bool DispatchItem(SqliteConnection c,SqliteTransaction tx,StockTransfer t,StockTransferItem item,BatchSnapshot before,long user,string now,HashSet<long> changed){
 var group=before.Groups.SingleOrDefault(x=>x.ProductId==item.ProductId&&x.WarehouseId==t.SourceWarehouseId);
 // Without allocations, the item may pass only if its group is not flow-controlled and holds no
 // positive active batch, so batch stock is never written off unassigned.
 if(item.Batches.Count==0){if(group!=null&&(group.FlowControlled||group.Active.Any(x=>x.Quantity>0)))throw new InvalidOperationException(item.ProductName+": відкрийте чернетку та явно оберіть партії. Партійний залишок не списується без розподілу.");return false;}
 if(group==null||!group.IsReconciled||group.Registered!=group.Stock||item.Batches.Sum(x=>x.Quantity)!=item.SentQuantity)throw new InvalidOperationException("Потрібна актуальна повна звірка партій.");
 // Checks run per allocation inside the loop. Writes for earlier allocations are already in tx
 // when a later one throws, so undoing them rests on the transaction.
 foreach(var a in item.Batches){Quantity(a.Quantity);var batch=group.Active.SingleOrDefault(x=>x.Id==a.SourceBatchId);if(batch==null||!batch.SourceValid||a.GroupRevision!=group.Revision||batch.Quantity<a.Quantity)throw new InvalidOperationException("Вибрані партії вже змінилися. Оновіть їх у чернетці; документ не відправлено.");
  // Decreases the source batch, marks the row dispatched, and logs a negative TransferDispatch
  // movement at the snapshot cost.
  BatchFlowRepository.Change(c,tx,batch.Id,-a.Quantity,now);BatchFlowRepository.Exec(c,tx,"UPDATE batch_transfer_allocations SET dispatched=1 WHERE id=@id","@id",a.Id);Movement(c,tx,item.ProductId,t.SourceWarehouseId,-a.Quantity,a.UnitCost,t.Id,user,now,true);changed.Add(batch.Id);}return true;}

/// <summary>
/// Returns false for items without allocations, and true after applying the receive line's
/// per-batch quantities.
/// </summary>
internal static bool ReceiveItem(SqliteConnection c,SqliteTransaction tx,StockTransfer t,StockTransferItem item,TransferReceiveLine line,long user,string now,HashSet<long> changed){
 if(line.Batches==null||line.Batches.Any(x=>x==null))throw new InvalidOperationException("Некоректні партії приймання.");
 // An item without allocations must receive with an empty batch list.
 if(item.Batches.Count==0){if(line.Batches.Count!=0)throw new InvalidOperationException("У рядка немає партійного розподілу.");return false;}
 // Stored allocation totals must still equal the item's sent and received quantities.
 if(item.Batches.Sum(x=>x.Quantity)!=item.SentQuantity||item.Batches.Sum(x=>x.ReceivedQuantity)!=item.ReceivedQuantity)throw new InvalidOperationException("Історичні кількості партій не збігаються з рядком переміщення. Потрібна перевірка документа.");
 // The line must name each allocation exactly once, and its per-batch quantities must sum to the
 // line total. A mismatched allocation id is caught at the lookup below.
 if(line.Batches.Count!=item.Batches.Count||line.Batches.Select(x=>x.AllocationId).Distinct().Count()!=item.Batches.Count||line.Batches.Sum(x=>x.ReceiveNow)!=line.ReceiveNow)throw new InvalidOperationException("Перевірте всі партії: їхня сума має дорівнювати кількості приймання товару.");
 // Received quantity may be zero, while the allocated quantity may not.
 foreach(var a in item.Batches){Quantity(a.Quantity);Quantity(a.ReceivedQuantity,true);if(a.Remaining<decimal.Zero)throw new InvalidOperationException("Некоректна історична кількість партії.");
  var receive=line.Batches.SingleOrDefault(x=>x.AllocationId==a.Id)??throw new InvalidOperationException("Склад партій документа змінився.");Quantity(receive.ReceiveNow,true);if(receive.ReceiveNow>a.Remaining)throw new InvalidOperationException("Приймання перевищує кількість цієї партії в дорозі.");
  // Allocations receiving nothing now are left untouched.
  if(receive.ReceiveNow==0)continue; long id;
  // A later receipt into an existing destination batch first re-reads it.
  if(a.DestinationBatchId!=null){id=a.DestinationBatchId.Value;{using var q=Q(c,tx,"SELECT batch_number,expiry_date,unit_cost,supplier_id,product_id,warehouse_id FROM inventory_batches WHERE id=@b","@b",id);using var r=q.ExecuteReader();
   // The batch must still hold the same product, warehouse, number, expiry (yyyy-MM-dd, empty if
   // none), cost and supplier. Otherwise mixed details would be merged into one batch.
   if(!r.Read()||r.GetInt64(4)!=item.ProductId||r.GetInt64(5)!=t.DestinationWarehouseId||(r.IsDBNull(0)?"":r.GetString(0))!=(a.BatchNumber??"")||r.GetString(1)!=(a.ExpiryDate?.ToString("yyyy-MM-dd")??"")||N(r[2])!=a.UnitCost||(r.IsDBNull(3)?a.SupplierId!=null:r.GetInt64(3)!=a.SupplierId))throw new InvalidOperationException("Реквізити партії одержувача змінилися. Перевірте її перед рештою приймання; нові кількості не додано.");}
   BatchFlowRepository.Change(c,tx,id,receive.ReceiveNow,now);BatchFlowRepository.Exec(c,tx,"UPDATE inventory_batch_control SET archived=0 WHERE batch_id=@b","@b",id);}
  else{using var q=Q(c,tx,"INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at)\nVALUES(@p,@w,@n,@e,@q,@cost,@s,NULL,@comment,@u,@at,@at);SELECT last_insert_rowid();","@p",item.ProductId,"@w",t.DestinationWarehouseId,"@n",a.BatchNumber,"@e",a.ExpiryDate?.ToString("yyyy-MM-dd")??"","@q",D(receive.ReceiveNow),"@cost",D(a.UnitCost),"@s",a.SupplierId,"@comment",a.Comment??"","@u",user,"@at",now);id=Convert.ToInt64(q.ExecuteScalar());BatchFlowRepository.Exec(c,tx,"INSERT INTO inventory_batch_control(batch_id,legacy)VALUES(@b,0)","@b",id);}
  // received_quantity is cumulative. For example, with 5 allocated and 2 already received,
  // receiving 3 stores 5.
  BatchFlowRepository.Exec(c,tx,"UPDATE batch_transfer_allocations SET destination_batch_id=@b,received_quantity=@q WHERE id=@id","@b",id,"@q",D(a.ReceivedQuantity+receive.ReceiveNow),"@id",a.Id);Movement(c,tx,item.ProductId,t.DestinationWarehouseId,receive.ReceiveNow,a.UnitCost,t.Id,user,now,false);changed.Add(id);}return true;}
/// <summary>
/// The caller passes qty already signed, negative for dispatch and positive for receipt, and send
/// picks the movement type.
/// </summary>
static void Movement(SqliteConnection c,SqliteTransaction tx,long p,long w,decimal qty,decimal cost,long t,long user,string now,bool send){BatchFlowRepository.Exec(c,tx,"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)VALUES(@p,@w,@type,@q,@cost,'StockTransfer',@t,@u,@at)","@p",p,"@w",w,"@type",send?"TransferDispatch":"TransferReceive","@q",D(qty),"@cost",D(cost),"@t",t,"@u",user,"@at",now);}

/// <summary>
/// Checks an edit to a batch that came from a transfer against the allocation it was received
/// through.
/// </summary>
internal static void ValidateEdit(BatchSaveRequest v,BatchEntry old,TransferBatchAllocation origin){
 // While part of the allocation is still in transit, number and expiry stay fixed, because the
 // destination check in ReceiveItem would otherwise reject the remaining receipts.
 if(origin.ReceivedQuantity<origin.Quantity&&(v.BatchNumber!=old.BatchNumber||v.ExpiryDate!=old.ExpiryDate))throw new InvalidOperationException("Номер і термін частково отриманої партії можна виправити після завершення її приймання, щоб не змішати різні реквізити.");
 // Origin, supplier and cost must stay as copied from the transfer.
 if(v.PurchaseSessionId!=null||v.SupplierId!=origin.SupplierId||v.UnitCost!=origin.UnitCost)throw new InvalidOperationException("Походження, постачальник і собівартість отриманої партії зберігаються з переміщення.");
 // For example, with 10 received and 4 already consumed, the batch quantity may be at most 6.
 if(v.Quantity+old.ConsumedQuantity>origin.ReceivedQuantity)throw new InvalidOperationException("Кількість перевищує фактично прийняту партію з урахуванням продажів і подальших переміщень.");}
}}
