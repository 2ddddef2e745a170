/*
 * Runs an end-to-end check of the supplier-order workflow against test data. It inserts a
 * supplier, two products and orders directly, then drives ReplenishmentRepository through draft
 * editing, ordering, partial and final receipts, rejection-only closure and automatic settlement,
 * asserting exact totals, stock and row counts after each step. The steps build on each other,
 * since revisions, received quantities and stock accumulate, so their order matters. Temporary
 * SQLite triggers force mid-operation failures to show that every table a receipt touches rolls
 * back together. Any failed expectation throws InvalidOperationException with a workflow-prefixed
 * message.
 */
using System;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class SupplierOrderWorkflowSelfTest
    {
        internal static void Run()
        {
            // Refuses to run outside the automated test context, because the run inserts rows,
            // alters products and suppliers and creates triggers in the schema it connects to.
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("Supplier-order fixtures require isolated test data.");

            // The guest reuses id 1 but carries the Guest role, so the Denied checks exercise a
            // refusal for a known user id with a weaker role.
            var admin = new UserRepository().GetById(1); var guest = new User { Id = 1, RoleCode = "Guest" };
            var repo = new ReplenishmentRepository();
            long supplier = new SupplierRepository().Save(new Supplier { Name = "Order workflow QA", IsActive = true }, 1);
            long p1, p2;
            using (var connection = Database.OpenConnection())
            {
                using var command = connection.CreateCommand();
                // Seed values asserted later: purchase price 5 shows the catalog cost is not
                // overwritten by receipt costs, retail 20 shows retail price survives, and tax
                // number 3 must be copied into the posted purchase.
                command.CommandText = @"INSERT INTO products(internal_code,sku,name,unit_name,purchase_price,retail_price,minimum_stock,is_active,mini_t400_tax_number,created_at,updated_at)VALUES('97941','ЇЖАК-QA','ВОДА workflow QA','шт',5,20,0,1,3,@at,@at);SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
                // Second product costs 6 and has no SKU or tax number.
                p1 = Convert.ToInt64(command.ExecuteScalar()); command.Parameters.Clear(); command.CommandText = "INSERT INTO products(internal_code,name,unit_name,purchase_price,retail_price,minimum_stock,is_active,created_at,updated_at)VALUES('97942','ХЛІБ workflow QA','шт',6,20,0,1,@at,@at);SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o")); p2 = Convert.ToInt64(command.ExecuteScalar()); command.Parameters.Clear();
                // Two barcodes on the first product, counted after the partial receipt to show
                // none are lost.
                command.CommandText = "INSERT INTO product_barcodes(product_id,barcode)VALUES(@p,'4820997941001'),(@p,'4820997941002');"; command.Parameters.AddWithValue("@p", p1); command.ExecuteNonQuery();
            }
            // Order lines: first product 10 at 5, second product 5 at 6.
            long id = SeedOrder(supplier, p1, p2);
            var order = repo.GetOrder(id); string original = order.Revision;
            // Edit lines copy each order item and add a supplier code that must round-trip through
            // the save.
            var edits = order.Items.Select(x => new SupplierOrderEditLine { ProductId = x.ProductId, Quantity = x.OrderedQuantity, UnitCost = x.UnitCost, SupplierCode = "ЇЖАК" }).ToList();
            // Worked total: 12 × 5.005 = 60.06, plus 5 × 6 = 30, gives the 90.06 checked after
            // saving.
            edits[0].Quantity = 12; edits[0].UnitCost = 5.005m;
            // Baseline counts to prove a draft save posts nothing.
            long movements = Count("stock_movements"); long sessions = Count("purchase_sessions");
            // The denial runs before the admin save, so the original revision is still current and
            // only the role can cause the refusal.
            Denied(() => repo.SaveOrderDraft(id, original, edits, null, "", guest));
            repo.SaveOrderDraft(id, original, edits, DateTime.Today.AddDays(2), "edited QA", admin);
            Check(Count("stock_movements") == movements && Count("purchase_sessions") == sessions, "Draft editing has no purchase/stock effect.");
            var saved = repo.GetOrder(id);
            Check(saved.TotalCost == 90.06m && saved.Items[0].SupplierCode == "ЇЖАК" && saved.Comment == "edited QA", "Edited quantities/prices/codes/header saved with line rounding.");
            // The save above changed the revision, so the original one is now stale and must be
            // refused.
            Reject(() => repo.SaveOrderDraft(id, original, edits, null, "stale", admin));
            // The same product twice in one draft must be refused.
            Reject(() => repo.SaveOrderDraft(id, saved.Revision, new[] { edits[0], edits[0] }, null, "duplicate", admin));
            // Copies drop the supplier code; a quantity of 0.0001 must be refused as too precise.
            var bad = edits.Select(x => new SupplierOrderEditLine { ProductId = x.ProductId, Quantity = x.Quantity, UnitCost = x.UnitCost }).ToList(); bad[0].Quantity = .0001m;
            Reject(() => repo.SaveOrderDraft(id, saved.Revision, bad, null, "precision", admin));

            repo.MarkOrdered(id, DateTime.Today.AddDays(2), 1);
            // Once ordered, draft editing is refused even with the current revision.
            Reject(() => repo.SaveOrderDraft(id, repo.GetOrder(id).Revision, edits, null, "ordered", admin));
            var ordered = repo.GetOrder(id);
            var receive = Request(ordered); receive.Lines[0].ReceiveNow = 3; receive.Lines[0].RejectNow = 2;
            receive.Lines[1].ReceiveNow = 1; receive.Comment = "QA delivery damage";
            Denied(() => repo.ReceiveOrder(receive, guest));
            var tooMuch = Request(ordered); tooMuch.Lines[0].ReceiveNow = 13;
            Reject(() => repo.ReceiveOrder(tooMuch, admin));
            // Rejecting without a comment must be refused.
            var missingReason = Request(ordered); missingReason.Lines[0].RejectNow = 1;
            Reject(() => repo.ReceiveOrder(missingReason, admin));
            // A request that neither receives nor rejects anything must be refused.
            var empty = Request(ordered); Reject(() => repo.ReceiveOrder(empty, admin));
            var badCost = Request(ordered); badCost.Lines[0].ReceiveNow = 1; badCost.Lines[0].UnitCost = 0;
            Reject(() => repo.ReceiveOrder(badCost, admin));
            var future = Request(ordered); future.Lines[0].ReceiveNow = 1; future.DocumentDate = DateTime.Today.AddDays(1);
            Reject(() => repo.ReceiveOrder(future, admin));

            // Baseline counts before the forced failure.
            long audit = Count("audit_log"), expense = Count("purchases"), outbox = Count("sync_outbox");
            // The trigger aborts only the second product's purchase movement, so work already done
            // for the first line in the same receipt must be undone.
            Execute("CREATE TRIGGER qa_supplier_order_fail BEFORE INSERT ON stock_movements WHEN NEW.movement_type='Purchase' AND NEW.product_id=" + p2 + " BEGIN SELECT RAISE(ABORT,'QA receipt failure after first item'); END;");
            // The finally block drops the trigger so later receipts of the second product are not
            // blocked.
            try { bool ok = false; try { repo.ReceiveOrder(receive, admin); } catch (SqliteException) { ok = true; } Check(ok, "Mid-post trigger injected."); }
            finally { Execute("DROP TRIGGER IF EXISTS qa_supplier_order_fail;"); }
            Check(Count("purchases") == expense && Count("purchase_sessions") == sessions && Count("stock_movements") == movements && Count("audit_log") == audit && Count("sync_outbox") == outbox, "All documents/stock/audit/outbox rolled back together.");
            // The card purchase price stays 5 even though the receipt carries 5.005.
            Check(repo.GetOrder(id).Revision == ordered.Revision && Scalar("SELECT purchase_price FROM products WHERE id=" + p1) == 5m, "Order counters and card cost unchanged after failed receipt.");

            // Reuses the same request and OperationId; the failed attempt left nothing behind, so
            // this one posts normally.
            var result = repo.ReceiveOrder(receive, admin);
            Check(result.SessionId > 0 && result.OrderStatus == "PartiallyReceived", "Partial receipt created one posted purchase.");
            var partial = repo.GetOrder(id);
            Check(partial.Items[0].ReceivedQuantity == 3m && partial.Items[0].RejectedQuantity == 2m && partial.Items[0].RemainingQuantity == 7m && partial.Items[1].RemainingQuantity == 4m, "Partial received/rejected/outstanding exact.");
            var posted = new PurchaseRepository().GetSessionById(result.SessionId);
            // 3 × 5.005 = 15.015 rounds to 15.02, plus 1 × 6 gives 21.02.
            Check(posted.TotalCost == 21.02m && posted.Items.Single(x => x.ProductId == p1).MiniT400TaxNumber == 3, "Actual delivery cost and live tax group preserved.");
            Check(Scalar("SELECT retail_price FROM products WHERE id=" + p1) == 20m && Scalar("SELECT COUNT(*) FROM product_barcodes WHERE product_id=" + p1) == 2m, "Retail price and every barcode preserved.");
            // The 2 rejected units of the first product add no stock.
            Check(Stock(p1) == 3m && Stock(p2) == 1m, "Only accepted goods increase stock.");
            movements = Count("stock_movements");
            // Resending the identical operation must report Repeated and add no movements.
            Check(repo.ReceiveOrder(receive, admin).Repeated && Count("stock_movements") == movements, "Same operation retry does not duplicate purchase or stock.");
            // Same OperationId with different content must be refused rather than treated as a
            // retry.
            var changed = Request(ordered); changed.OperationId = receive.OperationId; changed.Lines[0].ReceiveNow = 1;
            Reject(() => repo.ReceiveOrder(changed, admin));
            // A fresh OperationId but a revision taken before the partial receipt must be refused
            // as stale.
            var stale = Request(ordered); stale.Lines[0].ReceiveNow = 1;
            Reject(() => repo.ReceiveOrder(stale, admin));
            // A purchase created from an order receipt cannot be unposted directly.
            Reject(() => new PurchaseRepository().UnpostSession(result.SessionId, 1));
            // Incoming is ordered minus received minus rejected: 12 − 3 − 2 = 7 and 5 − 1 = 4.
            var rows = repo.LoadPlan(new ReplenishmentOptions { WarehouseId = 1 }).Rows;
            Check(rows.Single(x => x.ProductId == p1).Incoming == 7m && rows.Single(x => x.ProductId == p2).Incoming == 4m, "Only unreceived/unrejected quantities remain incoming.");

            // Changes the retail price directly so the next check can show the receipt does not
            // reprice it.
            Execute("UPDATE products SET retail_price=20.99 WHERE id=" + p1);
            // Built from the partial state, so the revision is current; 7 × 5.005 = 35.035 rounds
            // to 35.04, and rejecting the remaining 4 leaves nothing outstanding.
            var final = Request(partial); final.Lines[0].ReceiveNow = 7; final.Lines[1].RejectNow = 4; final.Comment = "QA supplier cannot deliver";
            var close = repo.ReceiveOrder(final, admin);
            Check(close.OrderStatus == "Closed" && new PurchaseRepository().GetSessionById(close.SessionId).TotalCost == 35.04m, "Final partial delivery closes with accurate kopecks.");
            // Stock of the first product is 3 + 7 = 10; the second stays at 1 because its
            // remaining 4 were rejected.
            Check(Stock(p1) == 10m && Stock(p2) == 1m && repo.GetOrder(id).Items.All(x => x.RemainingQuantity == 0m), "Rejected goods never received.");
            Check(Scalar("SELECT retail_price FROM products WHERE id=" + p1) == 20.99m, "Stored catalog price survives a different rounding preference.");
            // A retry after closure must return the original session.
            var repeatedClose = repo.ReceiveOrder(final, admin); Check(repeatedClose.SessionId == close.SessionId, "Retry after closure verified.");

            // Single-line order of 10 at 5, marked ordered without an expected date.
            long cancel = SeedOrder(supplier, p1, null); repo.MarkOrdered(cancel, null, 1);
            var rejecting = Request(repo.GetOrder(cancel)); rejecting.Lines[0].RejectNow = 10; rejecting.Comment = "QA cancel outstanding";
            long before = Count("purchase_sessions"); var rejectOnly = repo.ReceiveOrder(rejecting, admin);
            // Rejecting everything closes the order with session id 0 and no new purchase session.
            Check(rejectOnly.SessionId == 0 && rejectOnly.OrderStatus == "Closed" && Count("purchase_sessions") == before, "Rejection-only closure creates no purchase/debt.");
            Check(repo.ReceiveOrder(rejecting, admin).Repeated, "Rejection-only retry protected.");

            // The receipt is prepared while product and supplier are active, then replayed after
            // each is deactivated.
            long inactive = SeedOrder(supplier, p1, null); repo.MarkOrdered(inactive, null, 1);
            var inactiveReceipt = Request(repo.GetOrder(inactive)); inactiveReceipt.Lines[0].ReceiveNow = 1;
            Execute("UPDATE products SET is_active=0 WHERE id=" + p1); Reject(() => repo.ReceiveOrder(inactiveReceipt, admin));
            // Reactivates the product, then confirms the refused receipt left the order Ordered
            // and created no session.
            Execute("UPDATE products SET is_active=1 WHERE id=" + p1); Check(repo.GetOrder(inactive).Status == "Ordered" && Count("purchase_sessions") == before, "Inactive-product failure leaves no prepared document.");
            // An inactive supplier must also block the receipt; the request is still valid
            // otherwise because the revision did not change.
            Execute("UPDATE suppliers SET is_active=0 WHERE id=" + supplier); Reject(() => repo.ReceiveOrder(inactiveReceipt, admin));
            Execute("UPDATE suppliers SET is_active=1 WHERE id=" + supplier);
            // 0.125 × 5.005 = 0.625625 rounds to 0.63.
            var fractional = Request(repo.GetOrder(inactive)); fractional.Lines[0].ReceiveNow = .125m; fractional.Lines[0].UnitCost = 5.005m;
            var fractionalResult = repo.ReceiveOrder(fractional, admin);
            Check(new PurchaseRepository().GetSessionById(fractionalResult.SessionId).TotalCost == .63m, "Fractional partial quantity / four-decimal price.");
            // The first order had two successful deliveries; its retries and the rolled-back
            // attempt must add no audit rows.
            Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='SUPPLIER_ORDER_RECEIPT' AND entity_id=" + id) == 2, "Exactly two audited operations for two deliveries.");
            CheckAutomaticReceiptPayment(repo, supplier, p1, admin);
        }

        /// <summary>
        /// Checks that with the settlement prompt disabled an order receipt is paid in full by an
        /// Other payment with no cash movement, that a failing payment undoes the whole receipt,
        /// and that enabling the prompt leaves later receipts as debt. The stored setting is
        /// restored in the finally block.
        /// </summary>
        private static void CheckAutomaticReceiptPayment(ReplenishmentRepository repo, long supplier, long product, User admin)
        {
            var settings = new PurchasePostingSettingsRepository();
            // Kept so the outer finally can put the shared setting back.
            bool original = settings.AskForSettlement;
            try
            {
                long order = SeedOrder(supplier, product, null);
                repo.MarkOrdered(order, null, admin.Id);
                var current = repo.GetOrder(order);
                var request = Request(current);
                request.Lines[0].ReceiveNow = 2;
                // 2 × 5.005 = 10.01, the amount expected as both total and payment.
                request.Lines[0].UnitCost = 5.005m;

                // Disabling the prompt selects the automatic-payment path for the receipt below.
                settings.Save(false, admin.Id);
                long purchases = Count("purchases");
                long sessions = Count("purchase_sessions");
                long movements = Count("stock_movements");
                long payments = Count("supplier_payments");
                long cash = Count("cash_movements");
                long audit = Count("audit_log");
                long outbox = Count("sync_outbox");
                // Fires only for Other payments to this supplier, so the abort comes after the
                // purchase and stock rows are already written.
                Execute("CREATE TRIGGER qa_order_other_failure BEFORE INSERT ON supplier_payments WHEN NEW.supplier_id=" + supplier +
                    " AND NEW.payment_method='Other' BEGIN SELECT RAISE(ABORT,'QA order automatic payment failure'); END;");
                try
                {
                    bool failed = false; try { repo.ReceiveOrder(request, admin); } catch (SqliteException) { failed = true; }
                    Check(failed, "Order automatic payment failure must not silently leave supplier debt.");
                }
                finally { Execute("DROP TRIGGER qa_order_other_failure;"); }
                // Revision and received quantity must be untouched by the rolled-back receipt.
                var afterFailure = repo.GetOrder(order);
                Check(Count("purchases") == purchases && Count("purchase_sessions") == sessions && Count("stock_movements") == movements &&
                    Count("supplier_payments") == payments && Count("cash_movements") == cash && Count("audit_log") == audit &&
                    Count("sync_outbox") == outbox && afterFailure.Revision == current.Revision && afterFailure.Items[0].ReceivedQuantity == 0m,
                    "Order, receipt, stock, payment, audit and outbox must roll back together.");

                // Same request and OperationId; the failure left no trace, so this posts fresh.
                var settled = repo.ReceiveOrder(request, admin);
                var session = new PurchaseRepository().GetSessionById(settled.SessionId);
                Check(session.Status == "Posted" && session.TotalCost == 10.01m && session.PaidAmount == 10.01m && session.DebtAmount == 0m &&
                    Count("cash_movements") == cash && Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=" + settled.SessionId + " AND payment_method='Other' AND cash_movement_id IS NULL") == 1m,
                    "Order receipt must use the central disabled-prompt policy with exact Other payment and no cash.");
                payments = Count("supplier_payments");
                Check(repo.ReceiveOrder(request, admin).SessionId == settled.SessionId && Count("supplier_payments") == payments, "Receipt retry duplicated automatic payment.");
                // Enables the prompt, then retries the already-posted receipt, which must return
                // the same session without adding a payment.
                settings.Save(true, admin.Id);
                Check(repo.ReceiveOrder(request, admin).SessionId == settled.SessionId && Count("supplier_payments") == payments, "A policy change rewrote an already-posted receipt on retry.");

                // A new request from the current revision; 1 × 5 = 5 must stay as debt under the
                // enabled prompt.
                var debtRequest = Request(repo.GetOrder(order)); debtRequest.Lines[0].ReceiveNow = 1; debtRequest.Lines[0].UnitCost = 5m;
                var debtSession = new PurchaseRepository().GetSessionById(repo.ReceiveOrder(debtRequest, admin).SessionId);
                Check(debtSession.PaidAmount == 0m && debtSession.DebtAmount == 5m && Count("supplier_payments") == payments,
                    "Enabled-prompt policy unexpectedly forced payment for order receipts.");
            }
            finally { settings.Save(original, admin.Id); }
        }

        /// <summary>
        /// Every call gets a new OperationId, so two requests only count as the same operation when
        /// the caller copies the id; unit costs come from the order, and receive or reject
        /// quantities are left for the caller.
        /// </summary>
        private static SupplierOrderReceiptRequest Request(SupplierOrder order) => new SupplierOrderReceiptRequest
        { OrderId = order.Id, Revision = order.Revision, OperationId = Guid.NewGuid(), DocumentNumber = "QA invoice",
          Lines = order.Items.Select(x => new SupplierOrderReceiptLine { ItemId = x.Id, ProductId = x.ProductId, UnitCost = x.UnitCost }).ToList() };
        /// <summary>
        /// Inserts a Draft order for warehouse 1 with a GUID-suffixed number so repeated runs never
        /// collide, one line of 10 at 5 and, when a second product is given, a line of 5 at 6.
        /// </summary>
        private static long SeedOrder(long supplier, long p1, long? p2)
        {
            using var connection = Database.OpenConnection(); using var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO supplier_orders(number,supplier_id,warehouse_id,status,order_date,created_by,created_at)VALUES(@num,@s,1,'Draft',@date,1,@at);SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("@num", "SO-WORK-QA-" + Guid.NewGuid().ToString("N")); command.Parameters.AddWithValue("@s", supplier);
            command.Parameters.AddWithValue("@date", DateTime.Today.ToString("yyyy-MM-dd")); command.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            long id = Convert.ToInt64(command.ExecuteScalar()); command.Parameters.Clear(); command.CommandText = "INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,unit_cost)VALUES(@order,@p,10,5);";
            command.Parameters.AddWithValue("@order", id); command.Parameters.AddWithValue("@p", p1); command.ExecuteNonQuery();
            if (p2 != null)
            {
                command.Parameters.Clear(); command.CommandText = "INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,unit_cost)VALUES(@order,@p,5,6);";
                command.Parameters.AddWithValue("@order", id); command.Parameters.AddWithValue("@p", p2.Value); command.ExecuteNonQuery();
            }
            return id;
        }
        private static void Check(bool condition, string text) { if (!condition) throw new InvalidOperationException("Supplier-order workflow: " + text); }
        /// <summary>
        /// Only InvalidOperationException counts as the expected refusal; any other exception
        /// propagates and fails the run.
        /// </summary>
        private static void Reject(Action action) { bool ok = false; try { action(); } catch (InvalidOperationException) { ok = true; } Check(ok, "Expected safe rejection."); }
        /// <summary>
        /// Only UnauthorizedAccessException counts as a permission denial.
        /// </summary>
        private static void Denied(Action action) { bool ok = false; try { action(); } catch (UnauthorizedAccessException) { ok = true; } Check(ok, "Expected permission denial."); }
        /// <summary>
        /// Sums movement quantities for the product in warehouse 1, returning 0 when it has no
        /// movements.
        /// </summary>
        private static decimal Stock(long p) => Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + p + " AND warehouse_id=1");
        private static long Count(string table) => (long)Scalar("SELECT COUNT(*) FROM " + table);
        /// <summary>
        /// Opens a separate connection for each query, independent of any repository connection.
        /// </summary>
        private static decimal Scalar(string sql) { using var connection = Database.OpenConnection(); using var command = connection.CreateCommand(); command.CommandText = sql; return Convert.ToDecimal(command.ExecuteScalar()); }
        private static void Execute(string sql) { using var connection = Database.OpenConnection(); using var command = connection.CreateCommand(); command.CommandText = sql; command.ExecuteNonQuery(); }
    }
}
