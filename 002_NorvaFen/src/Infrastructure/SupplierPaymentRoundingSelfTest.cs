/*
 * Runs a regression self-test against the working database through the real repositories. It
 * throws InvalidOperationException at the first expectation that fails. It builds three fixtures:
 * a supplier whose older posted sessions are rewritten with sub-kopeck totals, a supplier holding
 * an unallocated one-kopeck payment, and a supplier whose cash settlement cannot be applied. Each
 * fixture is driven through CreateDraftSession and PostSession. It is then read back through
 * session, supplier, report and audit queries that must agree in kopecks. The helpers open a fresh
 * connection per call, and Run deletes none of the fixture rows it creates.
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
    internal static class SupplierPaymentRoundingSelfTest
    {
        internal static void Run()
        {
            var suppliers = new SupplierRepository();
            long supplierId = suppliers.Save(new Supplier { Name = "Legacy supplier rounding fixture" }, 1);
            long productId = new ProductRepository().Save(new Product
            {
                InternalCode = "98914",
                Name = "Legacy supplier rounding fixture",
                UnitName = "шт",
                PurchasePrice = 10.00m,
                RetailPrice = 20.00m,
                IsActive = true
            }, 1, "SelfTest");
            var purchaseRepository = new PurchaseRepository();
            long purchaseId = purchaseRepository.CreatePurchase(new Purchase
            {
                SupplierId = supplierId,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);

            // Each session is posted and paid at its kopeck amount, then its stored total is
            // lowered: 830.38 − 830.37564 = 0.00436 and 1175.05 − 1175.04576 = 0.00424. The
            // supplier is overpaid by a hidden 0.0086 while every figure still rounds to the paid
            // amount.
            long firstSessionId = PostPaidSession(purchaseRepository, purchaseId, productId, supplierId, 830.38m);
            SetLegacyRawTotal(firstSessionId, 830.37564m);
            long secondSessionId = PostPaidSession(purchaseRepository, purchaseId, productId, supplierId, 1175.05m);
            SetLegacyRawTotal(secondSessionId, 1175.04576m);

            // The draft is not posted yet, so RawSupplierBalance's Posted filter still excludes it
            // at the next check.
            long newSessionId = CreateDraftSession(purchaseRepository, purchaseId, productId, 792.00m);
            // Raw balance is 2005.4214 − 2005.43 = −0.0086, and 792.00 − 0.0086 = 791.9914 must
            // round to 791.99, one kopeck short of the payment. This proves the fixture still
            // produces the condition the rest of the test guards against.
            Check(PricingRules.ToAccountingMoney(792.00m + RawSupplierBalance(supplierId)) == 791.99m,
                "Regression fixture no longer reproduces the SES-003091 one-kopeck rejection.");
            purchaseRepository.PostSession(newSessionId, 1, new SupplierSettlement
            {
                SupplierId = supplierId,
                Amount = 792.00m,
                PaymentMethod = "External"
            });
            var posted = purchaseRepository.GetSessionById(newSessionId);
            // PaidAmount 792.00 with DebtAmount 0 shows the full payment was accepted, not capped
            // at the 791.99 computed above.
            Check(posted.Status == "Posted" && posted.TotalCost == 792.00m &&
                  posted.PaidAmount == 792.00m && posted.DebtAmount == 0,
                "A full session payment was rejected because of hidden fractions in older sessions.");

            var supplierAfterPayment = suppliers.GetById(supplierId);
            // 2797.43 is 830.38 + 1175.05 + 792.00, so this holds only when each session total is
            // rounded to kopecks before summing; rounding the raw sum 2797.4214 would give
            // 2797.42.
            Check(supplierAfterPayment != null && supplierAfterPayment.TotalPurchases == 2797.43m &&
                  supplierAfterPayment.PaidAmount == 2797.43m && supplierAfterPayment.Debt == 0,
                "The supplier list still exposes hidden legacy fractions as a false debt.");
            var supplierDebtRow = new ReportRepository().GetSupplierDebts()
                .Single(x => x.SupplierId == supplierId);
            Check(supplierDebtRow.Purchases == 2797.43m && supplierDebtRow.Paid == 2797.43m &&
                  supplierDebtRow.Debt == 0,
                "The supplier debt report disagrees with accounting kopecks.");
            var businessAudit = new BusinessLogicAuditService().CheckWorkingDatabase(false);
            // The trailing space after the id keeps supplier #12 from matching an entity that
            // mentions #123.
            Check(!businessAudit.Issues.Any(x => x.Code == "SUPPLIER_OVERPAY" &&
                                                x.Entity.Contains("#" + supplierId + " ")),
                "The business audit reports a false supplier overpayment from hidden fractions.");

            // MustFail accepts only InvalidOperationException; any other exception escapes Run,
            // and a call that succeeds makes MustFail throw.
            MustFail(() => suppliers.AddPayment(supplierId, 0.01m, "Other", "Advance must remain prohibited"));
            // The three paid sessions above account for three rows, so any extra row means the
            // rejected payment was partly written.
            Check(Scalar("SELECT COUNT(*) FROM supplier_payments WHERE supplier_id=" + supplierId) == 3,
                "The rejected supplier advance left a payment row.");

            // An existing supplier credit must be applied to the invoice
            // without accepting a negative routine payment.
            long creditSupplierId = suppliers.Save(new Supplier { Name = "SES-003102 credit fixture" }, 1);
            long creditPurchaseId = purchaseRepository.CreatePurchase(new Purchase
            {
                SupplierId = creditSupplierId,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);
            // Inserted directly with a NULL session id, this payment belongs to no session and
            // leaves the supplier holding a 0.01 credit before the invoice is posted.
            Exec(@"INSERT INTO supplier_payments(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at)
VALUES(" + creditSupplierId + @",NULL,'0.01','Other',NULL,'Legacy one-kopeck credit',1,'2026-09-21T00:00:00Z');");
            long creditSessionId = CreateDraftSession(purchaseRepository, creditPurchaseId, productId, 957.24m);
            purchaseRepository.PostSession(creditSessionId, 1, new SupplierSettlement
            {
                SupplierId = creditSupplierId,
                Amount = 957.24m,
                PaymentMethod = "External"
            });
            var credited = purchaseRepository.GetSessionById(creditSessionId);
            Check(credited.Status == "Posted" && credited.PaidAmount == 957.24m &&
                  credited.DebtAmount == 0,
                "SES-003102 was not fully settled with supplier credit.");
            // The 957.24 settlement must be split into the 0.01 credit allocation plus a direct
            // payment of 957.23 (957.23 + 0.01 = 957.24).
            Check(Scalar(@"SELECT COALESCE(SUM(CAST(amount AS REAL)),0)
FROM supplier_payment_allocations WHERE purchase_session_id=" + creditSessionId) == 0.01m,
                "Legacy 0.01 credit was not allocated explicitly.");
            Check(Scalar(@"SELECT COALESCE(SUM(CAST(amount AS REAL)),0)
FROM supplier_payments WHERE purchase_session_id=" + creditSessionId) == 957.23m,
                "SES-003102 direct payment was not reduced to 957.23.");
            Check(suppliers.GetById(creditSupplierId).Debt == 0,
                "SES-003102 still exposes supplier debt after credit allocation.");

            // A selected financial source may be unavailable. The received
            // session, stock and resulting supplier debt must remain durable,
            // while the rejected settlement is recorded for diagnostics.
            long failedSupplierId = suppliers.Save(new Supplier { Name = "Settlement failure fixture" }, 1);
            long failedPurchaseId = purchaseRepository.CreatePurchase(new Purchase
            {
                SupplierId = failedSupplierId,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);
            // Stock is summed over every movement of the shared product, so the later comparison
            // isolates the one unit this session receives.
            decimal stockBefore = Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId);
            long failedSessionId = CreateDraftSession(purchaseRepository, failedPurchaseId, productId, 100.00m);
            // Unlike the External settlements above, this one names a cash register. The checks
            // below expect PostSession to return normally, with the session posted and the payment
            // not applied.
            purchaseRepository.PostSession(failedSessionId, 1, new SupplierSettlement
            {
                SupplierId = failedSupplierId,
                Amount = 100.00m,
                PaymentMethod = "Cash",
                CashRegisterId = 999999
            });
            var failedPosted = purchaseRepository.GetSessionById(failedSessionId);
            Check(failedPosted.Status == "Posted" &&
                  failedPosted.PaidAmount == 0 &&
                  failedPosted.DebtAmount == 100.00m,
                "A failed cash settlement rolled back or misreported the posted session.");
            // CreateDraftSession books quantity 1, hence stockBefore + 1.
            Check(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId) == stockBefore + 1,
                "A failed cash settlement rolled back the received stock.");
            Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='PURCHASE_SESSION_SETTLEMENT_FAILED' AND entity_id=" + failedSessionId) == 1,
                "Settlement failure was not recorded for diagnostics.");
        }

        /// <summary>
        /// Pays the whole amount through an External settlement in the same PostSession call, so
        /// the session is posted without debt.
        /// </summary>
        private static long PostPaidSession(PurchaseRepository repository, long purchaseId,
                                            long productId, long supplierId, decimal amount)
        {
            long sessionId = CreateDraftSession(repository, purchaseId, productId, amount);
            repository.PostSession(sessionId, 1, new SupplierSettlement
            {
                SupplierId = supplierId,
                Amount = amount,
                PaymentMethod = "External"
            });
            return sessionId;
        }

        /// <summary>
        /// Creates an empty draft and reloads it to get an object to fill. It then saves a single
        /// line of quantity 1 at unit cost amount, so the session total equals amount. It returns
        /// without posting, leaving settlement to the caller.
        /// </summary>
        private static long CreateDraftSession(PurchaseRepository repository, long purchaseId,
                                               long productId, decimal amount)
        {
            long sessionId = repository.CreateDraftSession(purchaseId, 1);
            var session = repository.GetSessionById(sessionId);
            session.Items = new List<PurchaseItem>
            {
                new PurchaseItem
                {
                    ProductId = productId,
                    InternalCode = "98914",
                    ProductName = "Legacy supplier rounding fixture",
                    UnitName = "шт",
                    Quantity = 1,
                    UnitCost = amount,
                    RetailPrice = amount
                }
            };
            repository.SaveDraftSession(session, 1);
            return sessionId;
        }

        private static void SetLegacyRawTotal(long sessionId, decimal rawTotal)
        {
            // Deliberately bypass application save: this creates the
            // pre-update database shape with hidden supplier-balance fractions.
            using (var connection = Database.OpenConnection())
            using (var transaction = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "UPDATE purchase_sessions SET total_cost=@total WHERE id=@id;";
                // Invariant culture keeps '.' as the decimal separator; the value is written as a
                // string, and the queries here read it back with CAST to REAL.
                command.Parameters.AddWithValue("@total", rawTotal.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@id", sessionId);
                // Exactly one row must change; if the session id is missing, Check throws before
                // Commit and the transaction is disposed uncommitted.
                Check(command.ExecuteNonQuery() == 1, "Failed to create the legacy rounding fixture.");
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns posted session totals minus every payment of the supplier, with no rounding; a
        /// negative result means more was paid than the raw totals. Each COALESCE turns an empty
        /// sum into 0.
        /// </summary>
        private static decimal RawSupplierBalance(long supplierId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COALESCE((
    SELECT SUM(CAST(ps.total_cost AS REAL))
    FROM purchase_sessions ps
    JOIN purchases p ON p.id=ps.purchase_id
    WHERE p.supplier_id=@supplier AND ps.status='Posted'
),0)-COALESCE((
    SELECT SUM(CAST(sp.amount AS REAL))
    FROM supplier_payments sp
    WHERE sp.supplier_id=@supplier
),0);";
                command.Parameters.AddWithValue("@supplier", supplierId);
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private static decimal Scalar(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // SUM over REAL yields a double and COUNT an integer. Convert.ToDecimal from
                // double keeps at most 15 significant digits, which lets sums such as 957.23
                // compare equal to decimal literals.
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Runs a statement without a transaction or parameters; the one caller splices only a
        /// numeric id into the SQL.
        /// </summary>
        private static void Exec(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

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
            throw new InvalidOperationException("A supplier advance was accepted.");
        }

        /// <summary>
        /// Every failed expectation surfaces as InvalidOperationException carrying its message,
        /// which ends Run at that point.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
