/*
 * Finds active products and sale lines whose stored cost is anomalous, and can replace each cost
 * with the product's latest posted purchase cost. Analyze gathers counts, a per-product preview
 * and before/after totals into a CostRepairAnalysis. It runs either on its own connection or, when
 * Repair calls it, inside the write transaction. Repair takes the backup first, analyzes again in
 * that transaction, then updates sale lines, then the preview products with one price history row
 * each, then adds one audit row. After the commit it writes a text report and returns all of it as
 * a CostRepairResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// One active product whose purchase price is anomalous and which has a posted purchase cost to
    /// take instead; a product with no such purchase never gets a row.
    /// </summary>
    public sealed class CostRepairPreviewRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public decimal CurrentCost { get; set; }
        public decimal SuggestedCost { get; set; }
    }

    public sealed class CostRepairAnalysis
    {
        public List<CostRepairPreviewRow> PreviewRows { get; } = new List<CostRepairPreviewRow>();
        public int SaleLinesToRepair { get; set; }
        /// <summary>
        /// Products and sale lines together that are anomalous but have no posted purchase with a
        /// positive cost; Repair leaves them unchanged and HasRepairableValues ignores them.
        /// </summary>
        public int UnresolvedValues { get; set; }
        public int ProductsToRepair => PreviewRows.Count;
        public bool HasRepairableValues => PreviewRows.Count > 0 || SaleLinesToRepair > 0;
        /// <summary>
        /// Before sums stock times purchase price over every product with positive stock, active or
        /// not. After adds, per preview row, the cost change times stock clamped at zero: cost 0,
        /// suggestion 12.50 and stock 4 add 50.
        /// </summary>
        public decimal InventoryCostBefore { get; set; }
        public decimal InventoryCostAfter { get; set; }
        /// <summary>
        /// Profit over posted sales of the last 30 days is line total minus quantity times unit
        /// cost, rounded to two places; After swaps in the purchase cost only on anomalous lines
        /// that have one.
        /// </summary>
        public decimal GrossProfit30DaysBefore { get; set; }
        public decimal GrossProfit30DaysAfter { get; set; }

        /// <summary>
        /// Used both as the audit log detail and as the first line of the repair report.
        /// </summary>
        public string ToShortText()
        {
            return LocalizationService.T("Товарів до виправлення") + ": " + ProductsToRepair + "; " + LocalizationService.T("рядків продажу") + ": " + SaleLinesToRepair +
                "; " + LocalizationService.T("без джерела") + ": " + UnresolvedValues + ".";
        }
    }

    public sealed class CostRepairResult
    {
        public CostRepairAnalysis Before { get; set; }
        public BackupInfo Backup { get; set; }
        public string ReportPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// A cost is anomalous when it is zero or below, or more than ten times the retail price. The
    /// repair takes the cost of the product's latest posted purchase; values with no such
    /// purchase are only counted. Sale lines get the same cost, so profit is recomputed.
    /// </summary>
    public sealed class CostIntegrityRepairService
    {
        /// <summary>
        /// Format template whose {0} is the cost column; it reads p.retail_price, so each query
        /// using it must alias products as p. With retail 20, a cost of 250 is anomalous (over 200)
        /// and 150 is not; with retail 0 only a cost at or below zero counts.
        /// </summary>
        private const string Anomalous = "(CAST({0} AS REAL)<=0 OR (CAST(p.retail_price AS REAL)>0 AND CAST({0} AS REAL)>10*CAST(p.retail_price AS REAL)))";
        /// <summary>
        /// Correlated subquery on the outer p: the newest posted purchase line with a positive
        /// cost, by posted_at and then item id, so two lines of one session resolve to the later
        /// one; NULL when none exists.
        /// </summary>
        private const string LastPurchaseCost = "(SELECT i.unit_cost FROM purchase_items i JOIN purchase_sessions s ON s.id=i.session_id WHERE i.product_id=p.id AND s.status='Posted' AND CAST(i.unit_cost AS REAL)>0 ORDER BY s.posted_at DESC,i.id DESC LIMIT 1)";

        public CostRepairAnalysis Analyze()
        {
            using (var connection = Database.OpenConnection())
                return Analyze(connection, null);
        }

        /// <summary>
        /// tx is null for the preview; Repair passes its transaction so every read, Stock included,
        /// sees the state its updates then change.
        /// </summary>
        private static CostRepairAnalysis Analyze(SqliteConnection connection, SqliteTransaction tx)
        {
            var analysis = new CostRepairAnalysis();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT p.id,COALESCE(p.internal_code,''),p.name,p.purchase_price," + LastPurchaseCost + " FROM products p WHERE p.is_active=1 AND " + string.Format(Anomalous, "p.purchase_price") + ";";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Column 4 is the suggested cost; NULL means no posted purchase, so the
                        // product is only counted.
                        if (reader.IsDBNull(4)) { analysis.UnresolvedValues++; continue; }
                        analysis.PreviewRows.Add(new CostRepairPreviewRow { ProductId = reader.GetInt64(0), InternalCode = reader.GetString(1), ProductName = reader.GetString(2),
                            CurrentCost = Convert.ToDecimal(reader.GetValue(3)), SuggestedCost = Convert.ToDecimal(reader.GetValue(4)) });
                    }
                // Counts anomalous lines of all sales whatever their status, the same set Repair
                // updates. SUM gives NULL when no line matches, hence the IsDBNull check. With 10
                // lines of which 3 lack a source, 7 are to repair and 3 are unresolved.
                command.CommandText = "SELECT COUNT(*)," + "SUM(CASE WHEN " + LastPurchaseCost + " IS NULL THEN 1 ELSE 0 END) FROM sale_items si JOIN products p ON p.id=si.product_id WHERE " + string.Format(Anomalous, "si.unit_cost") + ";";
                using (var reader = command.ExecuteReader())
                    if (reader.Read())
                    {
                        long unresolved = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                        analysis.SaleLinesToRepair = (int)(reader.GetInt64(0) - unresolved);
                        analysis.UnresolvedValues += (int)unresolved;
                    }
                // A product's stock is the sum of all its stock movements over every warehouse;
                // only positive stock adds to the value.
                command.CommandText = @"SELECT COALESCE(SUM(CAST(x.stock AS REAL)*CAST(x.cost AS REAL)),0) FROM (SELECT p.purchase_price cost,(SELECT COALESCE(SUM(quantity),0) FROM stock_movements m WHERE m.product_id=p.id) stock FROM products p) x WHERE x.stock>0;";
                analysis.InventoryCostBefore = Convert.ToDecimal(command.ExecuteScalar());
                analysis.InventoryCostAfter = analysis.InventoryCostBefore + analysis.PreviewRows.Sum(row => (row.SuggestedCost - row.CurrentCost) * Math.Max(0m, Stock(connection, tx, row.ProductId)));
                // The command is reused, so this is the first query to add a parameter; the CASE
                // keeps the current cost where no purchase cost exists.
                command.CommandText = @"SELECT COALESCE(SUM(CAST(si.line_total AS REAL)-CAST(si.quantity AS REAL)*CAST(si.unit_cost AS REAL)),0),
COALESCE(SUM(CAST(si.line_total AS REAL)-CAST(si.quantity AS REAL)*CAST(CASE WHEN " + string.Format(Anomalous, "si.unit_cost") + " THEN COALESCE(" + LastPurchaseCost + @",si.unit_cost) ELSE si.unit_cost END AS REAL)),0)
FROM sale_items si JOIN sales s ON s.id=si.sale_id AND s.status='Posted' JOIN products p ON p.id=si.product_id WHERE s.created_at>=@from;";
                // The bound is local time in round-trip format and is compared with created_at as
                // text.
                command.Parameters.AddWithValue("@from", DateTime.Now.AddDays(-30).ToString("O"));
                using (var reader = command.ExecuteReader())
                    if (reader.Read())
                    {
                        analysis.GrossProfit30DaysBefore = decimal.Round(Convert.ToDecimal(reader.GetValue(0)), 2);
                        analysis.GrossProfit30DaysAfter = decimal.Round(Convert.ToDecimal(reader.GetValue(1)), 2);
                    }
            }
            return analysis;
        }

        private static decimal Stock(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@p;";
                command.Parameters.AddWithValue("@p", productId);
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>Takes a checked backup, then rewrites the anomalous costs in one transaction.</summary>
        public CostRepairResult Repair(long userId)
        {
            // The backup is taken before any connection opens, so if it throws, Repair stops with
            // the database unchanged.
            var result = new CostRepairResult { Backup = new BackupService().CreatePreRepairBackup() };
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                result.Before = Analyze(connection, tx);
                command.Transaction = tx;
                // Lines of every sale are repaired, posted or not; the EXISTS guard keeps lines
                // with no purchase source from being set to NULL.
                command.CommandText = "UPDATE sale_items SET unit_cost=(SELECT " + LastPurchaseCost + " FROM products p WHERE p.id=sale_items.product_id) WHERE EXISTS(SELECT 1 FROM products p WHERE p.id=sale_items.product_id AND "
                    + string.Format(Anomalous, "sale_items.unit_cost") + " AND " + LastPurchaseCost + " IS NOT NULL);";
                command.ExecuteNonQuery();
                // One timestamp shared by the product rows, their history rows and the audit
                // entry.
                string now = DateTime.Now.ToString("O");
                foreach (CostRepairPreviewRow row in result.Before.PreviewRows)
                {
                    command.Parameters.Clear();
                    // The history row copies the product after the update, so it holds the new
                    // purchase price beside the unchanged retail price.
                    command.CommandText = "UPDATE products SET purchase_price=@cost,updated_at=@now WHERE id=@p; INSERT INTO product_price_history(product_id,purchase_price,retail_price,source_type,user_id,changed_at) SELECT id,purchase_price,retail_price,'CostRepair',@u,@now FROM products WHERE id=@p;";
                    // Bound as invariant text so the decimal separator is a dot in any culture;
                    // the NUMERIC column stores it as a number.
                    command.Parameters.AddWithValue("@cost", row.SuggestedCost.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@p", row.ProductId);
                    command.Parameters.AddWithValue("@u", userId);
                    command.ExecuteNonQuery();
                }
                command.Parameters.Clear();
                command.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,details,created_at) VALUES(@u,'COST_INTEGRITY_REPAIR','Product',@d,@now);";
                command.Parameters.AddWithValue("@u", userId);
                command.Parameters.AddWithValue("@d", result.Before.ToShortText());
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
                // An exception before this point leaves the transaction uncommitted, and disposing
                // it rolls every change back.
                tx.Commit();
            }
            // The report is written only after the commit, so a file error is thrown from Repair
            // after the database has already changed.
            var text = new StringBuilder(result.Before.ToShortText()).AppendLine();
            foreach (CostRepairPreviewRow row in result.Before.PreviewRows) text.AppendLine(row.InternalCode + " " + row.ProductName + ": " + row.CurrentCost + " -> " + row.SuggestedCost);
            // Named by local time to the second; UTF8Encoding(false) writes no byte order mark.
            result.ReportPath = Path.Combine(AppPaths.LogDirectory, "cost-repair-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(result.ReportPath, text.ToString(), new UTF8Encoding(false));
            return result;
        }
    }
}
