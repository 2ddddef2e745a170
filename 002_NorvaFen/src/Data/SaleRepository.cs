/*
 * Posts retail sales into a SQLite database, reads them back for lists, history and daily totals,
 * and corrects some fields of sales that are already posted. PostSale checks a cart and recomputes
 * its line and sale totals. It then writes the sale, items, stock movements, payments, cash
 * movement, debt and audit rows in one write transaction, calling loyalty, batch, fiscal-queue and
 * accounting helpers before the commit. The read methods turn local calendar days into UTC
 * ISO-8601 bounds, because created_at is stored as UTC text from DateTime.UtcNow.ToString("o").
 * RecalculateExactTotals and ChangeSinglePaymentType rewrite money or payment type under their own
 * checks and rebalance closed cash shifts. Money is written through ToDb and read back through
 * ToDecimal.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using NorvaFen.Infrastructure;

namespace NorvaFen.Data
{
    /// <summary>
    /// The class has no fields. Each public method opens its own connection through
    /// Database.OpenConnection, so calls do not depend on each other and need no set order. The
    /// write methods run all their steps inside one transaction that is rolled back on any
    /// exception.
    /// </summary>
    public sealed class SaleRepository
    {
        /// <summary>
        /// Returns the new sale id and fills the passed Sale in place: totals, each item's
        /// LineTotal, UnitCost and Id, then Id, Number, CreatedAt, NegativeStockWarnings and, when
        /// queued, FiscalRequestId and FiscalStatus. The validation before the transaction already
        /// rewrites totals, payment types and amounts. So a sale that is refused still has
        /// recomputed values but keeps Id 0 and can be posted again.
        /// </summary>
        public long PostSale(
            Sale sale,
            long userId,
            bool enqueueFiscalReceipt = false,
            bool enqueueMiniT400Receipt = false,
            NegativeStockAuthorization negativeStockAuthorization = null,
            bool deferMiniT400Receipt = false)
        {
            // Every check up to the transaction uses only the in-memory object, so a bad cart
            // fails without opening a connection.
            if (sale == null) throw new ArgumentNullException("sale");
            // A sale object is posted once; its id is set only by a committed posting.
            if (sale.Id > 0) throw new InvalidOperationException("Цей продаж уже проведено.");
            if (sale.Items == null || sale.Items.Count == 0)
                throw new InvalidOperationException("У чеку немає товарів.");
            if (sale.WarehouseId <= 0)
                throw new InvalidOperationException("Не вибрано склад.");
            if (sale.CashRegisterId <= 0)
                throw new InvalidOperationException("Не вибрано касу.");

            // The three totals are zeroed and rebuilt from the items, so totals sent in by the
            // caller are ignored and a repeated call does not add twice.
            sale.Subtotal = 0m;
            sale.DiscountAmount = 0m;
            sale.TotalAmount = 0m;
            foreach (SaleItem item in sale.Items)
            {
                // Each item check throws on the first bad line, and nothing has been written yet
                // at that point.
                if (item.ProductId <= 0)
                    throw new InvalidOperationException("Одна з позицій не має товару.");
                if (!UnitRules.IsValidQuantity(item.UnitName, item.Quantity))
                    throw new InvalidOperationException("Кількість повинна бути більшою за нуль: " + item.ProductName + ".");
                if (item.UnitPrice < 0)
                    throw new InvalidOperationException("Ціна не може бути від'ємною.");
                // Gross is rounded half away from zero. For example, quantity 1.5 at 3.33 is
                // 4.995, which becomes gross 5.00.
                decimal gross = decimal.Round(item.Quantity * item.UnitPrice, 2, MidpointRounding.AwayFromZero);
                // A line discount from 0 up to the gross plus 0.0001 is accepted. With gross 5.00,
                // a discount of 5.00 passes, while 5.01 or -0.01 throws.
                if (item.DiscountAmount < 0 || item.DiscountAmount > gross + 0.0001m)
                    throw new InvalidOperationException("Знижка позиції перевищує її вартість.");
                // The stored line total is gross minus discount passed through
                // PricingRules.ToSaleLineTotal. Continuing the example, 5.00 - 0.50 gives
                // ToSaleLineTotal(4.50).
                item.LineTotal = PricingRules.ToSaleLineTotal(gross - item.DiscountAmount);
                sale.DiscountAmount += item.DiscountAmount;
                // Subtotal is built as line total plus discount, so Subtotal - DiscountAmount
                // always equals TotalAmount before the final rounding, whatever ToSaleLineTotal
                // does to a line.
                sale.Subtotal += item.LineTotal + item.DiscountAmount;
                sale.TotalAmount += item.LineTotal;
            }
            // These sums use decimal.Round with its default to-even midpoint rule, unlike the
            // away-from-zero rule used for each line's gross. For example, 0.125 becomes 0.12
            // here.
            sale.Subtotal = decimal.Round(sale.Subtotal, 2);
            sale.DiscountAmount = decimal.Round(sale.DiscountAmount, 2);
            sale.TotalAmount = decimal.Round(sale.TotalAmount, 2);

            // The rounded total must exceed 0.004, so a cart that is fully discounted down to 0.00
            // is refused.
            if (sale.TotalAmount <= 0.004m)
                throw new InvalidOperationException("Сума продажу повинна бути більшою за нуль.");

            // A null payment list counts as empty and is refused just below. The list is stored
            // back on the sale so later loops never see null.
            List<Payment> payments = sale.Payments ?? new List<Payment>();
            if (payments.Count == 0)
                throw new InvalidOperationException("Для продажу не вказано спосіб оплати.");

            decimal paymentTotal = 0m;
            foreach (Payment payment in payments)
            {
                if (payment == null) throw new InvalidOperationException("Порожній запис оплати в чеку.");
                // Normalizing rewrites any casing of Cash, Card or Debt to that exact spelling and
                // throws for anything else, including null. The exact-string comparisons in this
                // class and in the saved payment rows rely on that spelling.
                payment.PaymentType = NormalizeSalePaymentType(payment.PaymentType);
                // Each amount is rounded to two places before the positive check, so 0.004 becomes
                // 0.00 and is refused.
                payment.Amount = decimal.Round(payment.Amount, 2);
                if (payment.Amount <= 0.004m)
                    throw new InvalidOperationException("Кожна оплата в чеку повинна бути більшою за нуль.");
                paymentTotal += payment.Amount;
            }
            sale.Payments = payments;

            // Payments must match the total exactly after rounding, with no tolerance. A 10.00
            // receipt paid 6.00 cash plus 3.99 card throws, so change is never part of the stored
            // cash amount.
            if (decimal.Round(paymentTotal, 2) != decimal.Round(sale.TotalAmount, 2))
                throw new InvalidOperationException("Сума оплат не збігається із сумою чека.");

            // Debt payments are summed separately because only a debt needs a customer, a credit
            // check and a customer_debt_transactions row.
            decimal debtAmount = 0m;
            foreach (Payment payment in sale.Payments ?? new List<Payment>())
            {
                if (string.Equals(payment.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase))
                    debtAmount += payment.Amount;
            }
            debtAmount = decimal.Round(debtAmount, 2);
            // Any debt part, even a small one, needs a positive CustomerId. Otherwise the later
            // sale.CustomerId.Value calls would fail.
            if (debtAmount > 0 && (!sale.CustomerId.HasValue || sale.CustomerId.Value <= 0))
                throw new InvalidOperationException("Для продажу в борг обов'язково виберіть клієнта.");

            // The cash sum decides whether an open shift is needed and is written as a single cash
            // movement, even when the receipt has several cash payments.
            decimal cashAmount = 0m;
            foreach (Payment payment in sale.Payments ?? new List<Payment>())
            {
                if (string.Equals(payment.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase))
                    cashAmount += payment.Amount;
            }
            cashAmount = decimal.Round(cashAmount, 2);

            // Every command below sets Transaction = tx. The checks inside read stock, credit and
            // prices in the same transaction that writes the sale.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The credit check runs inside the write transaction, so the debt total it
                    // reads and the debt row inserted later belong to the same transaction.
                    if (debtAmount > 0)
                        ValidateCustomerCredit(connection, tx, sale.CustomerId.Value, debtAmount);
                    long? shiftId = null;
                    // An open shift is looked up only for a cash part. Card-only and debt-only
                    // sales post with shiftId left null and write no cash movement.
                    if (cashAmount > 0) shiftId = CashRepository.RequireOpenShift(connection, tx, sale.CashRegisterId);
                    // Promotions and bonus spend are re-priced from the stored rules in this
                    // transaction; a cart quoted under other rules or balance is refused.
                    LoyaltyProgramRepository.ValidateSale(connection, tx, sale);

                    // Evaluate reports two sets. RestrictedRows decide whether the policy applies.
                    // NegativeRows are the lines that will go below zero and are reported and
                    // audited even when allowed.
                    NegativeStockControlRepository negativeControl = new NegativeStockControlRepository();
                    NegativeStockEvaluation negativeEvaluation = negativeControl.Evaluate(
                        connection, tx, sale.Items, sale.WarehouseId);
                    List<NegativeStockEvaluationRow> negativeRows = negativeEvaluation.NegativeRows;
                    // With no restricted rows the policy is not consulted, and a policy value
                    // other than the three below lets the sale through unchanged.
                    if (negativeEvaluation.RestrictedRows.Count > 0)
                    {
                        NegativeStockPolicy policy = negativeEvaluation.Settings.Policy;
                        // Warn lets the sale pass only when the caller's authorization says the
                        // seller confirmed the warning.
                        if (policy == NegativeStockPolicy.Warn)
                        {
                            if (negativeStockAuthorization == null ||
                                !negativeStockAuthorization.SellerConfirmedWarning)
                            {
                                throw new InvalidOperationException(
                                    "Продаж створить від’ємний залишок. Потрібне явне підтвердження продавця.");
                            }
                        }
                        // Block refuses the sale whatever authorization is passed.
                        if (policy == NegativeStockPolicy.Block)
                        {
                            throw new InvalidOperationException(
                                "Продаж заблоковано налаштуванням контролю залишків. Зменште кількість або оформіть виняток для товару/групи.");
                        }
                        // AdminOverride needs an approver id that IsAuthorizedApprover accepts in
                        // this transaction. The failure is an UnauthorizedAccessException, not an
                        // InvalidOperationException, so callers can tell a missing approval apart
                        // from a rejected sale.
                        if (policy == NegativeStockPolicy.AdminOverride)
                        {
                            if (negativeStockAuthorization == null ||
                                !negativeStockAuthorization.ApprovedByUserId.HasValue ||
                                !NegativeStockControlRepository.IsAuthorizedApprover(
                                    connection, tx, negativeStockAuthorization.ApprovedByUserId.Value))
                            {
                                throw new UnauthorizedAccessException(
                                    "Продаж понад залишок потребує PIN-підтвердження активного користувача з відповідним правом.");
                            }
                        }
                    }
                    // Each warning reads like "name (2.5 → -1)", with quantities formatted
                    // "0.###", plus " [source]" for a stock exception. The list goes into both
                    // audit rows and onto the sale.
                    List<string> negativeStockWarnings = new List<string>(System.Linq.Enumerable.Select(
                        negativeRows,
                        x => x.ProductName + " (" + x.CurrentStock.ToString("0.###") + " → " + x.ProjectedStock.ToString("0.###") + ")" + (x.IsException ? " [" + x.ExceptionSource + "]" : string.Empty)));

                    // The batch plan is built before any stock movement of this sale is inserted,
                    // so it sees stock as it was before the sale. It is applied after all items
                    // are written.
                    BatchFlowRepository.SalePlan batchPlan = BatchFlowRepository.PlanSale(connection, tx, sale.Items, sale.WarehouseId);
                    foreach (SaleItem item in sale.Items)
                    {
                        // GetProductMinimumPrice throws for a missing or inactive product, so this
                        // loop also refuses such products before anything is inserted.
                        decimal minPrice = GetProductMinimumPrice(connection, tx, item.ProductId);
                        // The minimum price is compared with the effective unit price after
                        // discount. For example, a line total of 9.00 for 2 units gives 4.50,
                        // which is refused when the minimum is 5.00. A minimum of 0 means no
                        // limit.
                        decimal actualUnitPrice = item.Quantity == 0 ? 0 : item.LineTotal / item.Quantity;
                        if (minPrice > 0 && actualUnitPrice + 0.0001m < minPrice)
                            throw new InvalidOperationException(
                                "Ціна товару нижча за мінімально дозволену: " + item.ProductName + ".");
                    }

                    // One UTC timestamp is shared by every row of this sale. The "o" format makes
                    // it sortable text that the period queries compare as strings.
                    DateTime now = DateTime.UtcNow;
                    string nowText = now.ToString("o");

                    // Insert sale with temporary number. SQLite last_insert_rowid is stable inside this transaction.
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The number is not known until the row id exists, so the row is inserted
                        // with the placeholder 'PENDING' and renamed right after, inside the same
                        // transaction.
                        command.CommandText = @"
INSERT INTO sales(number, warehouse_id, cash_register_id, customer_id, status, subtotal,
                  discount_amount, total_amount, created_by, created_at, posted_at)
VALUES('PENDING', @warehouseId, @cashRegisterId, @customerId, 'Posted', @subtotal,
       @discount, @total, @userId, @now, @now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                        command.Parameters.AddWithValue("@cashRegisterId", sale.CashRegisterId);
                        command.Parameters.AddWithValue("@customerId", sale.CustomerId.HasValue ? (object)sale.CustomerId.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@subtotal", ToDb(sale.Subtotal));
                        command.Parameters.AddWithValue("@discount", ToDb(sale.DiscountAmount));
                        command.Parameters.AddWithValue("@total", ToDb(sale.TotalAmount));
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", nowText);

                        object idValue = command.ExecuteScalar();
                        long saleId = Convert.ToInt64(idValue);
                        // The number comes from the id: id 42 becomes "SALE-000042". D6 only pads,
                        // so ids of seven or more digits produce longer numbers.
                        string saleNumber = "SALE-" + saleId.ToString("D6");

                        using (SqliteCommand update = connection.CreateCommand())
                        {
                            update.Transaction = tx;
                            update.CommandText = "UPDATE sales SET number=@number WHERE id=@id;";
                            update.Parameters.AddWithValue("@number", saleNumber);
                            update.Parameters.AddWithValue("@id", saleId);
                            update.ExecuteNonQuery();
                        }

                        // A separate audit row is written only when some line goes negative. It
                        // records the policy in force and who confirmed or approved.
                        if (negativeRows.Count > 0)
                        {
                            using (SqliteCommand audit = connection.CreateCommand())
                            {
                                audit.Transaction = tx;
                                audit.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, 'SALE_NEGATIVE_STOCK_ALLOWED', 'Sale', @saleId, @details, @now);";
                                audit.Parameters.AddWithValue("@userId", userId);
                                audit.Parameters.AddWithValue("@saleId", saleId);
                                audit.Parameters.AddWithValue("@details", "Режим=" + negativeEvaluation.Settings.Policy.ToString() + (negativeStockAuthorization != null && negativeStockAuthorization.SellerConfirmedWarning ? "; продавець підтвердив" : string.Empty) + (negativeStockAuthorization != null && negativeStockAuthorization.ApprovedByUserId.HasValue ? "; підтвердив користувач #" + negativeStockAuthorization.ApprovedByUserId.Value : string.Empty) + "; позиції: " + string.Join(", ", negativeStockWarnings));
                                audit.Parameters.AddWithValue("@now", nowText);
                                audit.ExecuteNonQuery();
                            }
                        }

                        // Items and stock movements.
                        foreach (SaleItem item in sale.Items)
                        {
                            // The item cost is read from products.purchase_price at posting time
                            // and stored on both the item and its stock movement. A later change
                            // to the product price does not alter the recorded profit.
                            decimal unitCostForProfit = GetProductAverageCost(connection, tx, item.ProductId);
                            item.UnitCost = unitCostForProfit;

                            long saleItemId;
                            using (SqliteCommand itemCommand = connection.CreateCommand())
                            {
                                itemCommand.Transaction = tx;
                                itemCommand.CommandText = @"
INSERT INTO sale_items(sale_id, product_id, product_code, barcode, product_name, sku, unit_name,
                       quantity, unit_price, discount_amount, line_total, unit_cost)
VALUES(@saleId, @productId, @productCode, @barcode, @productName, @sku, @unitName,
       @quantity, @unitPrice, @discount, @lineTotal, @unitCost);
SELECT last_insert_rowid();";
                                itemCommand.Parameters.AddWithValue("@saleId", saleId);
                                itemCommand.Parameters.AddWithValue("@productId", item.ProductId);
                                itemCommand.Parameters.AddWithValue("@productCode", string.IsNullOrWhiteSpace(item.InternalCode) ? (object)DBNull.Value : item.InternalCode);
                                itemCommand.Parameters.AddWithValue("@barcode", string.IsNullOrWhiteSpace(item.Barcode) ? (object)DBNull.Value : item.Barcode);
                                itemCommand.Parameters.AddWithValue("@productName", item.ProductName ?? string.Empty);
                                itemCommand.Parameters.AddWithValue("@sku", string.IsNullOrWhiteSpace(item.Sku) ? (object)DBNull.Value : item.Sku);
                                // A blank unit name is stored as the default unit text, so the
                                // sale_items column is never empty.
                                itemCommand.Parameters.AddWithValue("@unitName", string.IsNullOrWhiteSpace(item.UnitName) ? "шт" : item.UnitName);
                                itemCommand.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                                itemCommand.Parameters.AddWithValue("@unitPrice", ToDb(item.UnitPrice));
                                itemCommand.Parameters.AddWithValue("@discount", ToDb(item.DiscountAmount));
                                itemCommand.Parameters.AddWithValue("@lineTotal", ToDb(item.LineTotal));
                                itemCommand.Parameters.AddWithValue("@unitCost", ToDb(unitCostForProfit));
                                // The inserted row id is set on the item before PersistSaleItem
                                // runs, so that helper can link its data to the stored line.
                                saleItemId = Convert.ToInt64(itemCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
                                item.Id = saleItemId;
                                PrroFiscalMarkPersistence.PersistSaleItem(connection, tx, saleItemId, item);
                            }

                            using (SqliteCommand stock = connection.CreateCommand())
                            {
                                stock.Transaction = tx;
                                stock.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@productId, @warehouseId, 'Sale', @quantity, @unitCost,
       'Sale', @saleId, @userId, @now);";
                                stock.Parameters.AddWithValue("@productId", item.ProductId);
                                stock.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                                // Sales are stored as negative stock movements. Stock is the sum
                                // of movements per product and warehouse, as GetWarehouseStock
                                // computes it.
                                stock.Parameters.AddWithValue("@quantity", ToDb(-item.Quantity));
                                stock.Parameters.AddWithValue("@unitCost", ToDb(unitCostForProfit));
                                stock.Parameters.AddWithValue("@saleId", saleId);
                                stock.Parameters.AddWithValue("@userId", userId);
                                stock.Parameters.AddWithValue("@now", nowText);
                                stock.ExecuteNonQuery();
                            }
                        }

                        // ApplySale runs after every sale_items and stock_movements row exists,
                        // using the plan built earlier from the stock before this sale.
                        BatchFlowRepository.ApplySale(connection, tx, batchPlan, saleId, userId, nowText);

                        // A promotion is recorded only when the line's discount, less its bonus
                        // share, equals its promotion discount to within about one cent. Lines
                        // whose discount was edited by hand drop out of the record. The qualifying lines are grouped
                        // per promotion, so each promotion gets one row holding the sum of its
                        // lines' promotion discounts.
                        foreach (IGrouping<long,SaleItem> promotionGroup in sale.Items
                            .Where(x => x.PromotionId.HasValue && x.PromotionDiscountAmount > 0 &&
                                        Math.Abs(x.DiscountAmount - x.LoyaltyDiscountAmount - x.PromotionDiscountAmount) < 0.011m)
                            .GroupBy(x => x.PromotionId.Value))
                        {
                            using (SqliteCommand promotion=connection.CreateCommand())
                            {
                                promotion.Transaction=tx;
                                promotion.CommandText=@"
INSERT INTO sale_promotions(sale_id,promotion_id,discount_amount)
VALUES(@sale,@promotion,@discount);";
                                promotion.Parameters.AddWithValue("@sale",saleId);
                                promotion.Parameters.AddWithValue("@promotion",promotionGroup.Key);
                                // For example, promotion 7 on two lines with promotion discounts
                                // 1.20 and 0.80 gives one row of 2.00. A line whose discount is
                                // 3.50 against loyalty 1.00 plus promotion 2.00 differs by 0.50
                                // and is left out.
                                promotion.Parameters.AddWithValue("@discount",ToDb(promotionGroup.Sum(x=>x.PromotionDiscountAmount)));
                                promotion.ExecuteNonQuery();
                            }
                        }

                        // The payments are saved with the normalized type and the rounded amount
                        // set during validation.
                        foreach (Payment payment in sale.Payments)
                        {
                            using (SqliteCommand pay = connection.CreateCommand())
                            {
                                pay.Transaction = tx;
                                pay.CommandText = @"
INSERT INTO payments(sale_id, payment_type, amount, created_at)
VALUES(@saleId, @type, @amount, @now);";
                                pay.Parameters.AddWithValue("@saleId", saleId);
                                pay.Parameters.AddWithValue("@type", payment.PaymentType);
                                pay.Parameters.AddWithValue("@amount", ToDb(payment.Amount));
                                pay.Parameters.AddWithValue("@now", nowText);
                                pay.ExecuteNonQuery();
                            }
                        }

                        // Loyalty recording runs after payments and before the cash and debt rows.
                        // It receives the saleId, since sale.Id is still 0 until the commit.
                        LoyaltyProgramRepository.RecordSale(connection, tx, sale, saleId, userId, nowText);

                        // shiftId is set only when cashAmount > 0, so both conditions agree. The
                        // single movement carries the total of all cash payments.
                        if (cashAmount > 0 && shiftId.HasValue)
                            CashRepository.InsertMovement(connection, tx, shiftId.Value, sale.CashRegisterId, "Sale", cashAmount, "Sale", saleId, saleNumber, userId, nowText);

                        if (debtAmount > 0)
                        {
                            using (SqliteCommand debt = connection.CreateCommand())
                            {
                                debt.Transaction = tx;
                                debt.CommandText = @"
INSERT INTO customer_debt_transactions(customer_id, transaction_type, amount, sale_id, payment_type, due_date, comment, user_id, created_at)
VALUES(@customerId, 'CreditSale', @amount, @saleId, 'Debt', @dueDate, NULL, @userId, @now);";
                                debt.Parameters.AddWithValue("@customerId", sale.CustomerId.Value);
                                debt.Parameters.AddWithValue("@amount", ToDb(debtAmount));
                                debt.Parameters.AddWithValue("@saleId", saleId);
                                // The due date is cut to midnight of its date and stored as "o"
                                // text. A missing date stays NULL.
                                debt.Parameters.AddWithValue("@dueDate", sale.DebtDueDate.HasValue ? (object)sale.DebtDueDate.Value.Date.ToString("o") : DBNull.Value);
                                debt.Parameters.AddWithValue("@userId", userId);
                                debt.Parameters.AddWithValue("@now", nowText);
                                debt.ExecuteNonQuery();
                            }
                        }

                        // The fiscal request is queued inside the same transaction, so a
                        // rolled-back sale leaves no queued request.
                        if (enqueueFiscalReceipt)
                            sale.FiscalRequestId = FiscalRepository.EnqueueSale(connection, tx, saleId, null, nowText);

                        // Debt with either MiniT400 flag and no fiscal queue defers the receipt. A
                        // sale without debt and with enqueueMiniT400Receipt queues it now. A debt
                        // sale that also queues a fiscal receipt gets neither, and
                        // deferMiniT400Receipt alone without debt does nothing.
                        if (debtAmount>0 && (enqueueMiniT400Receipt || deferMiniT400Receipt) && !enqueueFiscalReceipt)
                            MiniT400DebtRepository.Defer(connection, tx, saleId, debtAmount, sale.TotalAmount, userId, nowText);
                        else if (enqueueMiniT400Receipt && debtAmount <= 0)
                            MiniT400Repository.EnqueueSale(connection, tx, saleId, nowText);

                        using (SqliteCommand audit = connection.CreateCommand())
                        {
                            audit.Transaction = tx;
                            audit.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, 'SALE_POSTED', 'Sale', @saleId, @details, @now);";
                            audit.Parameters.AddWithValue("@userId", userId);
                            audit.Parameters.AddWithValue("@saleId", saleId);
                            // The details hold the number, item count and total formatted "N2",
                            // plus the debt and customer or the negative-stock lines only when
                            // they apply.
                            audit.Parameters.AddWithValue("@details",
                                saleNumber + "; " + sale.Items.Count + " позицій; " + sale.TotalAmount.ToString("N2") + " грн" +
                                (debtAmount > 0 ? "; у борг " + debtAmount.ToString("N2") + " грн; клієнт #" + sale.CustomerId.Value : string.Empty) +
                                (negativeStockWarnings.Count > 0 ? "; мінусовий залишок: " + string.Join(", ", negativeStockWarnings) : string.Empty));
                            audit.Parameters.AddWithValue("@now", nowText);
                            audit.ExecuteNonQuery();
                        }

                        // EnsureSale gets the item count and the cash and debt amounts computed
                        // above. If it throws, the catch rolls back everything written so far.
                        TransactionIntegrity.EnsureSale(connection, tx, saleId, sale.Items.Count, sale.TotalAmount, cashAmount, debtAmount);
                        Infrastructure.Accounting.AccountingOutboxWriter.EnqueueSalePosted(connection, tx, saleId);
                        // A copy of the warnings goes to the caller, so later changes to the local
                        // list do not reach the sale object.
                        sale.NegativeStockWarnings = new List<string>(negativeStockWarnings);

                        tx.Commit();

                        // Id and Number are set only after the commit. The Id > 0 guard at the top
                        // relies on this to refuse a second posting of the same object.
                        sale.Id = saleId;
                        sale.Number = saleNumber;
                        // CreatedAt is local DateTime.Now, not the stored UTC text, so it can
                        // differ from the database value by the time spent posting.
                        sale.CreatedAt = DateTime.Now;
                        if (enqueueFiscalReceipt) sale.FiscalStatus = "Pending";
                        // The bridge is called only after the commit. It is told whether either
                        // MiniT400 receipt path was requested.
                        Infrastructure.PrroCashierWorkflowAutoBridge.AfterSaleCommitted(
                            sale, enqueueFiscalReceipt, enqueueMiniT400Receipt || deferMiniT400Receipt);
                        return saleId;
                    }
                }
                catch
                {
                    // The rollback covers every insert and helper call above, and throw; rethrows
                    // the original exception.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Lists up to limit sales, newest first, of any status, created within whole local days
        /// from fromLocalDate to toLocalDate. A limit below 1 is raised to 1. Each row carries its
        /// payment summary, return totals and the latest known fiscal and MiniT400 state.
        /// </summary>
        public List<Sale> GetSalesByPeriod(DateTime fromLocalDate, DateTime toLocalDate, int limit = 5000)
        {
            List<Sale> result = new List<Sale>();
            // Local midnight is turned into UTC. In a UTC+2 zone, a local day runs from 22:00 UTC
            // of the day before to 22:00 UTC, and the end bound is exclusive.
            string fromUtc = fromLocalDate.Date.ToUniversalTime().ToString("o");
            string toUtc = toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o");

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The limit is applied inside selected_sales first, so the payment and return
                // aggregates only scan the chosen sales. The returned amount is compared with the
                // total within 0.004. For example, 99.997 returned on 100.00 reads as fully
                // returned, while any amount above 0.004 but below that reads as partial.
                command.CommandText = @"
WITH selected_sales AS (
    SELECT s.id, s.number, s.status, s.subtotal, s.discount_amount, s.total_amount,
           s.created_at, s.created_by, s.customer_id
    FROM sales s
    WHERE s.created_at >= @fromUtc AND s.created_at < @toUtc
    ORDER BY s.created_at DESC, s.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT p.sale_id,
           GROUP_CONCAT(CASE p.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'В борг'
               ELSE p.payment_type END || ': ' || printf('%.2f', CAST(p.amount AS REAL)), ', ') AS summary
    FROM payments p
    INNER JOIN selected_sales ss ON ss.id=p.sale_id
    GROUP BY p.sale_id
), return_summary AS (
    SELECT r.sale_id, SUM(CAST(r.total_amount AS REAL)) AS returned_amount
    FROM sale_returns r
    INNER JOIN selected_sales ss ON ss.id=r.sale_id
    WHERE r.status='Posted'
    GROUP BY r.sale_id
)
SELECT ss.id, ss.number, ss.status, ss.subtotal, ss.discount_amount, ss.total_amount,
       ss.created_at, COALESCE(u.display_name, ''), COALESCE(c.name, ''),
       COALESCE(pay.summary, ''), COALESCE(ret.returned_amount,0),
       CASE
         WHEN COALESCE(ret.returned_amount,0) >= CAST(ss.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE(ret.returned_amount,0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE(fr.status,''), COALESCE(fr.fiscal_code,''), COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0), COALESCE(fr.last_error,''),
       COALESCE(mr.status,''), mr.receipt_after, COALESCE(mr.last_error,'')
FROM selected_sales ss
LEFT JOIN users u ON u.id=ss.created_by
LEFT JOIN customers c ON c.id=ss.customer_id
LEFT JOIN payment_summary pay ON pay.sale_id=ss.id
LEFT JOIN return_summary ret ON ret.sale_id=ss.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.sale_id=ss.id
LEFT JOIN mini_t400_receipts mr ON mr.sale_id=ss.id
ORDER BY ss.created_at DESC, ss.id DESC;";
                command.Parameters.AddWithValue("@fromUtc", fromUtc);
                command.Parameters.AddWithValue("@toUtc", toUtc);
                // The query orders by created_at and then id, so sales sharing a timestamp still
                // come back in a fixed order.
                command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new Sale
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            Status = reader.GetString(2),
                            Subtotal = ToDecimal(reader.GetValue(3)),
                            DiscountAmount = ToDecimal(reader.GetValue(4)),
                            TotalAmount = ToDecimal(reader.GetValue(5)),
                            CreatedAt = ParseDate(reader.GetString(6)),
                            CreatedByName = reader.GetString(7),
                            CustomerName = reader.GetString(8),
                            PaymentSummary = reader.GetString(9),
                            ReturnedAmount = ToDecimal(reader.GetValue(10)),
                            ReturnStatus = reader.GetString(11),
                            FiscalStatus = reader.GetString(12),
                            FiscalCode = reader.GetString(13),
                            FiscalRequestId = reader.GetString(14),
                            FiscalAttemptCount = Convert.ToInt32(reader.GetValue(15)),
                            FiscalLastError = reader.GetString(16),
                            MiniT400Status = reader.GetString(17),
                            MiniT400ReceiptNumber = reader.IsDBNull(18) ? (long?)null : reader.GetInt64(18),
                            MiniT400LastError = reader.GetString(19)
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Totals of the posted sales of whole local days, fromLocalDate to toLocalDate inclusive,
        /// summed exactly in decimal and without a row limit. Payments count by their own amounts;
        /// returns are not subtracted.
        /// </summary>
        public SalesHistoryTotals GetHistoryTotalsByPeriod(DateTime fromLocalDate, DateTime toLocalDate)
        {
            // A period of one day, where both dates are the same, is allowed. Only an end before
            // the start throws.
            if (toLocalDate.Date < fromLocalDate.Date)
                throw new ArgumentException("Кінець періоду раніше за його початок.", nameof(toLocalDate));
            SalesHistoryTotals totals = new SalesHistoryTotals();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // UNION ALL mixes two row kinds tagged in the first column: 0 for a posted sale's
                // total, 1 for one of its payments. One pass over the reader fills every total.
                // For example, a 100.00 sale paid 60.00 cash and 40.00 card adds one sale, 100.00
                // total, 60.00 cash and 40.00 card.
                command.CommandText = @"
SELECT 0, '', s.total_amount FROM sales s
WHERE s.status='Posted' AND s.created_at >= @fromUtc AND s.created_at < @toUtc
UNION ALL
SELECT 1, p.payment_type, p.amount FROM payments p
INNER JOIN sales s ON s.id=p.sale_id
WHERE s.status='Posted' AND s.created_at >= @fromUtc AND s.created_at < @toUtc;";
                command.Parameters.AddWithValue("@fromUtc", fromLocalDate.Date.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@toUtc", toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o"));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Amounts are read as text and parsed to decimal, so summing happens in C#
                        // decimal rather than SQLite REAL.
                        decimal amount = ToDecimal(reader.GetValue(2));
                        if (reader.GetInt32(0) == 0) { totals.SaleCount++; totals.TotalAmount += amount; }
                        else if (reader.GetString(1) == "Cash") totals.CashAmount += amount;
                        else if (reader.GetString(1) == "Card") totals.CardAmount += amount;
                        else if (reader.GetString(1) == "Debt") totals.DebtAmount += amount;
                        else totals.OtherAmount += amount;
                    }
                }
            }
            return totals;
        }

        /// <summary>
        /// Returns one row per posted sale item in the period, newest first, with the quantity and
        /// amount already returned through posted returns.
        /// </summary>
        public List<SaleProductHistoryRow> GetSoldProductsByPeriod(
            DateTime fromLocalDate, DateTime toLocalDate, string searchText = null, int limit = 20000)
        {
            List<SaleProductHistoryRow> result=new List<SaleProductHistoryRow>();
            string fromUtc=fromLocalDate.Date.ToUniversalTime().ToString("o");
            string toUtc=toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o");
            // A null or blank search becomes the empty string, which the query treats as "match
            // everything".
            string search=(searchText??string.Empty).Trim();

            using (SqliteConnection connection=Database.OpenConnection())
            using (SqliteCommand command=connection.CreateCommand())
            {
                // normalized_contains_ci and contains_ci are not built-in SQLite functions, so
                // they must be registered on the connection Database.OpenConnection returns. The
                // name uses the normalized match, while code, barcode and sku use the plain one.
                command.CommandText=@"
WITH selected_items AS (
    SELECT si.id, si.sale_id, si.product_id, COALESCE(si.product_code,'') AS product_code,
           COALESCE(si.barcode,'') AS barcode, si.product_name, COALESCE(si.sku,'') AS sku,
           COALESCE(si.unit_name,'шт') AS unit_name, si.quantity,
           si.unit_price, si.discount_amount, si.line_total, s.number, s.created_at,
           s.created_by, s.customer_id
    FROM sale_items si
    JOIN sales s ON s.id=si.sale_id
    WHERE s.status='Posted'
      AND s.created_at>=@fromUtc AND s.created_at<@toUtc
      AND (@search='' OR normalized_contains_ci(si.product_name,@search)=1
           OR contains_ci(COALESCE(si.product_code,''),@search)=1
           OR contains_ci(COALESCE(si.barcode,''),@search)=1
           OR contains_ci(COALESCE(si.sku,''),@search)=1)
    ORDER BY s.created_at DESC, si.id DESC
    LIMIT @limit
), returned AS (
    SELECT sri.sale_item_id,
           SUM(CAST(sri.quantity AS REAL)) returned_quantity,
           SUM(CAST(sri.line_total AS REAL)) returned_amount
    FROM sale_return_items sri
    JOIN sale_returns sr ON sr.id=sri.return_id AND sr.status='Posted'
    JOIN selected_items selected ON selected.id=sri.sale_item_id
    GROUP BY sri.sale_item_id
)
SELECT selected.id, selected.sale_id, selected.number, selected.created_at, selected.product_id,
       selected.product_code, selected.barcode, selected.product_name, selected.sku, selected.unit_name,
       selected.quantity, selected.unit_price, selected.discount_amount, selected.line_total,
       COALESCE(returned.returned_quantity,0), COALESCE(returned.returned_amount,0),
       COALESCE(u.display_name,''), COALESCE(c.name,'')
FROM selected_items selected
LEFT JOIN returned ON returned.sale_item_id=selected.id
LEFT JOIN users u ON u.id=selected.created_by
LEFT JOIN customers c ON c.id=selected.customer_id
ORDER BY selected.created_at DESC, selected.id DESC;";
                command.Parameters.AddWithValue("@fromUtc",fromUtc);
                command.Parameters.AddWithValue("@toUtc",toUtc);
                command.Parameters.AddWithValue("@search",search);
                // The limit is clamped to 1..50000. For example, 0 becomes 1 and 100000 becomes
                // 50000, while the default 20000 passes unchanged.
                command.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(50000,limit)));

                using(SqliteDataReader reader=command.ExecuteReader())
                    while(reader.Read())
                        result.Add(new SaleProductHistoryRow{
                            SaleItemId=reader.GetInt64(0),SaleId=reader.GetInt64(1),
                            SaleNumber=reader.GetString(2),SoldAt=ParseDate(reader.GetString(3)),
                            ProductId=reader.GetInt64(4),InternalCode=reader.GetString(5),
                            Barcode=reader.GetString(6),ProductName=reader.GetString(7),
                            Sku=reader.GetString(8),UnitName=reader.GetString(9),
                            Quantity=ToDecimal(reader.GetValue(10)),UnitPrice=ToDecimal(reader.GetValue(11)),
                            DiscountAmount=ToDecimal(reader.GetValue(12)),LineTotal=ToDecimal(reader.GetValue(13)),
                            ReturnedQuantity=ToDecimal(reader.GetValue(14)),ReturnedAmount=ToDecimal(reader.GetValue(15)),
                            SellerName=reader.GetString(16),CustomerName=reader.GetString(17)
                        });
            }
            return result;
        }

        /// <summary>
        /// Returns the most recent sales by id, not by date, of any status. Apart from that it has
        /// the same shape and columns as GetSalesByPeriod. The limit goes to SQL unchanged.
        /// </summary>
        public List<Sale> GetRecentSales(int limit = 300)
        {
            List<Sale> result = new List<Sale>();

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
WITH selected_sales AS (
    SELECT s.id, s.number, s.status, s.subtotal, s.discount_amount, s.total_amount,
           s.created_at, s.created_by, s.customer_id
    FROM sales s
    
    ORDER BY s.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT p.sale_id,
           GROUP_CONCAT(CASE p.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'В борг'
               ELSE p.payment_type END || ': ' || printf('%.2f', CAST(p.amount AS REAL)), ', ') AS summary
    FROM payments p
    INNER JOIN selected_sales ss ON ss.id=p.sale_id
    GROUP BY p.sale_id
), return_summary AS (
    SELECT r.sale_id, SUM(CAST(r.total_amount AS REAL)) AS returned_amount
    FROM sale_returns r
    INNER JOIN selected_sales ss ON ss.id=r.sale_id
    WHERE r.status='Posted'
    GROUP BY r.sale_id
)
SELECT ss.id, ss.number, ss.status, ss.subtotal, ss.discount_amount, ss.total_amount,
       ss.created_at, COALESCE(u.display_name, ''), COALESCE(c.name, ''),
       COALESCE(pay.summary, ''), COALESCE(ret.returned_amount,0),
       CASE
         WHEN COALESCE(ret.returned_amount,0) >= CAST(ss.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE(ret.returned_amount,0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE(fr.status,''), COALESCE(fr.fiscal_code,''), COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0), COALESCE(fr.last_error,''),
       COALESCE(mr.status,''), mr.receipt_after, COALESCE(mr.last_error,'')
FROM selected_sales ss
LEFT JOIN users u ON u.id=ss.created_by
LEFT JOIN customers c ON c.id=ss.customer_id
LEFT JOIN payment_summary pay ON pay.sale_id=ss.id
LEFT JOIN return_summary ret ON ret.sale_id=ss.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.sale_id=ss.id
LEFT JOIN mini_t400_receipts mr ON mr.sale_id=ss.id
ORDER BY ss.id DESC;";
                command.Parameters.AddWithValue("@limit", limit);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new Sale
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            Status = reader.GetString(2),
                            Subtotal = ToDecimal(reader.GetValue(3)),
                            DiscountAmount = ToDecimal(reader.GetValue(4)),
                            TotalAmount = ToDecimal(reader.GetValue(5)),
                            CreatedAt = ParseDate(reader.GetString(6)),
                            CreatedByName = reader.GetString(7),
                            CustomerName = reader.GetString(8),
                            PaymentSummary = reader.GetString(9),
                            ReturnedAmount = ToDecimal(reader.GetValue(10)),
                            ReturnStatus = reader.GetString(11),
                            FiscalStatus = reader.GetString(12),
                            FiscalCode = reader.GetString(13),
                            FiscalRequestId = reader.GetString(14),
                            FiscalAttemptCount = Convert.ToInt32(reader.GetValue(15)),
                            FiscalLastError = reader.GetString(16),
                            MiniT400Status = reader.GetString(17),
                            MiniT400ReceiptNumber = reader.IsDBNull(18) ? (long?)null : reader.GetInt64(18),
                            MiniT400LastError = reader.GetString(19)
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Loads one sale with its items and payments on a single connection without a transaction,
        /// using three queries. It returns null when the id does not exist.
        /// </summary>
        public Sale GetById(long saleId)
        {
            Sale sale = null;
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Return totals and fiscal fields come from correlated subqueries. LIMIT 1
                    // keeps each one to a single value per sale.
                    command.CommandText = @"
SELECT s.id, s.number, s.warehouse_id, s.cash_register_id, s.status,
       s.subtotal, s.discount_amount, s.total_amount, s.created_at,
       COALESCE(u.display_name, ''), s.customer_id, COALESCE(c.name, ''),
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0),
       CASE
         WHEN COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0) >= CAST(s.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE((SELECT fr.status FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.fiscal_code FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.request_id FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.attempt_count FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),0),
       COALESCE((SELECT fr.last_error FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT mr.status FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),''),
       (SELECT mr.receipt_after FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),
       COALESCE((SELECT mr.last_error FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),'')
FROM sales s
LEFT JOIN users u ON u.id=s.created_by
LEFT JOIN customers c ON c.id=s.customer_id
WHERE s.id=@id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            sale = new Sale
                            {
                                Id = reader.GetInt64(0),
                                Number = reader.GetString(1),
                                WarehouseId = reader.GetInt64(2),
                                CashRegisterId = reader.GetInt64(3),
                                Status = reader.GetString(4),
                                Subtotal = ToDecimal(reader.GetValue(5)),
                                DiscountAmount = ToDecimal(reader.GetValue(6)),
                                TotalAmount = ToDecimal(reader.GetValue(7)),
                                CreatedAt = ParseDate(reader.GetString(8)),
                                CreatedByName = reader.GetString(9),
                                CustomerId = reader.IsDBNull(10) ? (long?)null : reader.GetInt64(10),
                                CustomerName = reader.GetString(11),
                                ReturnedAmount = ToDecimal(reader.GetValue(12)),
                                ReturnStatus = reader.GetString(13),
                                FiscalStatus = reader.GetString(14),
                                FiscalCode = reader.GetString(15),
                                FiscalRequestId = reader.GetString(16),
                                FiscalAttemptCount = Convert.ToInt32(reader.GetValue(17)),
                                FiscalLastError = reader.GetString(18),
                                MiniT400Status = reader.GetString(19),
                                MiniT400ReceiptNumber = reader.IsDBNull(20) ? (long?)null : reader.GetInt64(20),
                                MiniT400LastError = reader.GetString(21)
                            };
                        }
                    }
                }

                // The item and payment queries run only when the sale row was found.
                if (sale == null) return null;

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // AlreadyReturnedQuantity counts only posted returns. Lines come back in
                    // insertion order by id.
                    command.CommandText = @"
SELECT si.id, si.product_id, COALESCE(si.product_code, ''), COALESCE(si.barcode, ''), si.product_name, COALESCE(si.sku, ''), si.unit_name,
       si.quantity, si.unit_price, si.discount_amount, si.line_total, si.unit_cost,
       COALESCE((SELECT SUM(CAST(sri.quantity AS REAL))
                 FROM sale_return_items sri
                 JOIN sale_returns sr ON sr.id=sri.return_id
                 WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0)
FROM sale_items si
WHERE si.sale_id=@id
ORDER BY si.id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sale.Items.Add(new SaleItem
                            {
                                Id = reader.GetInt64(0),
                                ProductId = reader.GetInt64(1),
                                InternalCode = reader.GetString(2),
                                Barcode = reader.GetString(3),
                                ProductName = reader.GetString(4),
                                Sku = reader.GetString(5),
                                UnitName = reader.GetString(6),
                                Quantity = ToDecimal(reader.GetValue(7)),
                                UnitPrice = ToDecimal(reader.GetValue(8)),
                                DiscountAmount = ToDecimal(reader.GetValue(9)),
                                LineTotal = ToDecimal(reader.GetValue(10)),
                                UnitCost = ToDecimal(reader.GetValue(11)),
                                AlreadyReturnedQuantity = ToDecimal(reader.GetValue(12))
                            });
                        }
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, payment_type, amount FROM payments WHERE sale_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sale.Payments.Add(new Payment
                            {
                                Id = reader.GetInt64(0),
                                PaymentType = reader.GetString(1),
                                Amount = ToDecimal(reader.GetValue(2))
                            });
                        }
                    }
                }
            }

            return sale;
        }
        /// <summary>
        /// The preview runs on a plain connection with a null transaction, so it only reads and
        /// changes nothing.
        /// </summary>
        public SaleTotalRecalculationPreview GetExactTotalRecalculationPreview(long saleId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
                return BuildExactTotalRecalculationPreview(connection, null, saleId);
        }

        /// <summary>
        /// Safely recalculates only the persisted money totals of an already posted cash or card sale.
        /// The operation intentionally does not change quantities, prices, discounts or stock.
        /// </summary>
        public SaleTotalRecalculationResult RecalculateExactTotals(
            long saleId, long userId, bool miniT400SafeRetryVerified = false)
        {
            // The preview is first built outside any transaction, so a sale that cannot be
            // recalculated is refused before a backup file is made.
            SaleTotalRecalculationPreview requested =
                GetExactTotalRecalculationPreview(saleId);
            if (!requested.CanRecalculate)
                throw new InvalidOperationException(
                    requested.BlockReason ??
                    "Сума чека вже розрахована точно; змін не потрібно.");
            // A MiniT400 receipt in NeedsReview state is allowed only when the caller passes
            // miniT400SafeRetryVerified = true.
            if (requested.RequiresMiniT400Reconciliation &&
                !miniT400SafeRetryVerified)
                throw new InvalidOperationException(
                    "Чек MINI-T400ME має стан «Потрібна увага». Перед " +
                    "перерахунком треба звірити лічильник чеків РРО.");

            BackupService backup = new BackupService();
            // The backup is taken before the write transaction starts. Its path is returned so the
            // state before the repair can be restored.
            BackupInfo safetyBackup = backup.CreatePreRepairBackup();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The preview is built again inside the write transaction because the sale may
                    // have changed since the first check. The updates below use this second
                    // result.
                    SaleTotalRecalculationPreview preview =
                        BuildExactTotalRecalculationPreview(
                            connection, tx, saleId);
                    if (!preview.CanRecalculate)
                        throw new InvalidOperationException(
                            preview.BlockReason ??
                            "Сума чека вже розрахована точно; змін не потрібно.");
                    if (preview.RequiresMiniT400Reconciliation &&
                        !miniT400SafeRetryVerified)
                        throw new InvalidOperationException(
                            "Безпечну повторну фіскалізацію MINI-T400ME не " +
                            "підтверджено. Перерахунок скасовано.");

                    foreach (SaleLineTotalRecalculation line in preview.Lines)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText =
                                "UPDATE sale_items SET line_total=@total " +
                                "WHERE id=@item AND sale_id=@sale;";
                            command.Parameters.AddWithValue("@total", ToDb(line.NewTotal));
                            command.Parameters.AddWithValue("@item", line.SaleItemId);
                            command.Parameters.AddWithValue("@sale", saleId);
                            // Each update must hit exactly one row of this sale. A line deleted or
                            // moved in the meantime cancels the whole recalculation.
                            if (command.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException(
                                    "Одну з позицій продажу було змінено іншою " +
                                    "операцією. Перерахунок скасовано.");
                        }
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            @"UPDATE sales
SET subtotal=@subtotal, discount_amount=@discount, total_amount=@total
WHERE id=@sale AND status='Posted';";
                        command.Parameters.AddWithValue("@subtotal", ToDb(preview.NewSubtotal));
                        command.Parameters.AddWithValue("@discount", ToDb(preview.DiscountAmount));
                        command.Parameters.AddWithValue("@total", ToDb(preview.NewTotal));
                        command.Parameters.AddWithValue("@sale", saleId);
                        // The status='Posted' filter makes the update fail with a clear error if
                        // the sale stopped being posted after the preview.
                        if (command.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException(
                                "Продаж більше не перебуває у проведеному стані. " +
                                "Перерахунок скасовано.");
                    }

                    // The single payment takes the new total. More than one payment row means a
                    // changed count, and the transaction is rolled back.
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            "UPDATE payments SET amount=@amount WHERE sale_id=@sale;";
                        command.Parameters.AddWithValue("@amount", ToDb(preview.NewTotal));
                        command.Parameters.AddWithValue("@sale", saleId);
                        if (command.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException(
                                "Автоматично перераховувати можна лише чек з " +
                                "однією оплатою.");
                    }

                    long? shiftToRecalculate = null;
                    // A cash receipt must have exactly one sale cash movement. Its shift is
                    // remembered so the closing balance can be recomputed after the amount
                    // changes.
                    if (string.Equals(preview.PaymentType, "Cash",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"SELECT cash_shift_id
FROM cash_movements
WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale;";
                            command.Parameters.AddWithValue("@sale", saleId);
                            using (SqliteDataReader reader = command.ExecuteReader())
                            {
                                if (!reader.Read())
                                    throw new InvalidOperationException(
                                        "Для готівкового чека не знайдено рух каси. " +
                                        "Перерахунок скасовано.");
                                shiftToRecalculate = reader.GetInt64(0);
                                if (reader.Read())
                                    throw new InvalidOperationException(
                                        "Для чека знайдено кілька рухів каси. " +
                                        "Потрібна ручна перевірка обліку.");
                            }
                        }

                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"UPDATE cash_movements
SET amount=@amount
WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale;";
                            command.Parameters.AddWithValue("@amount", ToDb(preview.NewTotal));
                            command.Parameters.AddWithValue("@sale", saleId);
                            if (command.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException(
                                    "Рух готівки було змінено іншою операцією. " +
                                    "Перерахунок скасовано.");
                        }
                    }

                    // This pending preparation is superseded by a new preparation
                    // from the corrected totals. Sent/Done/Failed attempts remain intact.
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"UPDATE fiscal_receipts
SET request_json=NULL, updated_at=@now
WHERE provider='Checkbox' AND sale_id=@sale AND status='Pending' AND attempt_count=0;";
                        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        command.Parameters.AddWithValue("@sale", saleId);
                        command.ExecuteNonQuery();
                    }

                    // Only the cash shift is recomputed. For card sales shiftToRecalculate stays
                    // null.
                    if (shiftToRecalculate.HasValue)
                        RecalculateShiftAfterPaymentEdit(
                            connection, tx, shiftToRecalculate.Value);

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'SALE_TOTAL_RECALCULATED','Sale',@sale,@details,@now);";
                        command.Parameters.AddWithValue("@user", userId);
                        command.Parameters.AddWithValue("@sale", saleId);
                        command.Parameters.AddWithValue("@details",
                            preview.SaleNumber + ": " + preview.OldTotal.ToString("N2") +
                            " → " + preview.NewTotal.ToString("N2") +
                            " грн; точний перерахунок позицій=" +
                            preview.ChangedLineCount.ToString() +
                            "; кількість, ціни, знижки та складські рухи не змінювалися");
                        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        command.ExecuteNonQuery();
                    }

                    // The debt argument is 0 because the preview allows only Cash or Card. The
                    // cash argument is the new total only for a cash receipt.
                    TransactionIntegrity.EnsureSale(
                        connection, tx, saleId, preview.Lines.Count, preview.NewTotal,
                        string.Equals(preview.PaymentType, "Cash",
                            StringComparison.OrdinalIgnoreCase) ? preview.NewTotal : 0m,
                        0m);

                    // The result carries the preview used for the writes and the backup path,
                    // which is null when no backup info was returned.
                    tx.Commit();
                    return new SaleTotalRecalculationResult
                    {
                        Preview = preview,
                        SafetyBackupPath = safetyBackup == null
                            ? null : safetyBackup.FilePath
                    };
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the preview with the given transaction, or null. The outer if-chain replaces any
        /// BlockReason set by a line or payment check, so the last matching reason wins.
        /// RequiresMiniT400Reconciliation is set whether or not the sale is blocked.
        /// </summary>
        private static SaleTotalRecalculationPreview BuildExactTotalRecalculationPreview(
            SqliteConnection connection,
            SqliteTransaction tx,
            long saleId)
        {
            SaleTotalRecalculationPreview preview =
                new SaleTotalRecalculationPreview { SaleId = saleId };
            string saleStatus;
            decimal returnedAmount;
            string providerReceiptId;
            string fiscalCode;
            int fiscalAttempts;
            string miniReceiptStatus;

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The fiscal fields come from the first matching fiscal_receipts and
                // mini_t400_receipts rows through LIMIT 1. They are read into locals because some
                // of them feed only the block checks.
                command.CommandText =
                    @"SELECT s.number,s.status,s.total_amount,
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0),
       COALESCE((SELECT fr.status FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.provider_receipt_id FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.fiscal_code FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.attempt_count FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),0),
       COALESCE((SELECT mr.status FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),'')
FROM sales s WHERE s.id=@sale;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("Продаж не знайдено.");
                    preview.SaleNumber = reader.GetString(0);
                    saleStatus = reader.GetString(1);
                    preview.OldTotal = ToDecimal(reader.GetValue(2));
                    returnedAmount = ToDecimal(reader.GetValue(3));
                    preview.FiscalStatus = reader.GetString(4);
                    providerReceiptId = reader.GetString(5);
                    fiscalCode = reader.GetString(6);
                    fiscalAttempts = Convert.ToInt32(reader.GetValue(7));
                    miniReceiptStatus = reader.GetString(8);
                    preview.MiniT400Status = miniReceiptStatus;
                }
            }

            decimal discount = 0m, total = 0m;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "SELECT id,product_name,quantity,unit_price,discount_amount,line_total FROM sale_items WHERE sale_id=@sale ORDER BY id;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal quantity = ToDecimal(reader.GetValue(2));
                        decimal unitPrice = ToDecimal(reader.GetValue(3));
                        decimal lineDiscount = ToDecimal(reader.GetValue(4));
                        // Each line is repriced the way PostSale prices it: gross rounded half
                        // away from zero, then gross minus discount through ToSaleLineTotal.
                        decimal gross = decimal.Round(
                            quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
                        // A bad line only sets BlockReason and is still added, so the preview can
                        // show every line and its old and new totals.
                        if (quantity <= 0 || unitPrice < 0 || lineDiscount < 0 ||
                            lineDiscount > gross + 0.0001m)
                            preview.BlockReason =
                                "Одна з позицій має некоректну кількість, ціну або знижку. Потрібна ручна перевірка.";
                        decimal exactTotal = PricingRules.ToSaleLineTotal(gross - lineDiscount);
                        preview.Lines.Add(new SaleLineTotalRecalculation
                        {
                            SaleItemId = reader.GetInt64(0),
                            ProductName = reader.GetString(1),
                            OldTotal = ToDecimal(reader.GetValue(5)),
                            NewTotal = exactTotal
                        });
                        discount += lineDiscount;
                        total += exactTotal;
                    }
                }
            }
            // These sums round half away from zero, while PostSale rounds its sums with the
            // default to-even rule. The new subtotal is rebuilt as total plus discount.
            preview.DiscountAmount = decimal.Round(discount, 2, MidpointRounding.AwayFromZero);
            preview.NewTotal = decimal.Round(total, 2, MidpointRounding.AwayFromZero);
            preview.NewSubtotal = decimal.Round(
                preview.NewTotal + preview.DiscountAmount, 2, MidpointRounding.AwayFromZero);

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "SELECT payment_type,amount FROM payments WHERE sale_id=@sale ORDER BY id;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Only the first payment's type is kept. A second row blocks the
                    // recalculation, because the update writes one amount to every payment of the
                    // sale.
                    if (!reader.Read())
                    {
                        preview.BlockReason = "У чеку не знайдено оплату.";
                    }
                    else
                    {
                        preview.PaymentType = reader.GetString(0);
                        if (reader.Read())
                            preview.BlockReason =
                                "Автоматично перераховувати можна лише чек з однією оплатою.";
                    }
                }
            }

            // The checks run in priority order: status, returns, lines, zero total, payment type,
            // fiscal records, then MiniT400 state.
            if (!string.Equals(saleStatus, "Posted", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason = "Перерахунок доступний лише для проведеного продажу.";
            else if (returnedAmount > 0.004m)
                preview.BlockReason =
                    "Чек має оформлене повернення. Його суму не можна змінювати автоматично.";
            else if (preview.Lines.Count == 0)
                preview.BlockReason = "У чеку немає позицій.";
            else if (preview.NewTotal <= 0.004m)
                preview.BlockReason = "Точна сума чека повинна бути більшою за нуль.";
            else if (preview.PaymentType != "Cash" && preview.PaymentType != "Card")
                preview.BlockReason =
                    "Перерахунок доступний лише для чека, повністю оплаченого готівкою або карткою.";
            else if (string.Equals(preview.FiscalStatus, "Done", StringComparison.OrdinalIgnoreCase) ||
                     fiscalAttempts > 0 ||
                     !string.IsNullOrWhiteSpace(providerReceiptId) ||
                     !string.IsNullOrWhiteSpace(fiscalCode) ||
                     (!string.IsNullOrWhiteSpace(preview.FiscalStatus) &&
                      !string.Equals(preview.FiscalStatus, "Pending", StringComparison.OrdinalIgnoreCase)))
                preview.BlockReason =
                    "Чек уже передавався у ПРРО Checkbox. Автоматична зміна суми могла б створити розбіжність із фіскальним документом.";
            else if (string.Equals(miniReceiptStatus, "Done", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason =
                    "Чек уже фіскалізовано на MINI-T400ME; змінювати його суму заборонено.";
            else if (string.Equals(miniReceiptStatus, "Sending", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason =
                    "Чек зараз передається в MINI-T400ME. Дочекайтеся завершення операції.";
            else if (!string.IsNullOrWhiteSpace(miniReceiptStatus) &&
                     !string.Equals(miniReceiptStatus, "Pending", StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(miniReceiptStatus, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason =
                    "Стан чека MINI-T400ME не дозволяє безпечний автоматичний " +
                    "перерахунок: " + miniReceiptStatus + ".";

            preview.RequiresMiniT400Reconciliation = string.Equals(
                miniReceiptStatus, "NeedsReview", StringComparison.OrdinalIgnoreCase);

            return preview;
        }
        /// <summary>
        /// Swaps a posted sale's single payment between Cash and Card, moving the cash movement to
        /// match and rebalancing a closed shift.
        /// </summary>
        public void ChangeSinglePaymentType(long saleId, string newType, long userId)
        {
            if (newType != "Cash" && newType != "Card")
                throw new InvalidOperationException("Можна змінювати лише Готівка ↔ Картка.");
            // These checks run outside the transaction and refuse the change early when any fiscal
            // record exists for the sale.
            if (new FiscalRepository().GetForSale(saleId) != null)
                throw new InvalidOperationException("Тип оплати вже не можна змінити: для продажу створено фіскальний запис ПРРО. Це захищає локальний і фіскальний чек від розбіжності.");
            if (new MiniT400Repository().GetForSale(saleId) != null)
                throw new InvalidOperationException("Тип оплати вже не можна змінити: продаж передавався в MINI-T400ME. Зміна Готівка ↔ Картка створила б розбіжність із апаратним РРО.");

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    using (SqliteCommand fr = connection.CreateCommand())
                    {
                        fr.Transaction = tx;
                        // The check is repeated inside the transaction, where it also covers
                        // deferred MiniT400 debt sales. A fiscal row created between the two
                        // checks still stops the change.
                        fr.CommandText = @"SELECT CASE WHEN
EXISTS(SELECT 1 FROM fiscal_receipts WHERE sale_id=@id) OR
EXISTS(SELECT 1 FROM mini_t400_receipts WHERE sale_id=@id) OR
EXISTS(SELECT 1 FROM mini_t400_deferred_debt_sales WHERE sale_id=@id)
THEN 1 ELSE 0 END;";
                        fr.Parameters.AddWithValue("@id", saleId);
                        if (Convert.ToInt32(fr.ExecuteScalar()) != 0)
                            throw new InvalidOperationException("Тип оплати вже не можна змінити: для продажу існує фіскальний запис.");
                    }

                    long registerId;
                    string number, createdAt;
                    decimal returned;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
SELECT s.cash_register_id,s.number,s.created_at,
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0)
FROM sales s WHERE s.id=@id AND s.status='Posted';";
                        command.Parameters.AddWithValue("@id", saleId);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Продаж не знайдено.");
                            registerId = reader.GetInt64(0);
                            number = reader.GetString(1);
                            createdAt = reader.GetString(2);
                            returned = ToDecimal(reader.GetValue(3));
                        }
                    }
                    // Any posted return above 0.004 blocks the change, since the return was made
                    // against the old payment type.
                    if (returned > 0.004m) throw new InvalidOperationException("Тип оплати не можна змінити після оформлення повернення по цьому чеку.");

                    long paymentId;
                    string oldType;
                    decimal amount;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "SELECT id,payment_type,amount FROM payments WHERE sale_id=@id ORDER BY id;";
                        command.Parameters.AddWithValue("@id", saleId);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            List<Payment> payments = new List<Payment>();
                            while (reader.Read()) payments.Add(new Payment { Id = reader.GetInt64(0), PaymentType = reader.GetString(1), Amount = ToDecimal(reader.GetValue(2)) });
                            // Exactly one payment of type Cash or Card is required. Mixed, debt or
                            // empty payments are refused.
                            if (payments.Count != 1 || (payments[0].PaymentType != "Cash" && payments[0].PaymentType != "Card"))
                                throw new InvalidOperationException("Змінити тип оплати можна лише для чека, який повністю оплачений одним способом: готівкою або карткою.");
                            paymentId = payments[0].Id;
                            oldType = payments[0].PaymentType;
                            amount = payments[0].Amount;
                        }
                    }
                    // Changing a payment to its current type commits the empty transaction and
                    // returns without writing an audit row.
                    if (oldType == newType) { tx.Commit(); return; }

                    long? shiftForCash = null;
                    string cashTime = createdAt;
                    // Cash to card deletes the sale's cash movement and remembers its shift, so a
                    // closed shift can be rebalanced without that amount.
                    if (oldType == "Cash")
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "SELECT cash_shift_id FROM cash_movements WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale LIMIT 1;";
                            command.Parameters.AddWithValue("@sale", saleId);
                            object shift = command.ExecuteScalar();
                            if (shift != null && shift != DBNull.Value) shiftForCash = Convert.ToInt64(shift);
                        }
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "DELETE FROM cash_movements WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale;";
                            command.Parameters.AddWithValue("@sale", saleId);
                            command.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // Card to cash first looks for the register's shift that covered the
                            // sale time. This works as a text comparison because both times are
                            // stored in "o" format.
                            command.CommandText = @"
SELECT id FROM cash_shifts
WHERE cash_register_id=@register AND opened_at<=@saleTime
  AND (closed_at IS NULL OR closed_at>=@saleTime)
ORDER BY id DESC LIMIT 1;";
                            command.Parameters.AddWithValue("@register", registerId);
                            command.Parameters.AddWithValue("@saleTime", createdAt);
                            object shift = command.ExecuteScalar();
                            if (shift != null && shift != DBNull.Value) shiftForCash = Convert.ToInt64(shift);
                        }
                        if (!shiftForCash.HasValue)
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                // With no shift covering the sale time, the newest open shift of
                                // the register takes the movement, dated now instead of at the
                                // sale time.
                                command.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@register AND status='Open' ORDER BY id DESC LIMIT 1;";
                                command.Parameters.AddWithValue("@register", registerId);
                                object shift = command.ExecuteScalar();
                                if (shift != null && shift != DBNull.Value)
                                {
                                    shiftForCash = Convert.ToInt64(shift);
                                    // Keep a historical cash sale inside the only open shift; never reopen a closed one.
                                    cashTime = DateTime.UtcNow.ToString("o");
                                }
                            }
                        }
                        if (!shiftForCash.HasValue)
                            throw new InvalidOperationException("Щоб змінити оплату на готівку, спочатку відкрийте касову зміну.");
                        CashRepository.InsertMovement(connection, tx, shiftForCash.Value, registerId, "Sale", amount, "Sale", saleId, number + " · тип оплати виправлено", userId, cashTime);
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE payments SET payment_type=@type WHERE id=@id;";
                        command.Parameters.AddWithValue("@type", newType);
                        command.Parameters.AddWithValue("@id", paymentId);
                        // The payment row is updated by id, and anything other than one changed
                        // row cancels the whole change.
                        if (command.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Оплату продажу було змінено іншою операцією. Виправлення скасовано.");
                    }
                    // The shift is rebalanced after the movement was inserted or deleted, so the
                    // sum includes the change. An open shift is left as it is.
                    if (shiftForCash.HasValue) RecalculateShiftAfterPaymentEdit(connection, tx, shiftForCash.Value);
                    string nowText=DateTime.UtcNow.ToString("o");
                    using(SqliteCommand audit=connection.CreateCommand())
                    {
                        audit.Transaction=tx;
                        audit.CommandText=@"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'SALE_PAYMENT_TYPE_CHANGED','Sale',@sale,@details,@now);";
                        audit.Parameters.AddWithValue("@user",userId);
                        audit.Parameters.AddWithValue("@sale",saleId);
                        audit.Parameters.AddWithValue("@details",number+": "+oldType+" → "+newType+"; "+amount.ToString("N2")+" грн");
                        audit.Parameters.AddWithValue("@now",nowText);
                        audit.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Recomputes a closed shift as expected = opening balance + sum of all its cash movements,
        /// and difference = actual - expected. For example, opening 500.00 with movements totalling
        /// 1200.00 gives 1700.00. An actual count of 1650.00 then gives -50.00.
        /// </summary>
        private static void RecalculateShiftAfterPaymentEdit(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            decimal opening, movements;
            string status;
            decimal? actual = null;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT opening_balance,status,actual_closing_balance FROM cash_shifts WHERE id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // An unknown shift id is ignored without an error.
                    if (!reader.Read()) return;
                    opening = ToDecimal(reader.GetValue(0));
                    status = reader.GetString(1);
                    if (!reader.IsDBNull(2)) actual = ToDecimal(reader.GetValue(2));
                }
            }
            // Open shifts are skipped, because their expected balance is not stored yet at this
            // point.
            if (status != "Closed") return;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE cash_shift_id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                movements = ToDecimal(command.ExecuteScalar());
            }
            decimal expected = decimal.Round(opening + movements, 2);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "UPDATE cash_shifts SET expected_closing_balance=@e,difference=@d WHERE id=@id;";
                command.Parameters.AddWithValue("@e", ToDb(expected));
                // A shift without an actual closing balance gets a NULL difference.
                command.Parameters.AddWithValue("@d", actual.HasValue ? (object)ToDb(decimal.Round(actual.Value - expected, 2)) : DBNull.Value);
                command.Parameters.AddWithValue("@id", shiftId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts posted sales whose created_at falls within today's local calendar day, turned
        /// into UTC bounds.
        /// </summary>
        public int TodayReceiptCount()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                string start = DateTime.Today.ToUniversalTime().ToString("o");
                string end = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                command.CommandText = "SELECT COUNT(*) FROM sales WHERE status='Posted' AND created_at>=@start AND created_at<@end;";
                command.Parameters.AddWithValue("@start", start);
                command.Parameters.AddWithValue("@end", end);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Today's posted sales minus today's posted returns. A return is counted on the day it was
        /// made, even for a sale from an earlier day.
        /// </summary>
        public decimal TodayRevenue()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                string start = DateTime.Today.ToUniversalTime().ToString("o");
                string end = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                command.CommandText = @"SELECT
COALESCE((SELECT SUM(CAST(total_amount AS REAL)) FROM sales WHERE status='Posted' AND created_at>=@start AND created_at<@end),0)
-
COALESCE((SELECT SUM(CAST(total_amount AS REAL)) FROM sale_returns WHERE status='Posted' AND created_at>=@start AND created_at<@end),0);";
                command.Parameters.AddWithValue("@start", start);
                command.Parameters.AddWithValue("@end", end);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Sums today's posted payments of one type. A blank type returns 0 without querying.
        /// Matching is exact text, so the type must be spelled as stored, such as "Cash".
        /// </summary>
        public decimal TodayPaymentTotal(string paymentType)
        {
            paymentType = (paymentType ?? string.Empty).Trim();
            if (paymentType.Length == 0)
                return 0m;

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                string start = DateTime.Today.ToUniversalTime().ToString("o");
                string end = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                command.CommandText = @"
SELECT COALESCE(SUM(CAST(p.amount AS REAL)),0)
FROM payments p
JOIN sales s ON s.id=p.sale_id
WHERE s.status='Posted'
  AND s.created_at>=@start AND s.created_at<@end
  AND p.payment_type=@type;";
                command.Parameters.AddWithValue("@start", start);
                command.Parameters.AddWithValue("@end", end);
                command.Parameters.AddWithValue("@type", paymentType);
                return ToDecimal(command.ExecuteScalar());
            }
        }


        /// <summary>
        /// Refuses a debt sale for a missing or inactive customer, or a customer with credit
        /// disabled. It also refuses one that would push the summed debt transactions past the
        /// limit plus 0.004. For example, limit 1000.00, current debt 950.00 and new debt 60.00
        /// give 1010.00 and are refused, while 50.00 reaches exactly 1000.00 and passes. A NULL
        /// limit means no limit.
        /// </summary>
        private static void ValidateCustomerCredit(SqliteConnection connection, SqliteTransaction tx, long customerId, decimal newDebt)
        {
            bool creditAllowed;
            decimal? creditLimit;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT credit_allowed, credit_limit FROM customers WHERE id=@id AND is_active=1;";
                command.Parameters.AddWithValue("@id", customerId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Клієнта не знайдено або він неактивний.");
                    creditAllowed = reader.GetInt64(0) != 0;
                    creditLimit = reader.IsDBNull(1) ? (decimal?)null : ToDecimal(reader.GetValue(1));
                }
            }
            if (!creditAllowed) throw new InvalidOperationException("Для цього клієнта продаж у борг заборонено.");
            decimal currentDebt;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Current debt is the plain sum of every customer_debt_transactions amount for the
                // customer, whatever the transaction type.
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                command.Parameters.AddWithValue("@id", customerId);
                currentDebt = ToDecimal(command.ExecuteScalar());
            }
            if (creditLimit.HasValue && currentDebt + newDebt > creditLimit.Value + 0.004m)
                throw new InvalidOperationException("Ліміт боргу клієнта буде перевищено. Поточний борг: " + currentDebt.ToString("N2") + " грн; ліміт: " + creditLimit.Value.ToString("N2") + " грн.");
        }
        /// <summary>
        /// Stock on hand is the sum of the signed movement quantities for one product in one
        /// warehouse.
        /// </summary>
        private static decimal GetWarehouseStock(SqliteConnection connection, SqliteTransaction tx, long productId, long warehouseId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT COALESCE(SUM(CAST(quantity AS REAL)), 0)
FROM stock_movements
WHERE product_id=@productId AND warehouse_id=@warehouseId;";
                command.Parameters.AddWithValue("@productId", productId);
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// A NULL minimum_price is treated the same as a missing or inactive product and throws. A
        /// stored 0 means no minimum.
        /// </summary>
        private static decimal GetProductMinimumPrice(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT minimum_price FROM products WHERE id=@id AND is_active=1;";
                command.Parameters.AddWithValue("@id", productId);
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                    throw new InvalidOperationException("Товар не знайдено або він неактивний.");
                return ToDecimal(value);
            }
        }


        /// <summary>
        /// A missing product or a NULL price returns 0, because ToDecimal maps null and DBNull to
        /// 0.
        /// </summary>
        private static decimal GetProductAverageCost(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT purchase_price FROM products WHERE id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        private static string NormalizeSalePaymentType(string value)
        {
            if (string.Equals(value, "Cash", StringComparison.OrdinalIgnoreCase)) return "Cash";
            if (string.Equals(value, "Card", StringComparison.OrdinalIgnoreCase)) return "Card";
            if (string.Equals(value, "Debt", StringComparison.OrdinalIgnoreCase)) return "Debt";
            throw new InvalidOperationException("Непідтримуваний спосіб оплати продажу. Дозволено: готівка, картка або борг.");
        }
        /// <summary>
        /// The invariant culture always writes a dot separator, so 12.5 is stored as "12.5" and
        /// never "12,5". The decimal's scale is kept, so 5.00 stays "5.00".
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads TEXT, INTEGER or REAL values through their invariant string form. Null, DBNull and
        /// text that does not parse all give 0. NumberStyles.Any also accepts exponent forms such
        /// as "1E-05", which a REAL sum can print.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            string stringValue = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (decimal.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            return 0m;
        }

        /// <summary>
        /// RoundtripKind keeps the UTC marker of "o" text, so ToLocalTime shifts it to local time.
        /// Text that does not parse becomes DateTime.MinValue rather than an exception.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime dt;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                return DateTime.MinValue;
            return dt.ToLocalTime();
        }
    }
}
