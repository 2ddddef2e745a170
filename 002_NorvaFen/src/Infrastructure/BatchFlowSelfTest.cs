/*
 * Runs an end-to-end self-test of batch expiry and FEFO allocation against the isolated
 * automated-test database. It covers sales, returns, purchase receipts, manual lot edits,
 * reconciliation and the policy switch, and checks lot quantities and allocation rows directly
 * with SQL. Steps depend on one another: lots, revisions and policy settings left by each step
 * feed the next. Each failed expectation throws, and Checks counts the assertions reached. The
 * finally block resets the failure hook, turns the flow policy off and restores the module flag
 * whether or not the run succeeds.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    internal static class BatchFlowSelfTest
    {
        /// <summary>
        /// Number of Check calls made in the current run, including those made through Reject; it
        /// is reset to zero at the start of Run.
        /// </summary>
        public static int Checks { get; private set; }
        public static void Run()
        {
            // The run writes real rows (products, stock movements, sales), so it refuses to start
            // outside the automated-test database context.
            if (!Database.IsAutomatedTestContext) throw new InvalidOperationException("Only isolated batch-flow QA.");
            Checks = 0;
            var root = new UserRepository().GetById(1);
            var repo = new BatchExpiryRepository();
            // The module flag is saved here and restored in the outer finally, so the run leaves
            // the global runtime setting as it found it.
            var old = ModuleRuntime.Current.BatchExpiry;
            ModuleRuntime.Current.BatchExpiry = true;
            try
            {
                // A fresh configuration must have automation disabled before any Configure call.
                Check(!repo.Load(root).AutomationEnabled, "Default OFF");
                long p = Product();
                // Seeds 20 units of stock so the four lots below (3.5 + 6.5 + 4 + 6 = 20) can
                // match physical stock exactly once reconciled.
                Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(" + p + ",1,'QA',20,10,1,'2026-01-01')");
                long today = Add(repo, root, p, "Придатний сьогодні", 3.5M, DateTime.Today);
                long later = Add(repo, root, p, "Пізніший", 6.5M, DateTime.Today.AddDays(30));
                long unknown = Add(repo, root, p, "Невідомий", 4M, null);
                long expired = Add(repo, root, p, "Прострочений", 6M, DateTime.Today.AddDays(-1));
                // The group is reloaded after every change because Configure, Save and Reconcile
                // take its Revision and reject a stale one.
                var g = G(repo, root, p);
                // Before Reconcile the lot partition is unverified, so enabling allocation must
                // fail.
                Reject(delegate { BatchFlowRepository.Configure(root, true, g, true, false, "QA"); }, "Cannot enable unverified allocation");
                repo.Reconcile(p, 1, g.Revision, "Фізична повна звірка", root);

                g = G(repo, root, p);
                // A user with a negative id is passed with IsSuperAdmin set; the flag alone must
                // not let it configure the flow.
                Reject(delegate { BatchFlowRepository.Configure(new User { Id = -11, IsSuperAdmin = true }, true, g, true, false, "QA"); }, "Database-root guard");
                BatchFlowRepository.Configure(root, true, g, true, false, "Безпечний FEFO");
                // g still carries the revision read before the previous Configure, so this write
                // is expected to fail as stale.
                Reject(delegate { BatchFlowRepository.Configure(root, true, g, true, true, "Stale"); }, "Stale settings cannot overwrite scope");
                var sales = new SaleRepository();
                var s = Sale(p, 4.5M);
                sales.PostSale(s, 1);
                // Selling 4.5 takes the earliest-expiring lot first: the lot dated today (3.5) is
                // emptied, including same-day expiry.
                Check(Scalar("SELECT quantity FROM inventory_batches WHERE id=" + today) == 0, "Nearest inclusive date first");
                // The remaining 1 comes from the next lot: 6.5 - 1 = 5.5.
                Check(Scalar("SELECT quantity FROM inventory_batches WHERE id=" + later) == 5.5M, "Split across batches");
                Check(Scalar("SELECT COUNT(*) FROM batch_sale_allocations WHERE sale_item_id=" + s.Items[0].Id) == 2, "Durable allocation");
                // Registered lot quantity becomes 20 - 4.5 = 15.5, and the group stays reconciled
                // because stock fell by the same amount.
                Check(G(repo, root, p).IsReconciled && G(repo, root, p).Registered == 15.5M, "Stock and partition remain verified");
                string afterSale = Fingerprint();
                // Only 5.5 remains in dated, non-expired lots, and unknown or expired lots are not
                // allowed, so a sale of 6 must be refused.
                Reject(delegate { sales.PostSale(Sale(p, 6M), 1); }, "Unknown and expired cannot satisfy sale");
                // The fingerprint compares row counts and the summed lot quantity, so an equal
                // value shows the refused sale left no partial rows behind.
                Check(afterSale == Fingerprint(), "Rejected whole sale leaves all ledgers unchanged");

                BatchFlowRepository.Configure(root, true, G(repo, root, p), true, true, "Невідомі дозволено явно");
                Sale second = Sale(p, 8M);
                sales.PostSale(second, 1);
                // With unknown lots now allowed, 8 takes the remaining 5.5 from the dated lot
                // first and then 2.5 from the unknown lot, leaving 4 - 2.5 = 1.5.
                Check(Scalar("SELECT quantity FROM inventory_batches WHERE id=" + later) == 0 && Scalar("SELECT quantity FROM inventory_batches WHERE id=" + unknown) == 1.5M, "Known before allowed unknown");
                Check(Scalar("SELECT quantity FROM inventory_batches WHERE id=" + expired) == 6, "Expired untouched");
                // Only 1.5 unknown units remain and the expired 6 may not be used, so selling 2
                // must fail.
                Reject(delegate { sales.PostSale(Sale(p, 2M), 1); }, "Expired cannot bypass shortage");

                var returns = new ReturnRepository();
                var sr = Return(s, 4.5M);
                returns.PostReturn(sr, 1);
                // Returning the first sale restores its recorded allocations (3.5 to today's lot,
                // 1 to the later lot) instead of running a fresh FEFO pass.
                Check(Scalar("SELECT quantity FROM inventory_batches WHERE id=" + today) == 3.5M && Scalar("SELECT quantity FROM inventory_batches WHERE id=" + later) == 1M, "Return to historical batches, not a new FEFO");
                Check(G(repo, root, p).IsReconciled, "Return preserves verified partition");
                BatchFlowRepository.Configure(root, false, G(repo, root, p), true, true, "OFF після продажу");
                // Returning 3 of the second sale goes back to the later lot (1 + 3 = 4) even
                // though the policy is now off, because return allocation follows the stored sale
                // history.
                var sr2 = Return(second, 3M);
                returns.PostReturn(sr2, 1);
                Check(Scalar("SELECT quantity FROM inventory_batches WHERE id=" + later) == 4M, "Historical return works after policy OFF");
                Check(Scalar("SELECT COUNT(*) FROM batch_return_allocations WHERE return_item_id=" + sr2.Items[0].Id) == 1, "Return allocation persisted");
                // Automation is turned back on with unknown lots disallowed; the shortage check
                // further down depends on this setting.
                BatchFlowRepository.Configure(root, true, G(repo, root, p), true, false, "Нові невідомі не дозволені");

                var purchases = new PurchaseRepository();
                long pid = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Демо", DocumentDate = DateTime.Today }, 1);
                long sid = purchases.CreateDraftSession(pid, 1);
                PurchaseSession sess = purchases.GetSessionById(sid);
                // Two rows of the same product with different unit costs must produce two separate
                // origin lots rather than one merged lot.
                foreach (decimal d in new[] { 7.125M, 8.25M }) sess.Items.Add(new PurchaseItem { ProductId = p, InternalCode = "98951", ProductName = "FEFO QA", UnitName = "шт", Quantity = 2.25M, UnitCost = d, RetailPrice = 100, CurrentRetailPrice = 100, MarkupPercent = 30, MiniT400TaxNumber = 2 });
                purchases.SaveDraftSession(sess, 1); purchases.PostSession(sid, 1);
                g = G(repo, root, p);
                var origins = g.Entries.Where(x => x.PurchaseSessionId == sid).ToList();
                Check(origins.Count == 2 && origins.All(x => x.PurchaseItemId.HasValue && !x.ExpiryDate.HasValue && x.SourceValid), "Distinct source rows, no invented date");
                Check(origins.Select(x => x.UnitCost).Distinct().Count() == 2, "Different purchase costs preserved");
                // The posted receipt adds stock and lots together, so a group reconciled before
                // the receipt stays reconciled.
                Check(g.IsReconciled && g.Registered == g.Stock, "Receipt maintains previously full verification");
                decimal created = Scalar("SELECT COUNT(*) FROM inventory_batches");
                // Posting the same session again must fail and create no new lots; the count taken
                // just before proves it.
                Reject(delegate { purchases.PostSession(sid, 1); }, "Repeated receipt rejected");
                Check(created == Scalar("SELECT COUNT(*) FROM inventory_batches"), "Repeated receipt no duplicate batches");
                // Unposting is refused once the session is the source of lot rows.
                Reject(delegate { purchases.UnpostSession(sid, 1); }, "Linked batch source cannot be silently unposted");

                var entry = origins[0];
                // UnitCost is sent as 0 on purpose; the check further down confirms the stored lot
                // keeps the cost of its purchase row.
                var request = new BatchSaveRequest { Id = entry.Id, ProductId = p, WarehouseId = 1, GroupRevision = g.Revision, PurchaseSessionId = sid, BatchNumber = entry.BatchNumber, Quantity = entry.Quantity, ExpiryDate = DateTime.Today.AddDays(5), UnitCost = 0, Reason = "Фізичний термін перевірено" };
                repo.Save(request, root);
                g = G(repo, root, p);
                // Setting an expiry date by hand clears the reconciled state until Reconcile is
                // called again with the new revision.
                Check(!g.IsReconciled, "Manual date edit requires explicit physical verification");
                repo.Reconcile(p, 1, g.Revision, "Перевірені всі партії", root);
                Check(G(repo, root, p).Entries.Single(x => x.Id == entry.Id).UnitCost == entry.UnitCost, "Editing row-linked ambiguous-session batch retains exact cost");

                // Two rows of the same product, 6 + 4 = 10, with the payment raised to 1000 to
                // match 600 + 400. Each row would fit alone, but the dated, non-expired lots hold
                // only 3.5 + 4 + 2.25 = 9.75 between them.
                var repeatedProduct = Sale(p, 6M); repeatedProduct.Items.Add(new SaleItem { ProductId = p, ProductName = "FEFO QA", UnitName = "шт", Quantity = 4M, UnitPrice = 100, LineTotal = 400M }); repeatedProduct.Payments[0].Amount = 1000M;
                string beforeShortage = Fingerprint();
                Reject(delegate { sales.PostSale(repeatedProduct, 1); }, "Repeated product rows share the same available partition");
                Check(beforeShortage == Fingerprint(), "Cumulative shortage rejects the entire check");

                // Runs on a second product so its lots do not change the quantities checked on the
                // first.
                TestConsumedReceipt(root, repo);

                // Rollback crossing sale ledgers and FEFO partition.
                string before = Fingerprint();
                // TestBeforeFinish throws just before the flow would finish, so the whole sale
                // must roll back together with the partition and history. Each hook is cleared in
                // its own finally so later posts run normally.
                BatchFlowRepository.TestBeforeFinish = delegate { throw new InvalidOperationException("Injected flow rollback"); };
                try { Reject(delegate { sales.PostSale(Sale(p, 0.5M), 1); }, "Injected sale failure"); }
                finally { BatchFlowRepository.TestBeforeFinish = null; }
                Check(before == Fingerprint(), "Sale, partition and history roll back together");
                long s2 = purchases.CreateDraftSession(pid, 1);
                sess = purchases.GetSessionById(s2); sess.Items.Add(new PurchaseItem { ProductId = p, InternalCode = "98951", ProductName = "FEFO QA", UnitName = "шт", Quantity = 1, UnitCost = 8, RetailPrice = 100, CurrentRetailPrice = 100, MarkupPercent = 30, MiniT400TaxNumber = 2 });
                purchases.SaveDraftSession(sess, 1); before = Fingerprint();
                BatchFlowRepository.TestBeforeFinish = delegate { throw new InvalidOperationException("Injected receipt rollback"); };
                try { Reject(delegate { purchases.PostSession(s2, 1); }, "Injected receipt failure"); }
                finally { BatchFlowRepository.TestBeforeFinish = null; }
                // A failed receipt must also leave the session in Draft status, not only leave the
                // table counts unchanged.
                Check(before == Fingerprint() && purchases.GetSessionById(s2).Status == "Draft", "Receipt status, goods, batch origins and history atomic");
                before = Fingerprint();
                BatchFlowRepository.TestBeforeFinish = delegate { throw new InvalidOperationException("Injected return rollback"); };
                try { Reject(delegate { returns.PostReturn(Return(second, 1M), 1); }, "Injected return failure"); }
                finally { BatchFlowRepository.TestBeforeFinish = null; }
                Check(before == Fingerprint(), "Return and partition atomic");

                ModuleRuntime.Current.BatchExpiry = false;
                // With the module off, a sale posts normally and writes no lot allocation.
                var ordinary = Sale(p, 0.25M); sales.PostSale(ordinary, 1);
                Check(Scalar("SELECT COUNT(*) FROM batch_sale_allocations WHERE sale_item_id=" + ordinary.Items[0].Id) == 0, "Disabled module preserves normal sale");
                ModuleRuntime.Current.BatchExpiry = true;
                // The sale made with the module off reduced stock without touching lots, so the
                // partition no longer matches stock and a FEFO sale must be refused after
                // re-enabling.
                Reject(delegate { sales.PostSale(Sale(p, 0.1M), 1); }, "Re-enabling does not fabricate reconciliation");
                // History is read for the lot dated today; it must contain both its FEFO sale
                // entry and its return entry.
                Check(repo.History(today, root).Any(x => x.Action.Contains("FEFO")) && repo.History(today, root).Any(x => x.Action.Contains("Повернення")), "Immutable user/time/operation history");
                Check(Scalar("SELECT COUNT(*) FROM pragma_foreign_key_check") == 0, "Foreign keys valid");
                var helps = new HelpContentService().GetTopics();
                // Each help topic id mapped from a module must appear exactly once in the help
                // service's topic list.
                Check(ModuleHelpContent.Topics.Values.All(id => helps.Count(x => x.Id == id) == 1), "Every module resolves a unique guide");
                Check(ModuleHelpContent.GetTopics().All(x => x.Sections.Count >= 3 && x.Sections.All(section => section.Items.Count > 0)), "Detailed module instructions");
            }
            finally { BatchFlowRepository.TestBeforeFinish = null; BatchFlowRepository.Configure(root, false, null, false, false, "Завершення ізольованого QA"); ModuleRuntime.Current.BatchExpiry = old; }
        }

        /// <summary>
        /// Checks a single-lot receipt product through consumption, attempts to re-add sold
        /// quantity, archiving of an emptied lot, its reactivation by a return, and refusal to sell
        /// expired stock.
        /// </summary>
        private static void TestConsumedReceipt(User root, BatchExpiryRepository repo)
        {
            long p = Product("98952");
            var purchases = new PurchaseRepository(); long pid = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Демо", DocumentDate = DateTime.Today }, 1);
            long sid = purchases.CreateDraftSession(pid, 1); PurchaseSession sess = purchases.GetSessionById(sid);
            sess.Items.Add(new PurchaseItem { ProductId = p, InternalCode = "98952", ProductName = "FEFO QA", UnitName = "шт", Quantity = 2, UnitCost = 8, RetailPrice = 100, CurrentRetailPrice = 100, MarkupPercent = 30, MiniT400TaxNumber = 2 });
            purchases.SaveDraftSession(sess, 1); purchases.PostSession(sid, 1);
            var g = G(repo, root, p); var b = g.Entries.Single();
            // Giving the receipt lot a date lets the reconciled group be sold by FEFO without
            // allowing unknown lots.
            repo.Save(new BatchSaveRequest { Id = b.Id, ProductId = p, WarehouseId = 1, GroupRevision = G(repo, root, p).Revision, PurchaseSessionId = sid, BatchNumber = b.BatchNumber, Quantity = 2, ExpiryDate = DateTime.Today.AddDays(2), Reason = "Фізична перевірка QA" }, root);
            g = G(repo, root, p); repo.Reconcile(p, 1, g.Revision, "Повна звірка", root);
            BatchFlowRepository.Configure(root, true, G(repo, root, p), true, false, "QA контроль поставки");
            var sales = new SaleRepository(); Sale s = Sale(p, 1M); sales.PostSale(s, 1);
            Check(G(repo, root, p).Entries.Single().ConsumedQuantity == 1M, "Consumed quantity includes exact historical allocations");
            // One of the 2 received units is already sold, so restoring the lot to 2 would put the
            // sold unit back into the same receipt lot.
            Reject(delegate { repo.Save(new BatchSaveRequest { Id = b.Id, ProductId = p, WarehouseId = 1, GroupRevision = G(repo, root, p).Revision, PurchaseSessionId = sid, BatchNumber = b.BatchNumber, Quantity = 2, ExpiryDate = DateTime.Today.AddDays(2), Reason = "Фізична перевірка QA" }, root); }, "Sold source quantity cannot be reintroduced into the same receipt lot");
            // Adds 2 unrelated stock units so the next refusal cannot be explained by a stock
            // shortage alone.
            Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(" + p + ",1,'QA',2,8,1,'2026-01-02')");
            var manual = Request(repo, root, p, "Повторне джерело", 1, DateTime.Today.AddDays(3));
            manual.PurchaseSessionId = sid;
            Reject(delegate { repo.Save(manual, root); }, "Extra unrelated stock does not let manual lot reclaim a consumed receipt");
            // The matching -2 movement removes the extra stock, so reconciliation again compares
            // against the receipt lot only.
            Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(" + p + ",1,'QA',-2,8,1,'2026-01-03')");
            g = G(repo, root, p); repo.Reconcile(p, 1, g.Revision, "Повторна фізична звірка після QA рухів", root);
            // Selling the second unit empties the lot, which is then archived at zero quantity.
            sales.PostSale(Sale(p, 1M), 1); g = G(repo, root, p); repo.Archive(b.Id, g.Revision, "Нульова партія", root);
            var returns = new ReturnRepository(); returns.PostReturn(Return(s, 1M), 1);
            g = G(repo, root, p);
            // Returning the first sale revives the same archived lot with 1 unit instead of
            // creating a new lot, and the group stays reconciled.
            Check(!g.Entries.Single().IsArchived && g.Entries.Single().Quantity == 1M && g.IsReconciled, "Historical return reactivates an archived zero lot without duplicate stock");
            repo.Save(new BatchSaveRequest { Id = b.Id, ProductId = p, WarehouseId = 1, GroupRevision = G(repo, root, p).Revision, PurchaseSessionId = sid, BatchNumber = b.BatchNumber, Quantity = 1, ExpiryDate = DateTime.Today.AddDays(-1), Reason = "Фізична перевірка QA" }, root);
            g = G(repo, root, p); repo.Reconcile(p, 1, g.Revision, "Перевірено прострочений залишок", root);
            // The revived lot is redated to yesterday and reconciled, so FEFO must refuse to sell
            // from it.
            Reject(delegate { sales.PostSale(Sale(p, 0.5M), 1); }, "Restored expired stock cannot be sold by FEFO");
        }

        private static long Product(string code = "98951")
        {
            // last_insert_rowid() runs in the same command and connection as the INSERT, so it
            // returns the new product's id.
            using (var c = Database.OpenConnection()) using (var m = c.CreateCommand()) { m.CommandText = "INSERT INTO products(internal_code,name,unit_name,purchase_price,retail_price,is_active,created_at,updated_at)VALUES(@code,'FEFO Вода Їжак','шт',10,100,1,@at,@at);SELECT last_insert_rowid();"; m.Parameters.AddWithValue("@code", code); m.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o")); return Convert.ToInt64(m.ExecuteScalar()); }
        }
        /// <summary>
        /// Single throws unless exactly one group exists for the product in warehouse 1.
        /// </summary>
        private static BatchGroup G(BatchExpiryRepository r, User u, long p) { return r.Load(u).Groups.Single(x => x.ProductId == p && x.WarehouseId == 1); }
        private static long Add(BatchExpiryRepository r, User u, long p, string name, decimal qty, DateTime? expiry) { return r.Save(Request(r, u, p, name, qty, expiry), u); }
        /// <summary>
        /// Reads the current group revision each time, so a request built before another change
        /// will be rejected as stale.
        /// </summary>
        private static BatchSaveRequest Request(BatchExpiryRepository r, User u, long p, string name, decimal qty, DateTime? expiry) { return new BatchSaveRequest { ProductId = p, WarehouseId = 1, GroupRevision = G(r, u, p).Revision, BatchNumber = name, Quantity = qty, ExpiryDate = expiry, UnitCost = 10, Reason = "Фізичний підрахунок QA" }; }
        /// <summary>
        /// Prices are fixed at 100 per unit, and the card payment equals the line total (qty 4.5
        /// gives 450), so sales balance.
        /// </summary>
        private static Sale Sale(long p, decimal qty) { return new Sale { WarehouseId = 1, CashRegisterId = 1, Items = new List<SaleItem> { new SaleItem { ProductId = p, ProductName = "FEFO QA", UnitName = "шт", Quantity = qty, UnitPrice = 100, LineTotal = 100*qty } }, Payments = new List<Payment> { new Payment { PaymentType = "Card", Amount = 100*qty } } }; }
        /// <summary>
        /// Single assumes the sale has exactly one returnable line; the payment is set to 100 per
        /// returned unit to match the sale price.
        /// </summary>
        private static SaleReturn Return(Sale sale, decimal qty) { var item = new ReturnRepository().GetReturnableItems(sale.Id).Single(); item.Quantity = qty; return new SaleReturn { SaleId = sale.Id, WarehouseId = 1, CashRegisterId = 1, Items = new List<SaleReturnItem> { item }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Card", Amount = 100*qty } } }; }
        /// <summary>
        /// Joins COUNT(*) of 15 tables with the summed lot quantity into one string; two equal
        /// strings mean no rows were added or removed there and total lot quantity is unchanged.
        /// </summary>
        private static string Fingerprint() { return string.Join("|", new[] { "sales", "sale_items", "payments", "sale_returns", "sale_return_items", "stock_movements", "cash_movements", "inventory_batches", "inventory_batch_history", "batch_flow_origins", "batch_sale_allocations", "batch_return_allocations", "purchase_items", "audit_log", "sync_outbox" }.Select(t => Scalar("SELECT COUNT(*) FROM " + t))) + "|" + Scalar("SELECT TOTAL(CAST(quantity AS REAL)) FROM inventory_batches"); }
        /// <summary>
        /// COUNT returns an integer and TOTAL a real, so both are converted to decimal with the
        /// invariant culture.
        /// </summary>
        private static decimal Scalar(string sql) { using (var c = Database.OpenConnection()) using (var m = c.CreateCommand()) { m.CommandText = sql; return Convert.ToDecimal(m.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture); } }
        private static void Execute(string sql) { using (var c = Database.OpenConnection()) using (var m = c.CreateCommand()) { m.CommandText = sql; m.ExecuteNonQuery(); } }
        private static void Check(bool yes, string text) { Checks++; if (!yes) throw new InvalidOperationException("Batch-flow QA: " + text); }
        /// <summary>
        /// Counts the action as refused only if it throws InvalidOperationException or
        /// UnauthorizedAccessException; any other exception propagates and ends the run, and an
        /// action that completes fails the check.
        /// </summary>
        private static void Reject(Action action, string text)
        {
            bool rejected = false;
            try { action(); }
            catch (InvalidOperationException) { rejected = true; }
            catch (System.UnauthorizedAccessException) { rejected = true; }
            Check(rejected, text);
        }
    }
}
