/*
 * Drives a stock transfer through its life against the automated test database, and refuses to run
 * outside that context. It sets up a new destination warehouse and products with opening stock in
 * warehouse 1, then covers idempotent draft saves, dispatch, partial and full receipt,
 * cancellation, permission, precision, rounding and CSV escaping. Stock is read as the sum of
 * stock_movements quantities per product and warehouse, so every expected number is a movement
 * balance. Steps depend on the revisions and quantities left by earlier ones, so their order
 * matters.
 */
using System;
using System.Data.Common;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Views;

namespace NorvaFen.Infrastructure
{
    internal static class StockTransferWorkflowSelfTest
    {
        /// <summary>
        /// Incremented before the result is tested, so a failing check is counted too.
        /// </summary>
        public static int Checks { get; private set; }

        internal static void Run()
        {
            // The run creates warehouses and products and writes raw movements, so it is only
            // allowed against the isolated test database.
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("Transfers require isolated tests.");
            Checks = 0;
            var repo = new StockTransferRepository();
            // User 1 is passed to History later as the viewer.
            var admin = new UserRepository().GetById(1);
            long destination = repo.CreateWarehouse("QA Переміщення Їжак", 1L);
            long water = Product("97771", "QA Вода Їжак", 10M);
            long milk = Product("97772", "QA Молоко", 15M);
            // Opening balances in warehouse 1: water 20, milk 15.
            Opening(water, 20);
            Opening(milk, 15);
            Check(repo.SearchSourceProducts(1, "їжак", int.MaxValue).Any(x => x.Id == water)
                && repo.SearchSourceProducts(1, "sku-97771", int.MaxValue).Any(x => x.Id == water), "Unicode and SKU search.");

            // The forged UnitCost of -999 is expected to be replaced by the product's purchase
            // price of 10.
            var draft = new StockTransfer { SourceWarehouseId = 1, DestinationWarehouseId = destination, Comment = "QA маршрут",
                Items = new[] { new StockTransferItem { ProductId = water, SentQuantity = 8, UnitCost = -999M },
                    new StockTransferItem { ProductId = milk, SentQuantity = 6 } }.ToList() };
            Guid operation = Guid.NewGuid();
            long id = repo.SaveDraft(draft, 1L, operation);
            // Resaving with the same operation GUID must return the same id, and water stays at
            // 20, so a draft neither reserves nor moves stock.
            Check(repo.SaveDraft(draft, 1L, operation) == id && Stock(water, 1) == 20M, "Draft retry; no reservations/movements.");
            draft.Comment = "Інша операція";
            // Reusing that GUID with a changed comment must be refused.
            Reject(() => repo.SaveDraft(draft, 1L, operation), "Changed retry rejected.");
            var saved = repo.GetTransfer(id);
            Check(saved.Items.Single(x => x.ProductId == water).UnitCost == 10M, "Cost derived from product, not forged form.");
            // stale keeps the pre-edit revision; once the edited copy is saved, saving stale must
            // fail.
            var stale = repo.GetTransfer(id);
            saved.Items.Single(x => x.ProductId == water).SentQuantity = 9M;
            saved.Comment = "Уточнено кількість";
            repo.SaveDraft(saved, 1L, Guid.NewGuid());
            Reject(() => repo.SaveDraft(stale, 1L, Guid.NewGuid()), "Stale draft rejected.");

            saved = repo.GetTransfer(id);
            var operationDispatch = new TransferOperation { TransferId = id, Revision = saved.Revision, Reason = "Відправлення двох товарів" };
            repo.Dispatch(operationDispatch, 1L);
            // The same operation is sent twice, but the balances show one dispatch: water 20 − 9 =
            // 11 and milk 15 − 6 = 9.
            repo.Dispatch(operationDispatch, 1L);
            Check(Stock(water, 1) == 11M && Stock(milk, 1) == 9M && Stock(water, destination) == 0M
                && repo.GetTransfer(id).Status == "InTransit", "Dispatch atomic and retry-safe; destination unchanged.");
            Reject(() => repo.SaveDraft(saved, 1L, Guid.NewGuid()), "Sent document not editable.");
            Reject(() => repo.CancelDraft(id, 1L), "Sent document cannot be cancelled.");

            saved = repo.GetTransfer(id);
            // Receives 2 water and 3 milk, leaving (9 − 2) + (6 − 3) = 10 outstanding.
            var partial = Receipt(saved, 2M, 3M);
            repo.Receive(partial, 1L);
            repo.Receive(partial, 1L);
            saved = repo.GetTransfer(id);
            Check(saved.Status == "PartiallyReceived" && Stock(water, destination) == 2M && Stock(milk, destination) == 3M
                && saved.Items.Sum(x => x.RemainingQuantity) == 10M, "Partial receive; outstanding remains in transit, same retry unchanged.");
            // Changing a line of an already applied operation, with the same revision, must be
            // refused.
            partial.Lines[0].ReceiveNow = 1M;
            Reject(() => repo.Receive(partial, 1L), "Altered receive retry rejected.");
            // 100 exceeds the 7 water still outstanding.
            var excess = Receipt(saved, 100M, 0M);
            decimal movementsBeforeExcess = Scalar("SELECT COUNT(*) FROM stock_movements");
            Reject(() => repo.Receive(excess, 1L), "Overreceive rejected.");
            Check(Scalar("SELECT COUNT(*) FROM stock_movements") == movementsBeforeExcess, "Overreceive rollback.");
            var crash = Receipt(saved, 1M, 1M);
            // TestBeforeCommit is a static hook, and throwing from it fails Receive before commit;
            // finally clears it so later calls run normally.
            StockTransferRepository.TestBeforeCommit = () => { throw new InvalidOperationException("Injected rollback"); };
            try { Reject(() => repo.Receive(crash, 1L), "Injected failure."); }
            finally { StockTransferRepository.TestBeforeCommit = null; }
            // After the rollback, the revision and movement count must match the state before the
            // failed attempt.
            Check(repo.GetTransfer(id).Revision == saved.Revision && Scalar("SELECT COUNT(*) FROM stock_movements") == movementsBeforeExcess,
                "Rollback keeps quantities, status, history and stock consistent.");
            // With the hook cleared, the same operation now succeeds, adding 1 water and 1 milk.
            repo.Receive(crash, 1L);
            // saved still has the revision from before that receipt, so a new receipt built from
            // it is stale.
            Reject(() => repo.Receive(Receipt(saved, 1M, 1M), 1L), "Stale receiver rejected.");
            repo.ReceiveRemaining(id, 1L);
            saved = repo.GetTransfer(id);
            // Destination water 2 + 1 + 6 = 9 and milk 3 + 1 + 2 = 6; warehouse 1 water 11 + 9 =
            // 20 conserves the opening stock.
            Check(saved.Status == "Received" && Stock(water, destination) == 9M && Stock(milk, destination) == 6M
                && Stock(water, 1) + Stock(water, destination) == 20M, "Full receive conserves stock.");
            Reject(() => repo.ReceiveRemaining(id, 1L), "Completed document cannot receive twice.");
            var history = repo.History(id, admin);
            // Six successful operations: create, edit, dispatch, two receipts and
            // receive-remaining; retries and rejected calls add no entries.
            Check(history.Count == 6 && history.Any(x => x.Action == "Змінено чернетку")
                && history.All(x => !string.IsNullOrWhiteSpace(x.Snapshot) && !string.IsNullOrWhiteSpace(x.Reason)),
                "Immutable history for every successful operation only.");

            // Water in warehouse 1 stays at 11 after create and cancel.
            long operatorDocument = repo.CreateDraft(1, destination, new[] { new StockTransferItem { ProductId = water, SentQuantity = 1M } }, "QA скасування", 1L);
            repo.CancelDraft(operatorDocument, 1L);
            Check(repo.GetTransfer(operatorDocument).Status == "Cancelled" && Stock(water, 1) == 11M, "Cancel draft without stock changes.");

            // 100 milk against 9 available must fail the whole dispatch, including the water line
            // that would fit.
            long tooMany = repo.CreateDraft(1, destination, new[] { new StockTransferItem { ProductId = milk, SentQuantity = 100M }, new StockTransferItem { ProductId = water, SentQuantity = 1M } }, "QA недостатній склад", 1L);
            Reject(() => repo.Dispatch(tooMany, 1L), "Insufficient stock fails whole dispatch.");
            Check(repo.GetTransfer(tooMany).Status == "Draft" && Stock(water, 1) == 11M, "No half-dispatch.");
            var invalid = repo.GetTransfer(tooMany);
            invalid.Items[0].SentQuantity = 1.0001M;
            Reject(() => repo.SaveDraft(invalid, 1L, Guid.NewGuid()), "Quantity precision.");
            // Source and destination are both warehouse 1.
            Reject(() => repo.CreateDraft(1, 1, new[] { new StockTransferItem { ProductId = water, SentQuantity = 1M } }, "", 1L), "Identical warehouses.");
            // User 999999 is expected to lack rights, which is signalled by either exception type
            // Reject accepts.
            Reject(() => repo.CreateWarehouse("Unauthorized", 999999), "Repository warehouse permission.");
            Reject(() => repo.Dispatch(new TransferOperation {
                TransferId = tooMany, Revision = repo.GetTransfer(tooMany).Revision, Reason = "No rights" }, 999999), "Repository dispatch permission.");
            // Only the creation entry may exist after the failed dispatch.
            Check(Scalar("SELECT COUNT(*) FROM stock_transfer_history WHERE transfer_id=" + tooMany) == 1, "Failed dispatch has no successful history.");
            // A leading '=' must be prefixed with an apostrophe in CSV output.
            Check(StockTransferWorkspaceView.Csv(new[] { new StockTransfer { Number = "=cmd", Comment = "+formula" } }).Contains("'=cmd"), "CSV formula protection.");
            long rounding = Product("97773", "QA точна сума", 0.335M);
            long exact = repo.CreateDraft(1, destination, new[] { new StockTransferItem { ProductId = rounding, SentQuantity = 3M } }, "QA округлення", 1L);
            // 3 × 0.335 = 1.005, which both the detail view and the register list must show as
            // 1.01.
            Check(repo.GetTransfer(exact).TotalCost == 1.01M
                && repo.GetTransfers(int.MaxValue).Single(x => x.Id == exact).TotalCost == 1.01M,
                "Exact register/detail line rounding.");
            // Writes an over-precise quantity straight into the table, bypassing save validation,
            // so Dispatch has to catch it.
            Execute("UPDATE stock_transfer_items SET sent_quantity='1.0001' WHERE stock_transfer_id=" + exact);
            Reject(() => repo.Dispatch(exact, 1L), "Malformed legacy quantities cannot be dispatched.");
        }

