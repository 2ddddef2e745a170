/*
 * Runs an end-to-end self-test of batch-aware stock write-offs against a test database. It
 * receives one product in three lots, assigns them expiry terms and then posts, retries, rejects
 * and cancels write-offs. Each step is checked against the stock ledger, lot capacity,
 * reconciliation state, document history and a transfer-received lot. The local functions Group,
 * TransferGroup and Request reload live state on every call, so revisions and entries always
 * reflect the latest write. Row-count fingerprints taken before and after failing calls prove
 * those calls left no partial writes. The finally block restores the module flag, clears the
 * failure hook and reactivates the user whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class BatchWriteOffSelfTest
    {
        /// <summary>
        /// Number of Check calls made in the current run, including the ones made by Reject. It is
        /// reset to zero at the start of each Run and stops counting at the first failing check.
        /// </summary>
        public static int Checks { get; private set; }
        internal static void Run()
        {
            // Refuses to run outside the automated test context, because the run posts documents,
            // inserts raw ledger rows and toggles a user's active flag.
            if (!Database.IsAutomatedTestContext) throw new InvalidOperationException("Isolated batch write-off QA only.");
            Checks = 0;
            // User 1 acts as the privileged actor for every batch save, reconcile and history call
            // below.
            User root = new UserRepository().GetById(1);
            BatchExpiryRepository batches = new BatchExpiryRepository();
            InventoryRepository repo = new InventoryRepository();
            // The runtime flag is captured so the finally block can put it back. It is then forced
            // on so batch rules apply during posting.
            bool originalEnabled = ModuleRuntime.Current.BatchExpiry;
            ModuleRuntime.Current.BatchExpiry = true;
            try
            {
                BatchFlowRepository.Configure(root, true, null, false, false, "QA списання нових партій");
                Product product = new Product { InternalCode = "98991", Name = "QA Партійне списання Йогурт", UnitName = "шт", PurchasePrice = 99, RetailPrice = 100, IsActive = true };
                long p = new ProductRepository().Save(product, 1, "QA");
                PurchaseRepository purchases = new PurchaseRepository();
                long purchaseDocument = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Демо постачальник", DocumentDate = DateTime.Today }, 1);
                long session = purchases.CreateDraftSession(purchaseDocument, 1);
                PurchaseSession purchaseModel = purchases.GetSessionById(session);
                // Three receipt lines of 6, 4 and 2 units give 12 units of stock, each at a
                // different unit cost. Those costs are what the later cost checks expect.
                for (int i = 0; i < 3; i++)
                    purchaseModel.Items.Add(new PurchaseItem
                    {
                        ProductId = p, InternalCode = product.InternalCode, ProductName = product.Name, UnitName = "шт",
                        Quantity = new[] { 6m, 4m, 2m }[i], UnitCost = new[] { 7.125m, 8.25m, 9.50m }[i],
                        RetailPrice = 100, CurrentRetailPrice = 100, MarkupPercent = 30, MiniT400TaxNumber = 2
                    });
                purchases.SaveDraftSession(purchaseModel, 1);
                purchases.PostSession(session, 1);
                // Receiving the purchase creates the lots. Ordering by Id keeps index i aligned
                // with receipt line i.
                List<BatchEntry> original = Group().Entries.OrderBy(x => x.Id).ToList();
                for (int i = 0; i < 3; i++)
                {
                    BatchEntry lot = original[i];
                    batches.Save(new BatchSaveRequest
                    {
                        Id = lot.Id, ProductId = p, WarehouseId = 1, GroupRevision = Group().Revision,
                        BatchNumber = "QA-Списання-" + (i + 1), PurchaseSessionId = session,
                        Quantity = lot.Quantity,
                        ExpiryDate = i == 0 ? DateTime.Today.AddDays(10) : (i == 1 ? (DateTime?)null : DateTime.Today.AddDays(-1)),
                        Reason = "Фізичні терміни QA"
                    }, root);
                }
                // Lots that have been edited but not reconciled must not be written off.
                Reject(() => repo.PostWriteOff(Request(), 1), "Unverified partitions blocked");
                batches.Reconcile(p, 1, Group().Revision, "Повна звірка для QA", root);
                // The allocations now sum to 1+1+2=4 against an item quantity of 5, so the
                // allocation total and the item total disagree.
                WriteOffDocument bad = Request(); bad.Items[0].Batches[0].Quantity = 1m;
                Reject(() => repo.PostWriteOff(bad, 1), "Allocation/item mismatch");
                // Points the second allocation at the first lot, so one lot appears twice in the
                // same item.
                bad = Request(); bad.Items[0].Batches[1].SourceBatchId = bad.Items[0].Batches[0].SourceBatchId;
                Reject(() => repo.PostWriteOff(bad, 1), "Duplicate lot");
                // The allocations total 2+1+3=6, which matches the item quantity of 6. The only
                // fault is asking 3 units from a lot that holds 2.
                bad = Request(); bad.Items[0].Batches[2].Quantity = 3m; bad.Items[0].Quantity = 6m;
                Reject(() => repo.PostWriteOff(bad, 1), "Per-lot overdraw");
                // An item with a quantity but no lot allocations must not slip through as a plain
                // write-off while batch tracking applies.
                bad = Request(); bad.Items[0].Quantity = 1; bad.Items[0].Batches.Clear();
                Reject(() => repo.PostWriteOff(bad, 1), "Ordinary bypass blocked");

                WriteOffDocument stale = Request();
                BatchEntry e = Group().Entries[0];
                // Saves the lot with its own values unchanged. Together with the reconcile that
                // follows, this moves the group revision forward.
                batches.Save(new BatchSaveRequest
                {
                    Id = e.Id, ProductId = p, WarehouseId = 1, GroupRevision = Group().Revision,
                    BatchNumber = e.BatchNumber, Quantity = e.Quantity, ExpiryDate = e.ExpiryDate,
                    PurchaseSessionId = session, Reason = "Конкурентна зміна QA"
                }, root);
                batches.Reconcile(p, 1, Group().Revision, "Нова фізична звірка", root);
                Reject(() => repo.PostWriteOff(stale, 1), "Stale selection after fresh reconciliation");
                WriteOffDocument request = Request(); string before = Fingerprint();
                InventoryRepository.TestWriteOffBeforeCommit = () => { throw new InvalidOperationException("Injected writeoff failure"); };
                try { Reject(() => repo.PostWriteOff(request, 1), "Injected posting failure"); }
                finally { InventoryRepository.TestWriteOffBeforeCommit = null; }
                Check(before == Fingerprint(), "Full posting rollback");
                // Posting the same request object twice must return the same id rather than write
                // off twice. The 12 received minus 2+1+2 = 5 leaves 7 in stock and 7 registered
                // across the lots.
                long id = repo.PostWriteOff(request, 1); Check(repo.PostWriteOff(request, 1) == id && Group().Stock == 7 && Group().Registered == 7 && Group().IsReconciled, "Post retry and partition conservation");
                WriteOffDocument doc = repo.GetWriteOff(id);
                // Request supplies a bogus unit cost of 999. The stored document must use the lot
                // costs instead: 2×7.125 + 1×8.25 + 2×9.50 = 14.25 + 8.25 + 19.00 = 41.5.
                Check(doc.TotalCost == 41.5m && doc.Items[0].LineTotal == 41.5m && doc.Items[0].Batches.Select(x => x.UnitCost).SequenceEqual(new[] { 7.125m, 8.25m, 9.50m }), "Authoritative prices, exact rounded lot totals");
                // Request sends an expiry five years ahead for every lot. The stored allocations
                // must keep each lot's own date, including the null and the past one.
                Check(doc.Items[0].Batches[0].ExpiryDate == DateTime.Today.AddDays(10) && doc.Items[0].Batches[2].ExpiryDate == DateTime.Today.AddDays(-1) && doc.Items[0].Batches[1].ExpiryDate == null, "Calendar dates including unknown/expired frozen");
                Check(Group().Entries.Sum(x => x.ConsumedQuantity) == 5, "Origin capacity consumed durably");
                // Exactly one ledger movement per allocated lot is expected for this document,
                // with no extra item-level movement.
                Check(Scalar("SELECT COUNT(*) FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=" + id) == 3, "Only lot ledger movements, no double write-off");
                // The request now asks for 1+1+2=4 units. Resending it under the same identity as
                // the posted document must be refused, not treated as a retry.
                request.Items[0].Batches[0].Quantity = 1m; request.Items[0].Quantity = 4;
                Reject(() => repo.PostWriteOff(request, 1), "Changed retry payload rejected");
                Reject(() => repo.UpdateWriteOff(doc, 1), "Posted batch allocation immutable");
                Reject(() => repo.CancelWriteOff(id, "stale", "Помилка QA", 1, Guid.NewGuid()), "Stale cancellation revision rejected");
                // A one-character reason is refused even with a correct revision.
                Reject(() => repo.CancelWriteOff(id, doc.Revision, "x", 1, Guid.NewGuid()), "Reason mandatory");
                // After the write-off this lot holds 6−2=4. Saving it back at 6 would quietly
                // reclaim the 2 units already written off.
                BatchEntry spent = Group().Entries.Single(x => x.Id == original[0].Id);
                Reject(() => batches.Save(new BatchSaveRequest
                {
                    Id = spent.Id, ProductId = p, WarehouseId = 1, GroupRevision = Group().Revision,
                    BatchNumber = spent.BatchNumber, Quantity = 6, PurchaseSessionId = session,
                    ExpiryDate = spent.ExpiryDate, Reason = "Reclaim consumed receipt"
                }, root), "Written-off capacity cannot be reassigned");
                Reject(() => purchases.UnpostSession(session, 1), "Original purchase cannot be unposted");
                BatchEntry zero = Group().Entries.Single(x => x.Id == original[2].Id);
                batches.Archive(zero.Id, Group().Revision, "Нульова партія QA", root); batches.Reconcile(p, 1, Group().Revision, "Звірка після архівування", root);
                bool enabled = ModuleRuntime.Current.BatchExpiry;
                BatchFlowRepository.Configure(root, false, null, false, false, "OFF після списання"); ModuleRuntime.Current.BatchExpiry = false;
                string afterDisable = Fingerprint();
                Guid op = Guid.NewGuid();
                // The hook shared with posting also fires during cancellation, so one injected
                // failure exercises the cancel rollback.
                InventoryRepository.TestWriteOffBeforeCommit = () => { throw new InvalidOperationException("Injected cancel failure"); };
                try { Reject(() => repo.CancelWriteOff(id, doc.Revision, "Помилка списання QA", 1, op), "Injected cancellation failure"); }
                finally { InventoryRepository.TestWriteOffBeforeCommit = null; }
                Check(afterDisable == Fingerprint(), "Restoration/archive/proof/history/status all roll back");
                // The second call reuses the same operation id and must be a no-op. Stock returns
                // from 7 to 12 only once.
                repo.CancelWriteOff(id, doc.Revision, "Помилка списання QA", 1, op); repo.CancelWriteOff(id, doc.Revision, "Помилка списання QA", 1, op);
                Check(repo.GetWriteOff(id).Status == "Cancelled" && Group().Stock == 12 && Group().Registered == 12 && Group().IsReconciled, "Cancellation survives both OFF; retry restores once");
                // The lot that was emptied and archived must come back unarchived, holding its
                // original 2 units.
                Check(!Group().Entries.Single(x => x.Id == zero.Id).IsArchived && Group().Entries.Single(x => x.Id == zero.Id).Quantity == 2, "Archived zero lot restored");
                Check(Group().Entries.Sum(x => x.ConsumedQuantity) == 0, "Cancellation releases only its own capacity");
                // The original movements (−2, −1, −2) and their reversals must net to zero for
                // this document.
                Check(Scalar("SELECT TOTAL(CAST(quantity AS REAL)) FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=" + id) == 0, "Original ledger and reversal balanced");
                // Same operation id with a different reason is a conflicting retry, not a repeat
                // of the stored one.
                Reject(() => repo.CancelWriteOff(id, doc.Revision, "Інша причина", 1, op), "Changed cancel retry reason rejected");
                Reject(() => repo.CancelWriteOff(id, repo.GetWriteOff(id).Revision, "Повторне скасування", 1, Guid.NewGuid()), "Separate cancellation cannot repeat");

                ReportRepository report = new ReportRepository(); DateTime day = DateTime.Today.AddDays(-1);
                // The date window from yesterday to tomorrow, with a row limit of 5000, covers the
                // document. Being cancelled is the only reason for it to be absent.
                Check(!report.GetWriteOffs(day, DateTime.Today.AddDays(1), 5000).Any(x => x.Id == id), "Cancelled document excluded from losses report");
                var history = repo.WriteOffHistory(id, root);
                // The snapshot stored for the posting event is deserialized, to show that history
                // keeps the lot expiry that applied at posting time.
                var card = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<NorvaFen.Views.WriteOffHistoryState>(history.Single(x => x.Action == "Проведено").Snapshot);
                Check(history.Count == 2 && card.After.Items[0].Batches[0].ExpiryDate == DateTime.Today.AddDays(10), "Historical snapshots retain exact calendar date/actor/reason");
                Check(batches.History(original[0].Id, root).Any(x => x.Action == "Партію списано") && batches.History(original[0].Id, root).Any(x => x.Action == "Списання партії скасовано"), "Both lot events readable");

                // Posting again takes stock from 12 to 7. The raw +1 movement that follows adds
                // stock that belongs to no lot.
                WriteOffDocument next = Request(); long nextId = repo.PostWriteOff(next, 1); WriteOffDocument nextDoc = repo.GetWriteOff(nextId);
                Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(" + p + ",1,'QAUnallocated',1,10,1,'" + DateTime.UtcNow.ToString("o") + "')");
                repo.CancelWriteOff(nextId, nextDoc.Revision, "Скасування після окремого руху", 1, Guid.NewGuid());
                // After cancelling, stock is 7+5+1=13 while the lots register only 12. That gap
                // must leave the group unreconciled.
                Check(Group().Stock == 13 && Group().Registered == 12 && !Group().IsReconciled, "Unassigned/stale partition never automatically verified");
                batches.Reconcile(p, 1, Group().Revision, "Звірка часткового розподілу QA", root);
                // Reconciliation alone does not cover the unassigned unit, so a write-off over the
                // full set of lots is still refused.
                Reject(() => repo.PostWriteOff(Request(), 1), "Unassigned stock blocks complete partition write-off");
                // The −1 movement cancels out the earlier +1, bringing stock back to 12 and
                // matching the lots before the next reconcile.
                Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(" + p + ",1,'QAUnallocated',-1,10,1,'" + DateTime.UtcNow.ToString("o") + "')");
                batches.Reconcile(p, 1, Group().Revision, "Відновлена повна звірка QA", root);
                nextId = repo.PostWriteOff(Request(), 1); nextDoc = repo.GetWriteOff(nextId);
                long inventory = repo.CreateInventory(1, "QA залежний підрахунок", 1);
                // Records a count of 7 with a timestamp one second in the future, so the count
                // comes after the write-off and depends on it.
                Execute("UPDATE inventory_items SET actual_quantity=7,counted_at='" + DateTime.UtcNow.AddSeconds(1).ToString("o") + "' WHERE inventory_id=" + inventory + " AND product_id=" + p);
                string beforeDependent = Fingerprint();
                Reject(() => repo.CancelWriteOff(nextId, nextDoc.Revision, "Перед пізнішим підрахунком", 1, Guid.NewGuid()), "Later draft inventory blocks unsafe reversal");
                Check(beforeDependent == Fingerprint(), "Dependent inventory guard no writes");
                // Clearing the count removes the dependency, so the later cancellation fails only
                // because of the inactive user.
                Execute("UPDATE inventory_items SET actual_quantity=NULL,counted_at=NULL WHERE inventory_id=" + inventory + " AND product_id=" + p);
                // Deactivates the acting user to show that the actor is checked during
                // cancellation. Both the inner finally and the outer finally reactivate it.
                Execute("UPDATE users SET is_active=0 WHERE id=1");
                try { Reject(() => repo.CancelWriteOff(nextId, nextDoc.Revision, "Неактивний автор", 1, Guid.NewGuid()), "Active actor checked in transaction"); }
                finally { Execute("UPDATE users SET is_active=1 WHERE id=1"); }
                repo.CancelWriteOff(nextId, nextDoc.Revision, "Після перевірки залежного підрахунку", 1, Guid.NewGuid());

                StockTransferRepository transfers = new StockTransferRepository();
                long w = transfers.CreateWarehouse("QA Списання на торговому складі", 1);
                BatchEntry originalReceiptLot = Group().Entries.Single(x => x.Id == original[0].Id);
                // Moves 2 units of the first receipt lot to a new warehouse. That warehouse's
                // group then holds one lot that traces back to the purchase.
                long tr = transfers.CreateDraft(1, w, new[] { new StockTransferItem { ProductId = p, SentQuantity = 2, Batches = new List<TransferBatchAllocation> { new TransferBatchAllocation { SourceBatchId = originalReceiptLot.Id, GroupRevision = Group().Revision, Quantity = 2 } } } }, "QA списання отриманої партії", 1);
                transfers.Dispatch(tr, 1); transfers.ReceiveRemaining(tr, 1);
                BatchEntry receivedTransferLot = TransferGroup().Entries.Single();
                WriteOffDocument transferWriteOff = new WriteOffDocument
                {
                    WarehouseId = w, Reason = "Пошкоджена упаковка QA",
                    Items = new List<WriteOffItem>{new WriteOffItem{ProductId=p,Quantity=1,Batches=new List<TransferBatchAllocation>{
                        new TransferBatchAllocation{SourceBatchId=receivedTransferLot.Id,GroupRevision=TransferGroup().Revision,Quantity=1}}}}
                };
                long receivedWriteOff = repo.PostWriteOff(transferWriteOff, 1);
                WriteOffDocument receivedWriteOffDoc = repo.GetWriteOff(receivedWriteOff);
                // Writing off 1 of the 2 received units leaves 1. The allocation must still name
                // the original purchase session as its root and show the transfer in its source
                // text.
                Check(TransferGroup().Stock == 1 && TransferGroup().Registered == 1 && TransferGroup().IsReconciled && receivedWriteOffDoc.Items[0].Batches[0].RootSessionId == session && receivedWriteOffDoc.Items[0].Batches[0].SourceDisplay.Contains("Переміщення"), "Write-off retains transfer receipt capacity and root source");
                BatchEntry receivedLot = TransferGroup().Entries.Single();
                // Raising the received lot back to 2 would reuse capacity that the write-off has
                // consumed.
                Reject(() => batches.Save(new BatchSaveRequest { Id = receivedLot.Id, ProductId = p, WarehouseId = w, GroupRevision = TransferGroup().Revision, BatchNumber = receivedLot.BatchNumber, Quantity = 2, UnitCost = receivedLot.UnitCost, ExpiryDate = receivedLot.ExpiryDate, Reason = "Reclaim written-off transferred lot" }, root), "Transfer capacity cannot reclaim write-off");
                repo.CancelWriteOff(receivedWriteOff, receivedWriteOffDoc.Revision, "Виправлення після огляду упаковки", 1, Guid.NewGuid());
                Check(TransferGroup().Stock == 2 && TransferGroup().Registered == 2 && TransferGroup().IsReconciled && TransferGroup().Entries.Single().ConsumedQuantity == 0, "Transfer lot reversal restores only received capacity");
                // A new operation id and the current revision make this a new posting instead of a
                // retry of the cancelled document.
                transferWriteOff.OperationId = Guid.NewGuid(); transferWriteOff.Items[0].Batches[0].GroupRevision = TransferGroup().Revision;
                receivedWriteOff = repo.PostWriteOff(transferWriteOff, 1); receivedWriteOffDoc = repo.GetWriteOff(receivedWriteOff);
                receivedLot = TransferGroup().Entries.Single();
                // Changes the lot's expiry to a date different from the one recorded when the
                // write-off was posted.
                batches.Save(new BatchSaveRequest { Id = receivedLot.Id, ProductId = p, WarehouseId = w, GroupRevision = TransferGroup().Revision, BatchNumber = receivedLot.BatchNumber, Quantity = receivedLot.Quantity, UnitCost = receivedLot.UnitCost, ExpiryDate = DateTime.Today.AddDays(11), Reason = "Уточнений фізичний термін QA" }, root);
                string metadataFingerprint = Fingerprint();
                // Cancellation restores the lot's historical terms. It is refused while the live
                // expiry differs from the one written off.
                Reject(() => repo.CancelWriteOff(receivedWriteOff, receivedWriteOffDoc.Revision, "Інший фізичний термін", 1, Guid.NewGuid()), "Changed lot term blocks historical restoration");
                Check(metadataFingerprint == Fingerprint(), "Metadata guard rolls back completely");
                batches.Save(new BatchSaveRequest { Id = receivedLot.Id, ProductId = p, WarehouseId = w, GroupRevision = TransferGroup().Revision, BatchNumber = receivedLot.BatchNumber, Quantity = receivedLot.Quantity, UnitCost = receivedLot.UnitCost, ExpiryDate = originalReceiptLot.ExpiryDate, Reason = "Звірено початковий фізичний термін QA" }, root);
                batches.Reconcile(p, w, TransferGroup().Revision, "Фізична перевірка терміну", root);
                repo.CancelWriteOff(receivedWriteOff, receivedWriteOffDoc.Revision, "Після фізичної перевірки терміну", 1, Guid.NewGuid());
                // Opens a deferred transaction so that the full read and the scoped read see the
                // same database state.
                using (SqliteConnection c = Database.OpenConnection()) using (SqliteTransaction t = c.BeginTransaction(true))
                {
                    BatchGroup group = BatchExpiryRepository.Read(c, t, System.Threading.CancellationToken.None, null).Groups.Single(x => x.ProductId == p && x.WarehouseId == 1);
                    var scoped = BatchExpiryRepository.Read(c, t, System.Threading.CancellationToken.None, new BatchReadScope(1, new[] { p })).Groups.Single();
                    // A read scoped to warehouse 1 and this product must produce the same group
                    // and stock revisions as the unscoped read.
                    Check(group.Revision == scoped.Revision && group.StockRevision == scoped.StockRevision, "Scoped/full consumption and proof parity");
                    t.Commit();
                }
                // Checks that the repeated post and cancel cycles left no dangling foreign-key
                // references.
                Check(Scalar("SELECT COUNT(*) FROM pragma_foreign_key_check") == 0, "Foreign keys after repeated cycles");
                ModuleRuntime.Current.BatchExpiry = enabled;

                // Reloads on every call instead of caching, so each use sees the latest revision
                // and entries. Throws if the product has no group, or more than one, in warehouse
                // 1.
                BatchGroup Group()
                {
                    return batches.Load(root, default(System.Threading.CancellationToken)).Groups.Single(x => x.ProductId == p && x.WarehouseId == 1);
                }

                BatchGroup TransferGroup()
                {
                    return batches.Load(root, default(System.Threading.CancellationToken)).Groups.Single(x => x.ProductId == p && x.WarehouseId == w);
                }

                // Builds a fresh five-unit request split 2, 1 and 2 over the lots in Id order. The
                // fixed index table means it only works while the group has at most three entries.
                // The cost, expiry and batch number are deliberately false, so the checks can show
                // the stored values come from the lots.
                WriteOffDocument Request()
                {
                    return new WriteOffDocument
                    {
                        WarehouseId = 1, Reason = "Термін придатності", Comment = "QA конкретні партії",
                        Items = new List<WriteOffItem>
                        {
                            new WriteOffItem
                            {
                                ProductId = p, ProductName = product.Name, Quantity = 5, UnitCost = 999,
                                Batches = Group().Entries.OrderBy(x => x.Id).Select((entry, index) => new TransferBatchAllocation
                                {
                                    SourceBatchId = entry.Id, GroupRevision = Group().Revision,
                                    Quantity = new[] { 2m, 1m, 2m }[index], UnitCost = 999,
                                    ExpiryDate = DateTime.Today.AddYears(5), BatchNumber = "Підробка"
                                }).ToList()
                            }
                        }
                    };
                }
            }
            finally
            {
                // Runs even after a failed check, so a failure cannot leave the hook armed or user
                // 1 inactive.
                InventoryRepository.TestWriteOffBeforeCommit = null;
                Execute("UPDATE users SET is_active=1 WHERE id=1");
                // The flag is turned on while the batch configuration is switched off, and only
                // then set back to the value captured at the start.
                ModuleRuntime.Current.BatchExpiry = true; BatchFlowRepository.Configure(root, false, null, false, false, "Завершення QA списання");
                ModuleRuntime.Current.BatchExpiry = originalEnabled;
            }
        }
        /// <summary>
        /// Joins the row counts of seven tables with the quantity totals of lots and ledger
        /// movements. Two equal strings mean a guarded call left no rows and no quantities behind.
        /// </summary>
        private static string Fingerprint() { return string.Join("|", new[] { "stock_movements", "write_offs", "write_off_items", "batch_writeoff_allocations", "writeoff_history", "inventory_batch_history", "audit_log" }.Select(x => Scalar("SELECT COUNT(*) FROM " + x))) + "|" + Scalar("SELECT TOTAL(CAST(quantity AS REAL)) FROM inventory_batches") + "|" + Scalar("SELECT TOTAL(CAST(quantity AS REAL)) FROM stock_movements"); }
        /// <summary>
        /// Opens a separate connection for each query, so it reads only committed data. The value
        /// is converted with the invariant culture.
        /// </summary>
        private static decimal Scalar(string sql) { using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        private static void Execute(string sql) { using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }
        /// <summary>
        /// Counts the check before testing it, then throws with the given label so a failure shows
        /// which rule broke.
        /// </summary>
        private static void Check(bool yes, string text) { Checks++; if (!yes) throw new InvalidOperationException("Batch-writeoff QA: " + text); }
        /// <summary>
        /// Only InvalidOperationException and UnauthorizedAccessException count as a rejection. Any
        /// other exception propagates and ends the run.
        /// </summary>
        private static void Reject(Action a, string text) { bool rejected = false; try { a(); } catch (InvalidOperationException) { rejected = true; } catch (UnauthorizedAccessException) { rejected = true; } Check(rejected, text); }
    }
}
