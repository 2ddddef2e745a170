/*
 * Re-reads rows just written inside the caller's open transaction and throws when they disagree
 * with the values the caller meant to write. EnsureSale checks a sale's line count, total, cash
 * movements and credit-sale debt. EnsureCashMovement checks one cash movement row field by field.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;

namespace NorvaFen.Data
{
    /// <summary>
    /// Last check inside a write transaction: what was written is read back and compared with
    /// what the document says; a mismatch throws, so the caller's transaction rolls back.
    /// </summary>
    internal static class TransactionIntegrity
    {
        internal static void EnsureSale(SqliteConnection connection, SqliteTransaction tx, long saleId, int itemCount, decimal total, decimal cash, decimal debt)
        {
            // The line count must match exactly, while the money checks below use Same's
            // tolerance. The sums default to 0, so a sale with no cash or debt rows must expect 0
            // for them.
            Demand(Convert.ToInt64(Sql.Scalar(connection, tx, "SELECT COUNT(*) FROM sale_items WHERE sale_id=@s;", "@s", saleId)) == itemCount, "позиції");
            Demand(Same(Sql.Scalar(connection, tx, "SELECT total_amount FROM sales WHERE id=@s;", "@s", saleId), total), "сума");
            Demand(Same(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(amount),0) FROM cash_movements WHERE reference_type='Sale' AND reference_id=@s;", "@s", saleId), cash), "готівка");
            Demand(Same(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(amount),0) FROM customer_debt_transactions WHERE transaction_type='CreditSale' AND sale_id=@s;", "@s", saleId), debt), "борг");
        }

        internal static void EnsureCashMovement(SqliteConnection connection, SqliteTransaction tx, long movementId, long shiftId, long cashRegisterId, string movementType, decimal amount, long? referenceId)
        {
            using (var command = Sql.Command(connection, tx, "SELECT cash_shift_id,cash_register_id,movement_type,amount,reference_id FROM cash_movements WHERE id=@id;", "@id", movementId))
            using (var reader = command.ExecuteReader())
            {
                // A missing row fails the check.
                Demand(reader.Read(), "рух каси");
                Demand(reader.GetInt64(0) == shiftId && reader.GetInt64(1) == cashRegisterId && reader.GetString(2) == movementType && Same(reader.GetValue(3), amount), "рух каси");
                // A null referenceId skips this check; otherwise the stored reference must be
                // non-null and equal to it.
                Demand(!referenceId.HasValue || (!reader.IsDBNull(4) && reader.GetInt64(4) == referenceId.Value), "посилання руху каси");
            }
        }

        /// <summary>
        /// A difference under 0.005 passes: stored 100.004 against an expected 100 passes, while
        /// 100.005 fails.
        /// </summary>
        private static bool Same(object stored, decimal expected) => Math.Abs(Sql.Dec(stored) - expected) < 0.005m;

        private static void Demand(bool condition, string what)
        {
            // The message joins the localized prefix with the untranslated label of the check that
            // failed.
            if (!condition) throw new InvalidOperationException(LocalizationService.T("Перевірка цілісності запису не пройдена") + ": " + what + ".");
        }
    }
}
