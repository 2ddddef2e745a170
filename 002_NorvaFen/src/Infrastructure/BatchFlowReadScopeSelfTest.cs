/*
 * Runs an end-to-end check, only in the automated test context, that reading batch data for a
 * limited set of products and one warehouse gives the same results as the full snapshot. Run
 * builds its own products, a second warehouse, stock movements, manual batches and a posted
 * purchase, then reconciles them and turns on flow control. It then compares scoped and full
 * reads, plans and posts a sale, and posts a partial return. It also checks that inactive items
 * are blocked, that stale settings snapshots are rejected without writing anything, and that
 * foreign keys stay valid. Every assertion goes through Check, which throws on the first failure.
 * The finally block restores the warehouse, the automation setting and the module flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>Isolated QA proof that scoped reads equal the full snapshot's golden domains.</summary>
    internal static class BatchFlowReadScopeSelfTest
    {
        /// <summary>
        /// Counts every Check made by the last Run, and a failing check is counted too. A run that
        /// returns without throwing has passed all of them.
        /// </summary>
        public static int Checks { get; private set; }

        public static void Run()
        {
            // The run inserts rows and changes global batch settings, so it refuses to run against
            // anything but the isolated test database.
            if (!Database.IsAutomatedTestContext)
            {
                throw new InvalidOperationException("Only isolated batch scope QA.");
            }
            Checks = 0;
            User root = new UserRepository().GetById(1);
            BatchExpiryRepository repository = new BatchExpiryRepository();
            // The module flag and the automation setting are captured before any change, so the
            // finally block can put both back.
            var originalModules = ModuleRuntime.Current.BatchExpiry;
            bool previous = repository.Load(root).AutomationEnabled;
            ModuleRuntime.Current.BatchExpiry = true;
            try
            {
                // Automation is switched on with a null product rule, so no product rule is saved
                // yet.
                BatchFlowRepository.Configure(root, true, null, false, false,
                    "Ізольований QA читання партій");

                // Three products are set up: one whose batches are entered by hand, one whose
                // batches come from a purchase, and one that is sold without batches.
                long manual = Product("98953");
                long supplied = Product("98954");
                long ordinary = Product("98955");
                long secondWarehouse = Insert(
                    "INSERT INTO warehouses(store_id,name,is_active,created_at) " +
                    "VALUES(1,'QA scope',1,'2026-01-01'); SELECT last_insert_rowid();");
                // Stock is manual 4 and ordinary 5 in warehouse 1, and manual 3 in the second
                // warehouse. The hand-entered batches below match these amounts exactly.
                Stock(manual, 1, 4.000M);
                Stock(manual, secondWarehouse, 3.000M);
                Stock(ordinary, 1, 5.000M);
                AddBatch(repository, root, manual, 1, 4.000M);
                AddBatch(repository, root, manual, secondWarehouse, 3.000M);

                PurchaseRepository purchases = new PurchaseRepository();
                long purchase = purchases.CreatePurchase(new Purchase
                {
                    WarehouseId = 1,
                    SupplierName = "Scope QA",
                    DocumentDate = DateTime.Today
                }, root.Id);
                long session = purchases.CreateDraftSession(purchase, root.Id);
                // Two purchase lines of 2 units each at different costs give the supplied product
                // 4 units in two source entries.
                decimal[] costs = { 8.25M, 10.125M };
                PurchaseSession draft = purchases.GetSessionById(session);
                foreach (decimal cost in costs)
                {
                    draft.Items.Add(new PurchaseItem
                    {
                        ProductId = supplied,
                        InternalCode = "98954",
                        ProductName = "Scope QA",
                        UnitName = "шт",
                        Quantity = 2,
                        UnitCost = cost,
                        RetailPrice = 100,
                        CurrentRetailPrice = 100,
                        MarkupPercent = 30,
                        MiniT400TaxNumber = 2
                    });
                }
                purchases.SaveDraftSession(draft, root.Id);
                purchases.PostSession(session, root.Id);
                // The group is reloaded on each pass, so each save sends the revision current at
                // that moment and not one read before the loop.
                foreach (BatchEntry entry in Group(repository, root, supplied).Entries)
                {
                    repository.Save(new BatchSaveRequest
                    {
                        Id = entry.Id,
                        ProductId = supplied,
                        WarehouseId = 1,
                        GroupRevision = Group(repository, root, supplied).Revision,
                        PurchaseSessionId = session,
                        BatchNumber = entry.BatchNumber,
                        Quantity = entry.Quantity,
                        ExpiryDate = DateTime.Today.AddDays(5),
                        Reason = "Перевірений фізичний термін QA"
                    }, root);
                }
                // Both batch products are reconciled in warehouse 1 and then put under flow
                // control, so the later checks start from verified groups.
                foreach (long product in new[] { manual, supplied })
                {
                    BatchGroup group = Group(repository, root, product);
                    repository.Reconcile(product, 1, group.Revision,
                        "Повна звірка QA", root);
                    BatchFlowRepository.Configure(root, true, Group(repository, root, product),
                        true, false, "Контроль QA");
                }

                // The scope lists the manual product twice. CompareReads still expects exactly two
                // groups, so a duplicate id must not produce a duplicate group.
                BatchReadScope scope = new BatchReadScope(1,
                    new[] { supplied, manual, manual });
                CompareReads(scope, manual, supplied);
                using (SqliteConnection connection = Database.OpenConnection())
                using (SqliteTransaction transaction = connection.BeginTransaction(true))
                {
                    // The plan is built inside its own transaction for one unit each of the three
                    // products.
                    SaleItem[] items = { Item(manual, 1), Item(supplied, 1), Item(ordinary, 1) };
                    BatchFlowRepository.SalePlan plan = BatchFlowRepository.PlanSale(
                        connection, transaction, items, 1);
                    // Only the two batch products in warehouse 1 should appear in the plan. The
                    // ordinary product and the second warehouse's group must stay out.
                    Check(plan.Before.Groups.Count == 2 &&
                        plan.Before.Groups.All(g => g.ProductId != ordinary),
                        "FEFO plan excludes ordinary goods and other warehouses");
                    Check(plan.Lines.Count == 2, "Both controlled products are planned, normal sale stays outside FEFO");
                    // An empty product list must return no groups. It must not be taken as "no
                    // filter".
                    Check(BatchExpiryRepository.Read(connection, transaction,
                        CancellationToken.None, new BatchReadScope(1, new long[0])).Groups.Count == 0,
                        "Empty scope cannot fall back to entire catalog");
                    bool cancelled = false;
                    try
                    {
                        // A token that is already cancelled must make the scoped read throw
                        // OperationCanceledException.
                        BatchExpiryRepository.Read(connection, transaction,
                            new CancellationToken(true), scope);
                    }
                    catch (OperationCanceledException) { cancelled = true; }
                    Check(cancelled, "Scoped read honours cancellation");
                    transaction.Commit();
                }

                SaleRepository sales = new SaleRepository();
                // One unit of each product is sold, so the expected stock is manual 4→3, supplied
                // 4→3 and ordinary 5→4.
                Sale sale = Sale(manual, supplied, ordinary);
                sales.PostSale(sale, root.Id);
                Check(Group(repository, root, manual).Stock == 3.000M &&
                    Group(repository, root, supplied).Stock == 3.000M &&
                    Group(repository, root, ordinary).Stock == 4.000M,
                    "Mixed receipt posts stock only once");
                Check(Group(repository, root, manual).IsReconciled &&
                    Group(repository, root, supplied).IsReconciled,
                    "Scoped finalization preserves full verification");
                // Items[2] is the ordinary product's line, the third in the order passed to Sale,
                // and it must have no batch allocation rows.
                Check(Number("SELECT COUNT(*) FROM batch_sale_allocations WHERE sale_item_id=" +
                    sale.Items[2].Id.ToString()) == 0M, "Ordinary sale has no invented allocation");
                // The manual product's group in the second warehouse keeps its 3 units, because
                // the sale only touched warehouse 1.
                Check(repository.Load(root).Groups.Single(g => g.ProductId == manual &&
                    g.WarehouseId == secondWarehouse).Stock == 3.000M,
                    "Other warehouse untouched");

                ReturnRepository returns = new ReturnRepository();
                SaleReturnItem candidate = returns.GetReturnableItems(sale.Id)
                    .Single(r => r.ProductId == supplied);
                // Half a unit of the supplied product is returned, and the card refund of 50 is
                // 0.5 × 100.
                candidate.Quantity = 0.5M;
                returns.PostReturn(new SaleReturn
                {
                    SaleId = sale.Id,
                    WarehouseId = 1,
                    CashRegisterId = 1,
                    Items = new List<SaleReturnItem> { candidate },
                    Payments = new List<ReturnPayment>
                    {
                        new ReturnPayment { PaymentType = "Card", Amount = 50 }
                    }
                }, root.Id, false);
                CompareReads(scope, manual, supplied);
                // Registered goes from 3 after the sale back to 3.5, the sold unit minus the half
                // returned, and the group stays reconciled.
                Check(Group(repository, root, supplied).IsReconciled &&
                    Group(repository, root, supplied).Registered == 3.5M,
                    "Historical return remains valid after scoped sale");

                // Each rejection is bracketed by Fingerprint reads to prove nothing was written.
                // The deactivated product or warehouse is turned back on straight afterwards.
                Execute("UPDATE products SET is_active=0 WHERE id=" + manual.ToString());
                string before = Fingerprint();
                Reject(() => sales.PostSale(Sale(manual), root.Id), "Inactive controlled product blocked even from stale cart");
                Check(before == Fingerprint(), "Inactive product rejection leaves ledgers unchanged");
                Execute("UPDATE products SET is_active=1 WHERE id=" + manual.ToString());
                Execute("UPDATE warehouses SET is_active=0 WHERE id=1");
                before = Fingerprint();
                Reject(() => sales.PostSale(Sale(manual), root.Id), "Inactive controlled warehouse blocked");
                Check(before == Fingerprint(), "Inactive warehouse rejection leaves ledgers unchanged");
                Execute("UPDATE warehouses SET is_active=1 WHERE id=1");

                // The stale group is captured before a raw movement of 1 unit that bypasses batch
                // handling, and that movement must clear the reconciled flag.
                BatchGroup stale = Group(repository, root, manual);
                Stock(manual, 1, 1.000M);
                Check(!Group(repository, root, manual).IsReconciled,
                    "Unsupported movement invalidates physical verification");
                // Global-only changes pass null product rules.
                BatchGroup changedRule = BatchFlowRepository.RuleChanges(stale,
                    stale.FlowControlled, stale.AllowUnknown);
                Check(changedRule == null,
                    "Global-only toggle does not re-save stale product rule");
                // Automation is turned off with no product rule. This must succeed even though the
                // group is no longer reconciled, and the product keeps its flow-control setting.
                BatchFlowRepository.ConfigureSnapshot(root, false,
                    changedRule, true, false,
                    "OFF без зміни товару", true);
                Check(!repository.Load(root).AutomationEnabled &&
                    Group(repository, root, manual).FlowControlled,
                    "OFF succeeds without reconciliation and preserves product preference");
                before = Fingerprint();
                // Turning automation back on through this stale global snapshot must throw and
                // leave the policy, the ledgers and the audit rows unchanged.
                Reject(() => BatchFlowRepository.ConfigureSnapshot(root, true,
                    null, false, false, "Застарілий загальний перемикач", true),
                    "Stale global snapshot cannot silently re-enable automation");
                Check(!repository.Load(root).AutomationEnabled && before == Fingerprint(),
                    "Concurrent global change leaves policy and audit unchanged");
                Check(Number("SELECT COUNT(*) FROM audit_log WHERE action='BATCH_FLOW_SETTINGS' " +
                    "AND details LIKE '%правила товарів не змінено%'") > 0M,
                    "Global-only audit does not claim a product rule was changed");
                // When the flags differ from the group's own values, RuleChanges hands back the
                // same group instance, so its stale revision is checked when it is saved.
                Check((object)BatchFlowRepository.RuleChanges(stale, false, false) == (object)stale &&
                    (object)BatchFlowRepository.RuleChanges(stale, true, true) == (object)stale,
                    "Explicit product changes still use the revision guard");
                before = Fingerprint();
                // Saving a rule from the stale group must fail as a whole: automation stays off
                // and the fingerprint does not move.
                Reject(() => BatchFlowRepository.Configure(root, true,
                    BatchFlowRepository.RuleChanges(stale, true, true), true, true,
                    "Застаріле правило"), "Stale product edit cannot re-enable global policy");
                Check(!repository.Load(root).AutomationEnabled && before == Fingerprint(),
                    "Rejected settings change is atomic");
                Check(Number("SELECT COUNT(*) FROM pragma_foreign_key_check") == 0M,
                    "Foreign keys valid");
            }
            finally
            {
                // Warehouse 1 is reactivated here as well, in case a check failed while it was
                // inactive.
                Execute("UPDATE warehouses SET is_active=1 WHERE id=1");
                BatchFlowRepository.Configure(root, previous, null, false, false,
                    "Завершення ізольованого scope QA");
                ModuleRuntime.Current.BatchExpiry = originalModules;
            }
        }

        /// <summary>
        /// The full read (null scope) and the scoped read share one transaction, so both see the
        /// same data. The comparison covers groups, entries, sold quantities and origins.
        /// </summary>
        static void CompareReads(BatchReadScope scope, params long[] products)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction transaction = connection.BeginTransaction(true))
            {
                BatchSnapshot full = BatchExpiryRepository.Read(connection, transaction,
                    CancellationToken.None, null);
                BatchSnapshot limited = BatchExpiryRepository.Read(connection, transaction,
                    CancellationToken.None, scope);
                Check(limited.Groups.Count == products.Length &&
                    limited.Groups.All(g => g.WarehouseId == 1 &&
                        products.Contains(g.ProductId)),
                    "Scoped snapshot contains exactly intended groups");
                foreach (BatchGroup group in limited.Groups)
                {
                    // Single throws if the full snapshot lacks the scoped group or holds it twice,
                    // so that also fails the run.
                    BatchGroup expected = full.Groups.Single(x =>
                        x.ProductId == group.ProductId && x.WarehouseId == group.WarehouseId);
                    Check(group.Revision == expected.Revision &&
                        group.StockRevision == expected.StockRevision &&
                        group.Stock == expected.Stock && group.Registered == expected.Registered &&
                        group.IsReconciled == expected.IsReconciled,
                        "Full/scoped stock and optimistic proofs identical");
                    // Entries are matched one way only: each scoped entry must have an identical
                    // entry in the full snapshot.
                    Check(group.Entries.All(x => expected.Entries
                        .Any(f => f.Id == x.Id && f.SourceRevision == x.SourceRevision &&
                            f.SourceValid == x.SourceValid && f.ConsumedQuantity == x.ConsumedQuantity &&
                            f.UnitCost == x.UnitCost)),
                        "Source-row costs and net consumed amounts identical");
                }
                // These ids are the batch entries in scope, and they are used to cut the full
                // results down to the same batches.
                HashSet<long> ids = new HashSet<long>(limited.Groups.SelectMany(g => g.Entries).Select(x => x.Id));
                Dictionary<long, decimal> soldScoped = BatchFlowRepository.SoldByBatch(connection, transaction, scope);
                Dictionary<long, decimal> soldFull = BatchFlowRepository.SoldByBatch(connection, transaction, null);
                // The scoped sold map must use only in-scope ids, have as many keys as the full
                // map restricted to those ids, and match every value.
                Check(soldScoped.Keys.All(ids.Contains) &&
                    soldFull.Where(x => ids.Contains(x.Key)).Count() == soldScoped.Count &&
                    soldScoped.All(x => soldFull[x.Key] == x.Value),
                    "Scoped sale/return quantities neither omit nor include unrelated batches");
                // Each side's Origins call gets its own sold map, and the sold amounts and costs
                // must then agree for every scoped id.
                Dictionary<long, BatchFlowRepository.Origin> originsScoped =
                    BatchFlowRepository.Origins(connection, transaction, soldScoped, scope);
                Dictionary<long, BatchFlowRepository.Origin> originsFull =
                    BatchFlowRepository.Origins(connection, transaction, soldFull, null);
                Check(originsScoped.Keys.All(ids.Contains) &&
                    originsFull.Where(x => ids.Contains(x.Key)).Count() == originsScoped.Count &&
                    originsScoped.All(x => originsFull[x.Key].Sold == x.Value.Sold &&
                        originsFull[x.Key].Cost == x.Value.Cost),
                    "Scoped origins identical to complete origin history");
                transaction.Commit();
            }
        }

        /// <summary>
        /// Only warehouse 1 is searched, and Single throws if the product has no group there or has
        /// more than one.
        /// </summary>
        static BatchGroup Group(BatchExpiryRepository repository, User root, long product)
        {
            return repository.Load(root).Groups.Single(g => g.ProductId == product && g.WarehouseId == 1);
        }
        static long Product(string code)
        {
            // The id comes from last_insert_rowid in the same command, so it is the row just
            // inserted.
            return Insert("INSERT INTO products(internal_code,name,unit_name,purchase_price," +
                "retail_price,is_active,created_at,updated_at) VALUES('" + code + "','Scope QA'," +
                "'шт',10,100,1,'2026-01-01','2026-01-01'); SELECT last_insert_rowid();");
        }
        static void Stock(long p, long w, decimal quantity)
        {
            // The quantity is formatted with the invariant culture so the decimal separator is a
            // dot, e.g. 4.000M becomes "4.000".
            Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) " +
                "VALUES(" + p.ToString() + "," + w.ToString() + ",'QA'," +
                quantity.ToString(CultureInfo.InvariantCulture) + ",10,1,'2026-01-01');");
        }
        static void AddBatch(BatchExpiryRepository repository, User root, long p, long w,
            decimal quantity)
        {
            // The group revision is read just before saving so the batch request carries the
            // current value. The expiry is set three days ahead at a cost of 10.
            BatchGroup group = repository.Load(root).Groups.Single(g => g.ProductId == p &&
                g.WarehouseId == w);
            repository.Save(new BatchSaveRequest
            {
                ProductId = p,
                WarehouseId = w,
                GroupRevision = group.Revision,
                Quantity = quantity,
                UnitCost = 10,
                BatchNumber = "Scope QA",
                ExpiryDate = DateTime.Today.AddDays(3),
                Reason = "Фізичний підрахунок QA"
            }, root);
        }
        static SaleItem Item(long product, decimal quantity)
        {
            // The line total is quantity × 100, e.g. 0.5 units give 50.
            return new SaleItem
            {
                ProductId = product,
                ProductName = "Scope QA",
                UnitName = "шт",
                Quantity = quantity,
                UnitPrice = 100,
                LineTotal = quantity * 100
            };
        }
        static Sale Sale(params long[] products)
        {
            // Each product is sold once at 100, and the card payment equals that total, e.g. three
            // products pay 300.
            return new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = products.Select(x => Item(x, 1)).ToList(),
                Payments = new List<Payment>
                {
                    new Payment { PaymentType = "Card", Amount = products.Length * 100M }
                }
            };
        }
        static string Fingerprint()
        {
            // Joins the row counts of eight tables with the total batch quantity. Equal strings
            // show that no rows were added or removed and batch totals did not change. Edits to
            // other columns would not show up here.
            return string.Join("|", new[]
            {
                "sales", "sale_items", "payments", "stock_movements", "inventory_batch_history",
                "batch_sale_allocations", "audit_log", "sync_outbox"
            }.Select(t => Number("SELECT COUNT(*) FROM " + t).ToString())) + "|" +
                Number("SELECT TOTAL(CAST(quantity AS REAL)) FROM inventory_batches").ToString();
        }
        static decimal Number(string sql)
        {
            // Each call opens its own connection and returns the first column of the first row as
            // a decimal.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// The cast to long drops any fraction. The row ids it is used for are whole numbers.
        /// </summary>
        static long Insert(string sql) { return (long)Number(sql); }
        static void Execute(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
        static void Check(bool yes, string label)
        {
            // The counter goes up before the test, so a failing check is still counted.
            Checks++;
            if (!yes) throw new InvalidOperationException("Batch scope QA: " + label);
        }
        static void Reject(Action action, string label)
        {
            bool rejected = false;
            // Only InvalidOperationException counts as a rejection. Other exceptions pass through,
            // and an action that completes without throwing fails the check.
            try { action(); } catch (InvalidOperationException) { rejected = true; }
            Check(rejected, label);
        }
    }
}
