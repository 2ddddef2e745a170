/*
 * Keeps stock counts and write-offs on a warehouse ledger in which book stock is the sum of the
 * stock_movements rows for a product and warehouse. A count moves from Draft to Posted to
 * Cancelled and back to Draft. CreateInventory snapshots products, SaveInventoryItem stores timed
 * counts, and PostInventory turns each count into a correcting movement measured against the book
 * stock at its counting moment, recording the movements as a posting run that
 * CancelPostedInventory later reverses. PostWriteOff and CancelWriteOff take goods and lots out
 * and put them back, with retries recognised by an operation id plus a payload hash. Every writing
 * method opens its own connection through Open and does all checks and writes in one write
 * transaction, so a thrown exception leaves nothing committed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    /// <summary>
    /// Stock counts and write-offs. A count snapshots the warehouse's products; posting corrects each
    /// counted product by what was on the books at the moment it was counted, so later sales stay.
    /// Each posting is kept as a run; cancelling reverses only the latest run. A write-off takes
    /// explicit lots when lots are kept, and its cancellation puts them back.
    /// </summary>
    public sealed partial class InventoryRepository
    {
        /// <summary>Test hook, run just before a write-off posting or cancellation commits.</summary>
        internal static Action TestWriteOffBeforeCommit;

        /// <summary>
        /// Brings the database up to the schema this class reads and writes; Open calls it on every
        /// connection, so each statement must tolerate running again on a database that already has
        /// the tables and index.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection c)
        {
            // Runs before the column additions, because write_offs and batch_writeoff_allocations
            // are not created here and must already exist when the next two calls alter them.
            StockTransferRepository.EnsureSchema(c);
            // Adds the columns PostWriteOff and CancelWriteOff use to recognise a retried call
            // (operation id plus payload hash, for posting and for cancelling) and to record who
            // cancelled and why.
            StockTransferRepository.Columns(c, "write_offs", "operation_id TEXT", "payload_hash TEXT", "cancel_operation_id TEXT", "cancel_hash TEXT", "cancel_reason TEXT", "cancelled_by INTEGER");
            // snapshot_json holds the lot details frozen at posting; ReadWriteOff restores them
            // and CancelWriteOff compares them with the lot as it is now.
            StockTransferRepository.Columns(c, "batch_writeoff_allocations", "snapshot_json TEXT");
            // The partial unique index allows at most one write-off per non-null operation id,
            // which backs PostWriteOff's retry lookup. UNIQUE(inventory_id, product_id) lets
            // EnsureInventoryProduct use INSERT OR IGNORE. movement_ids in
            // inventory_posting_history is a comma-separated list of stock_movements ids, and it
            // is empty for a run that produced no corrections.
            Sql.Execute(c, null, @"CREATE TABLE IF NOT EXISTS write_off_items(id INTEGER PRIMARY KEY, write_off_id INTEGER NOT NULL REFERENCES write_offs(id), product_id INTEGER NOT NULL REFERENCES products(id), quantity NUMERIC NOT NULL, unit_cost NUMERIC NOT NULL DEFAULT 0, line_total NUMERIC NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS writeoff_history(id INTEGER PRIMARY KEY, write_off_id INTEGER NOT NULL REFERENCES write_offs(id), action TEXT NOT NULL, reason TEXT NOT NULL, snapshot TEXT NOT NULL, user_id INTEGER, created_at TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ux_write_offs_operation ON write_offs(operation_id) WHERE operation_id IS NOT NULL;
CREATE TABLE IF NOT EXISTS inventories(id INTEGER PRIMARY KEY, number TEXT NOT NULL, warehouse_id INTEGER NOT NULL REFERENCES warehouses(id), comment TEXT, status TEXT NOT NULL, snapshot_at TEXT NOT NULL, created_by INTEGER, created_at TEXT NOT NULL, posted_at TEXT, cancelled_at TEXT);
CREATE TABLE IF NOT EXISTS inventory_items(id INTEGER PRIMARY KEY, inventory_id INTEGER NOT NULL REFERENCES inventories(id), product_id INTEGER NOT NULL REFERENCES products(id), snapshot_quantity NUMERIC NOT NULL DEFAULT 0, actual_quantity NUMERIC, counted_at TEXT, UNIQUE(inventory_id, product_id));
CREATE TABLE IF NOT EXISTS inventory_posting_history(id INTEGER PRIMARY KEY, inventory_id INTEGER NOT NULL REFERENCES inventories(id), posted_at TEXT NOT NULL, posted_by INTEGER, cancelled_at TEXT, cancelled_by INTEGER, cancel_reason TEXT, is_legacy INTEGER NOT NULL DEFAULT 0, items_json TEXT NOT NULL, movement_ids TEXT NOT NULL DEFAULT '');");
        }

        /// <summary>
        /// Hands back an open connection with the schema ensured; the caller owns it and disposes
        /// it with its using block.
        /// </summary>
        static SqliteConnection Open() { var c = Database.OpenConnection(); EnsureSchema(c); return c; }

        /// <summary>
        /// A new serializer on each call. The length limit is raised to 16 × 1024 × 1024 =
        /// 16,777,216 characters so that large items_json and history snapshots still serialize and
        /// deserialize.
        /// </summary>
        static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        /// <summary>
        /// Fingerprints a payload as the Base64 SHA-256 of its JSON in UTF-8. Two calls with equal
        /// values in the same anonymous shape produce the same text and therefore the same hash.
        /// This is how a retry with identical data is told apart from a reused operation id
        /// carrying different data.
        /// </summary>
        static string Hash(object payload)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Json().Serialize(payload))));
        }

        /// <summary>
        /// Parses stored ISO timestamps. RoundtripKind keeps a trailing Z or offset, so the values
        /// written here with UtcNow and "o" come back as the same UTC instant. Text with no offset
        /// has an unspecified kind, which ToUniversalTime treats as local time.
        /// </summary>
        static DateTime Utc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

        /// <summary>The acting user, read inside the transaction: a deactivated user acts no more.</summary>
        static void DemandActive(SqliteConnection c, SqliteTransaction tx, long userId, string action)
        {
            // The active flag is read through the caller's transaction, so a deactivation
            // committed before this transaction began stops the action even if the user object
            // elsewhere is stale. The permission check follows only after this passes.
            if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM users WHERE id=@u AND is_active=1", "@u", userId)) == 0) throw new InvalidOperationException("Користувач неактивний.");
            PermissionService.Demand(new UserRepository().GetById(userId), "inventory.count", action);
        }

        /// <summary>
        /// Quantity rule: from 0 up to 1,000,000 with at most three decimals, and zero is accepted
        /// only when the zero flag is set. For example, 1.2345 rounds to 1.235, which differs, so
        /// it is refused; 2.5 passes; any negative value is refused.
        /// </summary>
        static void Quantity(decimal x, bool zero = false)
        {
            if (x < 0 || !zero && x == 0 || x > 1000000 || decimal.Round(x, 3) != x) throw new InvalidOperationException("Кількість: до 1 млн, максимум три знаки після коми.");
        }

        /// <summary>Book stock of a product on a warehouse at a moment (null: now), from the movement ledger.</summary>
        static decimal StockAt(SqliteConnection c, SqliteTransaction tx, long product, long warehouse, DateTime? at)
        {
            // Adds up every movement of the product on the warehouse, filtering by time in C#
            // after parsing each created_at. A null moment takes all movements, which gives
            // current stock.
            decimal sum = 0;
            // A local moment is converted to UTC so it compares with the parsed UTC movement
            // times.
            DateTime? limit = at?.ToUniversalTime();
            using (var command = Sql.Command(c, tx, "SELECT quantity,created_at FROM stock_movements WHERE product_id=@p AND warehouse_id=@w", "@p", product, "@w", warehouse))
            using (var r = command.ExecuteReader())
                while (r.Read()) if (limit == null || Utc(r.GetString(1)) <= limit) sum += Sql.Dec(r, 0);
            return sum;
        }

        // ----- counts -----

        public long CreateInventory(long warehouseId, string comment, long userId)
        {
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // Checks that the user is active and has the permission before anything is
                // written.
                DemandActive(c, tx, userId, "створити інвентаризацію");
                if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM warehouses WHERE id=@w", "@w", warehouseId)) == 0) throw new InvalidOperationException("Склад не знайдено.");
                // One timestamp is used for both snapshot_at and created_at, so the snapshot
                // moment equals the creation moment.
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // The number starts empty because it is derived from the generated id on the next
                // line.
                long id = Sql.Insert(c, tx, "INSERT INTO inventories(number,warehouse_id,comment,status,snapshot_at,created_by,created_at) VALUES('',@w,@c,'Draft',@at,@u,@at)", "@w", warehouseId, "@c", comment ?? "", "@at", now, "@u", userId);
                // The id is zero-padded to at least six digits after the prefix: id 42 gets
                // 000042, and ids above 999999 simply grow longer.
                Sql.Execute(c, tx, "UPDATE inventories SET number=@n WHERE id=@id", "@n", "ІНВ-" + id.ToString("000000", CultureInfo.InvariantCulture), "@id", id);
                // Snapshots every active product with its current book stock, summed over all
                // movements with no time limit. A product with no movements gets 0 through
                // COALESCE. Inactive products are left out; EnsureInventoryProduct can add them
                // later.
                Sql.Execute(c, tx, @"INSERT INTO inventory_items(inventory_id,product_id,snapshot_quantity) SELECT @id,p.id,COALESCE((SELECT SUM(m.quantity) FROM stock_movements m WHERE m.product_id=p.id AND m.warehouse_id=@w),0) FROM products p WHERE p.is_active=1", "@id", id, "@w", warehouseId);
                ReplenishmentRepository.Audit(c, tx, userId, "INVENTORY_CREATED", "Inventory", id, comment ?? "", now);
                tx.Commit();
                return id;
            }
        }

        /// <summary>The newest draft count of a warehouse, if one is open.</summary>
        public long? FindDraftInventory(long warehouseId)
        {
            using (var c = Open())
            {
                // If a warehouse somehow has several drafts, the highest id wins. When the scalar
                // comes back null there is no open draft and the method returns null.
                object id = Sql.Scalar(c, null, "SELECT id FROM inventories WHERE warehouse_id=@w AND status='Draft' ORDER BY id DESC LIMIT 1", "@w", warehouseId);
                return id == null ? (long?)null : Convert.ToInt64(id);
            }
        }

        /// <summary>Adds a product found after the snapshot (for example one made inactive meanwhile) to a draft count.</summary>
        public void EnsureInventoryProduct(long inventoryId, long productId)
        {
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // Head reads through the same transaction, so the Draft status check and the
                // insert see the same state.
                var head = Head(c, tx, inventoryId) ?? throw new InvalidOperationException("Інвентаризацію не знайдено.");
                if (head.Status != "Draft") throw new InvalidOperationException("Змінювати можна тільки чернетку.");
                // INSERT OR IGNORE relies on the unique (inventory, product) pair, so a product
                // already in the count keeps its row and its counted quantity. A new row's
                // snapshot is current book stock (StockAt with null), not stock at snapshot_at.
                Sql.Execute(c, tx, "INSERT OR IGNORE INTO inventory_items(inventory_id,product_id,snapshot_quantity) VALUES(@id,@p,@q)", "@id", inventoryId, "@p", productId, "@q", StockAt(c, tx, productId, head.WarehouseId, null));
                tx.Commit();
            }
        }

        public InventoryDocument GetInventory(long id, string search = null)
        {
            using (var c = Open())
            {
                // Returns null for an unknown id, before any of the item queries run.
                var document = Head(c, null, id);
                if (document == null) return null;
                // Maps each product to the suppliers of posted purchase sessions into this
                // warehouse. The query is DISTINCT on the pair, so a supplier appears once per
                // product.
                var suppliers = new Dictionary<long, List<long>>();
                using (var command = Sql.Command(c, null, "SELECT DISTINCT i.product_id,pu.supplier_id FROM purchase_items i JOIN purchase_sessions s ON s.id=i.session_id JOIN purchases pu ON pu.id=s.purchase_id WHERE s.status='Posted' AND pu.supplier_id IS NOT NULL AND pu.warehouse_id=@w", "@w", document.WarehouseId))
                using (var r = command.ExecuteReader())
                    while (r.Read()) { if (!suppliers.TryGetValue(r.GetInt64(0), out var list)) suppliers.Add(r.GetInt64(0), list = new List<long>()); list.Add(r.GetInt64(1)); }
                // Items are ordered by name ignoring case, then by id, so products with the same
                // name keep a stable order. All barcodes of a product are joined with spaces so
                // the search below can match any one of them.
                using (var command = Sql.Command(c, null, @"SELECT i.product_id,COALESCE(p.internal_code,''),COALESCE(p.sku,''),p.name,COALESCE(p.unit_name,''),p.category_id,p.mini_t400_tax_number,p.is_active,p.is_weighted,i.snapshot_quantity,i.actual_quantity,i.counted_at,
COALESCE((SELECT group_concat(b.barcode,' ') FROM product_barcodes b WHERE b.product_id=p.id),''),p.purchase_price FROM inventory_items i JOIN products p ON p.id=i.product_id WHERE i.inventory_id=@id ORDER BY p.name COLLATE NOCASE,p.id", "@id", id))
                using (var r = command.ExecuteReader())
                    while (r.Read())
                    {
                        // ExpectedAtCount starts as the snapshot quantity, and it stays that way
                        // for rows that have not been counted.
                        var item = new InventoryItem { ProductId = r.GetInt64(0), InternalCode = r.GetString(1), Sku = r.GetString(2), ProductName = r.GetString(3), UnitName = r.GetString(4), CategoryId = Sql.LongOrNull(r, 5),
                            TaxNumber = r.IsDBNull(6) ? 0 : r.GetInt32(6), IsActive = r.GetInt64(7) == 1, IsWeighted = r.GetInt64(8) == 1, SnapshotQuantity = Sql.Dec(r, 9), ExpectedAtCount = Sql.Dec(r, 9),
                            ActualQuantity = r.IsDBNull(10) ? (decimal?)null : Sql.Dec(r, 10), CountedAt = r.IsDBNull(11) ? (DateTime?)null : Utc(r.GetString(11)).ToLocalTime(), AllBarcodes = r.GetString(12), UnitCost = Sql.Dec(r, 13),
                            SupplierIds = suppliers.TryGetValue(r.GetInt64(0), out var ids) ? ids : new List<long>() };
                        // For a counted row the expectation is recomputed as book stock at the
                        // counting moment, which is the same base PostInventory will subtract from
                        // the count. This costs one ledger query per counted row.
                        if (item.CountedAt != null) item.ExpectedAtCount = StockAt(c, null, item.ProductId, document.WarehouseId, item.CountedAt);
                        // Search is applied after each row is built; a blank search keeps every
                        // row. Matching runs over name, internal code, SKU and barcodes joined
                        // with spaces.
                        if (string.IsNullOrWhiteSpace(search) || SearchTextMatcher.NormalizedContains(item.ProductName + " " + item.InternalCode + " " + item.Sku + " " + item.AllBarcodes, search)) document.Items.Add(item);
                    }
                return document;
            }
        }

        public decimal GetExpectedAt(long inventoryId, long productId, DateTime at)
        {
            using (var c = Open())
            {
                var head = Head(c, null, inventoryId) ?? throw new InvalidOperationException("Інвентаризацію не знайдено.");
                // Gives the book stock a count taken at that moment would be compared against at
                // posting, using the count's warehouse.
                return StockAt(c, null, productId, head.WarehouseId, at);
            }
        }

        /// <summary>Stores a counted quantity and the moment it was counted; only a draft accepts counts.</summary>
        public void SaveInventoryItem(long inventoryId, InventoryItem item)
        {
            // Validation happens before a connection is opened. A null ActualQuantity is allowed
            // and clears the count; zero is allowed as a real count.
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (item.ActualQuantity.HasValue) Quantity(item.ActualQuantity.Value, true);
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                var head = Head(c, tx, inventoryId) ?? throw new InvalidOperationException("Інвентаризацію не знайдено.");
                if (head.Status != "Draft") throw new InvalidOperationException("Змінювати можна тільки чернетку.");
                // A missing counting time defaults to now in local time; it is converted to UTC
                // when stored.
                DateTime counted = item.CountedAt ?? DateTime.Now;
                // counted_at is written only together with a quantity, so clearing a count also
                // clears its time and Counted then skips the row. If no row is updated, the
                // product is not part of this count and must first be added with
                // EnsureInventoryProduct.
                if (Sql.Execute(c, tx, "UPDATE inventory_items SET actual_quantity=@q,counted_at=@at WHERE inventory_id=@id AND product_id=@p", "@q", item.ActualQuantity,
                    "@at", item.ActualQuantity.HasValue ? counted.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : null, "@id", inventoryId, "@p", item.ProductId) == 0) throw new InvalidOperationException("Товару немає в інвентаризації.");
                tx.Commit();
            }
        }

        /// <summary>
        /// Posts the counted rows: each correction is the count less the book stock at its counting
        /// moment. A row counted before a newer posted count of the same product is refused.
        /// </summary>
        public void PostInventory(long inventoryId, long userId)
        {
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // Only a Draft can be posted, and all checks and writes share one transaction, so
                // a refusal for one row posts nothing.
                DemandActive(c, tx, userId, "провести інвентаризацію");
                var head = Head(c, tx, inventoryId) ?? throw new InvalidOperationException("Інвентаризацію не знайдено.");
                if (head.Status != "Draft") throw new InvalidOperationException("Провести можна тільки чернетку.");
                // Only rows with a counted quantity take part. Counted fills in a missing counting
                // time, so CountedAt.Value below always has a value.
                var rows = Counted(c, tx, inventoryId);
                // Refuses a row if another posted count on the same warehouse counted the same
                // product strictly later. Example: this row was counted at 10:00 and a posted
                // count has it at 12:00, so this one is refused. Equal times pass, and drafts and
                // cancelled counts are not considered.
                foreach (var row in rows)
                    using (var command = Sql.Command(c, tx, "SELECT ii.counted_at FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id WHERE i.id<>@id AND i.status='Posted' AND i.warehouse_id=@w AND ii.product_id=@p AND ii.counted_at IS NOT NULL", "@id", inventoryId, "@w", head.WarehouseId, "@p", row.ProductId))
                    using (var r = command.ExecuteReader())
                        while (r.Read())
                            if (Utc(r.GetString(0)) > row.CountedAt.Value.ToUniversalTime()) throw new InvalidOperationException(row.ProductName + ": є новіший проведений підрахунок. Перерахуйте товар.");
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var movements = new List<long>();
                foreach (var row in rows)
                {
                    // Recomputed inside the transaction, and the result is stored back on the row
                    // so the run's items_json keeps the base that was actually used.
                    row.ExpectedAtCount = StockAt(c, tx, row.ProductId, head.WarehouseId, row.CountedAt);
                    // Correction equals count minus book stock at the counting moment. Example:
                    // book stock 10 at 10:00 and a count of 8 give −2; a sale of 3 at 11:00 stays
                    // on the books and is not undone.
                    decimal difference = row.ActualQuantity.Value - row.ExpectedAtCount;
                    // A row that matches the books produces no movement and no id in the run.
                    if (difference == 0) continue;
                    // The correction is dated at posting time, after the counting moment, and
                    // carries the current purchase price as its cost and the document number as
                    // its comment.
                    movements.Add(Sql.Insert(c, tx, "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,comment,user_id,created_at) VALUES(@p,@w,'Inventory',@q,@cost,'Inventory',@id,@c,@u,@at)",
                        "@p", row.ProductId, "@w", head.WarehouseId, "@q", difference, "@cost", row.UnitCost, "@id", inventoryId, "@c", head.Number, "@u", userId, "@at", now));
                }
                // Records this posting as a run. CancelPostedInventory reverses exactly the
                // movement ids listed here, so the list must contain every correction inserted
                // above.
                Sql.Execute(c, tx, "INSERT INTO inventory_posting_history(inventory_id,posted_at,posted_by,items_json,movement_ids) VALUES(@id,@at,@u,@items,@m)", "@id", inventoryId, "@at", now, "@u", userId, "@items", Json().Serialize(rows), "@m", string.Join(",", movements));
                // cancelled_at is cleared because a reopened count can be posted again.
                Sql.Execute(c, tx, "UPDATE inventories SET status='Posted',posted_at=@at,cancelled_at=NULL WHERE id=@id", "@at", now, "@id", inventoryId);
                ReplenishmentRepository.Audit(c, tx, userId, "INVENTORY_POSTED", "Inventory", inventoryId, head.Number + "; corrections=" + movements.Count, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Reverses the latest posting run with new movements and returns their number. Refused while
        /// a later count depends on the corrected products, or when stock would go negative.
        /// </summary>
        public int CancelPostedInventory(long inventoryId, User user, string reason)
        {
            // The permission is checked on the passed user object before the transaction opens;
            // the reason must not be blank.
            PermissionService.Demand(user, "inventory.count", "скасувати інвентаризацію");
            if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Вкажіть причину скасування.");
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                var head = Head(c, tx, inventoryId) ?? throw new InvalidOperationException("Інвентаризацію не знайдено.");
                // Only a Posted count can be cancelled, and only its latest uncancelled run is
                // reversed.
                if (head.Status != "Posted") throw new InvalidOperationException("Скасувати можна тільки проведену інвентаризацію.");
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                long run; string ids;
                // A result of 0 means no uncancelled run exists, which selects the legacy path
                // below.
                using (var command = Sql.Command(c, tx, "SELECT id,movement_ids FROM inventory_posting_history WHERE inventory_id=@id AND cancelled_at IS NULL ORDER BY id DESC LIMIT 1", "@id", inventoryId))
                using (var r = command.ExecuteReader()) { run = r.Read() ? r.GetInt64(0) : 0; ids = run > 0 ? r.GetString(1) : null; }
                var reversals = new List<Tuple<long, decimal, decimal>>();
                if (run > 0)
                {
                    // Each listed movement is negated with its cost kept. Ids whose movement row
                    // is no longer found add nothing, and an empty list reverses nothing.
                    foreach (string movement in ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        using (var command = Sql.Command(c, tx, "SELECT product_id,quantity,unit_cost FROM stock_movements WHERE id=@m", "@m", long.Parse(movement, CultureInfo.InvariantCulture)))
                        using (var r = command.ExecuteReader()) if (r.Read()) reversals.Add(Tuple.Create(r.GetInt64(0), -Sql.Dec(r, 1), Sql.Dec(r, 2)));
                }
                else
                {
                    // A document posted by an older version has no run: it is archived as a legacy
                    // run, and what its movements still hold on the books is reversed.
                    run = Sql.Insert(c, tx, "INSERT INTO inventory_posting_history(inventory_id,posted_at,is_legacy,items_json) VALUES(@id,@at,1,@items)", "@id", inventoryId, "@at", head.PostedAt ?? now, "@items", Json().Serialize(Counted(c, tx, inventoryId)));
                    // The query covers every movement referencing this count, both corrections and
                    // earlier reversals, so the net per product is what is still on the books.
                    // Example: +3 then −3 nets to 0 and is skipped. The cost used is from the last
                    // row read for that product.
                    using (var command = Sql.Command(c, tx, "SELECT product_id,quantity,unit_cost FROM stock_movements WHERE reference_type='Inventory' AND reference_id=@id", "@id", inventoryId))
                    using (var r = command.ExecuteReader())
                    {
                        var net = new Dictionary<long, decimal>(); var cost = new Dictionary<long, decimal>();
                        while (r.Read()) { net[r.GetInt64(0)] = (net.TryGetValue(r.GetInt64(0), out decimal q) ? q : 0) + Sql.Dec(r, 1); cost[r.GetInt64(0)] = Sql.Dec(r, 2); }
                        reversals.AddRange(net.Where(x => x.Value != 0).Select(x => Tuple.Create(x.Key, -x.Value, cost[x.Key])));
                    }
                }
                // Refuses the cancellation if a later count (higher id) on the warehouse, Draft or
                // Posted, has counted any of these products, since that count's figures already
                // include the corrections.
                foreach (var product in reversals.Select(x => x.Item1).Distinct())
                    using (var command = Sql.Command(c, tx, @"SELECT COUNT(*) FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id WHERE i.id>@id AND i.warehouse_id=@w AND i.status IN('Draft','Posted') AND ii.product_id=@p AND ii.actual_quantity IS NOT NULL", "@id", inventoryId, "@w", head.WarehouseId, "@p", product))
                        if (Convert.ToInt64(command.ExecuteScalar()) > 0) throw new InvalidOperationException("Пізніша інвентаризація вже врахувала ці корекції. Спершу скасуйте або очистьте її.");
                // Each reversal is dated now, with the cancellation reason as its comment.
                foreach (var reversal in reversals)
                {
                    Sql.Execute(c, tx, "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,comment,user_id,created_at) VALUES(@p,@w,'InventoryReversal',@q,@cost,'Inventory',@id,@c,@u,@at)",
                        "@p", reversal.Item1, "@w", head.WarehouseId, "@q", reversal.Item2, "@cost", reversal.Item3, "@id", inventoryId, "@c", reason, "@u", user.Id, "@at", now);
                    // Stock is checked after each insert. Example: stock 2, count 7 gives +5, then
                    // 6 are sold so stock is 1; reversing −5 would leave −4, so the cancellation
                    // is refused and nothing commits.
                    if (StockAt(c, tx, reversal.Item1, head.WarehouseId, null) < 0) throw new InvalidOperationException("Скасування зробить залишок від’ємним. Спершу оформіть пізніші рухи товару.");
                }
                // Marks the run cancelled, so a later post and cancel work on the newer run.
                Sql.Execute(c, tx, "UPDATE inventory_posting_history SET cancelled_at=@at,cancelled_by=@u,cancel_reason=@r WHERE id=@run", "@at", now, "@u", user.Id, "@r", reason, "@run", run);
                Sql.Execute(c, tx, "UPDATE inventories SET status='Cancelled',cancelled_at=@at WHERE id=@id", "@at", now, "@id", inventoryId);
                ReplenishmentRepository.Audit(c, tx, user.Id, "INVENTORY_CANCELLED", "Inventory", inventoryId, reason + "; reversed=" + reversals.Count, now);
                tx.Commit();
                // Returns the number of reversing movements inserted, which can be 0.
                return reversals.Count;
            }
        }

        /// <summary>A cancelled count returns to draft with its snapshot and counts; stock is not touched.</summary>
        public void ReopenCancelledInventory(long inventoryId, User user)
        {
            PermissionService.Demand(user, "inventory.count", "відкрити інвентаризацію");
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                var head = Head(c, tx, inventoryId) ?? throw new InvalidOperationException("Інвентаризацію не знайдено.");
                // Only a Cancelled count reopens. Stock is not touched; its snapshot and counts
                // stay as they were.
                if (head.Status != "Cancelled") throw new InvalidOperationException("Відкрити можна тільки скасовану інвентаризацію.");
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // A cancelled count with no run rows at all gets a legacy run recorded as already
                // cancelled, so its history still shows that posting.
                if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM inventory_posting_history WHERE inventory_id=@id", "@id", inventoryId)) == 0)
                    Sql.Execute(c, tx, "INSERT INTO inventory_posting_history(inventory_id,posted_at,cancelled_at,is_legacy,items_json) VALUES(@id,@p,@at,1,@items)", "@id", inventoryId, "@p", head.PostedAt ?? now, "@at", now, "@items", Json().Serialize(Counted(c, tx, inventoryId)));
                // Only the status changes; snapshot_at, counts and posted_at are kept, and
                // PostInventory later overwrites posted_at.
                Sql.Execute(c, tx, "UPDATE inventories SET status='Draft' WHERE id=@id", "@id", inventoryId);
                ReplenishmentRepository.Audit(c, tx, user.Id, "INVENTORY_REOPENED", "Inventory", inventoryId, head.Number, now);
                tx.Commit();
            }
        }

        /// <summary>Posting runs, newest first.</summary>
        public List<InventoryPostingRun> GetPostingHistory(long inventoryId)
        {
            // Runs are returned newest first. A missing poster or canceller gives an empty name
            // through the LEFT JOINs, and each run's items come from its stored JSON.
            var result = new List<InventoryPostingRun>();
            using (var c = Open())
            using (var command = Sql.Command(c, null, @"SELECT h.id,h.posted_at,COALESCE(p.display_name,''),h.cancelled_at,COALESCE(x.display_name,''),COALESCE(h.cancel_reason,''),h.is_legacy,h.items_json
FROM inventory_posting_history h LEFT JOIN users p ON p.id=h.posted_by LEFT JOIN users x ON x.id=h.cancelled_by WHERE h.inventory_id=@id ORDER BY h.id DESC", "@id", inventoryId))
            using (var r = command.ExecuteReader())
                while (r.Read())
                    result.Add(new InventoryPostingRun { Id = r.GetInt64(0), PostedAt = Utc(r.GetString(1)).ToLocalTime(), PostedBy = r.GetString(2), CancelledAt = r.IsDBNull(3) ? (DateTime?)null : Utc(r.GetString(3)).ToLocalTime(),
                        CancelledBy = r.GetString(4), CancelReason = r.GetString(5), IsLegacy = r.GetInt64(6) == 1, Items = Json().Deserialize<List<InventoryPostingRow>>(r.GetString(7)) });
            return result;
        }

        /// <summary>
        /// Returns null when the id is unknown. PostedAt stays as raw stored text because callers
        /// write it back unchanged as a run's posted_at.
        /// </summary>
        static InventoryDocument Head(SqliteConnection c, SqliteTransaction tx, long id)
        {
            using (var command = Sql.Command(c, tx, "SELECT i.id,i.number,i.warehouse_id,COALESCE(i.comment,''),i.status,i.snapshot_at,i.posted_at,COALESCE(w.name,'') FROM inventories i LEFT JOIN warehouses w ON w.id=i.warehouse_id WHERE i.id=@id", "@id", id))
            using (var r = command.ExecuteReader())
                return r.Read() ? new InventoryDocument { Id = r.GetInt64(0), Number = r.GetString(1), WarehouseId = r.GetInt64(2), Comment = r.GetString(3), Status = r.GetString(4), SnapshotAt = Utc(r.GetString(5)).ToLocalTime(),
                    PostedAt = r.IsDBNull(6) ? null : r.GetString(6), WarehouseName = r.GetString(7) } : null;
        }

        /// <summary>
        /// Builds the rows a posting works from: only rows with a counted quantity, in insertion
        /// order. ExpectedAtCount starts as the snapshot quantity until PostInventory replaces it.
        /// CountedAtUtc is normalised to round-trip UTC text, and UnitCost is the product's current
        /// purchase price.
        /// </summary>
        static List<InventoryPostingRow> Counted(SqliteConnection c, SqliteTransaction tx, long id)
        {
            var rows = new List<InventoryPostingRow>();
            using (var command = Sql.Command(c, tx, @"SELECT i.product_id,COALESCE(p.internal_code,''),p.name,COALESCE(p.unit_name,''),i.snapshot_quantity,i.actual_quantity,i.counted_at,p.purchase_price
FROM inventory_items i JOIN products p ON p.id=i.product_id WHERE i.inventory_id=@id AND i.actual_quantity IS NOT NULL ORDER BY i.id", "@id", id))
            using (var r = command.ExecuteReader())
                while (r.Read())
                    rows.Add(new InventoryPostingRow { ProductId = r.GetInt64(0), InternalCode = r.GetString(1), ProductName = r.GetString(2), UnitName = r.GetString(3), SnapshotQuantity = Sql.Dec(r, 4), ExpectedAtCount = Sql.Dec(r, 4),
                        ActualQuantity = Sql.Dec(r, 5), CountedAtUtc = r.IsDBNull(6) ? null : Utc(r.GetString(6)).ToString("o", CultureInfo.InvariantCulture), UnitCost = Sql.Dec(r, 7) });
            // A row with a quantity but no counting time is treated as counted now.
            foreach (var row in rows) if (row.CountedAt == null) row.CountedAt = DateTime.Now;
            return rows;
        }

        // ----- write-offs -----

        /// <summary>
        /// Posts a write-off at once. Where the product's lots are kept, the lines must name their
        /// lots against the current reconciled group; costs, numbers and terms come from the lots.
        /// A retry under the same operation id returns the same document.
        /// </summary>
        public long PostWriteOff(WriteOffDocument document, long userId)
        {
            // A document with no operation id gets a new one, written back onto the caller's
            // object, so only a retry that reuses that id is recognised.
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.OperationId == Guid.Empty) document.OperationId = Guid.NewGuid();
            // The hash covers warehouse, reason, comment and each line's product, quantity and
            // chosen lots with their group revision, but not the user. Null items hash as an empty
            // list so the retry lookup can run before validation.
            string hash = Hash(new { document.WarehouseId, document.Reason, document.Comment, Items = (document.Items ?? new List<WriteOffItem>()).Select(x => new { x.ProductId, x.Quantity, Batches = x.Batches?.Select(b => new { b.SourceBatchId, b.Quantity, b.GroupRevision }) }) });
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // A known operation id returns the existing write-off if the data matches and
                // refuses if it differs. This happens before any other check, so a retry repeats
                // no validation.
                using (var command = Sql.Command(c, tx, "SELECT id,payload_hash FROM write_offs WHERE operation_id=@o", "@o", document.OperationId.ToString("D")))
                using (var r = command.ExecuteReader())
                    if (r.Read())
                    {
                        if (r.GetString(1) != hash) throw new InvalidOperationException("Ця операція вже виконана з іншими даними.");
                        return r.GetInt64(0);
                    }
                DemandActive(c, tx, userId, "списати товар");
                if (string.IsNullOrWhiteSpace(document.Reason)) throw new InvalidOperationException("Вкажіть причину списання.");
                if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM warehouses WHERE id=@w", "@w", document.WarehouseId)) == 0) throw new InvalidOperationException("Склад не знайдено.");
                // Every line must be non-null and each product may appear only once. ReadWriteOff
                // later groups lot allocations by product, which depends on this.
                if (document.Items == null || document.Items.Count == 0 || document.Items.Any(x => x == null)) throw new InvalidOperationException("Додайте товари.");
                if (document.Items.Select(x => x.ProductId).Distinct().Count() != document.Items.Count) throw new InvalidOperationException("Товар повторюється в документі.");
                // Reads lot state once for all products in the document; this pre-change read is
                // also handed to Finish at the end.
                var scope = new BatchReadScope(document.WarehouseId, document.Items.Select(x => x.ProductId));
                var before = BatchExpiryRepository.Read(c, tx, CancellationToken.None, scope);
                // Transfer origins keyed by lot id, used to keep a lot's root purchase and source
                // text in its frozen snapshot.
                var incoming = BatchTransferRepository.Incoming(c, tx, scope);
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // The header is inserted as Posted with total 0, which is filled in after the
                // lines. The new random revision token is what UpdateWriteOff and CancelWriteOff
                // compare against.
                long id = Sql.Insert(c, tx, "INSERT INTO write_offs(number,warehouse_id,reason,comment,status,revision,total_cost,created_by,created_at,operation_id,payload_hash) VALUES('',@w,@r,@c,'Posted',@rev,0,@u,@at,@o,@h)",
                    "@w", document.WarehouseId, "@r", document.Reason.Trim(), "@c", document.Comment ?? "", "@rev", Guid.NewGuid().ToString("N"), "@u", userId, "@at", now, "@o", document.OperationId.ToString("D"), "@h", hash);
                // Numbered from the id with six-digit zero padding, the same way counts are
                // numbered.
                Sql.Execute(c, tx, "UPDATE write_offs SET number=@n WHERE id=@id", "@n", "СП-" + id.ToString("000000", CultureInfo.InvariantCulture), "@id", id);
                var changed = new HashSet<long>(); decimal total = 0;
                foreach (var item in document.Items)
                {
                    // Line quantities must be greater than zero.
                    Quantity(item.Quantity);
                    var product = new ProductRepository().GetById(item.ProductId) ?? throw new InvalidOperationException("Товар не знайдено.");
                    // The lot group of this product on this warehouse, or null when none exists;
                    // more than one match throws.
                    var group = before.Groups.SingleOrDefault(x => x.ProductId == item.ProductId && x.WarehouseId == document.WarehouseId);
                    var batches = item.Batches ?? new List<TransferBatchAllocation>();
                    decimal line = 0;
                    // A line without chosen lots is allowed only when the product has no lot
                    // group, or its group is neither flow-controlled nor holding any positive
                    // active lot.
                    if (batches.Count == 0)
                    {
                        if (group != null && (group.FlowControlled || group.Active.Any(x => x.Quantity > 0))) throw new InvalidOperationException(product.Name + ": оберіть партії. Партійний залишок не списується без розподілу.");
                        // Without lots, current book stock must cover the quantity.
                        if (StockAt(c, tx, item.ProductId, document.WarehouseId, null) < item.Quantity) throw new InvalidOperationException(product.Name + ": недостатній залишок.");
                        // Rounded to cents, away from zero: 1.5 × 3.333 = 4.9995 becomes 5.00.
                        line = decimal.Round(item.Quantity * product.PurchasePrice, 2, MidpointRounding.AwayFromZero);
                        // The movement carries a negative quantity; the posting and the line both
                        // use the product's purchase price as cost.
                        WriteOffMovement(c, tx, item.ProductId, document.WarehouseId, -item.Quantity, product.PurchasePrice, id, userId, now, "WriteOff");
                        Sql.Execute(c, tx, "INSERT INTO write_off_items(write_off_id,product_id,quantity,unit_cost,line_total) VALUES(@id,@p,@q,@cost,@t)", "@id", id, "@p", item.ProductId, "@q", item.Quantity, "@cost", product.PurchasePrice, "@t", line);
                    }
                    else
                    {
                        // The chosen lots must be non-null and distinct, so the per-lot quantity
                        // check below cannot be beaten by splitting one lot across two entries.
                        if (batches.Any(x => x == null) || batches.Select(x => x.SourceBatchId).Distinct().Count() != batches.Count) throw new InvalidOperationException("Перевірте унікальні партії товару.");
                        // Lots can only be written off when the group is reconciled and its
                        // registered lots equal book stock.
                        if (group == null || !group.IsReconciled || group.Registered != group.Stock) throw new InvalidOperationException("Для списання партій звірте та розподіліть весь залишок товару.");
                        // The chosen lots must add up exactly to the line quantity.
                        if (batches.Sum(x => x.Quantity) != item.Quantity) throw new InvalidOperationException(product.Name + ": сума вибраних партій має дорівнювати кількості товару.");
                        foreach (var selection in batches)
                        {
                            Quantity(selection.Quantity);
                            var batch = group.Active.SingleOrDefault(x => x.Id == selection.SourceBatchId);
                            // Every selection must have been made against the group's current
                            // revision. The lot must be active, its source valid, and its quantity
                            // enough; otherwise the caller has to choose again.
                            if (selection.GroupRevision != group.Revision || batch == null || !batch.SourceValid || selection.Quantity > batch.Quantity)
                                throw new InvalidOperationException("Партії змінилися або кількості недостатньо. Оберіть партії знову.");
                            // A lot that came in by transfer takes its root purchase and source
                            // text from the transfer; otherwise from the lot itself.
                            incoming.TryGetValue(batch.Id, out var prior);
                            var frozen = new TransferBatchAllocation { SourceBatchId = batch.Id, GroupRevision = group.Revision, Quantity = selection.Quantity, BatchNumber = batch.BatchNumber, ExpiryDate = batch.ExpiryDate, UnitCost = batch.UnitCost,
                                SupplierId = batch.SupplierId, SupplierName = batch.SupplierName, RootSessionId = prior?.RootSessionId ?? batch.PurchaseSessionId, RootItemId = prior?.RootItemId ?? batch.PurchaseItemId, SourceDisplay = prior?.SourceDisplay ?? batch.SourceDisplay, Comment = batch.Comment };
                            // Reduces the lot, then records the allocation, then records the
                            // matching negative movement; each lot gets its own movement at its
                            // own cost.
                            BatchFlowRepository.Change(c, tx, batch.Id, -selection.Quantity, now);
                            Sql.Execute(c, tx, "INSERT INTO batch_writeoff_allocations(write_off_id,product_id,batch_id,quantity,unit_cost,snapshot_json) VALUES(@id,@p,@b,@q,@cost,@s)", "@id", id, "@p", item.ProductId, "@b", batch.Id, "@q", selection.Quantity, "@cost", batch.UnitCost, "@s", Json().Serialize(frozen));
                            WriteOffMovement(c, tx, item.ProductId, document.WarehouseId, -selection.Quantity, batch.UnitCost, id, userId, now, "WriteOff");
                            // The line total is the sum of each lot's rounded amount, not the
                            // quantity times an average cost.
                            line += decimal.Round(selection.Quantity * batch.UnitCost, 2, MidpointRounding.AwayFromZero);
                            changed.Add(batch.Id);
                        }
                        // The stored unit cost is the average, rounded to four places. Example: 2
                        // at 10.00 and 1 at 13.00 give a line of 33.00 over 3, so 11.0000.
                        Sql.Execute(c, tx, "INSERT INTO write_off_items(write_off_id,product_id,quantity,unit_cost,line_total) VALUES(@id,@p,@q,@cost,@t)", "@id", id, "@p", item.ProductId, "@q", item.Quantity, "@cost", item.Quantity == 0 ? 0 : decimal.Round(line / item.Quantity, 4), "@t", line);
                    }
                    total += line;
                }
                Sql.Execute(c, tx, "UPDATE write_offs SET total_cost=@t WHERE id=@id", "@t", total, "@id", id);
                // Passes the pre-change lot read and the ids of the touched lots to Finish,
                // together with the history texts and the scope.
                BatchFlowRepository.Finish(c, tx, before, changed, "Партію списано", "Списання " + id + "; " + document.Reason.Trim(), userId, now, scope);
                // Records the posting with no before state; the after state is read back inside
                // the transaction.
                WriteOffHistory(c, tx, id, "Проведено", document.Reason.Trim(), null, userId, now);
                ReplenishmentRepository.Audit(c, tx, userId, "WRITE_OFF_POSTED", "WriteOff", id, document.Reason.Trim() + "; " + total.ToString(CultureInfo.InvariantCulture), now);
                // Runs only in an automated test context, after all writes and before commit; an
                // exception thrown there leaves nothing committed.
                if (Database.IsAutomatedTestContext) TestWriteOffBeforeCommit?.Invoke();
                tx.Commit();
                return id;
            }
        }

        /// <summary>Changes the reason or comment of a write-off that took no lots; lot allocations stay as posted.</summary>
        public void UpdateWriteOff(WriteOffDocument document, long userId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // The active-user check and the read happen in the same transaction as the update.
                DemandActive(c, tx, userId, "змінити списання");
                var before = ReadWriteOff(c, tx, document.Id) ?? throw new InvalidOperationException("Списання не знайдено.");
                // Optimistic check: the caller's revision must match the stored one, so an edit
                // built on a stale read is refused.
                if (before.Status != "Posted" || before.Revision != document.Revision) throw new InvalidOperationException("Документ уже змінено або скасовано.");
                // Write-offs that took lots cannot be edited; they are cancelled and posted again
                // instead.
                if (before.Items.Any(x => x.Batches.Count > 0)) throw new InvalidOperationException("Списання партій не змінюється; скасуйте його та оформіть нове.");
                if (string.IsNullOrWhiteSpace(document.Reason)) throw new InvalidOperationException("Вкажіть причину списання.");
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // Only reason and comment change. A new revision token makes every copy read
                // earlier stale.
                Sql.Execute(c, tx, "UPDATE write_offs SET reason=@r,comment=@c,revision=@rev WHERE id=@id", "@r", document.Reason.Trim(), "@c", document.Comment ?? "", "@rev", Guid.NewGuid().ToString("N"), "@id", document.Id);
                // History keeps both the state before and the state after the edit.
                WriteOffHistory(c, tx, document.Id, "Змінено", document.Reason.Trim(), before, userId, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Cancels a posted write-off: its goods and lots come back with reversing movements. Refused
        /// while a later count has counted these products, or when a lot's details changed since.
        /// </summary>
        public void CancelWriteOff(long id, string revision, string reason, long userId, Guid operationId)
        {
            // Hashes the id, revision and untrimmed reason, matching a retry that resends the same
            // arguments.
            string hash = Hash(new { id, revision, reason });
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                var before = ReadWriteOff(c, tx, id) ?? throw new InvalidOperationException("Списання не знайдено.");
                // A cancellation already recorded under this operation id returns quietly if the
                // data matches and is refused if it differs, before the user, status and revision
                // checks.
                using (var command = Sql.Command(c, tx, "SELECT cancel_hash FROM write_offs WHERE id=@id AND cancel_operation_id=@o", "@id", id, "@o", operationId.ToString("D")))
                {
                    object stored = command.ExecuteScalar();
                    if (stored != null && !(stored is DBNull))
                    {
                        if ((string)stored != hash) throw new InvalidOperationException("Ця операція вже виконана з іншими даними.");
                        return;
                    }
                }
                DemandActive(c, tx, userId, "скасувати списання");
                if (before.Status != "Posted") throw new InvalidOperationException("Скасувати можна тільки проведене списання.");
                if (before.Revision != revision) throw new InvalidOperationException("Документ уже змінено. Оновіть його.");
                // The reason needs at least three characters after trimming.
                if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3) throw new InvalidOperationException("Вкажіть причину скасування.");
                // CreatedAt was converted to local time on read, so it goes back to UTC to compare
                // with the stored counting times.
                DateTime posted = before.CreatedAt.ToUniversalTime();
                // Refuses if any Draft or Posted count on the warehouse counted one of these
                // products after the write-off was created, whatever that count's id.
                foreach (var item in before.Items)
                    using (var command = Sql.Command(c, tx, "SELECT ii.counted_at FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id WHERE i.warehouse_id=@w AND i.status IN('Draft','Posted') AND ii.product_id=@p AND ii.counted_at IS NOT NULL", "@w", before.WarehouseId, "@p", item.ProductId))
                    using (var r = command.ExecuteReader())
                        while (r.Read()) if (Utc(r.GetString(0)) > posted) throw new InvalidOperationException(item.ProductName + ": пізніший підрахунок уже врахував це списання.");
                // The lot state before reversal is read for Finish.
                var scope = new BatchReadScope(before.WarehouseId, before.Items.Select(x => x.ProductId));
                var snapshot = BatchExpiryRepository.Read(c, tx, CancellationToken.None, scope);
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var changed = new HashSet<long>();
                foreach (var item in before.Items)
                {
                    // A line without lots returns its whole quantity in one positive movement at
                    // the stored unit cost.
                    if (item.Batches.Count == 0) { WriteOffMovement(c, tx, item.ProductId, before.WarehouseId, item.Quantity, item.UnitCost, id, userId, now, "WriteOffReversal"); continue; }
                    foreach (var a in item.Batches)
                    {
                        // The lot must still exist on the same product and warehouse with the
                        // number, expiry and cost frozen at posting; a missing lot is refused too.
                        using (var command = Sql.Command(c, tx, "SELECT COALESCE(batch_number,''),COALESCE(expiry_date,''),unit_cost FROM inventory_batches WHERE id=@b AND product_id=@p AND warehouse_id=@w", "@b", a.SourceBatchId, "@p", item.ProductId, "@w", before.WarehouseId))
                        using (var r = command.ExecuteReader())
                            if (!r.Read() || r.GetString(0) != (a.BatchNumber ?? "") || r.GetString(1) != a.ExpiryKey || Sql.Dec(r, 2) != a.UnitCost)
                                throw new InvalidOperationException("Реквізити партії " + a.BatchNumber + " змінилися після списання. Поверніть їх і звірте партії перед скасуванням.");
                        // Puts the quantity back on the lot and clears its archived flag, then
                        // books the matching positive movement.
                        BatchFlowRepository.Change(c, tx, a.SourceBatchId, a.Quantity, now);
                        Sql.Execute(c, tx, "UPDATE inventory_batch_control SET archived=0 WHERE batch_id=@b", "@b", a.SourceBatchId);
                        WriteOffMovement(c, tx, item.ProductId, before.WarehouseId, a.Quantity, a.UnitCost, id, userId, now, "WriteOffReversal");
                        changed.Add(a.SourceBatchId);
                    }
                }
                // Stores the cancellation operation id and hash that the retry check above reads,
                // and issues a new revision.
                Sql.Execute(c, tx, "UPDATE write_offs SET status='Cancelled',cancelled_at=@at,cancelled_by=@u,cancel_reason=@r,cancel_operation_id=@o,cancel_hash=@h,revision=@rev WHERE id=@id",
                    "@at", now, "@u", userId, "@r", reason.Trim(), "@o", operationId.ToString("D"), "@h", hash, "@rev", Guid.NewGuid().ToString("N"), "@id", id);
                BatchFlowRepository.Finish(c, tx, snapshot, changed, "Списання партії скасовано", "Списання " + before.Number + "; " + reason.Trim(), userId, now, scope);
                WriteOffHistory(c, tx, id, "Скасовано", reason.Trim(), before, userId, now);
                ReplenishmentRepository.Audit(c, tx, userId, "WRITE_OFF_CANCELLED", "WriteOff", id, reason.Trim(), now);
                if (Database.IsAutomatedTestContext) TestWriteOffBeforeCommit?.Invoke();
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns null when the write-off does not exist.
        /// </summary>
        public WriteOffDocument GetWriteOff(long id)
        {
            using (var c = Open()) return ReadWriteOff(c, null, id);
        }

        public List<TransferHistoryRow> WriteOffHistory(long id, User user)
        {
            // Requires view permission. Rows come oldest first, and each snapshot is returned as
            // its stored JSON text.
            PermissionService.Demand(user, "inventory.view", "історія списання");
            var result = new List<TransferHistoryRow>();
            using (var c = Open())
            using (var command = Sql.Command(c, null, "SELECT h.id,h.created_at,h.action,COALESCE(u.display_name,''),h.reason,h.snapshot FROM writeoff_history h LEFT JOIN users u ON u.id=h.user_id WHERE h.write_off_id=@id ORDER BY h.id", "@id", id))
            using (var r = command.ExecuteReader())
                while (r.Read()) result.Add(new TransferHistoryRow { Id = r.GetInt64(0), At = Sql.Time(r, 1), Action = r.GetString(2), Author = r.GetString(3), Reason = r.GetString(4), Snapshot = r.GetString(5) });
            return result;
        }

        /// <summary>
        /// Assembles a write-off in three reads: the header, the lot allocations grouped by
        /// product, and the lines. It returns null for an unknown id, and the transaction may be
        /// null.
        /// </summary>
        internal static WriteOffDocument ReadWriteOff(SqliteConnection c, SqliteTransaction tx, long id)
        {
            WriteOffDocument document = null;
            using (var command = Sql.Command(c, tx, "SELECT o.id,o.number,o.warehouse_id,COALESCE(w.name,''),o.reason,COALESCE(o.comment,''),o.status,COALESCE(o.revision,''),o.total_cost,o.created_at FROM write_offs o LEFT JOIN warehouses w ON w.id=o.warehouse_id WHERE o.id=@id", "@id", id))
            using (var r = command.ExecuteReader())
                if (r.Read()) document = new WriteOffDocument { Id = r.GetInt64(0), Number = r.GetString(1), WarehouseId = r.GetInt64(2), WarehouseName = r.GetString(3), Reason = r.GetString(4), Comment = r.GetString(5), Status = r.GetString(6),
                    Revision = Convert.ToString(r.GetValue(7), CultureInfo.InvariantCulture), TotalCost = Sql.Dec(r, 8), CreatedAt = Utc(r.GetString(9)).ToLocalTime() };
            if (document == null) return null;
            // Any status other than Cancelled is shown as posted.
            document.StatusDisplay = document.Status == "Cancelled" ? "Скасовано" : "Проведено";
            var allocations = new Dictionary<long, List<TransferBatchAllocation>>();
            using (var command = Sql.Command(c, tx, "SELECT id,product_id,batch_id,quantity,unit_cost,snapshot_json FROM batch_writeoff_allocations WHERE write_off_id=@id ORDER BY id", "@id", id))
            using (var r = command.ExecuteReader())
                while (r.Read())
                {
                    // A row without snapshot_json starts as an empty allocation. The table columns
                    // then override id, lot, quantity and cost in either case, so those four
                    // always come from the row.
                    var a = r.IsDBNull(5) ? new TransferBatchAllocation() : Json().Deserialize<TransferBatchAllocation>(r.GetString(5));
                    a.Id = r.GetInt64(0); a.SourceBatchId = r.GetInt64(2); a.Quantity = Sql.Dec(r, 3); a.UnitCost = Sql.Dec(r, 4);
                    // Grouped by product id; products are unique within a write-off, so each line
                    // gets only its own allocations.
                    if (!allocations.TryGetValue(r.GetInt64(1), out var list)) allocations.Add(r.GetInt64(1), list = new List<TransferBatchAllocation>());
                    list.Add(a);
                }
            using (var command = Sql.Command(c, tx, "SELECT i.product_id,COALESCE(p.internal_code,''),COALESCE(p.name,''),COALESCE(p.unit_name,''),i.quantity,i.unit_cost,i.line_total FROM write_off_items i LEFT JOIN products p ON p.id=i.product_id WHERE i.write_off_id=@id ORDER BY i.id", "@id", id))
            using (var r = command.ExecuteReader())
                while (r.Read())
                    document.Items.Add(new WriteOffItem { ProductId = r.GetInt64(0), InternalCode = r.GetString(1), ProductName = r.GetString(2), UnitName = r.GetString(3), Quantity = Sql.Dec(r, 4), UnitCost = Sql.Dec(r, 5), LineTotal = Sql.Dec(r, 6),
                        Batches = allocations.TryGetValue(r.GetInt64(0), out var list) ? list : new List<TransferBatchAllocation>() });
            return document;
        }

        /// <summary>
        /// The sign comes from the caller: negative when posting, positive when reversing. Each
        /// movement references the write-off by its id.
        /// </summary>
        static void WriteOffMovement(SqliteConnection c, SqliteTransaction tx, long product, long warehouse, decimal quantity, decimal cost, long id, long user, string now, string type)
        {
            Sql.Execute(c, tx, "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at) VALUES(@p,@w,@type,@q,@cost,'WriteOff',@id,@u,@at)",
                "@p", product, "@w", warehouse, "@type", type, "@q", quantity, "@cost", cost, "@id", id, "@u", user, "@at", now);
        }

        /// <summary>
        /// The after state is read through the same transaction, so it reflects the uncommitted
        /// changes. before is null when a posting is recorded.
        /// </summary>
        static void WriteOffHistory(SqliteConnection c, SqliteTransaction tx, long id, string action, string reason, WriteOffDocument before, long user, string now)
        {
            var state = new Views.WriteOffHistoryState { Before = before, After = ReadWriteOff(c, tx, id) };
            Sql.Execute(c, tx, "INSERT INTO writeoff_history(write_off_id,action,reason,snapshot,user_id,created_at) VALUES(@id,@a,@r,@s,@u,@at)", "@id", id, "@a", action, "@r", reason, "@s", Json().Serialize(state), "@u", user, "@at", now);
        }
    }
}
