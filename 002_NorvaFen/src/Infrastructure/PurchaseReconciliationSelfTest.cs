/*
 * Exercises purchase stock reconciliation against the database opened by Database.OpenConnection.
 * It calls the safety policy directly, then drives PurchaseRepository through draft save, preview,
 * posting, rejected posting, unpost and repost. Raw SQL then reads stock_movements,
 * supplier_payments, sync_outbox and audit_log back to check each outcome. Every fixture is
 * created through the repositories or a direct movement insert in warehouse 1 by user 1, so the
 * scenarios share one database and nothing here deletes their rows. Run fixes the order: policy
 * rules first, then repository scenarios, and an SQLite integrity and foreign-key check last. Any
 * failed expectation throws InvalidOperationException and ends the run.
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
    internal static class PurchaseReconciliationSelfTest
    {
        /// <summary>
        /// Runs the scenarios in sequence. The first failing check throws, the remaining scenarios
        /// do not run, and the caller sees only that first message.
        /// </summary>
        internal static void Run()
        {
            TestPolicy();
            TestNormalPosting();
            TestIncidentGateAndRepost();
            TestInvalidAndDuplicateSnapshots();
            // Runs last so the integrity and foreign-key checks cover every row the scenarios
            // above wrote.
            VerifyDatabase();
        }

        /// <summary>
        /// Calls Evaluate with book stock, actual stock and unit name, without touching the
        /// database. As the cases below show, Difference is the actual count minus the book figure.
        /// </summary>
        private static void TestPolicy()
        {
            // A null actual count means nothing was counted. The result is still valid, but it has
            // no reconciliation and a zero difference.
            var blank = PurchaseReconciliationSafetyPolicy.Evaluate(5m, null, "шт");
            Check(blank.IsValid && !blank.HasReconciliation && blank.Difference == 0m,
                "Blank actual stock must not create a correction.");
            // Zero is a real count, unlike null: 0 − 1.068 gives a difference of −1.068. Dropping
            // all stock is not by itself high risk.
            var zero = PurchaseReconciliationSafetyPolicy.Evaluate(1.068m, 0m, "кг");
            Check(zero.IsValid && zero.HasReconciliation && zero.Difference == -1.068m && !zero.IsHighRisk,
                "Explicit zero must be preserved as a normal correction.");
            var decrease = PurchaseReconciliationSafetyPolicy.Evaluate(13.115m, 1m, "кг");
            Check(decrease.IsValid && decrease.Difference == -12.115m && !decrease.IsHighRisk,
                "Normal decrease was classified incorrectly.");
            var increase = PurchaseReconciliationSafetyPolicy.Evaluate(2m, 4m, "шт");
            Check(increase.IsValid && increase.Difference == 2m && !increase.IsHighRisk,
                "Normal increase was classified incorrectly.");
            // Same book stock as the zero case, but counted at 350: the difference is 350 − 1.068
            // = 348.932. The policy must flag this as high risk, and the repository scenario below
            // reuses these numbers.
            var incident = PurchaseReconciliationSafetyPolicy.Evaluate(1.068m, 350m, "кг");
            Check(incident.IsValid && incident.HasReconciliation && incident.Difference == 348.932m && incident.IsHighRisk,
                "The 1.068 → 350 incident must be high risk.");
            // A negative book figure is accepted as input; the difference is 9 − (−62) = 71.
            var legacyNegativeBook = PurchaseReconciliationSafetyPolicy.Evaluate(-62m, 9m, "шт");
            Check(legacyNegativeBook.IsValid && legacyNegativeBook.Difference == 71m,
                "A legacy negative book stock must remain valid input.");
            // Only the actual count is bounded at zero. A negative count, and a count with no book
            // snapshot, are both reported through IsValid as false rather than thrown.
            Check(!PurchaseReconciliationSafetyPolicy.Evaluate(1m, -1m, "шт").IsValid,
                "Negative actual stock was accepted.");
            Check(!PurchaseReconciliationSafetyPolicy.Evaluate(null, 1m, "шт").IsValid,
                "Actual stock without a book snapshot was accepted.");
        }

        /// <summary>
        /// Posts one session with four items covering blank, zero, decrease and increase, each
        /// bought in a quantity of 1. The resulting stock must equal the count plus 1, or the book
        /// figure plus 1 when the count is blank.
        /// </summary>
        private static void TestNormalPosting()
        {
            var purchases = new PurchaseRepository();
            long supplier = CreateSupplier("Reconciliation normal supplier");
            long[] products =
            {
                CreateProduct("98920", "Reconciliation blank", "шт"),
                CreateProduct("98921", "Reconciliation zero", "кг"),
                CreateProduct("98922", "Reconciliation decrease", "кг"),
                CreateProduct("98923", "Reconciliation increase", "шт")
            };
            // Opening stock is written as raw movements so each product's book stock equals the
            // snapshot given to its item below.
            AddStock(products[0], 5m, "Opening", "2026-09-15T07:00:00Z");
            AddStock(products[1], 1.068m, "Opening", "2026-09-15T07:00:01Z");
            AddStock(products[2], 13.115m, "Opening", "2026-09-15T07:00:02Z");
            AddStock(products[3], 2m, "Opening", "2026-09-15T07:00:03Z");

            var purchase = new Purchase
            {
                SupplierId = supplier,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            };
            // User id 1 is passed to every repository call in this file.
            long purchaseId = purchases.CreatePurchase(purchase, 1);
            long sessionId = purchases.CreateDraftSession(purchaseId, 1);
            var session = purchases.GetSessionById(sessionId);
            // The book values here match the opening movements, so no movement lies between the
            // snapshot and the posting.
            session.Items = new List<PurchaseItem>
            {
                Item(products[0], "98920", "Reconciliation blank", "шт", 5m, null),
                Item(products[1], "98921", "Reconciliation zero", "кг", 1.068m, 0m),
                Item(products[2], "98922", "Reconciliation decrease", "кг", 13.115m, 1m),
                Item(products[3], "98923", "Reconciliation increase", "шт", 2m, 4m)
            };
            purchases.SaveDraftSession(session, 1);
            // The blank item is left out of the preview, leaving three rows. None of them is high
            // risk, so posting needs no approval.
            var preview = purchases.GetReconciliationPreview(sessionId);
            Check(preview.Count == 3 && preview.All(x => !x.IsHighRisk),
                "Normal preview must include only three explicit corrections.");
            // A null approval is accepted here because no row is high risk; the incident scenario
            // shows the same call failing when one is.
            purchases.PostSession(sessionId, 1, new SupplierSettlement
            {
                SupplierId = supplier,
                Amount = 40m,
                PaymentMethod = "External"
            }, null);
            // Blank: 5 opening + 1 purchased = 6, with no reconciliation movement at all.
            Check(Close(Stock(products[0]), 6m)
                  && ReconciliationCount(sessionId, products[0]) == 0m,
                "Blank actual stock created a reconciliation movement.");
            // Zero: 1.068 − 1.068 + 1 = 1, with a reconciliation sum of exactly −1.068.
            Check(Close(Stock(products[1]), 1m)
                  && Close(ReconciliationAmount(sessionId, products[1]), -1.068m),
                "Explicit zero correction was not applied exactly once.");
            // Decrease: 13.115 − 12.115 + 1 = 2.
            Check(Close(Stock(products[2]), 2m)
                  && Close(ReconciliationAmount(sessionId, products[2]), -12.115m),
                "Normal decrease was posted incorrectly.");
            // Increase: 2 + 2 + 1 = 5.
            Check(Close(Stock(products[3]), 5m)
                  && Close(ReconciliationAmount(sessionId, products[3]), 2m),
                "Normal increase was posted incorrectly.");
        }

        /// <summary>
        /// Reproduces a count of 350 against a book snapshot of 1.068, with a sale between the
        /// snapshot and the posting. It checks the whole approval lifecycle: rejection with no
        /// approval and with a mismatched one, approved posting, refused repeat posting, unpost,
        /// and approved repost.
        /// </summary>
        private static void TestIncidentGateAndRepost()
        {
            var purchases = new PurchaseRepository();
            long supplier = CreateSupplier("Reconciliation incident supplier");
            long product = CreateProduct("98913", "Incident 11738 fixture", "кг");
            AddStock(product, 1.068m, "Opening", "2026-09-15T08:12:00Z");
            // A sale of 0.458 after the snapshot makes current stock 1.068 − 0.458 = 0.610, while
            // the item still records a book figure of 1.068.
            AddStock(product, -0.458m, "Sale", "2026-09-15T08:51:00Z");
            long purchaseId = purchases.CreatePurchase(new Purchase
            {
                SupplierId = supplier,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);
            long sessionId = purchases.CreateDraftSession(purchaseId, 1);
            var session = purchases.GetSessionById(sessionId);
            // Built inline rather than with Item because the quantity is 3; the helper always uses
            // 1.
            session.Items = new List<PurchaseItem>
            {
                new PurchaseItem
                {
                    ProductId = product,
                    InternalCode = "98913",
                    ProductName = "Incident 11738 fixture",
                    UnitName = "кг",
                    Quantity = 3m,
                    UnitCost = 10m,
                    RetailPrice = 20m,
                    BookStockQuantity = 1.068m,
                    ActualStockQuantity = 350m
                }
            };
            purchases.SaveDraftSession(session, 1);
            var preview = purchases.GetReconciliationPreview(sessionId);
            // The preview applies the difference to current stock rather than replacing stock with
            // the count: 0.610 + 348.932 = 349.542, then + 3 purchased = 352.542. This way the
            // intervening sale survives.
            Check(preview.Count == 1
                  && preview[0].IsHighRisk
                  && preview[0].Difference == 348.932m
                  && Close(preview[0].CurrentStockQuantity, 0.610m)
                  && Close(preview[0].AfterReconciliationQuantity, 349.542m)
                  && Close(preview[0].AfterPurchaseQuantity, 352.542m),
                "Incident preview does not preserve the intervening sale.");
            // Totals are captured before any attempt, and both rejected attempts below are
            // compared against these same values.
            decimal stockBefore = Stock(product);
            decimal movementsBefore = Scalar("SELECT COUNT(*) FROM stock_movements");
            decimal outboxBefore = Scalar("SELECT COUNT(*) FROM sync_outbox");
            decimal auditBefore = Scalar("SELECT COUNT(*) FROM audit_log");
            var settlement = new SupplierSettlement
            {
                SupplierId = supplier,
                Amount = 30m,
                PaymentMethod = "External"
            };

            // With a high-risk row and no approval, posting must throw InvalidOperationException
            // and leave no trace.
            MustFail(() => purchases.PostSession(sessionId, 1, settlement, null));
            AssertRejectedPostingIsClean(purchases, sessionId, product, stockBefore,
                movementsBefore, outboxBefore, auditBefore);

            // This approval names the right product but carries actual 349 and difference 347.932,
            // which differ from the preview's 350 and 348.932. The repository must reject it.
            var wrongApproval = PurchaseReconciliationApproval.Create(sessionId, 1,
                new[]
                {
                    new PurchaseReconciliationApprovalRow
                    {
                        ProductKey = preview[0].ProductKey,
                        BookStockQuantity = 1.068m,
                        ActualStockQuantity = 349m,
                        Difference = 347.932m
                    }
                });
            MustFail(() => purchases.PostSession(sessionId, 1, settlement, wrongApproval));
            AssertRejectedPostingIsClean(purchases, sessionId, product, stockBefore,
                movementsBefore, outboxBefore, auditBefore);

            // An approval built from the unchanged preview matches every high-risk row and lets
            // posting proceed.
            var approval = Approval(sessionId, preview);
            purchases.PostSession(sessionId, 1, settlement, approval);
            Check(purchases.GetSessionById(sessionId).Status == "Posted",
                "Approved incident session was not posted.");
            // Exactly one reconciliation movement of +348.932 and one purchase movement, giving
            // 0.610 + 348.932 + 3 = 352.542.
            Check(ReconciliationCount(sessionId, product) == 1m
                  && Close(ReconciliationAmount(sessionId, product), 348.932m)
                  && PurchaseMovementCount(sessionId, product) == 1m
                  && Close(Stock(product), 352.542m),
                "Approved incident did not create the exact correction and purchase movements.");
            Check(Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=" + sessionId)
                  == 1m,
                "Approved incident did not create exactly one supplier payment.");
            // LIKE patterns check that the audit details carry the session, the book snapshot
            // 1.068, the count 350 and the High risk level.
            Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='PURCHASE_STOCK_RECONCILED' "
                  + "AND entity_id=" + product + " AND details LIKE '%session=%' "
                  + "AND details LIKE '%book_snapshot=1.068%' AND details LIKE '%actual=350%' "
                  + "AND details LIKE '%risk=High%'") == 1m,
                "Detailed high-risk reconciliation audit was not written.");
            // These are the totals after a successful post. A second post of the same session with
            // the same approval must fail and change none of them, including the single payment.
            decimal stockAfterPost = Stock(product);
            decimal movementsAfterPost = Scalar("SELECT COUNT(*) FROM stock_movements");
            MustFail(() => purchases.PostSession(sessionId, 1, settlement, approval));
            Check(Close(Stock(product), stockAfterPost)
                  && Scalar("SELECT COUNT(*) FROM stock_movements") == movementsAfterPost
                  && Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id="
                      + sessionId) == 1m,
                "Repeated posting duplicated stock or payment.");

            // Unpost returns the session to Draft with its snapshot intact and removes the
            // payment. Stock drops back to 0.610 rather than 1.068, so the sale is kept.
            purchases.UnpostSession(sessionId, 1);
            var reopened = purchases.GetSessionById(sessionId);
            var preservedItemAfterUnpost = reopened.Items;
            Check(reopened.Status == "Draft" && preservedItemAfterUnpost.Count == 1
                  && preservedItemAfterUnpost[0].BookStockQuantity == 1.068m
                  && preservedItemAfterUnpost[0].ActualStockQuantity == 350m,
                "Unpost did not restore the original counted snapshot.");
            Check(Close(Stock(product), 0.610m)
                  && Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=" + sessionId)
                  == 0m,
                "Unpost lost the intervening sale or retained the supplier payment.");
            // After unpost, the high-risk row again requires an approval, and a fresh preview
            // supplies it for the repost.
            MustFail(() => purchases.PostSession(sessionId, 1, settlement, null));
            var previewAfterUnpost = purchases.GetReconciliationPreview(sessionId);
            purchases.PostSession(sessionId, 1, settlement,
                Approval(sessionId, previewAfterUnpost));
            // Repost must land on the same 352.542, with one movement of each kind for this
            // session.
            Check(Close(Stock(product), 352.542m)
                  && ReconciliationCount(sessionId, product) == 1m
                  && PurchaseMovementCount(sessionId, product) == 1m,
                "Approved repost duplicated or lost stock movements.");
        }

        /// <summary>
        /// Checks that SaveDraftSession rejects bad snapshots before writing anything, by counting
        /// the session's draft item rows afterwards.
        /// </summary>
        private static void TestInvalidAndDuplicateSnapshots()
        {
            var purchases = new PurchaseRepository();
            long product = CreateProduct("98924", "Reconciliation invalid", "шт");
            // No supplier is set on this purchase; both sessions below belong to it.
            long purchaseId = purchases.CreatePurchase(new Purchase { WarehouseId = 1, DocumentDate = DateTime.Today }, 1);
            long firstSession = purchases.CreateDraftSession(purchaseId, 1);
            var invalid = purchases.GetSessionById(firstSession);
            // An actual count of 2 with no book snapshot is the case the policy marks invalid, so
            // saving must throw.
            invalid.Items = new List<PurchaseItem>
            {
                Item(product, "98924", "Reconciliation invalid", "шт", null, 2m)
            };
            MustFail(() => purchases.SaveDraftSession(invalid, 1));
            Check(Scalar("SELECT COUNT(*) FROM purchase_session_draft_items WHERE session_id="
                  + firstSession) == 0m,
                "Invalid snapshot changed the persisted draft.");

            long secondSession = purchases.CreateDraftSession(purchaseId, 1);
            var duplicate = purchases.GetSessionById(secondSession);
            // The same product appears twice with different book snapshots (5 and 6) and the same
            // count. The save must fail and persist neither row.
            duplicate.Items = new List<PurchaseItem>
            {
                Item(product, "98924", "Reconciliation invalid", "шт", 5m, 4m),
                Item(product, "98924", "Reconciliation invalid", "шт", 6m, 4m)
            };
            MustFail(() => purchases.SaveDraftSession(duplicate, 1));
            Check(Scalar("SELECT COUNT(*) FROM purchase_session_draft_items WHERE session_id="
                  + secondSession) == 0m,
                "Inconsistent duplicate snapshots changed the persisted draft.");
        }

        /// <summary>
        /// Builds a draft item with quantity 1, unit cost 10 and retail price 20; only the product
        /// data and the two snapshot values vary.
        /// </summary>
        private static PurchaseItem Item(long productId, string code, string name, string unit,
            decimal? book, decimal? actual)
        {
            return new PurchaseItem
            {
                ProductId = productId,
                InternalCode = code,
                ProductName = name,
                UnitName = unit,
                Quantity = 1m,
                UnitCost = 10m,
                RetailPrice = 20m,
                BookStockQuantity = book,
                ActualStockQuantity = actual
            };
        }

        /// <summary>
        /// Copies only the high-risk preview rows into an approval by user 1, taking book, actual
        /// and difference unchanged from the preview.
        /// </summary>
        private static PurchaseReconciliationApproval Approval(long sessionId,
            IEnumerable<PurchaseReconciliationPreviewRow> preview)
        {
            return PurchaseReconciliationApproval.Create(sessionId, 1,
                preview.Where(x => x.IsHighRisk).Select(x =>
                    new PurchaseReconciliationApprovalRow
                    {
                        ProductKey = x.ProductKey,
                        BookStockQuantity = x.BookStockQuantity,
                        ActualStockQuantity = x.ActualStockQuantity,
                        Difference = x.Difference
                    }));
        }

        /// <summary>
        /// A rejected posting must leave the session in Draft with stock unchanged and no
        /// purchase_items or supplier_payments rows for the session. The global row counts of
        /// stock_movements, sync_outbox and audit_log must still equal the totals taken before the
        /// attempt.
        /// </summary>
        private static void AssertRejectedPostingIsClean(PurchaseRepository purchases,
            long sessionId, long productId, decimal stockBefore, decimal movementBefore,
            decimal outboxBefore, decimal auditBefore)
        {
            Check(purchases.GetSessionById(sessionId).Status == "Draft"
                  && Close(Stock(productId), stockBefore),
                "Rejected high-risk posting changed status or stock.");
            Check(Scalar("SELECT COUNT(*) FROM purchase_items WHERE session_id=" + sessionId) == 0m
                  && Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id="
                      + sessionId) == 0m
                  && Scalar("SELECT COUNT(*) FROM stock_movements") == movementBefore
                  && Scalar("SELECT COUNT(*) FROM sync_outbox") == outboxBefore
                  && Scalar("SELECT COUNT(*) FROM audit_log") == auditBefore,
                "Rejected high-risk posting left purchase, payment, stock, outbox, or audit side effects.");
        }

        private static long CreateSupplier(string name)
        {
            var suppliers = new SupplierRepository();
            return suppliers.Save(new Supplier { Name = name }, 1);
        }

        /// <summary>
        /// Creates an active product priced 10 to buy and 20 to sell; whether it is weighted is
        /// derived from the unit name.
        /// </summary>
        private static long CreateProduct(string code, string name, string unit)
        {
            var products = new ProductRepository();
            return products.Save(new Product
            {
                InternalCode = code,
                Name = name,
                UnitName = unit,
                IsWeighted = UnitRules.AllowsFractional(unit),
                PurchasePrice = 10m,
                RetailPrice = 20m,
                IsActive = true
            }, 1, "SelfTest");
        }

        /// <summary>
        /// Inserts a movement directly into warehouse 1 with reference type SelfTest, bypassing the
        /// repositories, to set up book stock and sales.
        /// </summary>
        private static void AddStock(long productId, decimal quantity,
            string type, string createdAt)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,
                            reference_type,reference_id,user_id,created_at)
VALUES(@product,1,@type,@quantity,10,'SelfTest',1,1,@createdAt);";
                command.Parameters.AddWithValue("@product", productId);
                command.Parameters.AddWithValue("@type", type);
                // The quantity is written as invariant-culture text, so the decimal separator is a
                // dot whatever the machine culture.
                command.Parameters.AddWithValue("@quantity",
                    quantity.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@createdAt", createdAt);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stock is the sum of all movements for the product in warehouse 1, or 0 when there are
        /// none. The REAL cast makes it a floating-point sum, which is why results are compared
        /// with Close.
        /// </summary>
        private static decimal Stock(long productId)
        {
            return Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements "
                + "WHERE product_id=" + productId + " AND warehouse_id=1");
        }

        /// <summary>
        /// These helpers select movements tied to a purchase session by reference type and id. They
        /// split them by movement type: PurchaseReconciliation for corrections and Purchase for
        /// received goods.
        /// </summary>
        private static decimal ReconciliationCount(long sessionId, long productId)
        {
            return Scalar("SELECT COUNT(*) FROM stock_movements WHERE reference_type='PurchaseSession' "
                + "AND reference_id=" + sessionId + " AND product_id=" + productId
                + " AND movement_type='PurchaseReconciliation'");
        }

        private static decimal ReconciliationAmount(long sessionId, long productId)
        {
            return Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements "
                + "WHERE reference_type='PurchaseSession' AND reference_id=" + sessionId
                + " AND product_id=" + productId
                + " AND movement_type='PurchaseReconciliation'");
        }

        private static decimal PurchaseMovementCount(long sessionId, long productId)
        {
            return Scalar("SELECT COUNT(*) FROM stock_movements WHERE reference_type='PurchaseSession' "
                + "AND reference_id=" + sessionId + " AND product_id=" + productId
                + " AND movement_type='Purchase'");
        }

        /// <summary>
        /// Opens a fresh connection per query and converts the single result to decimal. Both COUNT
        /// results and REAL sums pass through this conversion.
        /// </summary>
        private static decimal Scalar(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
        private static void VerifyDatabase()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // integrity_check returns the single row ok for a sound database.
                command.CommandText = "PRAGMA integrity_check;";
                Check(Convert.ToString(command.ExecuteScalar()) == "ok",
                    "SQLite integrity failed.");
                // foreign_key_check returns one row per violation, so reading any row means
                // failure.
                command.CommandText = "PRAGMA foreign_key_check;";
                using (var reader = command.ExecuteReader())
                    Check(!reader.Read(), "SQLite foreign keys failed.");
            }
        }

        /// <summary>
        /// Only InvalidOperationException counts as the expected refusal. Any other exception
        /// propagates unchanged, and an action that completes without throwing makes this method
        /// throw.
        /// </summary>
        private static void MustFail(Action action)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            throw new InvalidOperationException(
                "Unsafe reconciliation operation was accepted.");
        }

        /// <summary>
        /// The tolerance of 0.000001 absorbs floating-point error from the REAL sums in Stock and
        /// ReconciliationAmount.
        /// </summary>
        private static bool Close(decimal left, decimal right)
        {
            return Math.Abs(left - right) < 0.000001m;
        }

        /// <summary>
        /// Every expectation in this class goes through here, so each failure surfaces as
        /// InvalidOperationException with its own message.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }
}
