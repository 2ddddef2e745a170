/*
 * Keeps per-product replenishment rules, builds a reorder plan for one warehouse from stock, open
 * orders and recent sales, and moves supplier orders through Draft, Ordered, PartiallyReceived,
 * Closed or Cancelled. Each public write gets a connection from Open, which runs the schema step
 * first, then does its checks and changes inside one write transaction with an audit entry before
 * commit. Draft creation from a plan and receipts are keyed by an operation id and a SHA-256 hash
 * of the request, so a repeated call returns the stored result and a changed request under the
 * same id is refused. Editing and receiving compare the caller's revision string with the stored
 * one, and every change writes a new one. Read assembles an order with its items and is shared by
 * all of these paths.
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
    /// Replenishment rules, the reorder plan, and supplier orders from draft to receipt. A receipt
    /// posts one purchase session with only the accepted goods; rejected goods close their line
    /// without stock. Every step is one transaction; operation ids make retries harmless.
    /// </summary>
    public sealed partial class ReplenishmentRepository
    {
        /// <summary>
        /// Passes the newer order and item columns to StockTransferRepository.Columns, then creates
        /// the rules, operation and receipt tables and the item index with IF NOT EXISTS, so it can
        /// run on every Open.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection c)
        {
            StockTransferRepository.Columns(c, "supplier_orders", "expected_date TEXT", "comment TEXT", "revision TEXT", "operation_id TEXT", "updated_at TEXT");
            StockTransferRepository.Columns(c, "supplier_order_items", "supplier_code TEXT", "received_quantity NUMERIC NOT NULL DEFAULT 0", "rejected_quantity NUMERIC NOT NULL DEFAULT 0");
            // Operations map one id to the comma-joined order ids it produced. In receipts,
            // operation_id is UNIQUE, so a second receipt under the same id cannot be inserted
            // even if two calls both miss the lookup.
            Sql.Execute(c, null, @"CREATE TABLE IF NOT EXISTS replenishment_rules(product_id INTEGER PRIMARY KEY REFERENCES products(id), supplier_id INTEGER, supplier_code TEXT, method TEXT NOT NULL, pack_size TEXT NOT NULL,
lead_days INTEGER NOT NULL, target_days INTEGER NOT NULL, minimum_quantity TEXT NOT NULL, maximum_quantity TEXT NOT NULL, reorder_point TEXT NOT NULL, reorder_quantity TEXT NOT NULL, is_enabled INTEGER NOT NULL DEFAULT 1, updated_by INTEGER, updated_at TEXT);
CREATE TABLE IF NOT EXISTS supplier_order_operations(operation_id TEXT PRIMARY KEY, payload_hash TEXT NOT NULL, order_ids TEXT NOT NULL, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS supplier_order_receipts(id INTEGER PRIMARY KEY, order_id INTEGER NOT NULL REFERENCES supplier_orders(id), operation_id TEXT NOT NULL UNIQUE, payload_hash TEXT NOT NULL, session_id INTEGER, order_status TEXT NOT NULL, user_id INTEGER, created_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_supplier_order_items_order ON supplier_order_items(supplier_order_id);");
        }

        /// <summary>
        /// The transfer schema is ensured before this one; the caller owns and disposes the
        /// returned connection.
        /// </summary>
        static SqliteConnection Open() { var c = Database.OpenConnection(); StockTransferRepository.EnsureSchema(c); EnsureSchema(c); return c; }

        /// <summary>
        /// An unknown user id raises UnauthorizedAccessException before the permission key is
        /// checked; the loaded user is returned, though callers here ignore it.
        /// </summary>
        static User Demand(long userId, string key, string action)
        {
            var user = new UserRepository().GetById(userId) ?? throw new UnauthorizedAccessException("Користувача не знайдено.");
            PermissionService.Demand(user, key, action);
            return user;
        }

        /// <summary>
        /// The payload is serialised to JSON, encoded as UTF-8, hashed and Base64-encoded. Property
        /// order and list order are part of the JSON, so the same lines sent in another order give
        /// a different hash and count as a changed request.
        /// </summary>
        static string Hash(object payload)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload))));
        }

        /// <summary>
        /// Accepts 0 &lt; x ≤ 1,000,000 with at most three decimals, and also 0 when zero is true.
        /// For example, 2.5 passes, while 2.5001 fails because rounding to three places gives
        /// 2.500.
        /// </summary>
        static void Quantity(decimal x, bool zero, string what)
        {
            if (x < 0 || !zero && x == 0 || x > 1000000 || decimal.Round(x, 3) != x) throw new InvalidOperationException(what + ": більше 0, до 1 млн, до 3 десяткових знаків.");
        }

        /// <summary>
        /// Same shape as Quantity, with a limit of one billion and four decimals; 12.34567 rounds
        /// to 12.3457 and is refused.
        /// </summary>
        static void Cost(decimal x, bool zero)
        {
            if (x < 0 || !zero && x == 0 || x > 1000000000 || decimal.Round(x, 4) != x) throw new InvalidOperationException("Ціна: додатна, до 4 десяткових знаків.");
        }

        /// <summary>
        /// Permission and ValidateRule run before any connection opens. INSERT OR REPLACE keyed on
        /// product_id keeps one rule per product, and a save overwrites every column. A SupplierId
        /// of zero or less is stored as NULL.
        /// </summary>
        public void SaveRule(ReplenishmentRule rule, long userId)
        {
            Demand(userId, "purchases.edit", "правило поповнення");
            ReplenishmentCalculator.ValidateRule(rule);
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                string now = Sql.Now();
                Sql.Execute(c, tx, @"INSERT OR REPLACE INTO replenishment_rules(product_id,supplier_id,supplier_code,method,pack_size,lead_days,target_days,minimum_quantity,maximum_quantity,reorder_point,reorder_quantity,is_enabled,updated_by,updated_at)
VALUES(@p,@s,@code,@m,@pack,@lead,@target,@min,@max,@rop,@roq,@on,@u,@at)", "@p", rule.ProductId, "@s", rule.SupplierId > 0 ? (object)rule.SupplierId : null, "@code", rule.SupplierCode ?? "", "@m", rule.Method, "@pack", rule.PackSize,
                    "@lead", rule.LeadDays, "@target", rule.TargetDays, "@min", rule.MinimumQuantity, "@max", rule.MaximumQuantity, "@rop", rule.ReorderPoint, "@roq", rule.ReorderQuantity, "@on", rule.IsEnabled, "@u", userId, "@at", now);
                // The audit detail is the full JSON of the rule as saved.
                Audit(c, tx, userId, "REPLENISHMENT_RULE_SAVED", "Product", rule.ProductId, new JavaScriptSerializer().Serialize(rule), now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Every active product with its stock, open orders, drafts and sales of the period; a product
        /// without a rule gets its minimum stock as a min/max rule and no supplier.
        /// </summary>
        public ReplenishmentPlan LoadPlan(ReplenishmentOptions options, CancellationToken token = default(CancellationToken))
        {
            // A null options falls back to a default instance. The plan keeps the result of Copy
            // as its Options, not the caller's object.
            options = (options ?? new ReplenishmentOptions()).Copy();
            options.Validate();
            token.ThrowIfCancellationRequested();
            DateTime now = DateTime.Now;
            // The sales window starts SalesDays before local now, expressed in UTC round-trip
            // text, and the SQL compares it as text with created_at. With SalesDays 30, only sales
            // and returns from the last 30 days count.
            string since = now.AddDays(-options.SalesDays).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            var plan = new ReplenishmentPlan { Options = options, CalculatedLocal = now };
            // Returns one row per active product, ordered by name without case and then by id.
            // Correlated subqueries fold each product's warehouse movements, open order items,
            // posted sales and returns into semicolon lists, which the loop sums in decimal. Open
            // items are encoded as status=ordered=received=rejected. The first sale date spans all
            // time, not the window. Columns 16 to 28 come from the rule and supplier joins and are
            // NULL without a rule.
            using (var c = Open())
            using (var command = Sql.Command(c, null, @"SELECT p.id,COALESCE(p.internal_code,''),COALESCE(p.sku,''),p.name,COALESCE(p.unit_name,''),p.category_id,COALESCE(g.name,''),p.purchase_price,p.minimum_stock,p.created_at,
(SELECT group_concat(b.barcode,' ') FROM product_barcodes b WHERE b.product_id=p.id),
(SELECT group_concat(m.quantity,';') FROM stock_movements m WHERE m.product_id=p.id AND m.warehouse_id=@w),
(SELECT group_concat(o.status||'='||i.ordered_quantity||'='||COALESCE(i.received_quantity,0)||'='||COALESCE(i.rejected_quantity,0),';') FROM supplier_order_items i JOIN supplier_orders o ON o.id=i.supplier_order_id
 WHERE i.product_id=p.id AND o.warehouse_id=@w AND o.status IN('Draft','Ordered','PartiallyReceived')),
(SELECT group_concat(si.quantity,';') FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE si.product_id=p.id AND s.warehouse_id=@w AND s.status='Posted' AND s.created_at>=@since),
(SELECT group_concat(ri.quantity,';') FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id WHERE ri.product_id=p.id AND r.warehouse_id=@w AND r.created_at>=@since),
(SELECT MIN(s.created_at) FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE si.product_id=p.id AND s.warehouse_id=@w AND s.status='Posted'),
r.supplier_id,COALESCE(r.supplier_code,''),r.method,r.pack_size,r.lead_days,r.target_days,r.minimum_quantity,r.maximum_quantity,r.reorder_point,r.reorder_quantity,r.is_enabled,COALESCE(sp.name,''),COALESCE(sp.is_active,0)
FROM products p LEFT JOIN product_categories g ON g.id=p.category_id LEFT JOIN replenishment_rules r ON r.product_id=p.id LEFT JOIN suppliers sp ON sp.id=r.supplier_id
WHERE p.is_active=1 ORDER BY p.name COLLATE NOCASE, p.id", "@w", options.WarehouseId, "@since", since))
            using (var r = command.ExecuteReader())
                while (r.Read())
                {
                    // Cancellation is checked for every product, so a long plan can stop between
                    // rows; the using blocks dispose the reader and connection.
                    token.ThrowIfCancellationRequested();
                    // Stock sums all movements in the warehouse, while Sold and Returned cover
                    // only the window. CreatedLocal falls back to now when created_at is NULL.
                    // SupplierActive is true only when a supplier row joined and is active.
                    var row = new ReplenishmentPlanRow { ProductId = r.GetInt64(0), InternalCode = r.GetString(1), Sku = r.GetString(2), ProductName = r.GetString(3), UnitName = r.GetString(4), CategoryId = Sql.LongOrNull(r, 5),
                        CategoryName = r.GetString(6), UnitCost = Sql.Dec(r, 7), CreatedLocal = r.IsDBNull(9) ? now : Sql.Time(r, 9).ToLocalTime(), Barcodes = Sql.Text(r, 10), Stock = Sum(Sql.Text(r, 11)),
                        Sold = Sum(Sql.Text(r, 13)), Returned = Sum(Sql.Text(r, 14)), FirstSaleLocal = r.IsDBNull(15) ? (DateTime?)null : Sql.Time(r, 15).ToLocalTime(), SupplierName = r.GetString(27), SupplierActive = r.GetInt64(28) == 1 };
                    // Each open item adds its unreceived amount, floored at zero. For example,
                    // "Ordered=10=4=1" adds 5 to Incoming and "Draft=6=0=0" adds 6 to Drafts;
                    // Ordered and PartiallyReceived both count as incoming.
                    foreach (string open in Sql.Text(r, 12).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] part = open.Split('=');
                        decimal left = Math.Max(0, Sql.Dec(part[1]) - Sql.Dec(part[2]) - Sql.Dec(part[3]));
                        if (part[0] == "Draft") row.Drafts += left; else row.Incoming += left;
                    }
                    decimal minimum = Sql.Dec(r, 8);
                    // method is NOT NULL in the rules table, so NULL here means no rule row
                    // joined. The fallback is a MinMax rule whose minimum and maximum both equal
                    // minimum_stock, with no supplier.
                    row.Rule = r.IsDBNull(18) ? new ReplenishmentRule { ProductId = row.ProductId, Method = "MinMax", MinimumQuantity = minimum, MaximumQuantity = minimum }
                        : new ReplenishmentRule { ProductId = row.ProductId, SupplierId = Sql.LongOrNull(r, 16) ?? 0, SupplierCode = r.GetString(17), Method = r.GetString(18), PackSize = Sql.Dec(r, 19), LeadDays = r.GetInt32(20), TargetDays = r.GetInt32(21),
                            MinimumQuantity = Sql.Dec(r, 22), MaximumQuantity = Sql.Dec(r, 23), ReorderPoint = Sql.Dec(r, 24), ReorderQuantity = Sql.Dec(r, 25), IsEnabled = r.GetInt64(26) == 1 };
                    // Every row is calculated with the same now, so all rows share one moment.
                    ReplenishmentCalculator.Calculate(row, options, now);
                    plan.Rows.Add(row);
                }
            return plan;
        }

        /// <summary>
        /// An empty list sums to 0; "3;-1;2.5" gives 4.5.
        /// </summary>
        static decimal Sum(string values) => values.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Sum(x => Sql.Dec(x));

        /// <summary>
        /// One draft order per supplier from the selected rows. The rows are checked against a fresh
        /// calculation, so a changed price, supplier or stock refuses the whole plan.
        /// </summary>
        public List<long> CreateDraftPlan(ReplenishmentPlan plan, IEnumerable<ReplenishmentPlanRow> selected, Guid operationId, long userId)
        {
            // Flow: replay check, two validations against a fresh plan, then one write transaction
            // that creates the orders and records the operation.
            Demand(userId, "purchases.edit", "створити замовлення");
            var rows = (selected ?? Enumerable.Empty<ReplenishmentPlanRow>()).ToList();
            // The hash covers only product id, order quantity and snapshot key of each selected
            // row, in the order given.
            string hash = Hash(rows.Select(x => new { x.ProductId, x.OrderQuantity, x.SnapshotKey }));
            using (var c = Open())
            {
                // This lookup runs on its own connection before any validation, so a replay
                // returns the stored ids even if the plan has since changed.
                using (var command = Sql.Command(c, null, "SELECT payload_hash,order_ids FROM supplier_order_operations WHERE operation_id=@o", "@o", operationId.ToString("D")))
                using (var r = command.ExecuteReader())
                    if (r.Read())
                    {
                        if (r.GetString(0) != hash) throw new InvalidOperationException("Ця операція вже виконана з іншими даними.");
                        // order_ids was stored comma-joined by the successful first call, so every
                        // part parses as an id.
                        return r.GetString(1).Split(',').Select(x => long.Parse(x, CultureInfo.InvariantCulture)).ToList();
                    }
            }
            // The first check uses the caller's rows as sent; the second, below, uses live rows
            // carrying the caller's quantities, so budget limits are judged on current costs.
            ReplenishmentCalculator.ValidateSelection(rows, plan.Options.Budget);
            // LoadPlan reruns the whole calculation with the same options. A selected product that
            // is missing from it, has a different SnapshotKey or can no longer be ordered fails
            // the whole request before anything is written.
            var fresh = LoadPlan(plan.Options).Rows.ToDictionary(x => x.ProductId);
            foreach (var row in rows)
                if (!fresh.TryGetValue(row.ProductId, out var live) || live.SnapshotKey != row.SnapshotKey || !live.CanOrder)
                    throw new InvalidOperationException("Дані «" + row.ProductName + "» змінилися після розрахунку. Перерахуйте план.");
            // The lambda writes OrderQuantity into the fresh rows themselves; those rows also
            // supply UnitCost for the inserted items.
            ReplenishmentCalculator.ValidateSelection(rows.Select(x => { var live = fresh[x.ProductId]; live.OrderQuantity = x.OrderQuantity; return live; }).ToList(), plan.Options.Budget);
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                string now = Sql.Now();
                var ids = new List<long>();
                // Rows are grouped by SupplierId of the Rule sent by the caller, giving one draft
                // order per distinct value.
                foreach (var supplier in rows.GroupBy(x => x.Rule.SupplierId))
                {
                    // The order is inserted with an empty number that is then set from its id; for
                    // example, id 42 gets the prefix plus "000042". Each order gets a new revision
                    // and stores the operation id.
                    long id = Sql.Insert(c, tx, "INSERT INTO supplier_orders(number,supplier_id,warehouse_id,status,order_date,created_by,created_at,revision,operation_id) VALUES('',@s,@w,'Draft',@d,@u,@at,@r,@o)",
                        "@s", supplier.Key, "@w", plan.Options.WarehouseId, "@d", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "@u", userId, "@at", now, "@r", Guid.NewGuid().ToString("N"), "@o", operationId.ToString("D"));
                    Sql.Execute(c, tx, "UPDATE supplier_orders SET number=@n WHERE id=@id", "@n", "ЗП-" + id.ToString("000000", CultureInfo.InvariantCulture), "@id", id);
                    foreach (var row in supplier)
                        Sql.Execute(c, tx, "INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,unit_cost,supplier_code) VALUES(@o,@p,@q,@cost,@code)",
                            "@o", id, "@p", row.ProductId, "@q", row.OrderQuantity, "@cost", fresh[row.ProductId].UnitCost, "@code", row.Rule.SupplierCode ?? "");
                    Audit(c, tx, userId, "SUPPLIER_ORDER_DRAFT", "SupplierOrder", id, "План поповнення; рядків " + supplier.Count(), now);
                    ids.Add(id);
                }
                // The operation record shares the transaction with the orders, so it exists only
                // if they were committed.
                Sql.Execute(c, tx, "INSERT INTO supplier_order_operations(operation_id,payload_hash,order_ids,created_at) VALUES(@o,@h,@ids,@at)", "@o", operationId.ToString("D"), "@h", hash, "@ids", string.Join(",", ids), "@at", now);
                tx.Commit();
                return ids;
            }
        }

        /// <summary>
        /// Returns the newest orders first, up to limit. The id reader is closed before Read runs
        /// once per id on the same connection.
        /// </summary>
        public List<SupplierOrder> GetOrders(int limit = 500)
        {
            var ids = new List<long>();
            using (var c = Open())
            {
                using (var command = Sql.Command(c, null, "SELECT id FROM supplier_orders ORDER BY id DESC LIMIT @l", "@l", limit))
                using (var r = command.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt64(0));
                return ids.Select(x => Read(c, null, x)).ToList();
            }
        }

        public SupplierOrder GetOrder(long id)
        {
            // Returns null when no order has this id.
            using (var c = Open()) return Read(c, null, id);
        }

        public void SaveOrderDraft(long id, string revision, IEnumerable<SupplierOrderEditLine> lines, DateTime? expectedDate, string comment, User user)
        {
            // Takes an already loaded User rather than an id, so no user lookup happens here.
            PermissionService.Demand(user, "purchases.edit", "редагувати замовлення");
            var items = (lines ?? Enumerable.Empty<SupplierOrderEditLine>()).ToList();
            if (items.Count == 0) throw new InvalidOperationException("Додайте товари.");
            // A product may appear only once per order; duplicates are refused before any database
            // work.
            if (items.Select(x => x.ProductId).Distinct().Count() != items.Count) throw new InvalidOperationException("Товар повторюється в замовленні.");
            // Quantities must be above zero, while a unit cost of zero is allowed in a draft.
            foreach (var line in items) { Quantity(line.Quantity, false, "Кількість"); Cost(line.UnitCost, true); }
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                var order = Read(c, tx, id) ?? throw new InvalidOperationException("Замовлення не знайдено.");
                if (order.Status != "Draft") throw new InvalidOperationException("Редагувати можна тільки чернетку.");
                // Revision check: a null revision compares as empty, and a mismatch means someone
                // saved after this screen loaded.
                if (order.Revision != (revision ?? "")) throw new InvalidOperationException("Замовлення вже змінено. Відкрийте його знову.");
                string now = Sql.Now();
                // All lines are replaced, so item ids change on every save; only drafts reach this
                // point.
                Sql.Execute(c, tx, "DELETE FROM supplier_order_items WHERE supplier_order_id=@id", "@id", id);
                foreach (var line in items)
                    Sql.Execute(c, tx, "INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,unit_cost,supplier_code) VALUES(@o,@p,@q,@cost,@code)", "@o", id, "@p", line.ProductId, "@q", line.Quantity, "@cost", line.UnitCost, "@code", line.SupplierCode ?? "");
                // A null expectedDate clears expected_date, and Read then falls back to
                // order_date. The new revision invalidates other open copies.
                Sql.Execute(c, tx, "UPDATE supplier_orders SET expected_date=@e,comment=@c,revision=@r,updated_at=@at WHERE id=@id", "@e", expectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "@c", comment ?? "", "@r", Guid.NewGuid().ToString("N"), "@at", now, "@id", id);
                Audit(c, tx, user.Id, "SUPPLIER_ORDER_EDITED", "SupplierOrder", id, order.Number + "; рядків " + items.Count, now);
                tx.Commit();
            }
        }

        public void MarkOrdered(long id, DateTime? expectedDate, long userId)
        {
            Demand(userId, "purchases.edit", "підтвердити замовлення");
            // Only a draft can be marked Ordered.
            Status(id, userId, new[] { "Draft" }, "Ordered", expectedDate, "SUPPLIER_ORDER_ORDERED");
        }

        public void CancelOrder(long id, long userId)
        {
            Demand(userId, "purchases.edit", "скасувати замовлення");
            // Draft or Ordered can be cancelled; an order that is already partly received cannot.
            Status(id, userId, new[] { "Draft", "Ordered" }, "Cancelled", null, "SUPPLIER_ORDER_CANCELLED");
        }

        /// <summary>
        /// The read, state check and update run under one write transaction. No revision is
        /// compared here, but the new revision makes any open draft editor stale. A null
        /// expectedDate keeps the stored date through COALESCE. Orders without items are refused.
        /// </summary>
        void Status(long id, long userId, string[] from, string to, DateTime? expectedDate, string action)
        {
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                var order = Read(c, tx, id) ?? throw new InvalidOperationException("Замовлення не знайдено.");
                if (!from.Contains(order.Status)) throw new InvalidOperationException("Неможливо змінити стан замовлення «" + order.Status + "».");
                if (order.Items.Count == 0) throw new InvalidOperationException("У замовленні немає товарів.");
                string now = Sql.Now();
                Sql.Execute(c, tx, "UPDATE supplier_orders SET status=@s,expected_date=COALESCE(@e,expected_date),revision=@r,updated_at=@at WHERE id=@id", "@s", to, "@e", expectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "@r", Guid.NewGuid().ToString("N"), "@at", now, "@id", id);
                Audit(c, tx, userId, action, "SupplierOrder", id, order.Number, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Receives and rejects quantities of an ordered supplier order. Accepted goods become one
        /// posted purchase session (with the automatic settlement when the posting prompt is off);
        /// the same operation id returns the first result, a changed request under it is refused.
        /// </summary>
        public SupplierOrderReceiptResult ReceiveOrder(SupplierOrderReceiptRequest request, User user)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            PermissionService.Demand(user, "purchases.post", "прийняти замовлення");
            var lines = request.Lines ?? new List<SupplierOrderReceiptLine>();
            // The hash fixes order, revision, document fields and each line's item, quantities and
            // cost, in the order sent.
            string hash = Hash(new { request.OrderId, request.Revision, Date = request.DocumentDate.ToString("yyyy-MM-dd"), request.DocumentNumber, request.Comment, Lines = lines.Select(x => new { x.ItemId, x.ReceiveNow, x.RejectNow, x.UnitCost }) });
            // The settings are read before the transaction. When AskForSettlement is off, a
            // positive total gets an automatic payment below.
            bool ask = new PurchasePostingSettingsRepository().AskForSettlement;
            using (var c = Open())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // The lookup is inside the write transaction. A replay returns the stored session
                // (0 when nothing was accepted) and status, with Repeated set.
                using (var command = Sql.Command(c, tx, "SELECT payload_hash,COALESCE(session_id,0),order_status FROM supplier_order_receipts WHERE operation_id=@o", "@o", request.OperationId.ToString("D")))
                using (var r = command.ExecuteReader())
                    if (r.Read())
                    {
                        if (r.GetString(0) != hash) throw new InvalidOperationException("Ця операція вже виконана з іншими даними.");
                        return new SupplierOrderReceiptResult { SessionId = r.GetInt64(1), OrderStatus = r.GetString(2), Repeated = true };
                    }
                var order = Read(c, tx, request.OrderId) ?? throw new InvalidOperationException("Замовлення не знайдено.");
                // Only Ordered or PartiallyReceived orders accept receipts; Draft, Closed and
                // Cancelled are refused.
                if (order.Status != "Ordered" && order.Status != "PartiallyReceived") throw new InvalidOperationException("Приймати можна тільки замовлене.");
                if (order.Revision != (request.Revision ?? "")) throw new InvalidOperationException("Замовлення вже змінено. Відкрийте його знову.");
                // The document date may be today but not later, by the local clock.
                if (request.DocumentDate.Date > DateTime.Today) throw new InvalidOperationException("Дата документа не може бути в майбутньому.");
                // At least one line is required, and each item may appear once.
                if (lines.Count == 0 || lines.Select(x => x.ItemId).Distinct().Count() != lines.Count) throw new InvalidOperationException("Перевірте рядки приймання.");
                foreach (var line in lines)
                {
                    var item = order.Items.SingleOrDefault(x => x.Id == line.ItemId) ?? throw new InvalidOperationException("Рядок не належить замовленню.");
                    Quantity(line.ReceiveNow, true, "Прийнято"); Quantity(line.RejectNow, true, "Відхилено");
                    // Receive plus reject may not exceed the item's RemainingQuantity; if 5
                    // remain, receiving 3 and rejecting 3 is refused.
                    if (line.ReceiveNow + line.RejectNow > item.RemainingQuantity) throw new InvalidOperationException(item.ProductName + ": більше, ніж очікується.");
                    // Cost is checked, and must be above zero, only on lines that receive goods;
                    // reject-only lines are not checked.
                    if (line.ReceiveNow > 0) Cost(line.UnitCost, false);
                }
                // Lines with zero in both fields are allowed if at least one line moves something.
                if (lines.All(x => x.ReceiveNow + x.RejectNow == 0)) throw new InvalidOperationException("Вкажіть прийняту або відхилену кількість.");
                // Any rejection needs a comment, which then goes into the purchase comment and the
                // audit entry.
                if (lines.Any(x => x.RejectNow > 0) && string.IsNullOrWhiteSpace(request.Comment)) throw new InvalidOperationException("Вкажіть причину відхилення в коментарі.");
                string now = Sql.Now();
                long session = 0;
                var accepted = lines.Where(x => x.ReceiveNow > 0).ToList();
                // A receipt that only rejects goods creates no purchase and keeps session at 0.
                if (accepted.Count > 0)
                {
                    // The supplier and every received product must be active at receipt time.
                    if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM suppliers WHERE id=@s AND is_active=1", "@s", order.SupplierId)) == 0) throw new InvalidOperationException("Постачальник неактивний.");
                    foreach (var line in accepted)
                        if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM products WHERE id=@p AND is_active=1", "@p", order.Items.Single(x => x.Id == line.ItemId).ProductId)) == 0)
                            throw new InvalidOperationException("Товар неактивний: " + order.Items.Single(x => x.Id == line.ItemId).ProductName);
                    // The snapshot is taken before any stock movement is written and is handed to
                    // CreatePurchase afterwards.
                    BatchSnapshot before = BatchFlowRepository.Capture(c, tx);
                    // The purchase gets its number from its id after insert, as the session does
                    // below. Its comment starts with the order number.
                    long purchase = Sql.Insert(c, tx, @"INSERT INTO purchases(number,supplier_id,supplier_name,warehouse_id,document_number,document_date,comment,created_by,created_at) VALUES('',@s,@sn,@w,@doc,@date,@c,@u,@at)",
                        "@s", order.SupplierId, "@sn", order.SupplierName, "@w", order.WarehouseId, "@doc", request.DocumentNumber, "@date", request.DocumentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "@c", "Замовлення " + order.Number + (string.IsNullOrWhiteSpace(request.Comment) ? "" : "; " + request.Comment), "@u", user.Id, "@at", now);
                    Sql.Execute(c, tx, "UPDATE purchases SET number=@n WHERE id=@id;", "@n", "PUR-" + purchase.ToString("000000", CultureInfo.InvariantCulture), "@id", purchase);
                    // The session is inserted as Posted with zero totals, which are filled in
                    // after the loop.
                    session = Sql.Insert(c, tx, "INSERT INTO purchase_sessions(purchase_id,number,session_date,status,total_cost,total_retail,created_by,created_at,posted_by,posted_at) VALUES(@p,'',@date,'Posted',0,0,@u,@at,@u,@at)",
                        "@p", purchase, "@date", request.DocumentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "@u", user.Id, "@at", now);
                    Sql.Execute(c, tx, "UPDATE purchase_sessions SET number=@n WHERE id=@id;", "@n", "SES-" + session.ToString("000000", CultureInfo.InvariantCulture), "@id", session);
                    decimal total = 0, retailTotal = 0;
                    foreach (var line in accepted)
                    {
                        var item = order.Items.Single(x => x.Id == line.ItemId);
                        decimal retail = 0; int tax = 0;
                        // If the product row is missing, retail price and tax number stay 0.
                        using (var command = Sql.Command(c, tx, "SELECT retail_price,mini_t400_tax_number FROM products WHERE id=@p", "@p", item.ProductId))
                        using (var r = command.ExecuteReader()) if (r.Read()) { retail = Sql.Dec(r, 0); tax = r.IsDBNull(1) ? 0 : r.GetInt32(1); }
                        // Line totals are rounded to cents away from zero. For example, 3 × 1.2345
                        // = 3.7035 becomes 3.70, and 0.005 becomes 0.01.
                        decimal lineTotal = decimal.Round(line.ReceiveNow * line.UnitCost, 2, MidpointRounding.AwayFromZero);
                        total += lineTotal; retailTotal += decimal.Round(line.ReceiveNow * retail, 2, MidpointRounding.AwayFromZero);
                        Sql.Execute(c, tx, @"INSERT INTO purchase_items(session_id,product_id,quantity,unit_cost,retail_price,line_total,current_retail_price,mini_t400_tax_number) VALUES(@s,@p,@q,@cost,@retail,@total,@retail,@tax)",
                            "@s", session, "@p", item.ProductId, "@q", line.ReceiveNow, "@cost", line.UnitCost, "@retail", retail, "@total", lineTotal, "@tax", tax);
                        Sql.Execute(c, tx, @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at) VALUES(@p,@w,'Purchase',@q,@cost,'PurchaseSession',@s,@u,@at)",
                            "@p", item.ProductId, "@w", order.WarehouseId, "@q", line.ReceiveNow, "@cost", line.UnitCost, "@s", session, "@u", user.Id, "@at", now);
                        // The product's purchase price becomes the latest received cost, and a
                        // price history entry records it with the session.
                        Sql.Execute(c, tx, "UPDATE products SET purchase_price=@cost,updated_at=@at WHERE id=@p", "@cost", line.UnitCost, "@at", now, "@p", item.ProductId);
                        ProductRepository.WritePriceHistory(c, tx, item.ProductId, line.UnitCost, retail, "PurchaseSession", session, user.Id, now);
                    }
                    // Only the cost total passes through ToAccountingMoney; the retail total is
                    // stored as summed.
                    total = PricingRules.ToAccountingMoney(total);
                    Sql.Execute(c, tx, "UPDATE purchase_sessions SET total_cost=@t,total_retail=@r WHERE id=@id", "@t", total, "@r", retailTotal, "@id", session);
                    // The automatic payment is written in the same transaction, so it commits or
                    // rolls back with the posting.
                    if (!ask && total > 0)
                        SupplierRepository.InsertPayment(c, tx, order.SupplierId, session, total, "Other", "Оплачено з іншого джерела під час приймання замовлення " + order.Number + ".", user.Id, 1);
                    Audit(c, tx, user.Id, "PURCHASE_SESSION_POSTED", "PurchaseSession", session, "Замовлення " + order.Number + "; " + total.ToString(CultureInfo.InvariantCulture), now);
                    BatchFlowRepository.CreatePurchase(c, tx, before, session, user.Id, now);
                    // The accounting message is queued inside the transaction, so it exists only
                    // if the posting commits.
                    Infrastructure.Accounting.AccountingOutboxWriter.EnqueuePurchaseSessionPosted(c, tx, session);
                }
                // Counters are raised in the database and in memory, so the status below sees the
                // new amounts. Lines with zero in both fields are skipped.
                foreach (var line in lines.Where(x => x.ReceiveNow + x.RejectNow > 0))
                {
                    var item = order.Items.Single(x => x.Id == line.ItemId);
                    Sql.Execute(c, tx, "UPDATE supplier_order_items SET received_quantity=@r,rejected_quantity=@j WHERE id=@id", "@r", item.ReceivedQuantity + line.ReceiveNow, "@j", item.RejectedQuantity + line.RejectNow, "@id", item.Id);
                    item.ReceivedQuantity += line.ReceiveNow; item.RejectedQuantity += line.RejectNow;
                }
                // An order closes only when every item, including items absent from this request,
                // has nothing remaining.
                string status = order.Items.All(x => x.RemainingQuantity == 0) ? "Closed" : "PartiallyReceived";
                Sql.Execute(c, tx, "UPDATE supplier_orders SET status=@s,revision=@r,updated_at=@at WHERE id=@id", "@s", status, "@r", Guid.NewGuid().ToString("N"), "@at", now, "@id", order.Id);
                // session_id is NULL when nothing was accepted; the replay lookup reads it back as
                // 0.
                Sql.Execute(c, tx, "INSERT INTO supplier_order_receipts(order_id,operation_id,payload_hash,session_id,order_status,user_id,created_at) VALUES(@o,@op,@h,@s,@st,@u,@at)",
                    "@o", order.Id, "@op", request.OperationId.ToString("D"), "@h", hash, "@s", session > 0 ? (object)session : null, "@st", status, "@u", user.Id, "@at", now);
                Audit(c, tx, user.Id, "SUPPLIER_ORDER_RECEIPT", "SupplierOrder", order.Id, "Сесія " + session + "; " + status + "; " + (request.Comment ?? ""), now);
                tx.Commit();
                return new SupplierOrderReceiptResult { SessionId = session, OrderStatus = status };
            }
        }

        /// <summary>A session posted from a supplier order receipt is part of that order and is not unposted on its own.</summary>
        internal static void DemandUnpostSafe(SqliteConnection c, SqliteTransaction tx, long session)
        {
            if (Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='supplier_order_receipts'")) > 0
                && Convert.ToInt64(Sql.Scalar(c, tx, "SELECT COUNT(*) FROM supplier_order_receipts WHERE session_id=@s", "@s", session)) > 0)
                throw new InvalidOperationException("Сесію створено прийманням замовлення постачальнику; окреме розпроведення заблоковане.");
        }

        /// <summary>
        /// Returns null for an unknown id. Missing supplier defaults to 0 and warehouse to 1.
        /// ExpectedDate falls back to order_date. TotalCost sums ordered quantity times cost,
        /// rounded to cents per line, not received amounts.
        /// </summary>
        static SupplierOrder Read(SqliteConnection c, SqliteTransaction tx, long id)
        {
            SupplierOrder order = null;
            using (var command = Sql.Command(c, tx, @"SELECT o.id,COALESCE(o.number,''),COALESCE(o.supplier_id,0),COALESCE(o.warehouse_id,1),COALESCE(o.status,''),COALESCE(o.expected_date,o.order_date),COALESCE(o.comment,''),COALESCE(o.revision,''),COALESCE(s.name,''),COALESCE(w.name,''),o.order_date
FROM supplier_orders o LEFT JOIN suppliers s ON s.id=o.supplier_id LEFT JOIN warehouses w ON w.id=o.warehouse_id WHERE o.id=@id", "@id", id))
            using (var r = command.ExecuteReader())
                if (r.Read()) order = new SupplierOrder { Id = r.GetInt64(0), Number = r.GetString(1), SupplierId = r.GetInt64(2), WarehouseId = r.GetInt64(3), Status = r.GetString(4), ExpectedDate = Date(r, 5), Comment = r.GetString(6),
                    Revision = r.GetString(7), SupplierName = r.GetString(8), WarehouseName = r.GetString(9), OrderDate = Date(r, 10) };
            if (order == null) return null;
            using (var command = Sql.Command(c, tx, @"SELECT i.id,i.product_id,COALESCE(p.internal_code,''),COALESCE(p.name,''),COALESCE(p.unit_name,''),COALESCE(i.supplier_code,''),i.ordered_quantity,i.received_quantity,i.rejected_quantity,i.unit_cost
FROM supplier_order_items i LEFT JOIN products p ON p.id=i.product_id WHERE i.supplier_order_id=@id ORDER BY i.id", "@id", id))
            using (var r = command.ExecuteReader())
                while (r.Read())
                    order.Items.Add(new SupplierOrderItem { Id = r.GetInt64(0), ProductId = r.GetInt64(1), InternalCode = r.GetString(2), ProductName = r.GetString(3), UnitName = r.GetString(4), SupplierCode = r.GetString(5),
                        OrderedQuantity = Sql.Dec(r, 6), ReceivedQuantity = Sql.Dec(r, 7), RejectedQuantity = Sql.Dec(r, 8), UnitCost = Sql.Dec(r, 9) });
            order.TotalCost = order.Items.Sum(x => decimal.Round(x.OrderedQuantity * x.UnitCost, 2, MidpointRounding.AwayFromZero));
            return order;
        }

        /// <summary>
        /// Dates are parsed with the invariant culture and the time part is dropped; NULL or
        /// unparsable text gives today.
        /// </summary>
        static DateTime Date(SqliteDataReader r, int i)
        {
            return !r.IsDBNull(i) && DateTime.TryParse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d.Date : DateTime.Today;
        }
    }
}
