/*
 * Moves goods between two active warehouses through a document whose status runs from Draft to
 * InTransit and then to PartiallyReceived or Received, or from Draft to Cancelled. Each write
 * opens a connection that first brings the schema up to date, checks the user's permission and
 * works inside one write transaction. Within it the code reads the document with Read, compares
 * the caller's revision, writes stock movements or lets the batch repositories handle lots,
 * rotates the revision, records the operation id with a content hash and appends a history
 * snapshot. Every change gets a fresh revision GUID, so a caller holding an older copy is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    /// <summary>
    /// Transfers between warehouses: a draft moves nothing; dispatch takes the goods off the source,
    /// receipts (partial or remaining) put them on the destination. Every successful step writes one
    /// history row; a repeated operation id with the same content changes nothing.
    /// </summary>
    public sealed class StockTransferRepository
    {
        /// <summary>Test hook, run just before a receipt or dispatch commits.</summary>
        internal static Action TestBeforeCommit;

        /// <summary>
        /// Runs on every connection that Open returns. The batch repositories' schemas come first;
        /// then missing columns are added and the history table, operation table and indexes are
        /// created if absent, so each statement can be repeated on an up-to-date database.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection c)
        {
            BatchExpiryRepository.EnsureSchema(c); BatchFlowRepository.EnsureSchema(c); BatchTransferRepository.EnsureSchema(c);
            Columns(c, "stock_transfers", "source_warehouse_id INTEGER", "destination_warehouse_id INTEGER", "status TEXT NOT NULL DEFAULT 'Draft'", "comment TEXT",
                "revision TEXT", "operation_id TEXT", "operation_hash TEXT", "created_by INTEGER", "created_at TEXT", "dispatched_at TEXT", "received_at TEXT");
            Columns(c, "stock_transfer_items", "product_id INTEGER", "received_quantity NUMERIC NOT NULL DEFAULT 0");
            Sql.Execute(c, null, @"CREATE TABLE IF NOT EXISTS stock_transfer_history(id INTEGER PRIMARY KEY, transfer_id INTEGER NOT NULL REFERENCES stock_transfers(id), action TEXT NOT NULL, reason TEXT NOT NULL, snapshot TEXT NOT NULL, user_id INTEGER, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS stock_transfer_operations(operation_id TEXT PRIMARY KEY, transfer_id INTEGER NOT NULL, payload_hash TEXT NOT NULL, created_at TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ux_stock_transfers_operation ON stock_transfers(operation_id) WHERE operation_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_stock_transfer_items_transfer ON stock_transfer_items(stock_transfer_id);");
        }

        /// <summary>Adds the columns a table created by an older schema lacks.</summary>
        internal static void Columns(SqliteConnection c, string table, params string[] definitions)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = Sql.Command(c, null, "PRAGMA table_info(" + table + ");"))
            using (var reader = command.ExecuteReader()) while (reader.Read()) present.Add(reader.GetString(1));
            foreach (string definition in definitions)
                if (!present.Contains(definition.Split(' ')[0])) Sql.Execute(c, null, "ALTER TABLE " + table + " ADD COLUMN " + definition + ";");
        }

        static SqliteConnection Open() { var c = Database.OpenConnection(); EnsureSchema(c); return c; }

        static User Demand(long userId, string action)
        {
            // An unknown user id raises UnauthorizedAccessException. Every mutating method here
            // goes through this check with the inventory.count permission and passes its action
            // text along.
            var user = new UserRepository().GetById(userId) ?? throw new UnauthorizedAccessException("Користувача не знайдено.");
            PermissionService.Demand(user, "inventory.count", action);
            return user;
        }

        static void Quantity(decimal x, bool zero = false)
        {
            // Refuses negatives, values over 1,000,000, more than three decimals, and zero unless
            // zero is true. For example, 1.2345 fails because rounding gives 1.235; 1000000
            // passes, while 1000000.001 fails.
            if (x < 0 || !zero && x == 0 || x > 1000000 || decimal.Round(x, 3) != x)
                throw new InvalidOperationException("Кількість: додатна, до 1 млн, максимум три знаки після коми.");
        }

        static string Hash(object payload)
        {
            // Hashes the payload's JSON form with SHA-256 and returns it as Base64, so the same
            // content built the same way gives the same hash. The 16 MiB JSON limit lets large
            // documents serialize.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(payload))));
        }

        public long CreateWarehouse(string name, long userId)
        {
            // The store id is fixed at 1 and the warehouse starts active; the trimmed name is
            // stored and the new row id is returned.
            Demand(userId, "створити склад");
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Вкажіть назву складу.");
            using (var c = Open())
                return Sql.Insert(c, null, "INSERT INTO warehouses(store_id,name,is_active,created_at) VALUES(1,@n,1,@at)", "@n", name.Trim(), "@at", Sql.Now());
        }

        public List<Warehouse> GetWarehouses()
        {
            var result = new List<Warehouse>();
            using (var c = Open())
            using (var command = Sql.Command(c, null, "SELECT id,COALESCE(store_id,0),name,is_active FROM warehouses WHERE is_active=1 ORDER BY id;"))
            using (var r = command.ExecuteReader())
                while (r.Read()) result.Add(new Warehouse { Id = r.GetInt64(0), StoreId = r.GetInt64(1), Name = r.GetString(2), IsActive = r.GetInt64(3) == 1 });
            return result;
        }

        /// <summary>Active products with stock on the source warehouse, found by name, code, SKU or barcode.</summary>
        public List<Product> SearchSourceProducts(long warehouseId, string text, int limit)
        {
            var products = new ProductRepository();
            // The limit applies to the search before rows with zero or negative balances are
            // dropped, so a limit of 20 with five such rows among them returns 15 products. Each
            // product keeps its card, with StockQuantity set to the source balance.
            return new StockRepository().SearchBalances(text, warehouseId, limit).Where(x => x.Quantity > 0).Select(x =>
            {
                var p = products.GetById(x.ProductId);
                p.StockQuantity = x.Quantity;
                return p;
            }).ToList();
        }

        public long CreateDraft(long sourceWarehouseId, long destinationWarehouseId, IEnumerable<StockTransferItem> items, string comment, long userId)
        {
            // A fresh GUID on every call means this never matches a stored operation, so each call
            // is processed as a new save.
            return SaveDraft(new StockTransfer { SourceWarehouseId = sourceWarehouseId, DestinationWarehouseId = destinationWarehouseId, Comment = comment, Items = items.ToList() }, userId, Guid.NewGuid());
        }

        /// <summary>
        /// Saves a new draft or a new revision of a draft. Unit costs come from the product card; a
        /// retry with the same operation id returns the same document only if its content is unchanged.
        /// </summary>
        public long SaveDraft(StockTransfer draft, long userId, Guid operationId)
        {
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            Demand(userId, "зберегти переміщення");
            // The hash is taken from the caller's draft before any database work, over ids,
            // revision, warehouses, comment, and per-line quantities and lot choices. Unit costs
            // and names are left out, since they are overwritten from the product card later.
            string hash = Hash(new { draft.Id, draft.Revision, draft.SourceWarehouseId, draft.DestinationWarehouseId, draft.Comment, Items = (draft.Items ?? new List<StockTransferItem>()).Select(x => new { x.ProductId, x.SentQuantity, Batches = x.Batches?.Select(b => new { b.SourceBatchId, b.Quantity, b.GroupRevision }) }) });
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // A known operation id bypasses every check: the same hash returns the stored
                // transfer id without writing anything, and a different hash is refused.
                using (var command = Sql.Command(c, tx, "SELECT transfer_id,payload_hash FROM stock_transfer_operations WHERE operation_id=@o", "@o", operationId.ToString("D")))
                using (var r = command.ExecuteReader())
                    if (r.Read())
                    {
                        if (r.GetString(1) != hash) throw new InvalidOperationException("Ця операція вже виконана з іншими даними.");
                        return r.GetInt64(0);
                    }
                // Validation runs in this order: distinct warehouses, both active, at least one
                // line, no product twice. The last rule keeps each product to one line per
                // document.
                if (draft.SourceWarehouseId == draft.DestinationWarehouseId) throw new InvalidOperationException("Склади відправника й одержувача мають відрізнятися.");
                foreach (long w in new[] { draft.SourceWarehouseId, draft.DestinationWarehouseId })
                    if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM warehouses WHERE id=@w AND is_active=1", "@w", w)) == 0) throw new InvalidOperationException("Оберіть обидва склади.");
                if (draft.Items == null || draft.Items.Count == 0) throw new InvalidOperationException("Додайте товари.");
                if (draft.Items.Select(x => x.ProductId).Distinct().Count() != draft.Items.Count) throw new InvalidOperationException("Товар повторюється в документі.");
                // For an edit, the stored document must still be a Draft at the caller's revision,
                // and a positive Id that no longer exists is refused rather than inserted. The
                // stored copy also becomes the history's before-snapshot.
                var before = draft.Id > 0 ? Read(c, tx, draft.Id) : null;
                if (draft.Id > 0)
                {
                    if (before == null || before.Status != "Draft") throw new InvalidOperationException("Редагувати можна тільки чернетку.");
                    if (before.Revision != draft.Revision) throw new InvalidOperationException("Документ уже змінено. Відкрийте його знову.");
                }
                foreach (var item in draft.Items)
                {
                    // Quantities are validated line by line without the zero allowance. Unit cost
                    // and name always come from the product card, replacing whatever the caller
                    // sent, and a null lot list becomes an empty one so the batch calls receive a
                    // list.
                    Quantity(item.SentQuantity);
                    var product = new ProductRepository().GetById(item.ProductId) ?? throw new InvalidOperationException("Товар не знайдено.");
                    item.UnitCost = product.PurchasePrice; item.ProductName = product.Name;
                    item.Batches = item.Batches ?? new List<TransferBatchAllocation>();
                }
                // Runs after costs are filled in and before anything is written, on the draft as
                // prepared above.
                BatchTransferRepository.PrepareDraft(c, tx, draft);
                // Every save, new or edited, gets a new revision, so another editor holding the
                // old one is refused at the revision check.
                string now = Sql.Now(), revision = Guid.NewGuid().ToString("N");
                long id = draft.Id;
                if (id > 0)
                {
                    Sql.Execute(c, tx, "UPDATE stock_transfers SET source_warehouse_id=@s,destination_warehouse_id=@d,comment=@c,revision=@r WHERE id=@id", "@s", draft.SourceWarehouseId, "@d", draft.DestinationWarehouseId, "@c", draft.Comment ?? "", "@r", revision, "@id", id);
                    // Lot allocations are deleted first because they are found through the
                    // document's item ids; deleting the items first would leave the subquery
                    // nothing to match. The lines are then rewritten from scratch with new ids.
                    Sql.Execute(c, tx, "DELETE FROM batch_transfer_allocations WHERE item_id IN(SELECT id FROM stock_transfer_items WHERE stock_transfer_id=@id)", "@id", id);
                    Sql.Execute(c, tx, "DELETE FROM stock_transfer_items WHERE stock_transfer_id=@id", "@id", id);
                }
                else
                {
                    // The number is inserted empty and set just after, because it is built from
                    // the generated id: id 42 gives the prefix followed by 000042. Only a new
                    // document stores its operation id and hash on its own row.
                    id = Sql.Insert(c, tx, "INSERT INTO stock_transfers(number,source_warehouse_id,destination_warehouse_id,status,comment,revision,operation_id,operation_hash,created_by,created_at) VALUES('',@s,@d,'Draft',@c,@r,@o,@h,@u,@at)",
                        "@s", draft.SourceWarehouseId, "@d", draft.DestinationWarehouseId, "@c", draft.Comment ?? "", "@r", revision, "@o", operationId.ToString("D"), "@h", hash, "@u", userId, "@at", now);
                    Sql.Execute(c, tx, "UPDATE stock_transfers SET number=@n WHERE id=@id", "@n", "ПМ-" + id.ToString("000000", CultureInfo.InvariantCulture), "@id", id);
                }
                foreach (var item in draft.Items)
                {
                    // Each line starts with nothing received, and its lot choices are saved under
                    // the new item id.
                    long itemId = Sql.Insert(c, tx, "INSERT INTO stock_transfer_items(stock_transfer_id,product_id,sent_quantity,received_quantity,unit_cost) VALUES(@t,@p,@q,'0',@cost)", "@t", id, "@p", item.ProductId, "@q", item.SentQuantity, "@cost", item.UnitCost);
                    BatchTransferRepository.SaveSelections(c, tx, itemId, item.Batches);
                }
                // The operation row is written inside the same transaction, so a failed save
                // leaves no record of it and a retry is processed again. For an edit, this table
                // is the only place the operation id is kept.
                Sql.Execute(c, tx, "INSERT INTO stock_transfer_operations(operation_id,transfer_id,payload_hash,created_at) VALUES(@o,@t,@h,@at)", "@o", operationId.ToString("D"), "@t", id, "@h", hash, "@at", now);
                // before is null only for a new document, which selects the created action over
                // the changed one. A blank comment falls back to a default reason, and History
                // reads the saved document for the after-snapshot.
                History(c, tx, id, before == null ? "Створено чернетку" : "Змінено чернетку", string.IsNullOrWhiteSpace(draft.Comment) ? "Чернетка переміщення" : draft.Comment, before, userId, now);
                tx.Commit();
                return id;
            }
        }

        public void CancelDraft(long id, long userId)
        {
            Demand(userId, "скасувати переміщення");
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                var before = Read(c, tx, id) ?? throw new InvalidOperationException("Переміщення не знайдено.");
                if (before.Status != "Draft") throw new InvalidOperationException("Скасувати можна тільки чернетку.");
                // Cancelling takes no operation id. Rotating the revision makes any pending save
                // or dispatch based on this draft fail its revision check.
                Sql.Execute(c, tx, "UPDATE stock_transfers SET status='Cancelled',revision=@r WHERE id=@id", "@r", Guid.NewGuid().ToString("N"), "@id", id);
                History(c, tx, id, "Скасовано", "Скасування чернетки", before, userId, Sql.Now());
                tx.Commit();
            }
        }

        public void Dispatch(long id, long userId)
        {
            // The revision is read on a separate connection first. If the document changes before
            // the dispatch transaction starts, the revision check inside refuses it; a missing
            // document gives a null revision and then fails the not-found check.
            Dispatch(new TransferOperation { TransferId = id, Revision = GetTransfer(id)?.Revision, Reason = "Відправлення" }, userId);
        }

        /// <summary>Takes every line off the source warehouse at once; any short or invalid line fails the whole dispatch.</summary>
        public void Dispatch(TransferOperation operation, long userId)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            Demand(userId, "відправити переміщення");
            // The hash covers only the kind, the document and the revision, not the reason, so a
            // retry with different reason text still counts as the same operation.
            string hash = Hash(new { Kind = "Dispatch", operation.TransferId, operation.Revision });
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // The replay check comes first, so repeating a finished dispatch returns quietly
                // even though the document is no longer a Draft.
                if (Repeated(c, tx, operation.OperationId, hash)) return;
                var t = Read(c, tx, operation.TransferId) ?? throw new InvalidOperationException("Переміщення не знайдено.");
                if (t.Status != "Draft") throw new InvalidOperationException("Відправити можна тільки чернетку.");
                if (t.Revision != operation.Revision) throw new InvalidOperationException("Документ уже змінено. Оновіть його.");
                string now = Sql.Now();
                // The batch state is captured before any line moves. DispatchItem may add entries
                // to changed, and both the capture and the set are handed to Finish once every
                // line is done.
                var before = BatchTransferRepository.Capture(c, tx, t, true);
                var changed = new HashSet<long>();
                foreach (var item in t.Items)
                {
                    Quantity(item.SentQuantity);
                    // Each line is checked against the source balance read inside this
                    // transaction, which includes movements written earlier in it; one short line
                    // throws and the whole dispatch rolls back. When DispatchItem returns false,
                    // the line leaves the source as a single negative movement at the line's unit
                    // cost.
                    if (Stock(c, tx, item.ProductId, t.SourceWarehouseId) < item.SentQuantity) throw new InvalidOperationException(item.ProductName + ": недостатній залишок на складі-відправнику.");
                    if (!BatchTransferRepository.DispatchItem(c, tx, t, item, before, userId, now, changed))
                        Movement(c, tx, item.ProductId, t.SourceWarehouseId, -item.SentQuantity, item.UnitCost, t.Id, userId, now, "TransferDispatch");
                }
                // Finish is limited to the source warehouse and this document's products.
                BatchFlowRepository.Finish(c, tx, before, changed, "Партію відправлено", "Переміщення " + t.Number, userId, now, new BatchReadScope(t.SourceWarehouseId, t.Items.Select(x => x.ProductId)));
                // Status and revision change only after every line has moved, and dispatched_at
                // gets the same timestamp as the movements.
                Sql.Execute(c, tx, "UPDATE stock_transfers SET status='InTransit',revision=@r,dispatched_at=@at WHERE id=@id", "@r", Guid.NewGuid().ToString("N"), "@at", now, "@id", t.Id);
                Operation(c, tx, operation.OperationId, t.Id, hash, now);
                History(c, tx, t.Id, "Відправлено", string.IsNullOrWhiteSpace(operation.Reason) ? "Відправлення" : operation.Reason, t, userId, now);
                // The hook runs after every write and before the commit, and only in the automated
                // test context. If it throws, the transaction is disposed uncommitted and nothing
                // is kept.
                if (Database.IsAutomatedTestContext) TestBeforeCommit?.Invoke();
                tx.Commit();
            }
        }

        /// <summary>Receives what every line states now; the rest stays in transit.</summary>
        public void Receive(TransferOperation operation, long userId)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            Demand(userId, "прийняти переміщення");
            // The hash covers the kind, the document, the revision and every receive quantity down
            // to each lot, but not the reason.
            string hash = Hash(new { Kind = "Receive", operation.TransferId, operation.Revision, Lines = (operation.Lines ?? new List<TransferReceiveLine>()).Select(x => new { x.ItemId, x.ReceiveNow, Batches = x.Batches?.Select(b => new { b.AllocationId, b.ReceiveNow }) }) });
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // A replay returns before the status check, so repeating a receipt that completed
                // the document does not fail.
                if (Repeated(c, tx, operation.OperationId, hash)) return;
                var t = Read(c, tx, operation.TransferId) ?? throw new InvalidOperationException("Переміщення не знайдено.");
                if (t.Status != "InTransit" && t.Status != "PartiallyReceived") throw new InvalidOperationException("Документ не очікує приймання.");
                if (t.Revision != operation.Revision) throw new InvalidOperationException("Документ уже змінено. Оновіть його.");
                // Lines must be present and must name each item once. A single line may be zero,
                // but the total must be positive.
                if (operation.Lines == null || operation.Lines.Count == 0 || operation.Lines.Select(x => x.ItemId).Distinct().Count() != operation.Lines.Count) throw new InvalidOperationException("Вкажіть рядки приймання.");
                if (operation.Lines.Sum(x => x.ReceiveNow) <= 0) throw new InvalidOperationException("Нічого приймати.");
                string now = Sql.Now();
                var before = BatchTransferRepository.Capture(c, tx, t, false);
                var changed = new HashSet<long>();
                foreach (var line in operation.Lines)
                {
                    // The line must belong to this document and may not exceed what is still in
                    // transit: with 10 sent and 6 received, at most 4 is accepted.
                    var item = t.Items.SingleOrDefault(x => x.Id == line.ItemId) ?? throw new InvalidOperationException("Рядок не належить документу.");
                    Quantity(line.ReceiveNow, true);
                    if (line.ReceiveNow > item.RemainingQuantity) throw new InvalidOperationException(item.ProductName + ": приймання перевищує кількість у дорозі.");
                    // Zero lines are skipped. Otherwise, when ReceiveItem returns false, the
                    // quantity enters the destination as one positive movement at the line's unit
                    // cost.
                    if (line.ReceiveNow == 0) continue;
                    if (!BatchTransferRepository.ReceiveItem(c, tx, t, item, line, userId, now, changed))
                        Movement(c, tx, item.ProductId, t.DestinationWarehouseId, line.ReceiveNow, item.UnitCost, t.Id, userId, now, "TransferReceive");
                    // The stored received quantity is the old value plus this receipt. The
                    // in-memory item is updated too, so the completeness check below sees the new
                    // amount.
                    Sql.Execute(c, tx, "UPDATE stock_transfer_items SET received_quantity=@q WHERE id=@id", "@q", item.ReceivedQuantity + line.ReceiveNow, "@id", item.Id);
                    item.ReceivedQuantity += line.ReceiveNow;
                }
                BatchFlowRepository.Finish(c, tx, before, changed, "Партію прийнято", "Переміщення " + t.Number, userId, now, new BatchReadScope(t.DestinationWarehouseId, t.Items.Select(x => x.ProductId)));
                // The document is complete only when no item has anything left in transit.
                // Otherwise the status becomes PartiallyReceived and received_at is written as
                // null.
                bool complete = t.Items.All(x => x.RemainingQuantity == 0);
                Sql.Execute(c, tx, "UPDATE stock_transfers SET status=@s,revision=@r,received_at=@at WHERE id=@id", "@s", complete ? "Received" : "PartiallyReceived", "@r", Guid.NewGuid().ToString("N"), "@at", complete ? now : null, "@id", t.Id);
                Operation(c, tx, operation.OperationId, t.Id, hash, now);
                // Receipts pass the freshly read document as the after-snapshot with afterGiven
                // set, so their history rows carry no before-state.
                History(c, tx, t.Id, complete ? "Прийнято повністю" : "Прийнято частково", string.IsNullOrWhiteSpace(operation.Reason) ? "Приймання" : operation.Reason, Read(c, tx, t.Id), userId, now, true);
                if (Database.IsAutomatedTestContext) TestBeforeCommit?.Invoke();
                tx.Commit();
            }
        }

        /// <summary>Receives everything still in transit, batch by batch.</summary>
        public void ReceiveRemaining(long id, long userId)
        {
            // The document is read outside any transaction and used to build lines that receive
            // each item's and each lot's full remainder. Receive's revision check refuses the
            // request if the document changes in between, and items with nothing left get a zero
            // line, which Receive skips.
            var t = GetTransfer(id) ?? throw new InvalidOperationException("Переміщення не знайдено.");
            if (t.Status != "InTransit" && t.Status != "PartiallyReceived") throw new InvalidOperationException("Документ не очікує приймання.");
            Receive(new TransferOperation { TransferId = id, Revision = t.Revision, Reason = "Прийнято залишок",
                Lines = t.Items.Select(x => new TransferReceiveLine { ItemId = x.Id, ProductId = x.ProductId, Sent = x.SentQuantity, Received = x.ReceivedQuantity, ReceiveNow = x.RemainingQuantity,
                    Batches = x.Batches.Select(b => new TransferBatchReceiveLine { AllocationId = b.Id, BatchNumber = b.BatchNumber, Sent = b.Quantity, Received = b.ReceivedQuantity, ReceiveNow = b.Remaining }).ToList() }).ToList() }, userId);
        }

        public StockTransfer GetTransfer(long id)
        {
            using (var c = Open()) return Read(c, null, id);
        }

        public List<StockTransfer> GetTransfers(int limit = 500)
        {
            var ids = new List<long>();
            using (var c = Open())
            {
                // Returns the newest documents first. Ids are collected and the reader closed
                // before each document is read in full on the same connection.
                using (var command = Sql.Command(c, null, "SELECT id FROM stock_transfers ORDER BY id DESC LIMIT @l", "@l", limit))
                using (var r = command.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt64(0));
                return ids.Select(x => Read(c, null, x)).ToList();
            }
        }

        public List<TransferHistoryRow> History(long id, User user)
        {
            // Viewing history needs inventory.view rather than the inventory.count used for
            // changes, and rows come back in the order they were written.
            PermissionService.Demand(user, "inventory.view", "історія переміщення");
            var result = new List<TransferHistoryRow>();
            using (var c = Open())
            using (var command = Sql.Command(c, null, "SELECT h.id,h.created_at,h.action,COALESCE(u.display_name,''),h.reason,h.snapshot FROM stock_transfer_history h LEFT JOIN users u ON u.id=h.user_id WHERE h.transfer_id=@t ORDER BY h.id", "@t", id))
            using (var r = command.ExecuteReader())
                while (r.Read()) result.Add(new TransferHistoryRow { Id = r.GetInt64(0), At = Sql.Time(r, 1), Action = r.GetString(2), Author = r.GetString(3), Reason = r.GetString(4), Snapshot = r.GetString(5) });
            return result;
        }

        static StockTransfer Read(SqliteConnection c, SqliteTransaction tx, long id)
        {
            StockTransfer t = null;
            // Missing warehouse ids and names read as 0 and empty text. If there is no header row,
            // the method returns null and runs no item query.
            using (var command = Sql.Command(c, tx, @"SELECT t.id,t.number,COALESCE(t.source_warehouse_id,0),COALESCE(t.destination_warehouse_id,0),t.status,COALESCE(t.comment,''),COALESCE(t.revision,''),t.created_at,
COALESCE(s.name,''),COALESCE(d.name,'') FROM stock_transfers t LEFT JOIN warehouses s ON s.id=t.source_warehouse_id LEFT JOIN warehouses d ON d.id=t.destination_warehouse_id WHERE t.id=@id", "@id", id))
            using (var r = command.ExecuteReader())
                if (r.Read()) t = new StockTransfer { Id = r.GetInt64(0), Number = Sql.Text(r, 1), SourceWarehouseId = r.GetInt64(2), DestinationWarehouseId = r.GetInt64(3), Status = Sql.Text(r, 4), Comment = r.GetString(5),
                    Revision = r.GetString(6), CreatedAt = Sql.Time(r, 7), SourceWarehouseName = r.GetString(8), DestinationWarehouseName = r.GetString(9) };
            if (t == null) return null;
            // Lot allocations are read once for the whole document and attached by item id. An
            // item without any gets an empty list, so Batches is never null for the total below.
            var batches = BatchTransferRepository.Read(c, tx, id);
            using (var command = Sql.Command(c, tx, @"SELECT i.id,i.product_id,i.sent_quantity,i.received_quantity,i.unit_cost,COALESCE(p.internal_code,''),COALESCE(p.sku,''),COALESCE(p.name,''),COALESCE(p.unit_name,''),p.category_id,COALESCE(g.name,'')
FROM stock_transfer_items i LEFT JOIN products p ON p.id=i.product_id LEFT JOIN product_categories g ON g.id=p.category_id WHERE i.stock_transfer_id=@id ORDER BY i.id", "@id", id))
            using (var r = command.ExecuteReader())
                while (r.Read())
                    t.Items.Add(new StockTransferItem { Id = r.GetInt64(0), ProductId = r.GetInt64(1), SentQuantity = Sql.Dec(r, 2), ReceivedQuantity = Sql.Dec(r, 3), UnitCost = Sql.Dec(r, 4), InternalCode = r.GetString(5), Sku = r.GetString(6),
                        ProductName = r.GetString(7), UnitName = r.GetString(8), CategoryId = Sql.LongOrNull(r, 9) ?? 0, CategoryName = r.GetString(10), Batches = batches.TryGetValue(r.GetInt64(0), out var list) ? list : new List<TransferBatchAllocation>() });
            // A line sent from lots costs what its lots cost; any other line its quantity at the line cost.
            t.TotalCost = t.Items.Sum(x => x.Batches.Count > 0 ? x.Batches.Sum(b => decimal.Round(b.Quantity * b.UnitCost, 2, MidpointRounding.AwayFromZero))
                : decimal.Round(x.SentQuantity * x.UnitCost, 2, MidpointRounding.AwayFromZero));
            return t;
        }

        static decimal Stock(SqliteConnection c, SqliteTransaction tx, long product, long warehouse)
        {
            decimal sum = 0;
            // Sums every movement of the product in the warehouse as seen by the given
            // transaction, so movements written earlier in the same dispatch count.
            using (var command = Sql.Command(c, tx, "SELECT quantity FROM stock_movements WHERE product_id=@p AND warehouse_id=@w", "@p", product, "@w", warehouse))
            using (var r = command.ExecuteReader()) while (r.Read()) sum += Sql.Dec(r, 0);
            return sum;
        }

        static void Movement(SqliteConnection c, SqliteTransaction tx, long product, long warehouse, decimal quantity, decimal cost, long transfer, long user, string now, string type)
        {
            // The caller supplies a signed quantity, negative for a dispatch. Every movement
            // refers back to the document through reference_type StockTransfer and the transfer
            // id.
            Sql.Execute(c, tx, "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at) VALUES(@p,@w,@type,@q,@cost,'StockTransfer',@t,@u,@at)",
                "@p", product, "@w", warehouse, "@type", type, "@q", quantity, "@cost", cost, "@t", transfer, "@u", user, "@at", now);
        }

        /// <summary>True when this operation id was already applied with the same content; a different content is refused.</summary>
        static bool Repeated(SqliteConnection c, SqliteTransaction tx, Guid operation, string hash)
        {
            // No stored row means first use. The same hash means the operation was already
            // applied, and a different hash is refused.
            object stored = Sql.Scalar(c, tx, "SELECT payload_hash FROM stock_transfer_operations WHERE operation_id=@o", "@o", operation.ToString("D"));
            if (stored == null) return false;
            if ((string)stored != hash) throw new InvalidOperationException("Ця операція вже виконана з іншими даними.");
            return true;
        }

        static void Operation(SqliteConnection c, SqliteTransaction tx, Guid operation, long transfer, string hash, string now)
        {
            // Called just before the history entry in dispatch and receipt, inside their
            // transaction.
            Sql.Execute(c, tx, "INSERT INTO stock_transfer_operations(operation_id,transfer_id,payload_hash,created_at) VALUES(@o,@t,@h,@at)", "@o", operation.ToString("D"), "@t", transfer, "@h", hash, "@at", now);
        }

        static void History(SqliteConnection c, SqliteTransaction tx, long id, string action, string reason, StockTransfer before, long user, string now, bool afterGiven = false)
        {
            // Without afterGiven, the document is read again to get the after-state and before is
            // kept. With it, the passed document is the after-state and Before stays null.
            var after = afterGiven ? before : Read(c, tx, id);
            var state = new Views.TransferHistoryState { Before = afterGiven ? null : before, After = after };
            // The snapshot is the state serialized as JSON, and created_at is taken from the UTC
            // clock in round-trip format.
            Sql.Execute(c, tx, "INSERT INTO stock_transfer_history(transfer_id,action,reason,snapshot,user_id,created_at) VALUES(@t,@a,@r,@s,@u,@at)",
                "@t", id, "@a", action, "@r", reason, "@s", new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(state), "@u", user, "@at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }
    }
}

namespace NorvaFen.Views
{
    /// <summary>One transfer history snapshot: the document before and after the step.</summary>
    public sealed class TransferHistoryState
    {
        /// <summary>
        /// Null for receipt steps, which store only the after-state.
        /// </summary>
        public StockTransfer Before { get; set; }
        public StockTransfer After { get; set; }
    }
}
