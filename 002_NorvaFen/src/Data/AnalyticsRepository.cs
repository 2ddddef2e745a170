/*
 * Loads per-product sales analytics from SQLite and passes the raw rows to AnalyticsCalculator.
 * Load binds the query's filters and time windows to one SQL statement, maps each result row by
 * column position into an AnalyticsProductRow, and then builds a readable filter summary inside
 * the same transaction. Choices supplies the picker lists for the category, warehouse, cash
 * register and user filters. The private helpers convert values between .NET types and what SQLite
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class AnalyticsRepository
    {
        /// <summary>All reads run in one transaction, so every query sees the same database snapshot.</summary>
        public AnalyticsResult Load(AnalyticsQuery query, System.Threading.CancellationToken token = default)
        {
            // Validation runs on the object returned by Copy(), and cancellation is checked before
            // any connection is opened.
            var q = query.Copy(); q.Validate(); token.ThrowIfCancellationRequested();
            var rows = new List<AnalyticsProductRow>();
            string description;
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(deferred: true))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The categories CTE walks down from @category through parent_id, and UNION drops
                // repeated ids so the walk ends. Events keep sale lines as positive sold, amount,
                // discount and cost, and return lines as returned and refund with discount and
                // cost negated, so the sums are net. Totals count the current period only from
                // @from, and the previous period only when @compare is 1. History's first and last
                // sale ignore the cash and user filters, which apply only to demand. Products
                // drive the join, so items with no movements still appear with zeros.
                command.CommandText = @"
WITH RECURSIVE categories(id) AS (
 SELECT id FROM product_categories WHERE id=@category
 UNION SELECT pc.id FROM product_categories pc JOIN categories tree ON pc.parent_id=tree.id
), stock AS (
 SELECT product_id,SUM(CAST(quantity AS REAL)) qty FROM stock_movements
 WHERE @warehouse IS NULL OR warehouse_id=@warehouse GROUP BY product_id
), events AS (
 SELECT si.product_id,s.created_at at,CAST(si.quantity AS REAL) sold,0 returned,
 CAST(si.line_total AS REAL) amount,0 refund,CAST(si.discount_amount AS REAL) discount,
 CAST(si.quantity AS REAL)*CAST(si.unit_cost AS REAL) cost
 FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE s.status='Posted'
 AND s.created_at>=@start AND s.created_at<@to
 AND (@warehouse IS NULL OR s.warehouse_id=@warehouse) AND (@cash IS NULL OR s.cash_register_id=@cash) AND (@user IS NULL OR s.created_by=@user)
 UNION ALL
 SELECT ri.product_id,sr.created_at,0,CAST(ri.quantity AS REAL),0,CAST(ri.line_total AS REAL),
 -CAST(ri.discount_amount AS REAL),-CAST(ri.quantity AS REAL)*CAST(ri.unit_cost AS REAL)
 FROM sale_return_items ri JOIN sale_returns sr ON sr.id=ri.return_id WHERE sr.status='Posted'
 AND sr.created_at>=@start AND sr.created_at<@to
 AND (@warehouse IS NULL OR sr.warehouse_id=@warehouse) AND (@cash IS NULL OR sr.cash_register_id=@cash) AND (@user IS NULL OR sr.created_by=@user)
), totals AS (
 SELECT product_id,
 SUM(CASE WHEN at>=@from THEN sold ELSE 0 END) sold,
 SUM(CASE WHEN at>=@from THEN returned ELSE 0 END) returned,
 SUM(CASE WHEN at>=@from THEN amount ELSE 0 END) amount,
 SUM(CASE WHEN at>=@from THEN refund ELSE 0 END) refund,
 SUM(CASE WHEN at>=@from THEN discount ELSE 0 END) discount,
 SUM(CASE WHEN at>=@from THEN cost ELSE 0 END) cost,
 SUM(CASE WHEN at>=@previousFrom AND at<@previousTo AND @compare=1 THEN amount-refund ELSE 0 END) previous,
 SUM(CASE WHEN at>=@previousFrom AND at<@previousTo AND @compare=1 THEN amount-refund-cost ELSE 0 END) previous_profit
 FROM events GROUP BY product_id
), history AS (
 SELECT si.product_id,MAX(s.created_at) last_sale,MIN(s.created_at) first_sale,
 SUM(CASE WHEN s.created_at>=@demandFrom AND (@cash IS NULL OR s.cash_register_id=@cash) AND (@user IS NULL OR s.created_by=@user) THEN CAST(si.quantity AS REAL) ELSE 0 END) demand
 FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE s.status='Posted' AND s.created_at<@now
 AND (@warehouse IS NULL OR s.warehouse_id=@warehouse) GROUP BY si.product_id
), barcodes AS (SELECT product_id,GROUP_CONCAT(barcode,' ') codes FROM product_barcodes GROUP BY product_id)
SELECT p.id,COALESCE(p.internal_code,''),COALESCE(p.sku,''),p.name,COALESCE(pc.name,'Без категорії'),p.unit_name,
 p.is_active,COALESCE(stock.qty,0),p.minimum_stock,p.purchase_price,p.retail_price,p.created_at,
 COALESCE(t.sold,0),COALESCE(t.returned,0),COALESCE(t.amount,0),COALESCE(t.refund,0),COALESCE(t.discount,0),COALESCE(t.cost,0),
 COALESCE(t.previous,0),COALESCE(t.previous_profit,0),h.last_sale,COALESCE(h.demand,0),COALESCE(b.codes,''),p.category_id,h.first_sale
FROM products p LEFT JOIN product_categories pc ON pc.id=p.category_id LEFT JOIN stock ON stock.product_id=p.id
LEFT JOIN totals t ON t.product_id=p.id LEFT JOIN history h ON h.product_id=p.id LEFT JOIN barcodes b ON b.product_id=p.id
WHERE (@category IS NULL OR (@category=0 AND p.category_id IS NULL) OR p.category_id IN (SELECT id FROM categories)) AND (@active=-1 OR p.is_active=@active)
AND (@kind='All' OR (@kind='Weighted' AND p.is_weighted=1) OR (@kind='Other' AND p.is_weighted=0))
ORDER BY p.id;";
                // Null ids become DBNull, which makes each "@x IS NULL" test true and turns that
                // filter off; @category 0 selects products with no category.
                Add(command, "@category", q.CategoryId); Add(command, "@warehouse", q.WarehouseId); Add(command, "@cash", q.CashRegisterId); Add(command, "@user", q.UserId);
                // @active -1 keeps every product, and any other value is compared with is_active;
                // an @kind other than All, Weighted or Other lets no product through.
                Add(command, "@active", q.ActiveFilter); Add(command, "@kind", q.ItemKind); Add(command, "@compare", q.ComparePrevious ? 1 : 0);
                Add(command, "@from", Utc(q.FromLocal)); Add(command, "@to", Utc(q.EffectiveTo));
                // One scan covers both periods. For example, a current period from 1 March and a
                // previous one from 1 February give @start 1 February, and totals then split the
                // rows at @from.
                Add(command, "@start", Utc(q.ComparePrevious ? q.PreviousFrom : q.FromLocal));
                Add(command, "@previousFrom", Utc(q.PreviousFrom)); Add(command, "@previousTo", Utc(q.PreviousTo));
                // Demand counts sales from AsOfLocal minus DemandDays, so 10 April with 30 days
                // starts at 11 March; history skips everything from AsOfLocal on.
                Add(command, "@demandFrom", Utc(q.AsOfLocal.AddDays(-q.DemandDays))); Add(command, "@now", Utc(q.AsOfLocal));
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Polling per row lets a long read stop between rows; the transaction is
                        // then disposed without Commit.
                        token.ThrowIfCancellationRequested();
                        // The ordinals follow the SELECT list exactly, so adding or reordering a
                        // column there means shifting these indexes. Columns 1, 2, 4 and 22 are
                        // COALESCEd in SQL, so GetString never meets NULL there; 20 and 24 may be
                        // NULL and become null dates.
                        rows.Add(new AnalyticsProductRow {
                            ProductId = reader.GetInt64(0), InternalCode = reader.GetString(1), Sku = reader.GetString(2), ProductName = reader.GetString(3),
                            CategoryName = reader.GetString(4), UnitName = reader.GetString(5), IsActive = reader.GetInt32(6) != 0, Stock = D(reader, 7), MinimumStock = D(reader, 8),
                            UnitCost = D(reader, 9), RetailPrice = D(reader, 10), CreatedLocal = Date(reader, 11), SoldQuantity = D(reader, 12), ReturnedQuantity = D(reader, 13),
                            SalesAmount = D(reader, 14), ReturnAmount = D(reader, 15), NetDiscount = D(reader, 16), NetCost = D(reader, 17), PreviousRevenue = D(reader, 18),
                            PreviousProfit = D(reader, 19), LastSaleLocal = Date(reader, 20), DemandQuantity = D(reader, 21), Barcodes = reader.GetString(22),
                            CategoryId = reader.IsDBNull(23) ? (long?)null : reader.GetInt64(23), FirstSaleLocal = Date(reader, 24)});
                    }
                // This runs before Commit because it reuses the open connection and transaction.
                description = DescribeFilters(q, connection, tx);
                tx.Commit();
            }
            token.ThrowIfCancellationRequested();
            var result = AnalyticsCalculator.Calculate(q, rows);
            result.FilterDescription = description;
            return result;
        }

        /// <summary>
        /// Search, state and ABC filters are not applied by Load's SQL; they show up only in this
        /// description text.
        /// </summary>
        private static string DescribeFilters(AnalyticsQuery q, SqliteConnection c, SqliteTransaction tx)
        {
            var filters = new List<string>();
            // A null id skips the lookup; an id with no row or an empty name is labelled "не
            // знайдено" instead of failing.
            Action<string, string, long?> describe = (title, sql, id) => { if (!id.HasValue) return; using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = sql; Add(cmd, "@id", id.Value); var name = Convert.ToString(cmd.ExecuteScalar()); filters.Add($"{title}: {(string.IsNullOrEmpty(name) ? "не знайдено" : name)}"); } };
            // Category 0 is the no-category choice, so it gets a fixed label without a lookup.
            if (q.CategoryId == 0) filters.Add("Без категорії");
            else describe("Категорія з підкатегоріями", "SELECT name FROM product_categories WHERE id=@id", q.CategoryId);
            describe("Склад", "SELECT name FROM warehouses WHERE id=@id", q.WarehouseId); describe("Каса", "SELECT name FROM cash_registers WHERE id=@id", q.CashRegisterId);
            describe("Працівник", "SELECT display_name FROM users WHERE id=@id", q.UserId);
            if (q.ActiveFilter != -1) filters.Add(q.ActiveFilter == 1 ? "Лише активні" : "Лише неактивні");
            if (q.ItemKind != "All") filters.Add(q.ItemKind == "Weighted" ? "Вагові" : "Невагові");
            if (!string.IsNullOrWhiteSpace(q.Search)) filters.Add("Пошук: " + q.Search);
            // Only the seven listed state keys add a label; an unknown key adds nothing.
            if (q.StateFilter != "All") { var names = new Dictionary<string, string>{{"Critical","Критичні залишки"},{"Dormant","Залежалі"},{"Missing","Немає в наявності"},{"Negative","Від’ємні залишки"},{"Risk","Ризик дефіциту"},{"Loss","Збиткові"},{"LowMargin","Низька маржа"}}; if (names.TryGetValue(q.StateFilter,out var n)) filters.Add(n); }
            if (q.AbcFilter != "All") filters.Add("ABC: " + q.AbcFilter);
            return filters.Count == 0 ? "Усі товари, включно з неактивними" : string.Join(" · ", filters);
        }

        /// <summary>
        /// The list always starts with an "Усі" entry whose Id is left unset; any unknown kind
        /// throws ArgumentException.
        /// </summary>
        public List<AnalyticsChoice> Choices(string kind)
        {
            var list = new List<AnalyticsChoice> { new AnalyticsChoice { Name = "Усі" } };
            string sql;
            switch (kind) {
                // The extra Id 0 entry matches the SQL rule that @category 0 means products
                // without a category.
                case "Category": list.Add(new AnalyticsChoice { Id = 0, Name = "Без категорії" }); sql = "SELECT id,name FROM product_categories ORDER BY name COLLATE NOCASE"; break;
                case "Warehouse": sql = "SELECT id,name FROM warehouses ORDER BY name COLLATE NOCASE"; break;
                case "Cash": sql = "SELECT id,name FROM cash_registers ORDER BY id"; break;
                case "User": sql = "SELECT id,display_name FROM users ORDER BY display_name COLLATE NOCASE"; break;
                default: throw new ArgumentException("Невідомий довідник аналітики.");
            }
            // Cash registers are ordered by id and the other lists by name with NOCASE; this read
            // opens its own connection and sets no transaction.
            using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(new AnalyticsChoice { Id = r.GetInt64(0), Name = r.GetString(1) }); }
            return list;
        }

        private static void Add(SqliteCommand cmd, string key, object value) => cmd.Parameters.AddWithValue(key, value ?? DBNull.Value);
        /// <summary>
        /// The "o" format gives ISO 8601 UTC text, and ToUniversalTime treats a value of
        /// Unspecified kind as local time.
        /// </summary>
        private static string Utc(DateTime dt) => dt.ToUniversalTime().ToString("o");
        private static decimal D(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
        /// <summary>
        /// NULL or unparsable text gives null; values parsed as UTC are shifted to local time, and
        /// other values keep the kind they were parsed with.
        /// </summary>
        private static DateTime? Date(SqliteDataReader r, int i) => !r.IsDBNull(i) && DateTime.TryParse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d : (DateTime?)null;
    }
}