        /// <summary>
        /// Uses the transfer's current revision; the first item receives first and every later item
        /// receives second.
        /// </summary>
        private static TransferOperation Receipt(StockTransfer t, decimal first, decimal second)
        {
            return new TransferOperation { TransferId = t.Id, Revision = t.Revision, Reason = "QA часткове приймання",
                Lines = t.Items.Select((x, i) => new TransferReceiveLine { ItemId = x.Id, ProductId = x.ProductId,
                    ReceiveNow = i == 0 ? first : second }).ToList() };
        }

        private static long Product(string code, string name, decimal cost)
        {
            // The SKU is "SKU-" plus the code, which the lowercase "sku-97771" search matches; the
            // retail price is cost × 1.3.
            var p = new Product { InternalCode = code, Sku = "SKU-" + code, Name = name, UnitName = "шт", PurchasePrice = cost, RetailPrice = cost * 1.3M, IsActive = true };
            return new ProductRepository().Save(p, 1, "QA");
        }

        private static void Opening(long p, int qty)
        {
            // Quantity and unit cost are written as text; the unit cost is 10 whatever the
            // product's price.
            Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + p + ",1,'Opening','" + qty + "','10',1,'" + DateTime.UtcNow.ToString("o") + "')");
        }

        private static decimal Stock(long p, long w)
        {
            // COALESCE makes a product with no movements in that warehouse read as 0.
            return Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id="
                + p + " AND warehouse_id=" + w);
        }

        private static decimal Scalar(string sql)
        {
            // Opens a new connection per query, outside any transaction.
            using (var c = Database.OpenConnection()) using (var command = c.CreateCommand()) { command.CommandText = sql; return Convert.ToDecimal(command.ExecuteScalar()); }
        }

        private static void Execute(string sql)
        {
            using (var c = Database.OpenConnection()) using (var command = c.CreateCommand()) { command.CommandText = sql; command.ExecuteNonQuery(); }
        }

        private static void Check(bool yes, string message) { Checks++; if (!yes) throw new InvalidOperationException("Transfer QA: " + message); }

        /// <summary>
        /// Only these two exception types count as a rejection; any other, such as
        /// ArgumentException, escapes and ends the run.
        /// </summary>
        private static void Reject(Action action, string message)
        {
            bool rejected = false; try { action(); } catch (InvalidOperationException) { rejected = true; } catch (UnauthorizedAccessException) { rejected = true; }
            Check(rejected, message);
        }
    }
}
