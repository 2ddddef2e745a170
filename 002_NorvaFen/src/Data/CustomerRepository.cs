/*
 * Manages customers and a debt ledger whose signed rows sum to the current debt: positive rows
 * raise it, and payments and write-offs are inserted as negative rows. A payment is checked
 * against the summed debt inside a write transaction, then recorded, mirrored as a cash movement
 * when paid in cash, allocated to credit lots by MiniT400DebtRepository and queued to the
 * accounting outbox before one commit. Listing and search load rows through one query ordered by
 * name and then filter them in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Customers and their debt ledger: credit sales add to it, payments, returns and write-offs
    /// take from it (negative rows). A payment is split over the open credit lots, which may
    /// release the MINI-T400 receipts of sales now fully paid.
    /// </summary>
    public sealed class CustomerRepository
    {
        /// <summary>
        /// The last column sums all of the customer's debt rows, so CurrentDebt is read live from
        /// the ledger on each read.
        /// </summary>
        private const string SelectCustomer = "SELECT c.id,c.name,c.phone,c.email,c.credit_allowed,c.credit_limit,c.is_active,COALESCE((SELECT SUM(d.amount) FROM customer_debt_transactions d WHERE d.customer_id=c.id),0) FROM customers c ";

        public long Save(Customer customer, long userId)
        {
            if (customer == null) throw new ArgumentNullException(nameof(customer));
            string name = (customer.Name ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть ім'я покупця."));
            if (customer.CreditLimit < 0) throw new InvalidOperationException(LocalizationService.T("Кредитний ліміт не може бути від'ємним."));
            using (var connection = Database.OpenConnection())
            {
                object[] values = { "@id", customer.Id, "@name", name, "@phone", customer.Phone, "@email", customer.Email, "@credit", customer.CreditAllowed, "@limit", customer.CreditLimit, "@active", customer.IsActive, "@now", Sql.Now() };
                // Id 0 means a new customer; otherwise the update must touch exactly one
                // non-deleted row, or the customer counts as not found.
                if (customer.Id == 0)
                    customer.Id = Sql.Insert(connection, null, "INSERT INTO customers(name,phone,email,credit_allowed,credit_limit,is_active,is_deleted,created_at) VALUES(@name,@phone,@email,@credit,@limit,@active,0,@now)", values);
                else if (Sql.Execute(connection, null, "UPDATE customers SET name=@name,phone=@phone,email=@email,credit_allowed=@credit,credit_limit=@limit,is_active=@active WHERE id=@id AND is_deleted=0;", values) != 1)
                    throw new InvalidOperationException(LocalizationService.T("Покупця не знайдено."));
                return customer.Id;
            }
        }

        public Customer GetById(long id) => Read("WHERE c.id=@id AND c.is_deleted=0", id).FirstOrDefault();

        public List<Customer> GetAll(bool includeInactive) => Read(includeInactive ? "WHERE c.is_deleted=0" : "WHERE c.is_deleted=0 AND c.is_active=1", null);

        /// <summary>Name, phone or e-mail contains the text in any letter case; optionally only debtors, or customers with debt rows in a period.</summary>
        public List<Customer> Search(string query, bool debtorsOnly, int limit, DateTime? from = null, DateTime? to = null)
        {
            // The period filter keeps customers with at least one debt row created from 'from' up
            // to but not including 'to'; a null end leaves that side open.
            IEnumerable<Customer> rows = Read("WHERE c.is_deleted=0" + (from.HasValue || to.HasValue
                ? " AND EXISTS(SELECT 1 FROM customer_debt_transactions d WHERE d.customer_id=c.id AND (@from IS NULL OR d.created_at>=@from) AND (@to IS NULL OR d.created_at<@to))" : string.Empty), null, from, to);
            // Debtor and text filters run in memory after the query; a negative limit yields an
            // empty list.
            return rows.Where(x => (!debtorsOnly || x.CurrentDebt > 0) && Matches(x, query)).Take(Math.Max(0, limit)).ToList();
        }

        public List<Customer> SearchForPicker(string query, bool debtorsOnly, bool activeOnly, int limit)
        {
            // The active filter runs before the limit, so inactive matches do not take places in
            // the picker.
            return Search(query, debtorsOnly, int.MaxValue).Where(x => !activeOnly || x.IsActive).Take(Math.Max(0, limit)).ToList();
        }

        private static bool Matches(Customer customer, string query)
        {
            // Besides the case-insensitive text match, a query with at least three digits is
            // matched against phone digits: "067 12" becomes "06712" and finds a phone stored as
            // "+38 (067) 123".
            return string.IsNullOrWhiteSpace(query) || SearchTextMatcher.NormalizedContains(customer.Name + " " + customer.Phone + " " + customer.Email, query.Trim())
                || (Digits(query).Length >= 3 && Digits(customer.Phone).Contains(Digits(query)));
        }

        private static string Digits(string text) => new string((text ?? string.Empty).Where(char.IsDigit).ToArray());

        public decimal GetDebt(long customerId)
        {
            using (var connection = Database.OpenConnection())
                return Sql.Dec(Sql.Scalar(connection, null, "SELECT COALESCE(SUM(amount),0) FROM customer_debt_transactions WHERE customer_id=@c;", "@c", customerId));
        }

        public List<long> RecordDebtPayment(long customerId, decimal amount, string paymentType, string comment, long userId) =>
            RecordDebtPaymentAllocated(customerId, amount, paymentType, comment, userId, null);

        /// <summary>Records a payment of debt, split over the lots given or oldest first; returns the sales whose receipts it released.</summary>
        public List<long> RecordDebtPaymentAllocated(long customerId, decimal amount, string paymentType, string comment, long userId, IList<DebtPaymentAllocation> allocation)
        {
            // The amount is normalised first, so the debt check, the ledger row, the cash movement
            // and the allocation all use the same figure.
            amount = PricingRules.ToAccountingMoney(amount);
            if (amount <= 0) throw new InvalidOperationException(LocalizationService.T("Сума оплати має бути більшою за нуль."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                decimal debt = Sql.Dec(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(amount),0) FROM customer_debt_transactions WHERE customer_id=@c;", "@c", customerId));
                // Paying more than the summed debt is refused: with 100 owed, 120 fails and 100
                // clears the debt.
                if (amount > debt) throw new InvalidOperationException(LocalizationService.T("Сума оплати більша за борг покупця."));
                string now = Sql.Now();
                // The payment row is negative, which lowers the sum that the debt queries read.
                long payment = Sql.Insert(connection, tx, "INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,payment_type,comment,user_id,created_at) VALUES(@c,'DebtPayment',@amount,@type,@comment,@u,@now)",
                    "@c", customerId, "@amount", -amount, "@type", paymentType, "@comment", comment, "@u", userId, "@now", now);
                // Cash payments also enter register 1's open shift as a positive DebtPayment
                // movement; if that register has no open shift, the whole payment is refused.
                if (string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase))
                {
                    long shift = CashRepository.RequireOpenShift(connection, tx, 1);
                    CashRepository.InsertMovement(connection, tx, shift, 1, "DebtPayment", amount, "CustomerDebtTransaction", payment, comment, userId, now);
                }
                // Allocation and the outbox entry share the transaction, so a failure in either
                // leaves no payment and no cash movement behind.
                List<long> ready = MiniT400DebtRepository.Allocate(connection, tx, customerId, payment, amount, paymentType, allocation, userId, now);
                Infrastructure.Accounting.AccountingOutboxWriter.EnqueueCustomerDebtPaymentPosted(connection, tx, payment);
                tx.Commit();
                return ready;
            }
        }

        /// <summary>Records a payment against one debt sale (its credit lot); returns the sales whose receipts it released.</summary>
        public List<long> RecordDebtSalePayment(long customerId, long creditTransactionId, decimal amount, string paymentType, string comment, long userId) =>
            RecordDebtPaymentAllocated(customerId, amount, paymentType, comment, userId, new List<DebtPaymentAllocation> { new DebtPaymentAllocation { CreditTransactionId = creditTransactionId, Amount = PricingRules.ToAccountingMoney(amount) } });

        /// <summary>Writes debt off without money: it is no payment, so deferred receipts of those sales need manual fiscalization.</summary>
        public void WriteOffDebt(long customerId, decimal amount, string comment, long userId)
        {
            // Unlike a payment, a write-off needs a reason, makes no cash movement and allocates
            // no lots; the check against the summed debt is the same.
            amount = PricingRules.ToAccountingMoney(amount);
            if (amount <= 0) throw new InvalidOperationException(LocalizationService.T("Сума списання має бути більшою за нуль."));
            if (string.IsNullOrWhiteSpace(comment)) throw new InvalidOperationException(LocalizationService.T("Вкажіть причину списання боргу."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                if (amount > Sql.Dec(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(amount),0) FROM customer_debt_transactions WHERE customer_id=@c;", "@c", customerId)))
                    throw new InvalidOperationException(LocalizationService.T("Сума списання більша за борг покупця."));
                Sql.Execute(connection, tx, "INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,payment_type,comment,user_id,created_at) VALUES(@c,'DebtWriteOff',@amount,'WriteOff',@comment,@u,@now);",
                    "@c", customerId, "@amount", -amount, "@comment", comment, "@u", userId, "@now", Sql.Now());
                // Runs after the negative row is inserted, in the same transaction.
                MiniT400DebtRepository.InvalidateAdjustments(connection, tx, customerId);
                tx.Commit();
            }
        }

        private static List<Customer> Read(string where, long? id, DateTime? from = null, DateTime? to = null)
        {
            var result = new List<Customer>();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, SelectCustomer + where + " ORDER BY c.name COLLATE NOCASE;", "@id", id, "@from", from?.ToUniversalTime(), "@to", to?.ToUniversalTime()))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new Customer { Id = reader.GetInt64(0), Name = reader.GetString(1), Phone = Sql.Text(reader, 2), Email = Sql.Text(reader, 3), CreditAllowed = reader.GetInt64(4) == 1,
                        CreditLimit = Sql.Dec(reader, 5), IsActive = reader.GetInt64(6) == 1, CurrentDebt = Sql.Dec(reader, 7) });
            return result;
        }
    }
}
