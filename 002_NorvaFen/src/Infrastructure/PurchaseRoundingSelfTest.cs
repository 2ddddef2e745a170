/*
 * Runs an end-to-end regression of purchase rounding and settlement against the application
 * database. It creates a supplier, a weighted product and a purchase document. For two cultures
 * and four unit costs it builds three-line draft sessions and checks that the grid, the saved
 * draft and the posted session all agree on the sum of per-line rounded amounts. It also checks
 * that an overpayment is rejected without side effects and that posting a second time changes
 * nothing. It then checks midpoint rounding, cash full and partial settlement against the register
 * balance, and SQLite integrity. Any failed expectation surfaces as an InvalidOperationException
 * from Check or MustFail.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Регресія округлення приймання: підсумок чернетки, рядки приймання
    /// та розрахунок із постачальником у кількох культурах.
    /// </summary>
    internal static class PurchaseRoundingSelfTest
    {
        internal static void Run()
        {
            var supplierId = new SupplierRepository().Save(new Supplier { Name = "Rounding regression supplier" }, 1);
            var repository = new PurchaseRepository();
            var productId = new ProductRepository().Save(new Product
            {
                InternalCode = "98909",
                Sku = "ROUND-0909",
                Name = "Rounding regression",
                UnitName = "кг",
                IsWeighted = true,
                PurchasePrice = 10m,
                RetailPrice = 20m,
                IsActive = true
            }, 1, "SelfTest");
            var documentId = repository.CreatePurchase(new Purchase
            {
                SupplierId = supplierId,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);
            // The loop switches CurrentCulture, so the caller's culture is captured here and
            // restored in the finally block even when a check throws.
            var restoreCulture = CultureInfo.CurrentCulture;
            try
            {
                // uk-UA uses a comma decimal separator and en-US a point, so saving and reloading
                // a draft must give the same amounts under both.
                foreach (var cultureName in new[] { "uk-UA", "en-US" })
                {
                    // The costs sit just below, on and above a half-cent midpoint, plus one
                    // four-decimal cost that only rounds once multiplied by the 1.375 quantity.
                    var costs = new[] { 10.004m, 10.005m, 10.006m, 13.2875m };
                    for (var costIndex = 0; costIndex < costs.Length; costIndex++)
                    {
                        var cost = costs[costIndex];
                        {
                        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(cultureName);
                        // Each culture and cost pair gets its own draft session under the same
                        // purchase document, so every posting below starts from a fresh draft.
                        var sessionId = repository.CreateDraftSession(documentId, 1);
                        var session = repository.GetSessionById(sessionId);
                        // The creation time is captured before the save so the reload can prove
                        // that SaveDraftSession did not overwrite it.
                        var createdAt = session.CreatedAt;
                        session.Items = Enumerable.Range(0, 3).Select(i => new PurchaseItem
                        {
                            ProductId = productId, InternalCode = "98909", ProductName = "Rounding regression",
                            Sku = "ROUND-0909", UnitName = "кг",
                            Quantity = i == 2 ? 1.375m : 1m,
                            UnitCost = cost, RetailPrice = 20m
                        }).ToList();
                        // The expected total rounds each line first and then sums. For three
                        // 10.004 lines this gives 10.00 × 3 = 30.00, not round(30.012) = 30.01.
                        var expectedTotal = session.Items.Sum(x => PricingRules.ToAccountingMoney(x.Quantity * x.UnitCost));
                        Check(session.Items.Sum(x => x.LineTotal) == expectedTotal,
                            "Grid total must equal sum of rounded lines.");
                        repository.SaveDraftSession(session, 1);
                        var loaded = repository.GetSessionById(sessionId);
                        Check(loaded.TotalCost == expectedTotal && loaded.Items.Sum(x => x.LineTotal) == expectedTotal,
                            "Reloaded draft/grid must use the same amount as posting.");
                        Check(loaded.CreatedAt == createdAt && loaded.CreatedAtDisplay.Contains(createdAt.ToString("HH:mm:ss")),
                            "Saving a draft must preserve the creation time.");
                        // Stock is measured as the sum of movement quantities for the product.
                        // COALESCE gives 0 when there are no rows, so the baseline is never null.
                        var stockBefore = Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=$id", productId);
                        // Paying one cent more than the rounded total must be refused. The next
                        // three checks prove that the refusal left the session as Draft, stock
                        // unchanged and no payment row behind.
                        var wrongPayment = new SupplierSettlement
                        {
                            SupplierId = supplierId, Amount = expectedTotal + 0.01m, PaymentMethod = "External"
                        };
                        MustFail(() => repository.PostSession(sessionId, 1, wrongPayment));
                        Check(repository.GetSessionById(sessionId).Status == "Draft", "Overpayment must leave the draft intact.");
                        Check(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=$id", productId) == stockBefore,
                            "Rejected payment changed stock.");
                        Check(Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=$id", sessionId) == 0, "Rejected payment left a payment row.");
                        // The same settlement object is reused with the exact rounded total, so
                        // only the amount differs from the rejected attempt.
                        wrongPayment.Amount = expectedTotal;
                        repository.PostSession(sessionId, 1, wrongPayment);
                        var posted = repository.GetSessionById(sessionId);
                        Check(posted.Status == "Posted" && posted.TotalCost == expectedTotal &&
                              posted.PaidAmount == expectedTotal && posted.DebtAmount == 0m,
                            "Full payment of rounded session failed.");
                        var stockAfter = Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=$id", productId);
                        // Quantities 1 + 1 + 1.375 give 3.375, so posting must add exactly that
                        // much stock.
                        Check(stockAfter - stockBefore == 3.375m, "Posting must increase stock exactly once.");
                        // A second post of an already posted session must throw, and stock and the
                        // single payment row must stay as they were.
                        MustFail(() => repository.PostSession(sessionId, 1, wrongPayment));
                        Check(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=$id", productId) == stockAfter &&
                              Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=$id", sessionId) == 1,
                            "Repeated posting duplicated stock or payment.");
                        }
                    }
                }

                // These items are never saved; they test only the LineTotal computation in memory.
                var midpoint = new PurchaseItem { Quantity = 1m, UnitCost = 10.005m };
                var thirty = new[] { 10.004m, 10.004m, 10.004m }.Select(cost =>
                    new PurchaseItem { Quantity = 1m, UnitCost = cost }.LineTotal).Sum();
                Check(midpoint.LineTotal == 10.01m, "Midpoint must round away from zero.");
                Check(thirty == 30.00m, "Three 10.004 lines must total 30.00, not 30.01.");
                var cash = new CashRepository();
                // A cash settlement needs an open shift on register 1. The register is topped up
                // with 100 when its expected balance is below 100.
                if (cash.GetOpenShift(1) == null) cash.OpenShift(1, 100m, 1);
                if (cash.GetExpectedBalance(1) < 100m) cash.AddCashIn(1, 100m, "Self-test rounding payment", 1);
                // A payment of 10 is partial and leaves a debt of 20; a payment of 30 settles the
                // 30.00 rounded total in full.
                foreach (var payment in new[] { 10m, 30m })
                {
                    var sessionId = repository.CreateDraftSession(documentId, 1);
                    var session = repository.GetSessionById(sessionId);
                    session.Items = Enumerable.Range(0, 3).Select(i => new PurchaseItem
                    {
                        ProductId = productId, InternalCode = "98909", ProductName = "Rounding regression",
                        Sku = "ROUND-0909", UnitName = "кг", Quantity = 1m, UnitCost = 10.004m, RetailPrice = 20m
                    }).ToList();
                    repository.SaveDraftSession(session, 1);
                    // The balance is taken right before posting, so the drop must equal the
                    // payment exactly once.
                    var before = cash.GetExpectedBalance(1);
                    repository.PostSession(sessionId, 1, new SupplierSettlement
                    {
                        SupplierId = supplierId, Amount = payment, PaymentMethod = "Cash", CashRegisterId = 1
                    });
                    var loaded = repository.GetSessionById(sessionId);
                    Check(loaded.TotalCost == 30m && loaded.PaidAmount == payment &&
                          loaded.DebtAmount == 30m - payment, "Cash full/partial settlement does not match rounded total.");
                    Check(before - cash.GetExpectedBalance(1) == payment, "Cash settlement was not booked exactly once.");
                }
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    // integrity_check returns the single value "ok" on a healthy database, and
                    // foreign_key_check returns no rows when no reference is broken.
                    command.CommandText = "PRAGMA integrity_check;";
                    Check(Convert.ToString(command.ExecuteScalar()) == "ok", "SQLite integrity failed.");
                    command.CommandText = "PRAGMA foreign_key_check;";
                    using var reader = command.ExecuteReader();
                    Check(!reader.Read(), "SQLite foreign keys failed.");
                }
            }
            finally { CultureInfo.CurrentCulture = restoreCulture; }
        }
        /// <summary>
        /// Each query opens its own connection and binds the id as $id. The result is converted
        /// with the invariant culture so that the culture switching above does not affect it.
        /// </summary>
        private static decimal Scalar(string sql, long id)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("$id", id);
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Only an InvalidOperationException counts as the expected failure. Other exception types
        /// propagate, and a call that succeeds is turned into a failure.
        /// </summary>
        private static void MustFail(Action action)
        {
            try { action(); }
            catch (System.InvalidOperationException) { return; }
            throw new System.InvalidOperationException("Invalid/repeated settlement was accepted.");
        }
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new System.InvalidOperationException(message);
        }
    }
}
