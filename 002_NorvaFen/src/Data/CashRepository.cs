/*
 * Keeps a register's cash shifts and their signed movements in SQLite: a shift is opened,
 * movements are added while it is open, and closing stores the expected figure, the counted figure
 * and their difference. The expected balance is read live as the open shift's opening balance plus
 * the sum of its movement amounts, so cash-outs are stored negative. Each write runs in its own
 * write transaction, and the static helpers let other repositories add a movement inside their
 * transaction. Most lookups take the newest open shift of the register.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Cash shifts and cash movements of a register. The expected balance of an open shift is its
    /// opening balance plus the signed sum of its movements.
    /// </summary>
    public sealed class CashRepository
    {
        /// <summary>
        /// ReadShift reads these columns by position, so their order must stay as it is.
        /// </summary>
        private const string SelectShift = "SELECT id,cash_register_id,status,opening_balance,expected_closing_balance,actual_closing_balance,difference,opened_at,closed_at FROM cash_shifts ";

        public CashShift GetOpenShift(long cashRegisterId)
        {
            using (var connection = Database.OpenConnection())
                return ReadShift(connection, null, "WHERE cash_register_id=@r AND status='Open' ORDER BY id DESC LIMIT 1;", cashRegisterId);
        }

        /// <summary>
        /// Runs inside a caller's transaction. When the register has no open shift it throws, so
        /// the caller's transaction never reaches its commit.
        /// </summary>
        public static long RequireOpenShift(SqliteConnection connection, SqliteTransaction tx, long cashRegisterId)
        {
            object id = Sql.Scalar(connection, tx, "SELECT id FROM cash_shifts WHERE cash_register_id=@r AND status='Open' ORDER BY id DESC LIMIT 1;", "@r", cashRegisterId);
            if (id == null) throw new InvalidOperationException(LocalizationService.T("Касова зміна не відкрита. Відкрийте зміну перед операцією з готівкою."));
            return Convert.ToInt64(id);
        }

        /// <summary>
        /// Stores the amount with the sign it is given, and the expected balance adds it as is, so
        /// money leaving the drawer must arrive negative.
        /// </summary>
        public static void InsertMovement(SqliteConnection connection, SqliteTransaction tx, long shiftId, long cashRegisterId, string movementType, decimal amount,
            string referenceType, long? referenceId, string comment, long userId, string createdAt)
        {
            Sql.Execute(connection, tx, @"INSERT INTO cash_movements(cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,created_by,created_at)
VALUES(@shift,@register,@type,@amount,@refType,@refId,@comment,@user,@at);", "@shift", shiftId, "@register", cashRegisterId, "@type", movementType, "@amount", amount,
                "@refType", referenceType, "@refId", referenceId, "@comment", comment, "@user", userId, "@at", createdAt);
        }

        public long OpenShift(long cashRegisterId, decimal openingBalance, long userId)
        {
            if (openingBalance < 0) throw new InvalidOperationException(LocalizationService.T("Залишок на початок зміни не може бути від'ємним."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The check and the insert share one write transaction, so a second open shift for
                // the same register is refused.
                if (Sql.Scalar(connection, tx, "SELECT id FROM cash_shifts WHERE cash_register_id=@r AND status='Open';", "@r", cashRegisterId) != null)
                    throw new InvalidOperationException(LocalizationService.T("Касова зміна вже відкрита."));
                long id = Sql.Insert(connection, tx, "INSERT INTO cash_shifts(cash_register_id,status,opening_balance,opened_by,opened_at) VALUES(@r,'Open',@balance,@user,@now)",
                    "@r", cashRegisterId, "@balance", openingBalance, "@user", userId, "@now", Sql.Now());
                tx.Commit();
                return id;
            }
        }

        public decimal GetExpectedBalance(long cashRegisterId)
        {
            using (var connection = Database.OpenConnection())
                return ExpectedBalance(connection, null, cashRegisterId);
        }

        /// <summary>
        /// Example: opening 500 with movements +200 and -150 gives 550. The subquery yields 0 for a
        /// shift with no movements, and the method returns 0 when the register has no open shift.
        /// </summary>
        private static decimal ExpectedBalance(SqliteConnection connection, SqliteTransaction tx, long cashRegisterId)
        {
            using (var command = Sql.Command(connection, tx, @"SELECT s.opening_balance,(SELECT COALESCE(SUM(m.amount),0) FROM cash_movements m WHERE m.cash_shift_id=s.id)
FROM cash_shifts s WHERE s.cash_register_id=@r AND s.status='Open' ORDER BY s.id DESC LIMIT 1;", "@r", cashRegisterId))
            using (var reader = command.ExecuteReader())
                return reader.Read() ? Sql.Dec(reader, 0) + Sql.Dec(reader, 1) : 0m;
        }

        /// <summary>The open shift's expected cash, or what was counted when the last shift closed.</summary>
        public decimal GetCurrentCashBalance(long cashRegisterId)
        {
            // The two calls open separate connections. Without an open shift, the result falls
            // back to the counted cash of the newest closed shift.
            return GetOpenShift(cashRegisterId) != null ? GetExpectedBalance(cashRegisterId) : GetSuggestedOpeningBalance(cashRegisterId);
        }

        public decimal GetSuggestedOpeningBalance(long cashRegisterId)
        {
            using (var connection = Database.OpenConnection())
                return Sql.Dec(Sql.Scalar(connection, null, "SELECT actual_closing_balance FROM cash_shifts WHERE cash_register_id=@r AND status='Closed' ORDER BY id DESC LIMIT 1;", "@r", cashRegisterId));
        }

        public void AddCashIn(long cashRegisterId, decimal amount, string comment, long userId) => AddManual(cashRegisterId, "CashIn", amount, comment, userId);

        /// <summary>
        /// The amount is negated here, so AddManual sees the sign the drawer will record.
        /// </summary>
        public void AddCashOut(long cashRegisterId, decimal amount, string comment, long userId) => AddManual(cashRegisterId, "CashOut", -amount, comment, userId);

        private static void AddManual(long cashRegisterId, string type, decimal signedAmount, string comment, long userId)
        {
            if (signedAmount == 0) throw new InvalidOperationException(LocalizationService.T("Сума має бути більшою за нуль."));
            // The sign must agree with the type: a cash-out called with -20 arrives as +20 of type
            // CashOut and is refused, as zero is just above.
            if ((type == "CashIn") != (signedAmount > 0)) throw new InvalidOperationException(LocalizationService.T("Сума має бути більшою за нуль."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                long shift = RequireOpenShift(connection, tx, cashRegisterId);
                // Only outgoing cash is checked: with 100 expected, a cash-out of 150 would leave
                // -50, so it is refused before anything is written.
                if (signedAmount < 0 && ExpectedBalance(connection, tx, cashRegisterId) + signedAmount < 0)
                    throw new InvalidOperationException(LocalizationService.T("У касі недостатньо готівки."));
                InsertMovement(connection, tx, shift, cashRegisterId, type, signedAmount, null, null, comment, userId, Sql.Now());
                // InsertMovement returns no id, so the new row's id is read on the same connection
                // right after the insert.
                long movement = Convert.ToInt64(Sql.Scalar(connection, tx, "SELECT last_insert_rowid();"));
                // The integrity call and the outbox entry run in the same transaction as the
                // insert, so the movement and its posting event commit together or not at all.
                TransactionIntegrity.EnsureCashMovement(connection, tx, movement, shift, cashRegisterId, type, signedAmount, null);
                Infrastructure.Accounting.AccountingOutboxWriter.EnqueueCashMovementPosted(connection, tx, movement);
                tx.Commit();
            }
        }

        /// <summary>Corrects a hand-entered cash-in or cash-out of the open shift; movements of documents stay as they are.</summary>
        public void UpdateManualMovement(long movementId, decimal amount, string comment, long userId)
        {
            if (amount <= 0) throw new InvalidOperationException(LocalizationService.T("Сума має бути більшою за нуль."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                string type;
                using (var command = Sql.Command(connection, tx, @"SELECT m.movement_type,m.reference_type,s.status FROM cash_movements m JOIN cash_shifts s ON s.id=m.cash_shift_id WHERE m.id=@id;", "@id", movementId))
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException(LocalizationService.T("Операцію не знайдено."));
                    type = reader.GetString(0);
                    // A row with a reference belongs to a document, and any type other than CashIn
                    // or CashOut is refused, as is a movement of a shift that is no longer Open.
                    if (!reader.IsDBNull(1) || (type != "CashIn" && type != "CashOut"))
                        throw new InvalidOperationException(LocalizationService.T("Операцію документа не можна змінити вручну."));
                    if (reader.GetString(2) != "Open") throw new InvalidOperationException(LocalizationService.T("Зміну вже закрито."));
                }
                // The stored sign is rebuilt from the type, so a CashOut corrected to 30 is saved
                // as -30.
                Sql.Execute(connection, tx, "UPDATE cash_movements SET amount=@amount,comment=@comment WHERE id=@id;", "@amount", type == "CashIn" ? amount : -amount, "@comment", comment, "@id", movementId);
                tx.Commit();
            }
        }

        /// <summary>
        /// Closes the open shift with the counted cash. It goes through the shift-completion
        /// connection, so a shift can still be closed after the trial has ended.
        /// </summary>
        public CashShift CloseShift(long cashRegisterId, decimal actualClosingBalance, long userId)
        {
            if (actualClosingBalance < 0) throw new InvalidOperationException(LocalizationService.T("Фактичний залишок не може бути від'ємним."));
            using (var connection = Database.OpenCashShiftCompletionConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The shift is read inside the transaction, and the update's status='Open' filter
                // keeps an already closed shift from being overwritten.
                CashShift shift = ReadShift(connection, tx, "WHERE cash_register_id=@r AND status='Open' ORDER BY id DESC LIMIT 1;", cashRegisterId)
                    ?? throw new InvalidOperationException(LocalizationService.T("Касова зміна не відкрита."));
                decimal expected = ExpectedBalance(connection, tx, cashRegisterId);
                // Difference is counted minus expected: expected 550 and counted 540 store -10.
                Sql.Execute(connection, tx, @"UPDATE cash_shifts SET status='Closed',expected_closing_balance=@expected,actual_closing_balance=@actual,difference=@difference,closed_by=@user,closed_at=@now WHERE id=@id AND status='Open';",
                    "@expected", expected, "@actual", actualClosingBalance, "@difference", actualClosingBalance - expected, "@user", userId, "@now", Sql.Now(), "@id", shift.Id);
                // Read again so the caller gets the stored closing figures and closed_at.
                shift = ReadShift(connection, tx, "WHERE id=@r;", shift.Id);
                tx.Commit();
                return shift;
            }
        }

        /// <summary>A shift left open from an earlier day is closed with its expected balance; returns whether one was.</summary>
        public bool AutoCloseExpiredShift(long cashRegisterId)
        {
            CashShift open = GetOpenShift(cashRegisterId);
            // Only a shift opened before today's local date is closed; one opened today is left as
            // it is.
            if (open == null || open.OpenedAt.Date >= DateTime.Today) return false;
            // A negative expected balance is raised to 0, because CloseShift refuses negative
            // counted cash; the user id passed is 0.
            CloseShift(cashRegisterId, Math.Max(0m, GetExpectedBalance(cashRegisterId)), 0);
            return true;
        }

        private static CashShift ReadShift(SqliteConnection connection, SqliteTransaction tx, string where, long value)
        {
            // Every where clause binds its value as @r, including the lookup by id after a close.
            using (var command = Sql.Command(connection, tx, SelectShift + where, "@r", value))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                return new CashShift
                {
                    Id = reader.GetInt64(0), CashRegisterId = reader.GetInt64(1), Status = reader.GetString(2), OpeningBalance = Sql.Dec(reader, 3),
                    ExpectedClosingBalance = reader.IsDBNull(4) ? (decimal?)null : Sql.Dec(reader, 4), ActualClosingBalance = reader.IsDBNull(5) ? (decimal?)null : Sql.Dec(reader, 5),
                    Difference = reader.IsDBNull(6) ? (decimal?)null : Sql.Dec(reader, 6), OpenedAt = Sql.Time(reader, 7), ClosedAt = Sql.TimeOrNull(reader, 8)
                };
            }
        }
    }
}
