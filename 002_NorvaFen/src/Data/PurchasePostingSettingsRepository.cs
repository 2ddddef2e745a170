/*
 * Keeps one app_meta flag that decides whether posting a purchase with a supplier prompts for
 * settlement details. Reading the flag treats a missing row or any value except "false" as true.
 * ResolveSettlement returns null without a supplier. Otherwise it either calls the prompt or
 * builds an External settlement for the whole total. Save checks the user's rights, then writes
 * the flag and an audit row in one transaction.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class PurchasePostingSettingsRepository
    {
        internal const string SettingKey = "purchase_ask_for_settlement";

        public bool AskForSettlement
        {
            get
            {
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT value FROM app_meta WHERE key=@key";
                    command.Parameters.AddWithValue("@key", SettingKey);
                    var value = Convert.ToString(command.ExecuteScalar());
                    // A missing row gives an empty string here, which is not "false", so asking is
                    // the default.
                    return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// With no supplier the answer is false whatever the flag says.
        /// </summary>
        public bool ShouldAskForSettlement(long? supplierId)
        {
            return supplierId.HasValue && AskForSettlement;
        }

        /// <summary>
        /// The flag is read from the database on every call; the prompt is invoked only when the
        /// flag is on and a supplier is given.
        /// </summary>
        internal SupplierSettlement ResolveSettlement(
            long? supplierId, decimal total, Func<SupplierSettlement> prompt)
        {
            if (!supplierId.HasValue) return null;
            return AskForSettlement ? prompt() : ExternalSettlement(supplierId.Value, total);
        }

        /// <summary>
        /// The amount is the full total passed through PricingRules.ToAccountingMoney, marked as
        /// paid from an external source.
        /// </summary>
        internal static SupplierSettlement ExternalSettlement(long supplierId, decimal total)
        {
            return new SupplierSettlement
            {
                SupplierId = supplierId,
                Amount = PricingRules.ToAccountingMoney(total),
                PaymentMethod = "External",
                Comment = "Оплачено з іншого джерела під час проведення сесії.",
                CashRegisterId = 1L
            };
        }

        /// <summary>
        /// The user must be active and be a super admin, hold the Admin role, or have an allowed
        /// purchases.post permission. Any count other than 1, such as for an unknown or inactive
        /// user, throws before anything is written.
        /// </summary>
        public void Save(bool askForSettlement, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var transaction = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id
WHERE u.id=@user AND u.is_active=1 AND
(u.is_super_admin=1 OR r.code='Admin' OR EXISTS
(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@permission AND p.is_allowed=1))";
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@permission", "purchases.post");
                if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                    throw new UnauthorizedAccessException("Недостатньо прав для налаштування проведення закупівель.");
                // The command is reused, so earlier parameters stay bound. The audit insert below
                // relies on @user and on @value added here.
                command.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES(@key,@value)";
                command.Parameters.AddWithValue("@key", SettingKey);
                command.Parameters.AddWithValue("@value", askForSettlement ? "true" : "false");
                command.ExecuteNonQuery();
                command.CommandText = @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'PURCHASE_POSTING_SETTINGS_CHANGED','Settings',0,@value,@now)";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
                // The flag and its audit row become visible together or not at all.
                transaction.Commit();
            }
        }

    }
}
