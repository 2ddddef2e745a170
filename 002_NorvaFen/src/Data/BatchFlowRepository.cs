/*
 * Keeps batch stock consistent with sales, purchases and returns while automatic batch accounting
 * is switched on, and lets an active super administrator configure it. The switch needs both the
 * runtime module flag and the stored settings row. Sales are planned first by PlanSale (earliest
 * usable expiry first) and then written by ApplySale. Purchases create one batch per posted line,
 * and returns go back into the batches the original sale drew from. Every writing path captures a
 * snapshot before it changes anything, moves quantities through Change, and ends in Finish, which
 * re-verifies the affected product and warehouse groups against that snapshot and logs batch
 * history.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace NorvaFen.Data
{
    public static class BatchFlowRepository
    {
        /// <summary>
        /// Hook that Finish invokes as its last step, only when the database reports an automated
        /// test context.
        /// </summary>
        internal static Action TestBeforeFinish;
        internal static void EnsureSchema(SqliteConnection c)
        {
            using var a = c.CreateCommand();
            // The settings table holds at most one row because of CHECK(id=1), and the row is
            // seeded as disabled. Quantities are stored as TEXT in invariant-culture decimal form,
            // so they are read back through N and written through D. The return allocation index
            // on (sale_item_id, batch_id) serves ApplyReturn's lookups of quantities already
            // returned per original sale line.
            a.CommandText = @"CREATE TABLE IF NOT EXISTS batch_flow_settings(id INTEGER PRIMARY KEY CHECK(id=1),enabled INTEGER NOT NULL DEFAULT 0);
INSERT OR IGNORE INTO batch_flow_settings(id,enabled)VALUES(1,0);
CREATE TABLE IF NOT EXISTS batch_flow_rules(product_id INTEGER NOT NULL REFERENCES products(id),warehouse_id INTEGER NOT NULL REFERENCES warehouses(id),enabled INTEGER NOT NULL DEFAULT 0,allow_unknown INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(product_id,warehouse_id));
CREATE TABLE IF NOT EXISTS batch_flow_origins(batch_id INTEGER PRIMARY KEY REFERENCES inventory_batches(id),purchase_item_id INTEGER NOT NULL UNIQUE REFERENCES purchase_items(id));
CREATE TABLE IF NOT EXISTS batch_sale_allocations(sale_item_id INTEGER NOT NULL REFERENCES sale_items(id),batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),quantity TEXT NOT NULL,PRIMARY KEY(sale_item_id,batch_id));
CREATE TABLE IF NOT EXISTS batch_return_allocations(return_item_id INTEGER NOT NULL REFERENCES sale_return_items(id),sale_item_id INTEGER NOT NULL REFERENCES sale_items(id),batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),quantity TEXT NOT NULL,PRIMARY KEY(return_item_id,batch_id));
CREATE INDEX IF NOT EXISTS ix_batch_return_original ON batch_return_allocations(sale_item_id,batch_id);
CREATE INDEX IF NOT EXISTS ix_batch_sale_batch ON batch_sale_allocations(batch_id);
CREATE INDEX IF NOT EXISTS ix_batch_return_batch ON batch_return_allocations(batch_id);
CREATE INDEX IF NOT EXISTS ix_inventory_batches_warehouse_product ON inventory_batches(warehouse_id,product_id);"; a.ExecuteNonQuery();
        }
        /// <summary>
        /// Parses any stored value through its invariant string form, which keeps TEXT quantities
        /// exact as decimals. For example, "2.50" becomes 2.50m.
        /// </summary>
        private static decimal N(object x) { return decimal.Parse(Convert.ToString(x, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); }
        private static string D(decimal x) => x.ToString(CultureInfo.InvariantCulture);
        internal static int Exec(SqliteConnection c, SqliteTransaction tx, string sql, params object[] args)
        {
            using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText = sql; for (int i = 0; i < args.Length; i += 2) cm.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value); return cm.ExecuteNonQuery();
        }
        /// <summary>
        /// Both conditions must hold: the BatchExpiry module is active in the runtime, and the
        /// stored settings flag is 1.
        /// </summary>
        private static bool Enabled(SqliteConnection c, SqliteTransaction tx)
        {
            using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText = "SELECT enabled FROM batch_flow_settings WHERE id=1"; return ModuleRuntime.Current.BatchExpiry && Convert.ToInt32(cm.ExecuteScalar()) == 1;
        }
        /// <summary>
        /// A null result tells callers such as CreatePurchase that automation is off and they
        /// should do nothing.
        /// </summary>
        internal static BatchSnapshot Capture(SqliteConnection c, SqliteTransaction tx)
        {
            if (!Enabled(c, tx)) return null; return BatchExpiryRepository.Read(c, tx);
        }
        /// <summary>
        /// Builds a dictionary key from product and warehouse. For example, product 12 in warehouse
        /// 3 gives "12:3".
        /// </summary>
        private static string K(long p, long w) => p + ":" + w;
        /// <summary>
        /// Checks the actor inside the same transaction, so a super admin who is deactivated
        /// concurrently cannot slip through. The reason must be non-blank and at most 1000
        /// characters, and the user row must be both active and super admin.
        /// </summary>
        private static void Root(SqliteConnection c, SqliteTransaction tx, User actor, string reason)
        {
            if (actor == null || string.IsNullOrWhiteSpace(reason) || reason.Length > 1000) throw new InvalidOperationException("Укажіть причину, до 1000 символів.");
            using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText = "SELECT COUNT(*) FROM users WHERE id=@id AND is_active=1 AND is_super_admin=1"; cm.Parameters.AddWithValue("@id", actor.Id);
            if (Convert.ToInt32(cm.ExecuteScalar()) != 1) throw new UnauthorizedAccessException("Автооблік налаштовує лише Головний адміністратор.");
        }
        public static void Configure(User actor, bool enabled, BatchGroup selected, bool control, bool allowUnknown, string reason)
        { ConfigureCore(actor, enabled, selected, control, allowUnknown, reason, null); }
        internal static void ConfigureSnapshot(User actor, bool enabled, BatchGroup selected, bool control, bool allowUnknown, string reason, bool expectedEnabled)
        { ConfigureCore(actor, enabled, selected, control, allowUnknown, reason, expectedEnabled); }
        /// <summary>
        /// Opens its own connection and write transaction, so any exception thrown below disposes
        /// the transaction without committing and leaves every setting unchanged.
        /// </summary>
        private static void ConfigureCore(User actor, bool enabled, BatchGroup selected, bool control, bool allowUnknown, string reason, bool? expectedEnabled)
        {
            using var conn = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(conn);
            Root(conn, tx, actor, reason);
            // Only ConfigureSnapshot supplies expectedEnabled. It rejects the save if the global
            // switch no longer matches what the caller last read.
            if (expectedEnabled.HasValue)
            {
                using var cur = conn.CreateCommand(); cur.Transaction = tx; cur.CommandText = "SELECT enabled FROM batch_flow_settings WHERE id=1"; if ((Convert.ToInt32(cur.ExecuteScalar()) == 1) != expectedEnabled.Value) throw new InvalidOperationException("Налаштування автообліку вже змінилися. Оновіть реєстр та відкрийте налаштування знову; застарілі дані не записано.");
            }
            // A null selected leaves per-product rules untouched and only updates the global
            // switch.
            if (selected != null)
            {
                // The group is re-read inside the transaction, and its Revision must equal the one
                // the caller saw. Any batch change since then aborts the save.
                var g = BatchExpiryRepository.Read(conn, tx).Groups.SingleOrDefault(x => x.ProductId == selected.ProductId && x.WarehouseId == selected.WarehouseId);
                if (g == null || g.Revision != selected.Revision) throw new InvalidOperationException("Партії або склад змінилися. Оновіть реєстр.");
                // FEFO control can only be turned on for a group that is fully reconciled, whose
                // registered batch quantity equals stock, and whose product and warehouse are both
                // active. Turning control off skips these checks.
                if (control && (!g.IsReconciled || g.Registered != g.Stock || !g.ProductActive || !g.WarehouseActive)) throw new InvalidOperationException("Для FEFO звірте всі партії та розподіліть весь залишок активного товару на цьому складі.");
                // INSERT OR REPLACE overwrites the existing rule for the same (product, warehouse)
                // primary key.
                Exec(conn, tx, "INSERT OR REPLACE INTO batch_flow_rules(product_id,warehouse_id,enabled,allow_unknown)VALUES(@p,@w,@on,@unknown)", "@p", g.ProductId, "@w", g.WarehouseId, "@on", control ? 1 : 0, "@unknown", allowUnknown ? 1 : 0);
            }
            // The global switch is written even when it does not change, so every save records its
            // value in the same transaction as the audit row.
            Exec(conn, tx, "UPDATE batch_flow_settings SET enabled=@on WHERE id=1", "@on", enabled ? 1 : 0);
            string details = selected == null ? "правила товарів не змінено" : "склад=" + selected.WarehouseId + "; FEFO=" + control + "; невідомі=" + allowUnknown;
            Exec(conn, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)VALUES(@u,'BATCH_FLOW_SETTINGS','Product',@p,@d,@at)", "@u", actor.Id, "@p", selected?.ProductId, "@d", (enabled ? "Автооблік ON" : "Автооблік OFF") + "; " + details + "; " + reason.Trim(), "@at", DateTime.UtcNow.ToString("o"));
            tx.Commit();
        }
        internal static BatchGroup RuleChanges(BatchGroup selected, bool control, bool allowUnknown)
        {
            // Returns null when the requested flags equal the group's current ones, so
            // ConfigureCore skips writing a rule. For example, a group with FlowControlled=true
            // and AllowUnknown=false, saved with the same values, yields null.
            return selected == null || selected.FlowControlled == control && selected.AllowUnknown == allowUnknown ? null : selected;
        }
        /// <summary>
        /// Computes net outflow per batch id. Sale allocations add, return allocations subtract,
        /// and then the dictionary is passed on so dispatched transfers and write-offs can add to
        /// it. For example, 5 sold and 2 returned from batch 7 gives r[7]=3 before the other
        /// additions. A scope restricts every query to its batches.
        /// </summary>
        internal static Dictionary<long, decimal> SoldByBatch(SqliteConnection c, SqliteTransaction tx, BatchReadScope scope = null)
        {
            var r = new Dictionary<long, decimal>(); foreach (var q in new[] { "batch_sale_allocations", "batch_return_allocations" })
            {
                using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText = "SELECT a.batch_id,a.quantity FROM " + q + " a" + (scope == null ? "" : " JOIN inventory_batches b ON b.id=a.batch_id" + scope.Where("b.")); using var rd = cm.ExecuteReader();
                while (rd.Read()) { long b = rd.GetInt64(0); r[b] = (r.TryGetValue(b, out var v) ? v : 0) + (q == "batch_sale_allocations" ? 1m : -1m) * N(rd["quantity"]); }
            }
            BatchTransferRepository.AddDispatched(c, tx, r, scope);
            InventoryRepository.AddWrittenOff(c, tx, r, scope);
            return r;
        }
        /// <summary>
        /// Item is the purchase line id. Session and Product are copied from that line. Sold is
        /// filled from SoldByBatch.
        /// </summary>
        internal sealed class Origin { public long Item, Session, Product; public decimal Quantity, Cost, Sold; }
        internal static Dictionary<long, Origin> Origins(SqliteConnection c, SqliteTransaction tx, Dictionary<long, decimal> sold = null, BatchReadScope scope = null)
        {
            var r = new Dictionary<long, Origin>();
            using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT o.batch_id,pi.id,pi.session_id,pi.quantity,pi.unit_cost,pi.product_id FROM batch_flow_origins o JOIN purchase_items pi ON pi.id=o.purchase_item_id" + (scope == null ? "" : " JOIN inventory_batches b ON b.id=o.batch_id" + scope.Where("b.")); using var rd = cm.ExecuteReader(); while (rd.Read()) r.Add(rd.GetInt64(0), new Origin { Item = rd.GetInt64(1), Session = rd.GetInt64(2), Quantity = N(rd["quantity"]), Cost = N(rd["unit_cost"]), Product = rd.GetInt64(5) }); }
            // A caller that already holds a sold map can pass it in to avoid a second scan.
            // Batches with no outflow get Sold=0.
            sold = sold ?? SoldByBatch(c, tx, scope); foreach (var x in r) { x.Value.Sold = sold.TryGetValue(x.Key, out var v) ? v : 0m; } return r;
        }
        internal static void PopulateRules(SqliteConnection c, SqliteTransaction tx, BatchSnapshot snapshot)
        {
            // Reads the stored flag directly, without the module check that Enabled applies.
            using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT enabled FROM batch_flow_settings WHERE id=1"; snapshot.AutomationEnabled = Convert.ToInt32(cm.ExecuteScalar()) == 1; }
            var map = snapshot.Groups.ToDictionary(x => K(x.ProductId, x.WarehouseId));
            // Rules for groups absent from the snapshot are ignored. Groups without a rule keep
            // whatever flag values they already had.
            using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT product_id,warehouse_id,enabled,allow_unknown FROM batch_flow_rules"; using var rd = cm.ExecuteReader(); while (rd.Read()) if (map.TryGetValue(K(rd.GetInt64(0), rd.GetInt64(1)), out var g)) { g.FlowControlled = rd.GetInt64(2) == 1; g.AllowUnknown = rd.GetInt64(3) == 1; } }
        }
        /// <summary>
        /// Each line is a tuple of sale item, batch id, and the quantity taken from that batch.
        /// </summary>
        internal sealed class SalePlan { public List<Tuple<SaleItem, long, decimal>> Lines = new List<Tuple<SaleItem, long, decimal>>(); public BatchSnapshot Before; public BatchReadScope Scope; }
        /// <summary>
        /// Only plans allocations and writes nothing. It returns null when automation is off or
        /// none of the sold products is FEFO-controlled in this warehouse, so the sale proceeds
        /// without batch allocation.
        /// </summary>
        internal static SalePlan PlanSale(SqliteConnection c, SqliteTransaction tx, IEnumerable<SaleItem> items, long warehouse)
        {
            if (!Enabled(c, tx)) return null;
            var itemProducts = new HashSet<long>(items.Select(x => x.ProductId)); var controlled = new HashSet<long>();
            using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT product_id FROM batch_flow_rules WHERE warehouse_id=@w AND enabled=1"; cm.Parameters.AddWithValue("@w", warehouse); using var rd = cm.ExecuteReader(); while (rd.Read()) if (itemProducts.Contains(rd.GetInt64(0))) controlled.Add(rd.GetInt64(0)); }
            if (controlled.Count == 0) return null;
            var scope = new BatchReadScope(warehouse, controlled);
            // The snapshot is limited to the controlled products in this warehouse, and Finish
            // reuses the same scope later.
            var before = BatchExpiryRepository.Read(c, tx, scope: scope);
            var plan = new SalePlan { Before = before, Scope = scope };
            foreach (var product in items.GroupBy(x => x.ProductId).Where(x => controlled.Contains(x.Key)))
            {
                var g = before.Groups.SingleOrDefault(x => x.ProductId == product.Key && x.WarehouseId == warehouse);
                // A product can have a rule yet be missing or uncontrolled in the freshly read
                // snapshot, and that case blocks the sale.
                if (g == null || !g.FlowControlled) throw new InvalidOperationException("FEFO: дані контрольованого товару недоступні. Оновіть дані та звірте партії. Чек не проведено.");
                if (!g.ProductActive || !g.WarehouseActive) throw new InvalidOperationException("FEFO: товар «" + g.ProductName + "» або його склад неактивні. Чек не проведено.");
                if (!g.IsReconciled || g.Registered != g.Stock) throw new InvalidOperationException("FEFO: потрібна повна актуальна звірка партій товару «" + g.ProductName + "». Чек не проведено.");
                // A batch is usable if it has positive quantity and expires today or later. An
                // unknown expiry counts only if the group allows it. Unknown expiries sort last
                // via DateTime.MaxValue, and ties break by batch id.
                var avail = g.Active.Where(x => x.Quantity > 0 && (x.ExpiryDate.HasValue && x.ExpiryDate.Value.Date >= DateTime.Today || !x.ExpiryDate.HasValue && g.AllowUnknown)).OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue).ThenBy(x => x.Id).ToList();
                // The remaining quantity is shared by all sale lines of the same product, so two
                // lines cannot draw the same units. For example, with batch A (3 left, earlier
                // expiry) and batch B (5 left), a line of 4 takes A:3 and B:1, and a following
                // line of 2 takes B:2.
                var left = avail.ToDictionary(x => x.Id, x => x.Quantity);
                foreach (var sale in product)
                {
                    decimal need = sale.Quantity; if (need <= 0) throw new InvalidOperationException("FEFO: кількість продажу має бути додатною.");
                    foreach (var b in avail)
                    {
                        decimal take = Math.Min(need, left[b.Id]); if (take <= 0) continue;
                        plan.Lines.Add(Tuple.Create(sale, b.Id, take)); left[b.Id] -= take; need -= take;
                        if (need == 0) break;
                    }
                    // A shortfall aborts the whole plan, even when the product has stock that is
                    // expired, of unknown expiry without permission, or not assigned to any batch.
                    if (need > 0) throw new InvalidOperationException("FEFO: недостатньо придатних партій товару «" + g.ProductName + "». Прострочені, невідомі без дозволу й нерозподілені залишки не використовуються. Чек не проведено.");
                }
            }
            return plan;
        }
        internal static void ApplySale(SqliteConnection c, SqliteTransaction tx, SalePlan plan, long sale, long user, string now)
        {
            // A null or empty plan means the sale needs no batch handling.
            if (plan == null || plan.Lines.Count == 0) return; var changed = new HashSet<long>();
            // Each allocation row is written before its batch is decremented. Change refuses to
            // drive the batch below zero, which guards against stock moving between planning and
            // applying.
            foreach (var line in plan.Lines) { Exec(c, tx, "INSERT INTO batch_sale_allocations(sale_item_id,batch_id,quantity)VALUES(@item,@b,@qty)", "@item", line.Item1.Id, "@b", line.Item2, "@qty", D(line.Item3)); Change(c, tx, line.Item2, -line.Item3, now); changed.Add(line.Item2); }
            Finish(c, tx, plan.Before, changed, "Продаж FEFO", "Чек #" + sale + "; рядки " + string.Join(",", plan.Lines.Select(x => x.Item1.Id).Distinct()) + "; найближчий придатний термін", user, now, plan.Scope);
        }
        /// <summary>
        /// A null snapshot means Capture found automation disabled.
        /// </summary>
        internal static void CreatePurchase(SqliteConnection c, SqliteTransaction tx, BatchSnapshot before, long session, long user, string now)
        {
            if (before == null) return; var changed = new HashSet<long>(); var items = new List<object[]>();
            // Lines that already have an origin link are excluded, so running this again for the
            // same posted session creates no duplicate batches. The rows are buffered before any
            // insert so the reader is closed first.
            using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT pi.id,pi.product_id,p.warehouse_id,pi.quantity,pi.unit_cost,p.supplier_id,ps.number FROM purchase_items pi JOIN purchase_sessions ps ON ps.id=pi.session_id JOIN purchases p ON p.id=ps.purchase_id WHERE ps.id=@id AND ps.status='Posted' AND NOT EXISTS(SELECT 1 FROM batch_flow_origins o WHERE o.purchase_item_id=pi.id)"; cm.Parameters.AddWithValue("@id", session); using var rd = cm.ExecuteReader(); while (rd.Read()) items.Add(new object[] { rd[0], rd[1], rd[2], rd[3], rd[4], rd[5], rd[6] }); }
            foreach (var row in items)
            {
                // Any non-positive line aborts the whole purchase transaction.
                if (N(row[3]) <= 0) throw new InvalidOperationException("Партія закупівлі має додатну кількість.");
                // Each batch starts with an empty expiry date and a number built as session
                // number, " / ", then line id. It is then given a non-legacy control row and an
                // origin link to its purchase line.
                using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText = "INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at)VALUES(@p,@w,@n,'',@qty,@cost,@s,@session,@comment,@u,@at,@at);SELECT last_insert_rowid();"; cm.Parameters.AddWithValue("@p", row[1]); cm.Parameters.AddWithValue("@w", row[2]); cm.Parameters.AddWithValue("@n", row[6] + " / " + row[0]); cm.Parameters.AddWithValue("@qty", Convert.ToString(row[3], CultureInfo.InvariantCulture)); cm.Parameters.AddWithValue("@cost", Convert.ToString(row[4], CultureInfo.InvariantCulture)); cm.Parameters.AddWithValue("@s", row[5]); cm.Parameters.AddWithValue("@session", session); cm.Parameters.AddWithValue("@comment", "Автоматично з рядка закупівлі. Термін перевірте фізично."); cm.Parameters.AddWithValue("@u", user); cm.Parameters.AddWithValue("@at", now); long b = Convert.ToInt64(cm.ExecuteScalar()); Exec(c, tx, "INSERT INTO inventory_batch_control(batch_id,legacy)VALUES(@b,0)", "@b", b); Exec(c, tx, "INSERT INTO batch_flow_origins(batch_id,purchase_item_id)VALUES(@b,@i)", "@b", b, "@i", row[0]); changed.Add(b);
            }
            Finish(c, tx, before, changed, "Закупівля: створено партію", "Сесія #" + session + "; термін невідомий до фізичної перевірки", user, now);
        }
        /// <summary>
        /// Reads a full snapshot as soon as any returned sale line is found to have FEFO
        /// allocations. When no line has allocations, it returns null and ApplyReturn does nothing.
        /// </summary>
        internal static BatchSnapshot BeforeReturn(SqliteConnection c, SqliteTransaction tx, IEnumerable<SaleReturnItem> items)
        {
            foreach (var it in items) { using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText = "SELECT COUNT(*) FROM batch_sale_allocations WHERE sale_item_id=@i"; cm.Parameters.AddWithValue("@i", it.SaleItemId); if (Convert.ToInt32(cm.ExecuteScalar()) > 0) return BatchExpiryRepository.Read(c, tx); }
            return null;
        }
        internal static void ApplyReturn(SqliteConnection c, SqliteTransaction tx, BatchSnapshot before, IEnumerable<SaleReturnItem> items, long document, long user, string now)
        {
            if (before == null) return; var changed = new HashSet<long>();
            foreach (var row in items)
            {
                var originals = new List<Tuple<long, decimal>>();
                // The original allocations are ordered by batch id, which sets the order in which
                // the return fills them back up.
                using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT batch_id,quantity FROM batch_sale_allocations WHERE sale_item_id=@i ORDER BY batch_id"; cm.Parameters.AddWithValue("@i", row.SaleItemId); using var rd = cm.ExecuteReader(); while (rd.Read()) originals.Add(Tuple.Create(rd.GetInt64(0), N(rd["quantity"]))); }
                if (originals.Count == 0) continue;
                // Sums what earlier returns have already put back into each batch for this sale
                // line.
                var used = new Dictionary<long, decimal>(); using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT batch_id,quantity FROM batch_return_allocations WHERE sale_item_id=@i"; cm.Parameters.AddWithValue("@i", row.SaleItemId); using var rd = cm.ExecuteReader(); while (rd.Read()) { long b = rd.GetInt64(0); used[b] = (used.TryGetValue(b, out var v) ? v : 0) + N(rd["quantity"]); } }
                decimal need = row.Quantity;
                // Each batch can take back at most its original allocation minus prior returns.
                // For example, with allocations 3:2 and 5:4, and 1 already returned to batch 3, a
                // return of 3 puts 1 into batch 3 and 2 into batch 5. A batch that receives stock
                // is unarchived.
                foreach (var tuple in originals) { decimal q = Math.Min(need, tuple.Item2 - (used.TryGetValue(tuple.Item1, out var v) ? v : 0)); if (q <= 0) continue; Exec(c, tx, "INSERT INTO batch_return_allocations(return_item_id,sale_item_id,batch_id,quantity)VALUES(@r,@s,@b,@q)", "@r", row.Id, "@s", row.SaleItemId, "@b", tuple.Item1, "@q", D(q)); Change(c, tx, tuple.Item1, q, now); Exec(c, tx, "UPDATE inventory_batch_control SET archived=0 WHERE batch_id=@b", "@b", tuple.Item1); changed.Add(tuple.Item1); need -= q; if (need == 0) break; }
                // The whole return fails if the sale line's remaining unreturned allocation cannot
                // cover it.
                if (need > 0) throw new InvalidOperationException("Повернення перевищує незворотний історичний розподіл партій початкового чека.");
            }
            Finish(c, tx, before, changed, "Повернення в початкові партії", "Повернення #" + document + "; рядки початкового чека " + string.Join(",", items.Select(x => x.SaleItemId)) + "; фізичний термін потрібно перевірити", user, now);
        }
        /// <summary>
        /// Reads the current quantity, applies the delta, and bumps the batch's control revision.
        /// The revision change is what invalidates snapshots held by ConfigureCore callers.
        /// </summary>
        internal static void Change(SqliteConnection c, SqliteTransaction tx, long batch, decimal delta, string now)
        {
            decimal q; using (var cm = c.CreateCommand()) { cm.Transaction = tx; cm.CommandText = "SELECT quantity FROM inventory_batches WHERE id=@b"; cm.Parameters.AddWithValue("@b", batch); q = N(cm.ExecuteScalar()); }
            // A result of exactly zero is allowed. Only a negative result is rejected.
            if (q + delta < 0) throw new InvalidOperationException("Недостатній залишок партії.");
            Exec(c, tx, "UPDATE inventory_batches SET quantity=@q,updated_at=@at WHERE id=@b", "@q", D(q + delta), "@at", now, "@b", batch);
            Exec(c, tx, "UPDATE inventory_batch_control SET revision=revision+1 WHERE batch_id=@b", "@b", batch);
        }
        internal static void Finish(SqliteConnection c, SqliteTransaction tx, BatchSnapshot before, HashSet<long> changed, string action, string reason, long user, string now, BatchReadScope scope = null)
        {
            // With no changed batches, nothing is verified or logged, and the test hook does not
            // run.
            if (changed.Count == 0) return;
            // Only groups containing at least one changed batch are re-read and re-verified.
            foreach (var g in BatchExpiryRepository.Read(c, tx, scope: scope).Groups.Where(x => x.Entries.Any(b => changed.Contains(b.Id))))
            {
                var pre = before.Groups.SingleOrDefault(x => x.ProductId == g.ProductId && x.WarehouseId == g.WarehouseId);
                // The new state is proven only if the group was reconciled and balanced before the
                // change (or did not exist yet), and after the change has non-negative stock,
                // equal registered and stock quantities, and only source-valid, non-negative
                // active batches.
                bool valid = (pre == null || pre.IsReconciled && pre.Registered == pre.Stock) && g.Stock >= 0 && g.Registered == g.Stock && g.Active.All(x => x.SourceValid && x.Quantity >= 0);
                // The proof covers every non-archived batch of the group, not just the changed
                // ones. If verification fails, the stock revision is not written and verified_at
                // becomes NULL.
                Exec(c, tx, "UPDATE inventory_batch_control SET verified_revision=@proof,verified_at=@at WHERE batch_id IN(SELECT id FROM inventory_batches WHERE product_id=@p AND warehouse_id=@w) AND archived=0", "@proof", valid ? g.StockRevision : (object)"", "@at", valid ? (object)now : DBNull.Value, "@p", g.ProductId, "@w", g.WarehouseId);
                // History entries are written only for the changed batches.
                foreach (var b in g.Entries.Where(x => changed.Contains(x.Id))) { b.VerifiedRevision = valid ? g.StockRevision : ""; b.VerifiedAt = valid ? (DateTime?)DateTime.UtcNow : null; BatchExpiryRepository.History(c, tx, b, action, reason, user, now); }
            }
            if (Database.IsAutomatedTestContext) TestBeforeFinish?.Invoke();
        }

        /// <summary>
        /// Unposting a purchase session is refused when write-offs, automatic lots, dispatched
        /// transfers or a supplier order receipt depend on it.
        /// </summary>
        internal static void DemandUnpostSafe(SqliteConnection c, SqliteTransaction tx, long session)
        {
            InventoryRepository.DemandWriteOffUnpostSafe(c, tx, session);
            ReplenishmentRepository.DemandUnpostSafe(c, tx, session);
            // Write-off and replenishment dependencies are checked before the batch dependencies.
            // Each check throws on the first dependency it finds.
            DemandUnpostSafeExisting(c, tx, session);
        }

        private static void DemandUnpostSafeExisting(SqliteConnection c, SqliteTransaction tx, long session)
        {
            // Counts both the automatic batches created from this session's lines and the
            // dispatched transfer allocations rooted in this session. Any nonzero total blocks
            // unposting.
            using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText =
                "SELECT (SELECT COUNT(*) FROM batch_flow_origins o JOIN purchase_items pi ON pi.id=o.purchase_item_id WHERE pi.session_id=@s)+(SELECT COUNT(*) FROM batch_transfer_allocations WHERE root_session_id=@s AND dispatched=1)";
            cm.Parameters.AddWithValue("@s", session);
            if (Convert.ToInt32(cm.ExecuteScalar()) > 0) throw new InvalidOperationException("Сесія має автоматичні або переміщені партії та історію. Окреме розпроведення заблоковане, щоб не пошкодити партійний облік.");
        }
    }
}
