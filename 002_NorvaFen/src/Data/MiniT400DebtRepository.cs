/*
 * Tracks customer debt at kopeck precision and decides when a sale sold on credit may get its
 * deferred MINI T400 receipt. Outstanding rebuilds each customer's open credit lots from debt
 * transactions, applying recorded payment allocations exactly and spreading any unmapped
 * reductions across lots. Allocate writes a payment's split over those lots, then calls
 * PrepareIfFullyPaid for each touched sale. PrepareIfFullyPaid moves a deferred sale from Deferred
 * through Ready to Queued, or to NeedsManualFiscalization. It stores a hash of the sale's
 * fingerprint and its cash/card split, which ResolvedPayments later re-checks before the receipt's
 * payments are released. The static methods take the caller's connection and transaction, so all
 * their writes commit or roll back together.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class MiniT400DebtRepository
    {
        /// <summary>
        /// Converts a money amount to whole kopecks after accounting rounding, with the cast
        /// dropping any remaining fraction; if ToAccountingMoney returns 12.34, the result is 1234.
        /// Every stored or compared amount in this class goes through here, so equality checks are
        /// exact integer comparisons.
        /// </summary>
        internal static long Kopecks(decimal amount)
        {
            return (long)(PricingRules.ToAccountingMoney(amount) * 100m);
        }

        /// <summary>
        /// Reads a database value as decimal through its invariant-culture text, so amounts stored
        /// as TEXT, REAL or INTEGER parse the same way regardless of the machine's locale.
        /// </summary>
        private static decimal Money(object value)
        {
            return decimal.Parse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture);
        }

        private static SqliteCommand Query(
            SqliteConnection c,
            SqliteTransaction tx,
            string sql,
            params object[] values)
        {
            var command = c.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }

            return command;
        }

        /// <summary>
        /// Runs a scalar query, normally COUNT(*), and returns its result as a 64-bit integer.
        /// </summary>
        private static long Count(
            SqliteConnection c,
            SqliteTransaction tx,
            string sql,
            params object[] values)
        {
            using (var command = Query(c, tx, sql, values))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Opens its own connection and returns only the lots that still have a positive remaining
        /// balance. Any inconsistency Outstanding finds is thrown to the caller.
        /// </summary>
        public List<DebtPaymentAllocation> GetOutstanding(long customerId)
        {
            using (var c = Database.OpenConnection())
            {
                return Outstanding(c, null, customerId, 0)
                    .Where(x => x.Remaining > 0m)
                    .ToList();
            }
        }

        /// <summary>
        /// Lists each customer, once, who has at least one allocation row, found by joining the
        /// allocation to its payment transaction.
        /// </summary>
        internal static List<long> AllocatedCustomers()
        {
            var result = new List<long>();
            using (var c = Database.OpenConnection())
            using (var command = Query(c, null,
                "SELECT DISTINCT d.customer_id FROM debt_payment_allocations a " +
                "JOIN customer_debt_transactions d ON d.id=a.debt_payment_transaction_id"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(reader.GetInt64(0));
                }
            }

            return result;
        }

        /// <summary>
        /// Sums the remaining balance of open lots whose due date is strictly before today. Lots
        /// without a due date never count, and a lot due today is not yet overdue.
        /// </summary>
        internal static decimal Overdue(long customerId)
        {
            return new MiniT400DebtRepository().GetOutstanding(customerId)
                .Where(x => x.DueDate.HasValue && x.DueDate.Value.Date < DateTime.Today)
                .Sum(x => x.Remaining);
        }

        /// <summary>
        /// Removes pending receipts that never started printing, belong to sales with a positive
        /// Debt payment, and are not yet tracked as deferred. The audit insert runs first and
        /// repeats the update's WHERE clause. After the update, those rows are no longer Pending,
        /// so the reverse order would log nothing.
        /// </summary>
        internal static void DismissUnstartedLegacy(
            SqliteConnection c,
            SqliteTransaction tx,
            string now)
        {
            using (var audit = Query(c, tx, @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
SELECT NULL,'MINI_T400_LEGACY_DEBT_DEFERRED','Sale',sale_id,'Unstarted legacy debt removed from hardware queue; previous_error='||COALESCE(last_error,''),@p0
FROM mini_t400_receipts WHERE status='Pending' AND receipt_before IS NULL AND receipt_after IS NULL
AND EXISTS(SELECT 1 FROM payments p WHERE p.sale_id=mini_t400_receipts.sale_id AND p.payment_type='Debt' AND CAST(p.amount AS REAL)>0)
AND NOT EXISTS(SELECT 1 FROM mini_t400_deferred_debt_sales d WHERE d.sale_id=mini_t400_receipts.sale_id)", now))
            {
                audit.ExecuteNonQuery();
            }

            using (var command = Query(c, tx, @"UPDATE mini_t400_receipts SET status='Dismissed',updated_at=@p0 WHERE status='Pending' AND receipt_before IS NULL AND receipt_after IS NULL
AND EXISTS(SELECT 1 FROM payments p WHERE p.sale_id=mini_t400_receipts.sale_id AND p.payment_type='Debt' AND CAST(p.amount AS REAL)>0)
AND NOT EXISTS(SELECT 1 FROM mini_t400_deferred_debt_sales d WHERE d.sale_id=mini_t400_receipts.sale_id)", now))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses Outstanding with no excluded transaction. Only CreditSale lots carry SourceSaleId,
        /// so opening debts never add to this sum.
        /// </summary>
        internal static decimal RemainingForSale(
            SqliteConnection c,
            SqliteTransaction tx,
            long customerId,
            long saleId)
        {
            return Outstanding(c, tx, customerId, 0)
                .Where(x => x.SourceSaleId == saleId)
                .Sum(x => x.Remaining);
        }

        /// <summary>
        /// Any lot whose balance was reduced without a recorded allocation (a return or write-off)
        /// can no longer be matched to payments. Its deferred sale is sent to manual fiscalization
        /// instead of ever becoming Ready. Only rows still in Deferred are changed.
        /// </summary>
        internal static void InvalidateAdjustments(
            SqliteConnection c,
            SqliteTransaction tx,
            long customerId)
        {
            foreach (var sale in Outstanding(c, tx, customerId, 0)
                .Where(x => x.HasUnmappedReduction && x.SourceSaleId.HasValue))
            {
                using (var update = Query(c, tx, @"UPDATE mini_t400_deferred_debt_sales
SET status='NeedsManualFiscalization',last_error='Борг зменшено поверненням або списанням. Це не оплата.'
WHERE sale_id=@p0 AND status='Deferred'", sale.SourceSaleId))
                {
                    update.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs when a return is posted for a sale. It does nothing if the sale has no deferred row
        /// outside Done. It refuses while a receipt for the sale is Sending, because the printing
        /// outcome is not yet known.
        /// </summary>
        internal static void InvalidateReturn(
            SqliteConnection c,
            SqliteTransaction tx,
            long saleId)
        {
            if (Count(c, tx,
                "SELECT COUNT(*) FROM mini_t400_deferred_debt_sales WHERE sale_id=@p0 AND status<>'Done'",
                saleId) == 0L)
            {
                return;
            }

            if (Count(c, tx,
                "SELECT COUNT(*) FROM mini_t400_receipts WHERE sale_id=@p0 AND status='Sending'",
                saleId) > 0L)
            {
                throw new InvalidOperationException(
                    "Чек цього продажу зараз передається до MINI. Дочекайтеся результату перед поверненням.");
            }

            // Deferred, Ready and Queued rows all go to manual handling. This keeps a queued
            // receipt from being printed for the original, now-returned sale.
            using (var sale = Query(c, tx, @"UPDATE mini_t400_deferred_debt_sales
SET status='NeedsManualFiscalization',last_error='Для продажу проведено повернення; потрібна ручна звірка.'
WHERE sale_id=@p0 AND status IN ('Deferred','Ready','Queued')", saleId))
            {
                sale.ExecuteNonQuery();
            }

            using (var receipt = Query(c, tx, @"UPDATE mini_t400_receipts
SET status='NeedsReview',last_error='Для відкладеного продажу проведено повернення; потрібна ручна звірка.'
WHERE sale_id=@p0 AND status='Pending'", saleId))
            {
                receipt.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rebuilds the customer's credit lots by replaying debt transactions in id order. Positive
        /// amounts open lots, and negative amounts consume them. Because of the id order, a
        /// reduction can only draw from credits created before it. excludedPayment leaves one
        /// transaction out of the replay, so a payment being allocated does not already consume
        /// lots if its row is stored.
        /// </summary>
        private static List<DebtPaymentAllocation> Outstanding(
            SqliteConnection c,
            SqliteTransaction tx,
            long customerId,
            long excludedPayment)
        {
            // Maps each payment transaction id to its allocation rows as (credit transaction id,
            // kopecks), kept in allocation id order.
            var valid = new Dictionary<long, List<Tuple<long, long>>>();
            using (var allocations = Query(c, tx, @"SELECT a.debt_payment_transaction_id,a.credit_debt_transaction_id,a.amount_kopecks
FROM debt_payment_allocations a JOIN customer_debt_transactions d ON d.id=a.debt_payment_transaction_id
WHERE d.customer_id=@p0 ORDER BY a.id", customerId))
            using (var reader = allocations.ExecuteReader())
            {
                while (reader.Read())
                {
                    long payment = reader.GetInt64(0);
                    if (!valid.ContainsKey(payment))
                    {
                        valid[payment] = new List<Tuple<long, long>>();
                    }

                    valid[payment].Add(Tuple.Create(reader.GetInt64(1), reader.GetInt64(2)));
                }
            }

            var lots = new List<DebtPaymentAllocation>();
            using (var transactions = Query(c, tx, @"SELECT d.id,d.transaction_type,d.amount,d.sale_id,d.created_at,COALESCE(s.number,'Початковий / імпортований борг'),d.due_date
FROM customer_debt_transactions d LEFT JOIN sales s ON s.id=d.sale_id
WHERE d.customer_id=@p0 AND d.id<>@p1 ORDER BY d.id", customerId, excludedPayment))
            using (var reader = transactions.ExecuteReader())
            {
                while (reader.Read())
                {
                    long id = reader.GetInt64(0);
                    string type = reader.GetString(1);
                    // The sign of the amount decides the branch: positive opens a lot, zero is
                    // skipped, and negative is a reduction.
                    long amount = Kopecks(Money(reader.GetValue(2)));
                    long? saleId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3);
                    if (amount > 0L)
                    {
                        // Only a CreditSale with a sale id is linked to a sale. Any other positive
                        // transaction becomes a LegacyOpeningDebt lot with no SourceSaleId.
                        // CreatedAt is converted to local time, but DueDate is kept as parsed.
                        lots.Add(new DebtPaymentAllocation
                        {
                            CreditTransactionId = id,
                            SourceSaleId = type == "CreditSale" ? saleId : null,
                            Document = reader.GetString(5),
                            OriginalAmount = amount / 100m,
                            Remaining = amount / 100m,
                            CreatedAt = DateTime.Parse(
                                reader.GetString(4),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind).ToLocalTime(),
                            DueDate = reader.IsDBNull(6)
                                ? (DateTime?)null
                                : DateTime.Parse(
                                    reader.GetString(6),
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind),
                            Kind = type == "CreditSale" && saleId.HasValue
                                ? "CreditSale"
                                : "LegacyOpeningDebt"
                        });
                        continue;
                    }

                    if (amount >= 0L)
                    {
                        continue;
                    }

                    // A reduction with recorded allocations must match them exactly. The
                    // allocation kopecks must sum to the reduction's magnitude, and each must fit
                    // into the named lot's remaining balance; otherwise the history is treated as
                    // unreconcilable and an exception is thrown.
                    List<Tuple<long, long>> usage;
                    if (valid.TryGetValue(id, out usage))
                    {
                        if (usage.Sum(x => x.Item2) != -amount)
                        {
                            throw new InvalidOperationException("Сума розподілу боргу не відповідає платежу.");
                        }

                        foreach (var entry in usage)
                        {
                            var lot = lots.SingleOrDefault(x => x.CreditTransactionId == entry.Item1);
                            if (lot == null || Kopecks(lot.Remaining) < entry.Item2)
                            {
                                throw new InvalidOperationException("Історія розподілу боргу потребує звірки.");
                            }

                            lot.Remaining -= entry.Item2 / 100m;
                        }
                        continue;
                    }

                    // Without allocation rows, the reduction is spread over lots in order.
                    // Ordering by a bool descending puts lots from the same sale first when the
                    // reduction is a SaleReturn, and the stable sort keeps id order within each
                    // group. For example, lots of 100.00 and 50.00 with an unmapped -120.00 end at
                    // 0.00 and 30.00, and both are flagged HasUnmappedReduction.
                    long unexplained = -amount;
                    foreach (var lot in lots.OrderByDescending(
                        x => type == "SaleReturn" && saleId.HasValue && x.SourceSaleId == saleId))
                    {
                        long capacity = Kopecks(lot.Remaining);
                        long cover = Math.Min(capacity, unexplained);
                        // Lots that are already empty, or any lot once the reduction is fully
                        // covered, are skipped without being flagged.
                        if (cover <= 0L)
                        {
                            continue;
                        }

                        lot.Remaining -= cover / 100m;
                        lot.HasUnmappedReduction = true;
                        unexplained -= cover;
                    }

                    if (unexplained > 0L)
                    {
                        throw new InvalidOperationException(
                            "Історія боргу містить непокриті зменшення. Потрібна ручна звірка.");
                    }
                }
            }

            return lots;
        }

        /// <summary>
        /// Fills lots greedily in list order and sets Amount on every lot, including 0 on lots it
        /// does not reach. For example, 120.00 over lots of 100.00 and 50.00 gives 100.00 and
        /// 20.00. A negative amount, or one larger than the total remaining, is rejected before any
        /// lot is changed.
        /// </summary>
        public static void AutoAllocate(IList<DebtPaymentAllocation> lots, decimal amount)
        {
            long remaining = Kopecks(amount);
            if (remaining < 0L || remaining > lots.Sum(x => Kopecks(x.Remaining)))
            {
                throw new InvalidOperationException("Сума перевищує доступні борги для розподілу.");
            }

            foreach (var lot in lots)
            {
                long cover = Math.Max(0L, Math.Min(Kopecks(lot.Remaining), remaining));
                lot.Amount = cover / 100m;
                remaining -= cover;
            }

            // After the upfront check this remainder should be zero. It is checked again so a lot
            // set summing short can never produce a partial split.
            if (remaining != 0L)
            {
                throw new InvalidOperationException("Сума перевищує доступні борги для розподілу.");
            }
        }

        /// <summary>
        /// Writes the split of one debt payment over the customer's open lots and returns the sales
        /// that became fully paid and were queued for a receipt. If requested is null, the amount
        /// is auto-allocated over current lots in id order. Otherwise the caller's split is checked
        /// against freshly rebuilt lots.
        /// </summary>
        internal static List<long> Allocate(
            SqliteConnection c,
            SqliteTransaction tx,
            long customerId,
            long paymentId,
            decimal amount,
            string paymentType,
            IList<DebtPaymentAllocation> requested,
            long userId,
            string now)
        {
            var lots = Outstanding(c, tx, customerId, paymentId)
                .Where(x => x.Remaining > 0m)
                .ToList();
            if (requested == null)
            {
                AutoAllocate(lots, amount);
                requested = lots;
            }

            // Each requested amount must be non-negative and already at accounting precision, so
            // the kopeck conversion below loses nothing.
            if (requested.Any(x => x == null || x.Amount < 0m || x.Amount != PricingRules.ToAccountingMoney(x.Amount)))
            {
                throw new InvalidOperationException("Некоректні суми розподілу боргу.");
            }

            // Zero lines are dropped. The rest must name distinct lots and add up to exactly the
            // payment amount in kopecks.
            var selected = requested.Where(x => x.Amount > 0m).ToList();
            if (selected.GroupBy(x => x.CreditTransactionId).Any(g => g.Count() > 1)
                || selected.Sum(x => Kopecks(x.Amount)) != Kopecks(amount))
            {
                throw new InvalidOperationException(
                    "Сума розподілу має точно дорівнювати сумі погашення без дубльованих рядків.");
            }

            var changedSales = new HashSet<long>();
            foreach (var selection in selected)
            {
                var lot = lots.SingleOrDefault(x => x.CreditTransactionId == selection.CreditTransactionId);
                // Lots are rebuilt inside this transaction, so a split prepared against an older
                // balance is rejected if any line now exceeds the lot's remaining amount.
                if (lot == null || selection.Amount > lot.Remaining)
                {
                    throw new InvalidOperationException("Борг змінився. Оновіть розподіл перед оплатою.");
                }

                using (var insert = Query(c, tx,
                    @"INSERT INTO debt_payment_allocations
(debt_payment_transaction_id,credit_debt_transaction_id,source_sale_id,amount_kopecks,payment_type,allocation_kind,created_at)
VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                    paymentId, lot.CreditTransactionId, lot.SourceSaleId,
                    Kopecks(selection.Amount), paymentType, lot.Kind, now))
                {
                    insert.ExecuteNonQuery();
                }

                // The audit row is attached to the payment transaction, not to a sale. It records
                // the credit lot, the sale, kopecks and payment type.
                Audit(c, tx, userId, "DEBT_PAYMENT_ALLOCATED", paymentId,
                    "credit=" + lot.CreditTransactionId + "; sale=" + lot.SourceSaleId
                    + "; kopecks=" + Kopecks(selection.Amount) + "; type=" + paymentType,
                    now, "CustomerDebtTransaction");
                if (lot.SourceSaleId.HasValue)
                {
                    changedSales.Add(lot.SourceSaleId.Value);
                }
            }

            var readySales = new List<long>();
            // Adjustment invalidation runs before readiness checks. A sale whose lot had an
            // unmapped reduction therefore leaves Deferred, and PrepareIfFullyPaid ignores it.
            InvalidateAdjustments(c, tx, customerId);
            foreach (long saleId in changedSales)
            {
                if (PrepareIfFullyPaid(c, tx, saleId, userId, now))
                {
                    readySales.Add(saleId);
                }
            }

            return readySales;
        }

        /// <summary>
        /// True when the sale has at least one Debt payment with a positive amount.
        /// </summary>
        internal static bool HasDebt(
            SqliteConnection c,
            SqliteTransaction tx,
            long saleId)
        {
            return Count(c, tx,
                "SELECT COUNT(*) FROM payments WHERE sale_id=@p0 AND payment_type='Debt' AND CAST(amount AS REAL)>0",
                saleId) > 0L;
        }

        /// <summary>
        /// Records a credit sale as deferred instead of enqueuing a hardware receipt. It stores the
        /// debt, the sale total and a fingerprint of the sale as it stands now, which later
        /// readiness checks compare against. Fingerprint throws if the sale is not Posted, so
        /// nothing is inserted in that case.
        /// </summary>
        internal static void Defer(
            SqliteConnection c,
            SqliteTransaction tx,
            long saleId,
            decimal debt,
            decimal total,
            long userId,
            string now)
        {
            using (var insert = Query(c, tx,
                @"INSERT INTO mini_t400_deferred_debt_sales
(sale_id,original_debt_kopecks,total_kopecks,original_fingerprint,status,created_at)
VALUES(@p0,@p1,@p2,@p3,'Deferred',@p4)",
                saleId, Kopecks(debt), Kopecks(total), Fingerprint(c, tx, saleId), now))
            {
                insert.ExecuteNonQuery();
            }

            Audit(c, tx, userId, "MINI_T400_DEBT_SALE_DEFERRED", saleId,
                "No hardware enqueue; debt_kopecks=" + Kopecks(debt), now);
        }

        /// <summary>
        /// Returns true only when the sale moved to Queued. It returns false when the sale is not
        /// in Deferred, already has a receipt row, is not yet fully repaid, or was blocked and
        /// marked for manual fiscalization.
        /// </summary>
        private static bool PrepareIfFullyPaid(
            SqliteConnection c,
            SqliteTransaction tx,
            long saleId,
            long userId,
            string now)
        {
            long debt;
            long total;
            string fingerprint;
            using (var deferred = Query(c, tx,
                "SELECT original_debt_kopecks,total_kopecks,original_fingerprint FROM mini_t400_deferred_debt_sales WHERE sale_id=@p0 AND status='Deferred'",
                saleId))
            using (var reader = deferred.ExecuteReader())
            {
                if (!reader.Read())
                {
                    return false;
                }

                debt = reader.GetInt64(0);
                total = reader.GetInt64(1);
                fingerprint = reader.GetString(2);
            }

            if (Count(c, tx,
                "SELECT COUNT(*) FROM mini_t400_receipts WHERE sale_id=@p0",
                saleId) > 0L)
            {
                return false;
            }

            // Allocations of any type other than Cash or Card mark the sale unsafe even if their
            // amount is zero, while the sale's own payments below are flagged only when positive.
            long repaid = 0L;
            long cash = 0L;
            long card = 0L;
            bool unsafeMethod = false;
            using (var allocations = Query(c, tx,
                "SELECT payment_type,amount_kopecks FROM debt_payment_allocations WHERE source_sale_id=@p0",
                saleId))
            using (var reader = allocations.ExecuteReader())
            {
                while (reader.Read())
                {
                    long amount = reader.GetInt64(1);
                    repaid = checked(repaid + amount);
                    if (reader.GetString(0) == "Cash")
                    {
                        cash = checked(cash + amount);
                    }
                    else if (reader.GetString(0) == "Card")
                    {
                        card = checked(card + amount);
                    }
                    else
                    {
                        unsafeMethod = true;
                    }
                }
            }

            // Partial repayment leaves the sale in Deferred, so a later payment can complete it.
            if (repaid < debt)
            {
                return false;
            }

            // The sale's own non-debt payments are added to the repayments. Example: total
            // 1000.00, 300.00 paid in cash at sale time, 700.00 debt later repaid by card gives
            // cash 30000, card 70000, and their sum equals total_kopecks 100000.
            using (var payments = Query(c, tx,
                "SELECT payment_type,amount FROM payments WHERE sale_id=@p0 AND payment_type<>'Debt'",
                saleId))
            using (var reader = payments.ExecuteReader())
            {
                while (reader.Read())
                {
                    long amount = Kopecks(Money(reader.GetValue(1)));
                    string type = reader.GetString(0);
                    if (type == "Cash")
                    {
                        cash = checked(cash + amount);
                    }
                    else if (type == "Card")
                    {
                        card = checked(card + amount);
                    }
                    else if (amount > 0L)
                    {
                        unsafeMethod = true;
                    }
                }
            }

            // Overpayment (repaid above debt), a cash/card sum different from the total, or any
            // other method blocks the sale before the source checks run. ValidateSource returns
            // null when the sale is unchanged and has no return or other fiscal receipt.
            string blocked = repaid != debt || cash + card != total || unsafeMethod
                ? "Борг погашено, але сума або спосіб «Інше» не має безпечного еквівалента MINI."
                : ValidateSource(c, tx, saleId, fingerprint);
            if (blocked != null)
            {
                // This update has no status filter, but the row was just read in Deferred within
                // the same transaction.
                using (var mark = Query(c, tx,
                    "UPDATE mini_t400_deferred_debt_sales SET status='NeedsManualFiscalization',last_error=@p1 WHERE sale_id=@p0",
                    saleId, blocked))
                {
                    mark.ExecuteNonQuery();
                }
                return false;
            }

            // The hash ties the cash/card split to this sale and its fingerprint. ResolvedPayments
            // recomputes it with the same field order and separator, so both places must build the
            // string identically.
            string hash = Hash(saleId + "|" + fingerprint + "|" + cash + "|" + card);
            using (var ready = Query(c, tx,
                @"UPDATE mini_t400_deferred_debt_sales SET status='Ready',cash_kopecks=@p1,card_kopecks=@p2,payment_snapshot_hash=@p3,settled_at=@p4
WHERE sale_id=@p0 AND status='Deferred'",
                saleId, cash, card, hash, now))
            {
                // Exactly one row must move from Deferred to Ready; any other count throws and
                // lets the caller's transaction roll back.
                if (ready.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("Стан відкладеного чека змінився.");
                }
            }

            Audit(c, tx, userId, "MINI_T400_DEBT_SALE_READY", saleId,
                "cash=" + cash + "; card=" + card + "; snapshot=" + hash, now);
            // The receipt is enqueued before the status becomes Queued, all inside the caller's
            // transaction.
            MiniT400Repository.EnqueueSale(c, tx, saleId, now);
            using (var queued = Query(c, tx,
                "UPDATE mini_t400_deferred_debt_sales SET status='Queued' WHERE sale_id=@p0",
                saleId))
            {
                queued.ExecuteNonQuery();
            }

            Audit(c, tx, userId, "MINI_T400_DEFERRED_SALE_QUEUED", saleId,
                "Original sale only; no stock/cash movement", now);
            return true;
        }

        /// <summary>
        /// Returns the cash and card payments a deferred credit sale's receipt should carry. It
        /// requires a Ready or Queued row with a stored snapshot hash, then re-runs the source
        /// checks and the hash check. Any mismatch throws instead of returning payments. Both
        /// entries are always returned, even when one of them is zero.
        /// </summary>
        internal static List<Payment> ResolvedPayments(
            SqliteConnection c,
            SqliteTransaction tx,
            long saleId)
        {
            string fingerprint;
            string hash;
            long cash;
            long card;
            long total;
            using (var state = Query(c, tx,
                @"SELECT original_fingerprint,payment_snapshot_hash,cash_kopecks,card_kopecks,total_kopecks
FROM mini_t400_deferred_debt_sales WHERE sale_id=@p0 AND status IN ('Ready','Queued')",
                saleId))
            using (var reader = state.ExecuteReader())
            {
                if (!reader.Read() || reader.IsDBNull(1))
                {
                    throw new InvalidOperationException(
                        "Продаж у борг відкладено. Немає підтвердженого повного погашення з прив'язкою до цього продажу; апаратний чек не створюється.");
                }

                fingerprint = reader.GetString(0);
                hash = reader.GetString(1);
                cash = reader.GetInt64(2);
                card = reader.GetInt64(3);
                total = reader.GetInt64(4);
            }

            string block = ValidateSource(c, tx, saleId, fingerprint);
            if (block != null || cash < 0L || card < 0L || checked(cash + card) != total
                || hash != Hash(saleId + "|" + fingerprint + "|" + cash + "|" + card))
            {
                throw new InvalidOperationException(
                    block ?? "Пошкоджено незмінний знімок оплати MINI. Потрібна ручна звірка.");
            }

            return new List<Payment>
            {
                new Payment { PaymentType = "Cash", Amount = cash / 100m },
                new Payment { PaymentType = "Card", Amount = card / 100m }
            };
        }

        /// <summary>
        /// Opens its own connection and applies no transaction.
        /// </summary>
        public List<Payment> GetResolvedPayments(long saleId)
        {
            using (var c = Database.OpenConnection())
            {
                return ResolvedPayments(c, null, saleId);
            }
        }

        /// <summary>
        /// Sales without a Debt payment pass directly. For a credit sale, ResolvedPayments is
        /// called only for its exceptions, which reject the reset when no verified repayment
        /// snapshot exists.
        /// </summary>
        internal static void DemandCanResetToPending(long saleId)
        {
            using (var c = Database.OpenConnection())
            {
                if (HasDebt(c, null, saleId))
                {
                    ResolvedPayments(c, null, saleId);
                }
            }
        }

        /// <summary>
        /// Returns at most 20 notes, newest sale id first, for the customer's sales that need
        /// manual fiscalization. A missing error text is replaced by a generic message.
        /// </summary>
        public List<string> GetManualNotes(long customerId)
        {
            var list = new List<string>();
            using (var c = Database.OpenConnection())
            using (var command = Query(c, null, @"SELECT s.number,d.last_error FROM mini_t400_deferred_debt_sales d
JOIN sales s ON s.id=d.sale_id WHERE s.customer_id=@p0 AND d.status='NeedsManualFiscalization' ORDER BY d.sale_id DESC LIMIT 20", customerId))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(reader.GetString(0) + ": " + (reader.IsDBNull(1) ? "Потрібна ручна звірка." : reader.GetString(1)));
                }
            }

            return list;
        }

        /// <summary>
        /// Returns null when the sale may be fiscalized automatically, otherwise the blocking
        /// message. The checks run in order: posted return, an existing fiscal receipt from another
        /// provider, then a fingerprint change.
        /// </summary>
        private static string ValidateSource(
            SqliteConnection c,
            SqliteTransaction tx,
            long saleId,
            string fingerprint)
        {
            if (Count(c, tx, "SELECT COUNT(*) FROM sale_returns WHERE sale_id=@p0 AND status='Posted'", saleId) > 0L)
            {
                return "Для продажу є повернення. Автоматичний початковий чек заблоковано; потрібна ручна звірка.";
            }

            if (Count(c, tx, "SELECT COUNT(*) FROM fiscal_receipts WHERE sale_id=@p0", saleId) > 0L)
            {
                return "Продаж уже має запис іншого фіскального провайдера. MINI не створюватиме другий чек.";
            }

            return Fingerprint(c, tx, saleId) == fingerprint
                ? null
                : "Початковий продаж змінено. Автоматичний чек заблоковано.";
        }

        /// <summary>
        /// Builds a text of the sale total in kopecks, then each item's five fields in id order,
        /// then each payment as type:kopecks in id order, and hashes it. Any edit to the sale, its
        /// items or its payments changes the result. Fingerprint throws if the sale is missing or
        /// not Posted.
        /// </summary>
        private static string Fingerprint(
            SqliteConnection c,
            SqliteTransaction tx,
            long saleId)
        {
            var text = new StringBuilder();
            using (var sale = Query(c, tx,
                "SELECT total_amount,status FROM sales WHERE id=@p0", saleId))
            using (var r = sale.ExecuteReader())
            {
                if (!r.Read() || r.GetString(1) != "Posted")
                {
                    throw new InvalidOperationException("Початковий продаж не проведено.");
                }

                text.Append(Kopecks(Money(r.GetValue(0))));
            }

            using (var items = Query(c, tx,
                "SELECT product_id,quantity,unit_price,discount_amount,line_total FROM sale_items WHERE sale_id=@p0 ORDER BY id",
                saleId))
            using (var r = items.ExecuteReader())
            {
                while (r.Read())
                {
                    for (int i = 0; i < 5; i++)
                    {
                        text.Append('|').Append(Money(r.GetValue(i)).ToString("G29", CultureInfo.InvariantCulture));
                    }
                }
            }

            using (var payments = Query(c, tx,
                "SELECT payment_type,amount FROM payments WHERE sale_id=@p0 ORDER BY id", saleId))
            using (var r = payments.ExecuteReader())
            {
                while (r.Read())
                {
                    text.Append('|').Append(r.GetString(0)).Append(':').Append(Kopecks(Money(r.GetValue(1))));
                }
            }

            return Hash(text.ToString());
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, written as 64 uppercase hex characters without separators.
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
            }
        }

        private static void Audit(
            SqliteConnection c,
            SqliteTransaction tx,
            long userId,
            string action,
            long entityId,
            string details,
            string now,
            string entityType = "Sale")
        {
            using (var command = Query(c, tx,
                "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@p0,@p1,@p5,@p2,@p3,@p4)",
                userId, action, entityId, details, now, entityType))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
