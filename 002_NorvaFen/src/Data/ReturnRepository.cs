/*
 * Posts and reads returns against a posted sale. Returnable works out, for each sale item, what
 * can still be returned after earlier posted returns, and Share turns a quantity into money so
 * that repeated partial returns add up exactly to the original line total. PostReturn checks all
 * of this again inside one write transaction, splits the refund into cash, debt and other payment
 * types, and writes the return, its lines, the stock, cash and debt movements and the other
 * repositories' records before a single commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Returns against a posted sale: each line gives back its share of the original line total,
    /// stock comes back, and the money goes back as cash from the open shift, by card, or off the
    /// customer's debt for that sale.
    /// </summary>
    public sealed class ReturnRepository
    {
        /// <summary>
        /// Reads on its own connection with no transaction; PostReturn calls Returnable again
        /// inside its transaction, so it acts on figures read there and not on these.
        /// </summary>
        public List<SaleReturnItem> GetReturnableItems(long saleId)
        {
            using (var connection = Database.OpenConnection())
                return Returnable(connection, null, saleId);
        }

        private static List<SaleReturnItem> Returnable(SqliteConnection connection, SqliteTransaction tx, long saleId)
        {
            var result = new List<SaleReturnItem>();
            // Columns 8 and 9 are the quantity and amount already returned for the sale item,
            // summed over posted returns only; COALESCE turns "no returns yet" into 0.
            using (var command = Sql.Command(connection, tx, @"SELECT i.id,i.product_id,i.product_name,COALESCE(i.unit_name,''),i.unit_price,i.quantity,i.discount_amount,i.line_total,
COALESCE((SELECT SUM(r.quantity) FROM sale_return_items r JOIN sale_returns sr ON sr.id=r.return_id WHERE r.sale_item_id=i.id AND sr.status='Posted'),0),
COALESCE((SELECT SUM(r.line_total) FROM sale_return_items r JOIN sale_returns sr ON sr.id=r.return_id WHERE r.sale_item_id=i.id AND sr.status='Posted'),0)
FROM sale_items i WHERE i.sale_id=@s ORDER BY i.id;", "@s", saleId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var item = new SaleReturnItem
                    {
                        SaleItemId = reader.GetInt64(0), ProductId = reader.GetInt64(1), ProductName = reader.GetString(2), UnitName = reader.GetString(3), UnitPrice = Sql.Dec(reader, 4),
                        SoldQuantity = Sql.Dec(reader, 5), DiscountAmount = Sql.Dec(reader, 6), OriginalLineTotal = Sql.Dec(reader, 7), AlreadyReturnedAmount = Sql.Dec(reader, 9)
                    };
                    // Column 8 is the quantity already returned; for example, 5 sold and 2
                    // returned leaves 3.
                    item.AvailableToReturn = item.SoldQuantity - Sql.Dec(reader, 8);
                    // The line is preset to the whole remaining quantity, so its LineTotal is
                    // exactly what is left of the original amount, through Share's last-unit
                    // branch.
                    item.Quantity = item.AvailableToReturn;
                    item.LineTotal = Share(item, item.Quantity);
                    // Fully returned lines are left out, and PostReturn's lookup then rejects any
                    // item that names them.
                    if (item.AvailableToReturn > 0) result.Add(item);
                }
            return result;
        }

        /// <summary>The line's part of the original line total; the last unit takes whatever kopecks remain.</summary>
        public static decimal Share(SaleReturnItem item, decimal quantity)
        {
            // Guards the division below: a line with no sold quantity is worth nothing.
            if (item.SoldQuantity <= 0) return 0m;
            // Returning everything that is left gives back the exact remainder instead of a
            // rounded share, so kopecks lost to rounding in earlier partial returns are paid here.
            // Example: 100.00 for 3 units, returned one at a time, gives 33.33, then 33.33, then
            // 100.00 - 66.66 = 33.34.
            if (quantity >= item.AvailableToReturn) return item.OriginalLineTotal - item.AlreadyReturnedAmount;
            // A partial quantity gets its proportional share of the whole line total, rounded half
            // away from zero to kopecks; for example, 1.5 of 4 units on a 50.00 line gives 18.75.
            return decimal.Round(item.OriginalLineTotal * quantity / item.SoldQuantity, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>What a return may still take off the debt of this very sale (its unpaid credit lot).</summary>
        public decimal GetDebtReturnLimit(long saleId)
        {
            long? customer;
            using (var connection = Database.OpenConnection())
            {
                object value = Sql.Scalar(connection, null, "SELECT customer_id FROM sales WHERE id=@s;", "@s", saleId);
                customer = value == null ? (long?)null : Convert.ToInt64(value);
            }
            // A sale with no customer has no debt to reduce, so the limit is 0 and PostReturn
            // refuses any Debt payment.
            if (!customer.HasValue) return 0m;
            // Only outstanding lots that came from this very sale count, so debt the customer owes
            // for other sales cannot take this return.
            return new MiniT400DebtRepository().GetOutstanding(customer.Value).Where(x => x.SourceSaleId == saleId).Sum(x => x.Remaining);
        }

        /// <summary>
        /// Posts the whole return in one write transaction and returns the new id. On success the
        /// document receives its id, number, status, total and customer. Changes made earlier to
        /// the passed object stay on it even if a later check throws: item ids, item fields taken
        /// from the sale, and a default Cash payment.
        /// </summary>
        public long PostReturn(SaleReturn document, long userId, bool enqueueFiscalReceipt = false, bool enqueueMiniT400Receipt = false)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // A return document is posted once; its id is set only by a committed posting.
            if (document.Id > 0) throw new InvalidOperationException(LocalizationService.T("Це повернення вже проведено."));
            // Every line must ask for a positive quantity; a zero line is an error, not skipped.
            if (document.Items == null || document.Items.Count == 0 || document.Items.Any(x => x.Quantity <= 0))
                throw new InvalidOperationException(LocalizationService.T("Вкажіть кількість для повернення."));
            // The debt limit is read only when some payment has type Debt, and otherwise stays 0.
            // It is read on its own connection before the write transaction opens.
            decimal debtLimit = document.Payments.Any(x => x.PaymentType == "Debt") ? GetDebtReturnLimit(document.SaleId) : 0m;
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                long warehouse, register;
                long? customer;
                using (var command = Sql.Command(connection, tx, "SELECT status,warehouse_id,cash_register_id,customer_id,number FROM sales WHERE id=@s;", "@s", document.SaleId))
                using (var reader = command.ExecuteReader())
                {
                    // A missing sale and any status other than Posted both end the posting here.
                    if (!reader.Read() || reader.GetString(0) != "Posted") throw new InvalidOperationException(LocalizationService.T("Повернути можна лише проведений продаж."));
                    // A positive warehouse or register on the document overrides the sale's own; 0
                    // means "same as the sale".
                    warehouse = document.WarehouseId > 0 ? document.WarehouseId : reader.GetInt64(1);
                    register = document.CashRegisterId > 0 ? document.CashRegisterId : reader.GetInt64(2);
                    customer = Sql.LongOrNull(reader, 3);
                }
                // Availability is read again inside the transaction and keyed by sale item id, so
                // the lookup below also rejects items from another sale and items already fully
                // returned.
                var available = Returnable(connection, tx, document.SaleId).ToDictionary(x => x.SaleItemId);
                foreach (SaleReturnItem item in document.Items)
                {
                    if (!available.TryGetValue(item.SaleItemId, out SaleReturnItem source) || item.Quantity > source.AvailableToReturn)
                        throw new InvalidOperationException(LocalizationService.T("Кількість повернення більша за доступну") + ": " + item.ProductName);
                    // The quantity must also be valid for the unit recorded on the original sale
                    // line.
                    if (!UnitRules.IsValidQuantity(source.UnitName, item.Quantity)) throw new InvalidOperationException(LocalizationService.T("Некоректна кількість") + ": " + item.ProductName);
                    // Product, name, unit and price are copied from the sale line over whatever
                    // the caller sent, and LineTotal is recomputed by Share, so amounts sent with
                    // the document never decide the refund.
                    item.ProductId = source.ProductId;
                    item.ProductName = source.ProductName;
                    item.UnitName = source.UnitName;
                    item.UnitPrice = source.UnitPrice;
                    item.LineTotal = Share(source, item.Quantity);
                }
                decimal total = document.Items.Sum(x => x.LineTotal);
                // When no payments are given, the whole total is refunded in cash.
                if (document.Payments.Count == 0) document.Payments.Add(new ReturnPayment { PaymentType = "Cash", Amount = total });
                // Payments must be non-negative and sum to the total within half a kopeck. For a
                // total of 100.00, cash 60.00 plus card 40.00 passes, but 60.00 plus 39.99 fails.
                if (document.Payments.Any(x => x.Amount < 0) || Math.Abs(document.Payments.Sum(x => x.Amount) - total) > 0.005m)
                    throw new InvalidOperationException(LocalizationService.T("Сума виплат не дорівнює сумі повернення") + ": " + total.ToString("N2", CultureInfo.CurrentCulture));
                decimal debt = document.Payments.Where(x => x.PaymentType == "Debt").Sum(x => x.Amount);
                // The debt part needs a customer on the sale and may not exceed what is still
                // unpaid on this sale's own credit.
                if (debt > 0 && (!customer.HasValue || debt > debtLimit))
                    throw new InvalidOperationException(LocalizationService.T("Повернення в борг перевищує неоплачений борг цього чека."));
                decimal cash = document.Payments.Where(x => x.PaymentType == "Cash").Sum(x => x.Amount);
                // An open shift on the register is required only when cash is paid out, and its id
                // is kept for the cash movement.
                long? shift = cash > 0 ? CashRepository.RequireOpenShift(connection, tx, register) : (long?)null;
                // Cash on hand is the shift's opening balance plus all of its movements. For
                // example, opening 500.00 with +1200.00 and -300.00 gives 1400.00, which covers a
                // 1400.00 refund but not 1400.01.
                if (cash > 0 && Sql.Dec(Sql.Scalar(connection, tx, @"SELECT s.opening_balance+COALESCE((SELECT SUM(amount) FROM cash_movements m WHERE m.cash_shift_id=s.id),0) FROM cash_shifts s WHERE s.id=@id;", "@id", shift)) < cash)
                    throw new InvalidOperationException(LocalizationService.T("У касі недостатньо готівки для повернення."));

                // The batch snapshot is taken before any row of this return is written, and
                // ApplyReturn later receives this same snapshot.
                BatchSnapshot batches = BatchFlowRepository.BeforeReturn(connection, tx, document.Items);
                // One timestamp is shared by every row this posting writes.
                string now = Sql.Now();
                // The number starts empty because it is built from the row id, which is known only
                // after the insert; for example, id 42 becomes RET-000042.
                long id = Sql.Insert(connection, tx, @"INSERT INTO sale_returns(number,sale_id,warehouse_id,cash_register_id,cash_shift_id,customer_id,status,total_amount,created_by,created_at,posted_at)
VALUES('',@sale,@w,@r,@shift,@c,'Posted',@total,@u,@now,@now)", "@sale", document.SaleId, "@w", warehouse, "@r", register, "@shift", shift, "@c", customer, "@total", total, "@u", userId, "@now", now);
                string number = "RET-" + id.ToString("000000", CultureInfo.InvariantCulture);
                Sql.Execute(connection, tx, "UPDATE sale_returns SET number=@n WHERE id=@id;", "@n", number, "@id", id);
                foreach (SaleReturnItem item in document.Items)
                {
                    // The return line and its stock movement both use the unit cost recorded on
                    // the original sale line.
                    decimal cost = Sql.Dec(Sql.Scalar(connection, tx, "SELECT unit_cost FROM sale_items WHERE id=@i;", "@i", item.SaleItemId));
                    // The stored discount is the list value minus the refunded amount; for
                    // example, 1 unit at 40.00 refunded at 33.33 gives 6.67.
                    item.Id = Sql.Insert(connection, tx, @"INSERT INTO sale_return_items(return_id,sale_item_id,product_id,product_name,unit_name,quantity,unit_price,discount_amount,line_total,unit_cost)
VALUES(@ret,@item,@p,@name,@unit,@q,@price,@discount,@total,@cost)", "@ret", id, "@item", item.SaleItemId, "@p", item.ProductId, "@name", item.ProductName, "@unit", item.UnitName,
                        "@q", item.Quantity, "@price", item.UnitPrice, "@discount", decimal.Round(item.Quantity * item.UnitPrice - item.LineTotal, 2), "@total", item.LineTotal, "@cost", cost);
                    // Stock comes back as a positive 'Return' movement into the chosen warehouse,
                    // linked to the return id.
                    Sql.Execute(connection, tx, @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@p,@w,'Return',@q,@cost,'SaleReturn',@ret,@u,@now);", "@p", item.ProductId, "@w", warehouse, "@q", item.Quantity, "@cost", cost, "@ret", id, "@u", userId, "@now", now);
                    // This needs the item id assigned by the insert just above, so it runs after
                    // that insert.
                    PrroFiscalMarkPersistence.PersistReturnItem(connection, tx, item.Id, item);
                }
                // Zero-amount payments pass the checks above but are not stored.
                foreach (ReturnPayment payment in document.Payments.Where(x => x.Amount > 0))
                    Sql.Execute(connection, tx, "INSERT INTO sale_return_payments(return_id,payment_type,amount,created_at) VALUES(@ret,@type,@amount,@now);", "@ret", id, "@type", payment.PaymentType, "@amount", payment.Amount, "@now", now);
                // The cash leaves the shift as a negative movement that carries the return number.
                if (cash > 0) CashRepository.InsertMovement(connection, tx, shift.Value, register, "Return", -cash, "SaleReturn", id, number, userId, now);
                // The debt part is written as a negative customer debt transaction tied to the
                // original sale, with the return number as its comment.
                if (debt > 0)
                    Sql.Execute(connection, tx, @"INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,sale_id,payment_type,comment,user_id,created_at)
VALUES(@c,'SaleReturn',@amount,@sale,'Debt',@comment,@u,@now);", "@c", customer, "@amount", -debt, "@sale", document.SaleId, "@comment", number, "@u", userId, "@now", now);
                BatchFlowRepository.ApplyReturn(connection, tx, batches, document.Items, id, userId, now);
                LoyaltyProgramRepository.RecordReturn(connection, tx, document.SaleId, id, userId, now);
                // InvalidateReturn runs for the sale on every return; InvalidateAdjustments runs
                // only when part of the refund went to debt, the case where a customer is known to
                // be set.
                MiniT400DebtRepository.InvalidateReturn(connection, tx, document.SaleId);
                if (debt > 0) MiniT400DebtRepository.InvalidateAdjustments(connection, tx, customer.Value);
                // Receipt queuing happens only when its flag is set and runs inside the same
                // transaction, so a rolled-back posting queues nothing.
                if (enqueueFiscalReceipt) FiscalRepository.EnqueueSale(connection, tx, document.SaleId, id, now);
                if (enqueueMiniT400Receipt) MiniT400Repository.EnqueueReturn(connection, tx, id, document.SaleId, now);
                // Audit details hold the return number, the sale id and the total formatted with
                // the invariant culture.
                Sql.Execute(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,'SALE_RETURN_POSTED','SaleReturn',@id,@d,@now);",
                    "@u", userId, "@id", id, "@d", number + "; чек #" + document.SaleId + "; " + total.ToString("N2", CultureInfo.InvariantCulture), "@now", now);
                Infrastructure.Accounting.AccountingOutboxWriter.EnqueueSaleReturnPosted(connection, tx, id);
                // Everything above commits together. If any exception is thrown before this, the
                // transaction is disposed without Commit and no row of the return is kept.
                tx.Commit();
                // The document is filled only after a successful commit, which is what lets the Id
                // > 0 check at the start mean "already posted".
                document.Id = id;
                document.Number = number;
                document.Status = "Posted";
                document.TotalAmount = total;
                document.CustomerId = customer;
                return id;
            }
        }

        /// <summary>
        /// Returns null for an unknown id. Nullable warehouse, register and sale item ids read as
        /// 0, and nullable texts read as empty strings.
        /// </summary>
        public SaleReturn GetById(long id)
        {
            using (var connection = Database.OpenConnection())
            {
                SaleReturn document;
                using (var command = Sql.Command(connection, null, "SELECT id,number,sale_id,warehouse_id,cash_register_id,customer_id,status,total_amount FROM sale_returns WHERE id=@id;", "@id", id))
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    document = new SaleReturn { Id = reader.GetInt64(0), Number = reader.GetString(1), SaleId = reader.GetInt64(2), WarehouseId = reader.IsDBNull(3) ? 0 : reader.GetInt64(3),
                        CashRegisterId = reader.IsDBNull(4) ? 0 : reader.GetInt64(4), CustomerId = Sql.LongOrNull(reader, 5), Status = reader.GetString(6), TotalAmount = Sql.Dec(reader, 7) };
                }
                using (var command = Sql.Command(connection, null, "SELECT id,sale_item_id,product_id,product_name,unit_name,quantity,unit_price,discount_amount,line_total FROM sale_return_items WHERE return_id=@id ORDER BY id;", "@id", id))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        document.Items.Add(new SaleReturnItem { Id = reader.GetInt64(0), SaleItemId = reader.IsDBNull(1) ? 0 : reader.GetInt64(1), ProductId = reader.GetInt64(2), ProductName = Sql.Text(reader, 3),
                            UnitName = Sql.Text(reader, 4), Quantity = Sql.Dec(reader, 5), UnitPrice = Sql.Dec(reader, 6), DiscountAmount = Sql.Dec(reader, 7), LineTotal = Sql.Dec(reader, 8) });
                // Payments come back as stored, so zero-amount payments from the posting are
                // absent.
                using (var command = Sql.Command(connection, null, "SELECT payment_type,amount FROM sale_return_payments WHERE return_id=@id ORDER BY id;", "@id", id))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) document.Payments.Add(new ReturnPayment { PaymentType = reader.GetString(0), Amount = Sql.Dec(reader, 1) });
                return document;
            }
        }

        /// <summary>The money given back by today's posted returns.</summary>
        public decimal TodayReturns()
        {
            using (var connection = Database.OpenConnection())
                return Sql.Dec(Sql.Scalar(connection, null, "SELECT COALESCE(SUM(total_amount),0) FROM sale_returns WHERE status='Posted' AND created_at>=@from;", "@from", DateTime.Today));
        }
    }
}
