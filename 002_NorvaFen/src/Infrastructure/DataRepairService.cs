/*
 * Finds stock balances whose absolute value exceeds a limit and caps them back to that limit. Each
 * balance is the sum of `stock_movements.quantity` for one product and warehouse pair.
 * `CountExtremeStockBalances` only counts the offending pairs. `CapExtremeStockBalances` first
 * uses that count to skip work, then takes a backup. Inside one transaction it reads the offending
 * pairs, adds one correcting movement and one audit row per pair, and writes a summary audit row.
 * `NormalizeMaximum` clamps the limit the same way for both, so the count and the repair agree on
 * the threshold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaFen.Models;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    public sealed class DataRepairService
    {
        /// <summary>
        /// One backup service per repair service; it is used only to create the pre-repair backup
        /// in `CapExtremeStockBalances`.
        /// </summary>
        private readonly BackupService _backupService = new BackupService();

        public int CountExtremeStockBalances(decimal maximumAbsoluteQuantity = 999m)
        {
            // Normalizing here keeps a direct call consistent with the cap path, which passes an
            // already normalized value.
            maximumAbsoluteQuantity = NormalizeMaximum(maximumAbsoluteQuantity);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Quantities are cast to REAL before summing because they are passed in as
                // invariant-culture strings (see `ToDb`). The HAVING clause keeps only pairs whose
                // absolute sum is strictly above the limit, so a balance of exactly 999 is not
                // counted.
                command.CommandText = @"
SELECT COUNT(*) FROM (
    SELECT product_id, warehouse_id, SUM(CAST(quantity AS REAL)) AS balance
    FROM stock_movements
    GROUP BY product_id, warehouse_id
    HAVING ABS(SUM(CAST(quantity AS REAL))) > CAST(@maximum AS REAL)
);";
                command.Parameters.AddWithValue("@maximum", ToDb(maximumAbsoluteQuantity));
                // `COUNT(*)` arrives as a 64-bit integer and is narrowed to int here.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public StockRepairResult CapExtremeStockBalances(long userId, decimal maximumAbsoluteQuantity = 999m)
        {
            maximumAbsoluteQuantity = NormalizeMaximum(maximumAbsoluteQuantity);
            // When nothing exceeds the limit, the method returns before a backup or transaction is
            // created, and `Backup` stays unset in the result.
            if (CountExtremeStockBalances(maximumAbsoluteQuantity) == 0)
                return new StockRepairResult { CorrectedProducts = 0, MaximumAbsoluteQuantity = maximumAbsoluteQuantity };

            // The backup is taken before the transaction opens. If the repair later rolls back,
            // the backup file still exists and is not returned.
            var backup = _backupService.CreatePreRepairBackup();
            using (var connection = Database.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    // One UTC round-trip timestamp is shared by every movement and audit row, so
                    // all rows from one repair carry the same `created_at`.
                    string now = DateTime.UtcNow.ToString("o");
                    int corrected = 0;
                    var anomalies = new List<StockAnomaly>();

                    using (var read = connection.CreateCommand())
                    {
                        read.Transaction = transaction;
                        // Same grouping and threshold as the count query, but the inner join to
                        // `products` drops pairs whose product row is missing. Those pairs are
                        // counted yet never corrected. Rows come largest absolute balance first,
                        // and missing purchase prices become 0.
                        read.CommandText = @"
SELECT sm.product_id, sm.warehouse_id,
       SUM(CAST(sm.quantity AS REAL)) AS balance,
       COALESCE(p.purchase_price,0), p.name
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
GROUP BY sm.product_id, sm.warehouse_id
HAVING ABS(SUM(CAST(sm.quantity AS REAL))) > CAST(@maximum AS REAL)
ORDER BY ABS(balance) DESC;";
                        read.Parameters.AddWithValue("@maximum", ToDb(maximumAbsoluteQuantity));
                        using (var reader = read.ExecuteReader())
                        {
                            // All anomalies are read into memory and the reader is closed before
                            // any insert runs on the same connection.
                            while (reader.Read())
                            {
                                anomalies.Add(new StockAnomaly
                                {
                                    ProductId = reader.GetInt64(0),
                                    WarehouseId = reader.GetInt64(1),
                                    Balance = ToDecimal(reader.GetValue(2)),
                                    UnitCost = ToDecimal(reader.GetValue(3)),
                                    ProductName = reader.GetString(4)
                                });
                            }
                        }
                    }

                    foreach (var anomaly in anomalies)
                    {
                        // The target keeps the balance's sign. For example, with a limit of 999, a
                        // balance of 1500 targets 999, giving a correction of −501. A balance of
                        // −2000 targets −999, giving a correction of +1001.
                        decimal target = anomaly.Balance > 0 ? maximumAbsoluteQuantity : -maximumAbsoluteQuantity;
                        decimal correction = target - anomaly.Balance;
                        // This guards against near-zero corrections, since the REAL sum and the
                        // decimal limit can differ only by rounding.
                        if (Math.Abs(correction) < 0.000001m)
                            continue;

                        using (var insert = connection.CreateCommand())
                        {
                            insert.Transaction = transaction;
                            // The correction is added as a new movement rather than by editing
                            // existing rows, so the summed balance becomes exactly the target.
                            insert.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@product,@warehouse,'DataRepairCap',@quantity,@cost,'DataRepair',NULL,@user,@now);";
                            insert.Parameters.AddWithValue("@product", anomaly.ProductId);
                            insert.Parameters.AddWithValue("@warehouse", anomaly.WarehouseId);
                            insert.Parameters.AddWithValue("@quantity", ToDb(correction));
                            insert.Parameters.AddWithValue("@cost", ToDb(anomaly.UnitCost));
                            insert.Parameters.AddWithValue("@user", userId);
                            insert.Parameters.AddWithValue("@now", now);
                            insert.ExecuteNonQuery();
                        }

                        using (var audit = connection.CreateCommand())
                        {
                            audit.Transaction = transaction;
                            audit.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'STOCK_EXTREME_VALUE_REPAIRED','Product',@product,@details,@now);";
                            audit.Parameters.AddWithValue("@user", userId);
                            audit.Parameters.AddWithValue("@product", anomaly.ProductId);
                            // Details record the product name and the balance change, for example
                            // "Name; 1500 -> 999", with up to three decimals in invariant format.
                            audit.Parameters.AddWithValue("@details", anomaly.ProductName + "; " + anomaly.Balance.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + target.ToString("0.###", CultureInfo.InvariantCulture));
                            audit.Parameters.AddWithValue("@now", now);
                            audit.ExecuteNonQuery();
                        }

                        corrected++;
                    }

                    // One summary audit row is written even when every anomaly was skipped and
                    // `corrected` is 0.
                    using (var audit = connection.CreateCommand())
                    {
                        audit.Transaction = transaction;
                        audit.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'STOCK_EXTREME_VALUES_REPAIR','Database',NULL,@details,@now);";
                        audit.Parameters.AddWithValue("@user", userId);
                        audit.Parameters.AddWithValue("@details", "Виправлено залишків: " + corrected + "; межа ±" + maximumAbsoluteQuantity.ToString("0.###", CultureInfo.InvariantCulture));
                        audit.Parameters.AddWithValue("@now", now);
                        audit.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    return new StockRepairResult { CorrectedProducts = corrected, MaximumAbsoluteQuantity = maximumAbsoluteQuantity, Backup = backup };
                }
                catch
                {
                    // Any failure in reading, inserting or auditing undoes all of this repair's
                    // rows and rethrows the original exception.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// A limit of zero or less, or above 999, becomes 999. Otherwise the fraction is dropped,
        /// so 12.7 becomes 12.
        /// </summary>
        private static decimal NormalizeMaximum(decimal value)
        {
            if (value <= 0 || value > 999m) return 999m;
            return decimal.Truncate(value);
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot, so SQLite's `CAST(... AS REAL)`
        /// parses it regardless of the user's locale.
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SQLite usually returns REAL sums as double. Other types fall back to parsing their
        /// invariant string, and null or DBNull becomes 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            if (value is decimal) return (decimal)value;
            if (value is double) return Convert.ToDecimal((double)value);
            if (value is float) return Convert.ToDecimal((float)value);
            return decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds one over-limit product and warehouse pair as read inside the repair transaction.
        /// </summary>
        private sealed class StockAnomaly
        {
            public long ProductId { get; set; }
            public long WarehouseId { get; set; }
            public decimal Balance { get; set; }
            public decimal UnitCost { get; set; }
            public string ProductName { get; set; }
        }
    }
}
