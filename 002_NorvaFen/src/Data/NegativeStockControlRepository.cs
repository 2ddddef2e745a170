/*
 * Reads and saves the negative-stock settings as app_meta key/value rows, and checks a sale's
 * lines against the stock they would leave in one warehouse. When keys are missing or unreadable,
 * ReadSettings keeps the defaults of NegativeStockSettings. Evaluate adds up stock_movements per
 * product and warehouse, subtracts the sale's quantities grouped by product, and records only
 * products that would end below zero, marking those covered by a product or category exception.
 * Evaluate and IsAuthorizedApprover run on the caller's connection and transaction; the other data
 * methods open their own connection. Nothing here rejects a sale: the evaluation and its settings
 * are returned to the caller to act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Models
{
    /// <summary>
    /// Saved policies are parsed back against these member names by Enum.TryParse, so renaming a
    /// member makes an already saved policy read as the default Warn.
    /// </summary>
    public enum NegativeStockPolicy { Warn, Block, AdminOverride }

    /// <summary>
    /// These property defaults are what ReadSettings returns when app_meta holds none of the
    /// negative_stock_ keys.
    /// </summary>
    public sealed class NegativeStockSettings
    {
        public NegativeStockPolicy Policy { get; set; } = NegativeStockPolicy.Warn;
        public bool ShowCartForecast { get; set; } = true;
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Holds the saver's display name as text at save time, not a user id, so it does not
        /// follow later renames.
        /// </summary>
        public string UpdatedByName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Built only for a product whose projected stock is below zero, whether or not an exception
    /// covers it.
    /// </summary>
    public sealed class NegativeStockEvaluationRow
    {
        public long ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal CurrentStock { get; set; }
        /// <summary>
        /// Current stock minus the summed quantities of every sale line for the product; for
        /// example, stock 2 with lines of 1 and 3 gives -2.
        /// </summary>
        public decimal ProjectedStock { get; set; }
        public bool IsException { get; set; }
        public string ExceptionSource { get; set; } = string.Empty;
    }

    public sealed class NegativeStockEvaluation
    {
        public NegativeStockSettings Settings { get; set; } = new NegativeStockSettings();
        /// <summary>
        /// Includes exception rows; RestrictedRows filters them out into a new list on every
        /// access.
        /// </summary>
        public List<NegativeStockEvaluationRow> NegativeRows { get; } = new List<NegativeStockEvaluationRow>();
        /// <summary>Lines that go below zero and are no exception: the policy applies to them.</summary>
        public List<NegativeStockEvaluationRow> RestrictedRows => NegativeRows.Where(x => !x.IsException).ToList();
    }
}

namespace NorvaFen.Data
{
    /// <summary>
    /// What a sale may do to stock below zero: warn the seller, block, or need an approver. A
    /// product or its category listed in negative_stock_exceptions may go below zero freely.
    /// </summary>
    public sealed class NegativeStockControlRepository
    {
        public NegativeStockSettings GetSettings()
        {
            using (var connection = Database.OpenConnection())
                return ReadSettings(connection, null);
        }

        private static NegativeStockSettings ReadSettings(SqliteConnection connection, SqliteTransaction tx)
        {
            var settings = new NegativeStockSettings();
            // In LIKE the underscore matches any single character, and the switch below ignores
            // any key it does not name.
            using (var command = Sql.Command(connection, tx, "SELECT key,value FROM app_meta WHERE key LIKE 'negative_stock_%';"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    string value = reader.GetString(1);
                    switch (reader.GetString(0))
                    {
                        // A value that does not parse leaves the default Warn in place.
                        case "negative_stock_policy": if (Enum.TryParse(value, out NegativeStockPolicy policy)) settings.Policy = policy; break;
                        // Only the exact text "1" shows the forecast; a missing key keeps the
                        // default true.
                        case "negative_stock_show_forecast": settings.ShowCartForecast = value == "1"; break;
                        // SaveSettings writes this value as UTC in the "O" format, which
                        // RoundtripKind reads back as a UTC DateTime.
                        case "negative_stock_updated_at": if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime at)) settings.UpdatedAt = at; break;
                        case "negative_stock_updated_by": settings.UpdatedByName = value; break;
                    }
                }
            return settings;
        }

        /// <summary>
        /// The four keys and the audit row share one write transaction, so they are committed
        /// together.
        /// </summary>
        public void SaveSettings(NegativeStockPolicy policy, bool showCartForecast, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                string name = Convert.ToString(Sql.Scalar(connection, tx, "SELECT display_name FROM users WHERE id=@id;", "@id", userId)) ?? string.Empty;
                // Each pair writes one app_meta key. The timestamp is taken once, as UTC.
                foreach (var pair in new[] { ("negative_stock_policy", policy.ToString()), ("negative_stock_show_forecast", showCartForecast ? "1" : "0"),
                    ("negative_stock_updated_at", DateTime.UtcNow.ToString("O")), ("negative_stock_updated_by", name) })
                    Sql.Execute(connection, tx, "INSERT OR REPLACE INTO app_meta(key,value) VALUES(@k,@v);", "@k", pair.Item1, "@v", pair.Item2);
                // The audit details record only the policy name, not the forecast flag.
                Sql.Execute(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,details,created_at) VALUES(@u,'NEGATIVE_STOCK_POLICY','Settings',@d,@now);",
                    "@u", userId, "@d", policy.ToString(), "@now", Sql.Now());
                tx.Commit();
            }
        }

        /// <summary>Projects each product of the sale against its stock in the warehouse.</summary>
        public NegativeStockEvaluation Evaluate(SqliteConnection connection, SqliteTransaction tx, IEnumerable<SaleItem> items, long warehouseId)
        {
            var evaluation = new NegativeStockEvaluation { Settings = ReadSettings(connection, tx) };
            // Grouping sums repeated lines of a product: two lines of 3 against stock 5 give -1,
            // although each line alone would fit. Null items count as an empty sale and give no
            // rows.
            foreach (var line in (items ?? Enumerable.Empty<SaleItem>()).GroupBy(x => x.ProductId))
            {
                decimal current = Sql.Dec(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(quantity),0) FROM stock_movements WHERE product_id=@p AND warehouse_id=@w;", "@p", line.Key, "@w", warehouseId));
                decimal projected = current - line.Sum(x => x.Quantity);
                // A result of exactly zero is allowed; only a strictly negative projection is
                // recorded.
                if (projected >= 0) continue;
                // 'Product' sorts after 'Category', so the descending order picks the product
                // exception when both exist.
                string exception = Convert.ToString(Sql.Scalar(connection, tx, @"SELECT scope_type FROM negative_stock_exceptions WHERE (scope_type='Product' AND scope_id=@p)
 OR (scope_type='Category' AND scope_id=(SELECT category_id FROM products WHERE id=@p)) ORDER BY scope_type DESC LIMIT 1;", "@p", line.Key));
                evaluation.NegativeRows.Add(new NegativeStockEvaluationRow
                {
                    ProductId = line.Key, ProductName = line.First().ProductName, CurrentStock = current, ProjectedStock = projected,
                    IsException = !string.IsNullOrEmpty(exception), ExceptionSource = exception == "Category" ? "виняток групи" : exception == "Product" ? "виняток товару" : string.Empty
                });
            }
            return evaluation;
        }

        /// <summary>An approver is an active chief or administrator, or a user allowed to configure stock control.</summary>
        public static bool IsAuthorizedApprover(SqliteConnection connection, SqliteTransaction tx, long userId)
        {
            // The inner join to roles means a user whose role_id has no roles row counts zero,
            // even with the super-admin flag or the permission. An inactive user is never an
            // approver.
            return Convert.ToInt64(Sql.Scalar(connection, tx, @"SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@u AND u.is_active=1
AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key='sales.negative_stock_configure' AND p.is_allowed=1));", "@u", userId)) > 0;
        }

        /// <summary>
        /// Counts allowed sales since local midnight `days` days ago; for example, 7 starts at
        /// today's date minus seven days, and a negative value is clamped to 0, which means since
        /// today's midnight.
        /// </summary>
        public int GetRecentIncidentCount(int days)
        {
            using (var connection = Database.OpenConnection())
                return Convert.ToInt32(Sql.Scalar(connection, null, "SELECT COUNT(*) FROM audit_log WHERE action='SALE_NEGATIVE_STOCK_ALLOWED' AND created_at>=@from;",
                    "@from", DateTime.Now.Date.AddDays(-Math.Max(0, days))));
        }

        public static string PolicyTitle(NegativeStockPolicy policy)
        {
            switch (policy)
            {
                case NegativeStockPolicy.Block: return LocalizationService.T("Заборонити продаж понад залишок");
                case NegativeStockPolicy.AdminOverride: return LocalizationService.T("Дозволити з підтвердженням адміністратора");
                // The default case covers Warn and any value outside the enum.
                default: return LocalizationService.T("Попереджати продавця");
            }
        }

        public static string PolicyDescription(NegativeStockPolicy policy)
        {
            switch (policy)
            {
                case NegativeStockPolicy.Block: return LocalizationService.T("Продаж, що створить від'ємний залишок, буде відхилено; винятки товарів і груп діють.");
                case NegativeStockPolicy.AdminOverride: return LocalizationService.T("Продаж понад залишок проходить лише з PIN користувача з правом контролю залишків.");
                default: return LocalizationService.T("Продавець бачить попередження і підтверджує продаж понад залишок.");
            }
        }
    }
}
