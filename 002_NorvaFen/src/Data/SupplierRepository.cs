/*
 * Keeps supplier records and settles what is owed to them. Read loads suppliers for a WHERE
 * fragment and, for each one, totals posted purchase sessions and payments, rounding every amount
 * to accounting money; this gives Debt and, through Credit, any overpayment. AddPayment checks the
 * debt inside a write transaction and passes the insert to InsertPayment, which other callers can
 * run inside their own transaction. A cash payment also writes a negative cash movement on the
 * register's open shift, and the payment and movement rows are linked to each other.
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
    /// Suppliers and what the shop owes them: each posted purchase session counts in whole
    /// kopecks, less the payments made; paying more than the debt (an advance) is refused.
    /// </summary>
    public sealed class SupplierRepository
    {
        public List<Supplier> GetAll(bool includeInactive)
        {
            // An empty fragment also returns inactive suppliers; results are ordered by name,
            // ignoring case.
            using (var connection = Database.OpenConnection())
                return Read(connection, null, includeInactive ? string.Empty : "WHERE s.is_active=1", null);
        }

        public Supplier GetById(long id)
        {
            using (var connection = Database.OpenConnection())
                return Read(connection, null, "WHERE s.id=@id", id).FirstOrDefault();
        }

        /// <summary>
        /// Id 0 inserts and stores the new id back on the object, while any other id updates; an
        /// update that touches no row is reported as not found. The name is trimmed and must not be
        /// empty.
        /// </summary>
        public long Save(Supplier supplier, long userId)
        {
            if (supplier == null) throw new ArgumentNullException(nameof(supplier));
            string name = (supplier.Name ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть назву постачальника."));
            using (var connection = Database.OpenConnection())
            {
                if (supplier.Id == 0)
                    supplier.Id = Sql.Insert(connection, null, "INSERT INTO suppliers(name,tax_id,phone,comment,is_active,created_at) VALUES(@name,@tax,@phone,@comment,@active,@now)",
                        "@name", name, "@tax", supplier.TaxId, "@phone", supplier.Phone, "@comment", supplier.Comment, "@active", supplier.IsActive, "@now", Sql.Now());
                else if (Sql.Execute(connection, null, "UPDATE suppliers SET name=@name,tax_id=@tax,phone=@phone,comment=@comment,is_active=@active WHERE id=@id;",
                    "@name", name, "@tax", supplier.TaxId, "@phone", supplier.Phone, "@comment", supplier.Comment, "@active", supplier.IsActive, "@id", supplier.Id) != 1)
                    throw new InvalidOperationException(LocalizationService.T("Постачальника не знайдено."));
                return supplier.Id;
            }
        }

        /// <summary>Pays off supplier debt; cash leaves the open shift of the register.</summary>
        public long AddPayment(long supplierId, decimal amount, string paymentMethod, string comment, long userId = 1, long cashRegisterId = 1)
        {
            // The amount is rounded to accounting money before the checks, so an input that rounds
            // to zero is refused.
            amount = PricingRules.ToAccountingMoney(amount);
            if (amount <= 0) throw new InvalidOperationException(LocalizationService.T("Сума оплати має бути більшою за нуль."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Debt is computed in the same transaction that inserts the payment. Paying
                // exactly the debt is allowed, and anything above it is refused.
                Supplier supplier = Read(connection, tx, "WHERE s.id=@id", supplierId).FirstOrDefault()
                    ?? throw new InvalidOperationException(LocalizationService.T("Постачальника не знайдено."));
                if (amount > supplier.Debt)
                    throw new InvalidOperationException(LocalizationService.T("Сума оплати більша за борг постачальнику; аванс не передбачено."));
                long id = InsertPayment(connection, tx, supplierId, null, amount, paymentMethod, comment, userId, cashRegisterId);
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Any method other than Cash, compared case-insensitively, writes no cash movement, and a
        /// null method is stored as Other.
        /// </summary>
        internal static long InsertPayment(SqliteConnection connection, SqliteTransaction tx, long supplierId, long? sessionId, decimal amount, string paymentMethod, string comment, long userId, long cashRegisterId)
        {
            string now = Sql.Now();
            long? movement = null;
            if (string.Equals(paymentMethod, "Cash", StringComparison.OrdinalIgnoreCase))
            {
                // Cash needs an open shift on the register. The movement is negative because money
                // leaves the drawer; its id is taken with last_insert_rowid and the supplier is
                // then attached to it.
                long shift = CashRepository.RequireOpenShift(connection, tx, cashRegisterId);
                CashRepository.InsertMovement(connection, tx, shift, cashRegisterId, "SupplierPayment", -amount, "SupplierPayment", null, comment, userId, now);
                movement = Convert.ToInt64(Sql.Scalar(connection, tx, "SELECT last_insert_rowid();"));
                Sql.Execute(connection, tx, "UPDATE cash_movements SET supplier_id=@s WHERE id=@id;", "@s", supplierId, "@id", movement);
            }
            long id = Sql.Insert(connection, tx, @"INSERT INTO supplier_payments(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at)
VALUES(@s,@session,@amount,@method,@movement,@comment,@user,@now)", "@s", supplierId, "@session", sessionId, "@amount", amount, "@method", paymentMethod ?? "Other",
                "@movement", movement, "@comment", comment, "@user", userId, "@now", now);
            // The movement can point at the payment only after the payment row exists, so its
            // reference is set last. The accounting outbox entry is queued in the same
            // transaction.
            if (movement.HasValue) Sql.Execute(connection, tx, "UPDATE cash_movements SET reference_id=@p WHERE id=@id;", "@p", id, "@id", movement);
            Infrastructure.Accounting.AccountingOutboxWriter.EnqueueSupplierPaymentPosted(connection, tx, id);
            return id;
        }

        /// <summary>What the supplier has been paid beyond its posted sessions.</summary>
        internal static decimal Credit(SqliteConnection connection, SqliteTransaction tx, long supplierId)
        {
            // Overpayment floors at zero: 1200.00 paid against 1000.00 of posted sessions gives
            // 200.00, and a missing supplier gives 0.
            Supplier supplier = Read(connection, tx, "WHERE s.id=@id", supplierId).FirstOrDefault();
            return supplier == null ? 0m : Math.Max(0m, supplier.PaidAmount - supplier.TotalPurchases);
        }

        private static List<Supplier> Read(SqliteConnection connection, SqliteTransaction tx, string where, long? id)
        {
            var result = new List<Supplier>();
            // The caller's fragment is concatenated into the query, and @id is always bound, as
            // null when the fragment does not use it.
            using (var command = Sql.Command(connection, tx, "SELECT s.id,s.name,s.tax_id,s.phone,s.comment,s.is_active FROM suppliers s " + where + " ORDER BY s.name COLLATE NOCASE;", "@id", id))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new Supplier { Id = reader.GetInt64(0), Name = reader.GetString(1), TaxId = Sql.Text(reader, 2), Phone = Sql.Text(reader, 3), Comment = Sql.Text(reader, 4), IsActive = reader.GetInt64(5) == 1 });
            foreach (Supplier supplier in result)
            {
                // Only Posted sessions of purchases from this supplier count, and each amount is
                // rounded before it is added.
                using (var command = Sql.Command(connection, tx, "SELECT s.total_cost FROM purchase_sessions s JOIN purchases p ON p.id=s.purchase_id WHERE p.supplier_id=@id AND s.status='Posted';", "@id", supplier.Id))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) supplier.TotalPurchases += PricingRules.ToAccountingMoney(Sql.Dec(reader, 0));
                using (var command = Sql.Command(connection, tx, "SELECT amount FROM supplier_payments WHERE supplier_id=@id;", "@id", supplier.Id))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) supplier.PaidAmount += PricingRules.ToAccountingMoney(Sql.Dec(reader, 0));
                // Debt floors at zero, so an overpaid supplier shows no debt and the excess
                // appears only through Credit.
                supplier.Debt = Math.Max(0m, supplier.TotalPurchases - supplier.PaidAmount);
            }
            return result;
        }
    }
}
