/*
 * Reports the stock held per warehouse, where a product's stock is the sum of its signed
 * stock_movements quantities in that warehouse. A shared SQL fragment yields one row per active
 * product with its balance, prices and minimum stock. Read appends a search filter, an ordering
 * and an optional limit to that fragment, and both the search and the inventory total go through
 * Read. The low-stock list instead wraps the fragment as a subquery, and every method opens its
 * own connection and binds the warehouse as @w.
 */
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>Stock per warehouse as the signed sum of stock_movements.</summary>
    public sealed class StockRepository
    {
        /// <summary>
        /// Readers pick columns by position, so index 6 is the balance and index 9 the minimum
        /// stock. COALESCE turns a product with no movements in the warehouse into stock 0 rather
        /// than NULL, so such products still appear. The text ends in a space after is_active=1 so
        /// that callers can append AND or ORDER clauses directly.
        /// </summary>
        private const string Balances = @"SELECT p.id,p.internal_code,p.sku,p.name,COALESCE(c.name,''),p.unit_name,
COALESCE((SELECT SUM(m.quantity) FROM stock_movements m WHERE m.product_id=p.id AND m.warehouse_id=@w),0) AS stock,p.purchase_price,p.retail_price,p.minimum_stock
FROM products p LEFT JOIN product_categories c ON c.id=p.category_id WHERE p.is_active=1 ";

        public decimal TotalInventoryValue(long warehouseId)
        {
            // Reads every active product (empty query, no limit) and adds only rows with a
            // positive balance, so a product at -2 neither lowers nor raises the total.
            return Read(warehouseId, string.Empty, null).Where(x => x.Quantity > 0).Sum(x => x.StockValue);
        }

        /// <summary>Active products with a minimum stock whose balance has come down to it.</summary>
        public List<LowStockProduct> GetSoonEndingProducts(long warehouseId)
        {
            var result = new List<LowStockProduct>();
            // The outer filter needs a positive minimum, and <= lists a product that sits exactly
            // at it. With minimum 5, stock 5 is listed and stock 6 is not; products with no
            // minimum never appear.
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, "SELECT * FROM (" + Balances + ") x WHERE x.minimum_stock>0 AND x.stock<=x.minimum_stock ORDER BY x.name COLLATE NOCASE;", "@w", warehouseId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new LowStockProduct { ProductId = reader.GetInt64(0), InternalCode = Sql.Text(reader, 1), ProductName = reader.GetString(3), UnitName = Sql.Text(reader, 5), Quantity = Sql.Dec(reader, 6), MinimumStock = Sql.Dec(reader, 9) });
            return result;
        }

        public List<StockBalanceRow> SearchBalances(string query, long warehouseId, int limit)
        {
            return Read(warehouseId, query, limit);
        }

        public List<StockMovementRow> GetMovements(long productId, long warehouseId, int limit)
        {
            var result = new List<StockMovementRow>();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, @"SELECT m.id,m.created_at,m.movement_type,m.quantity,m.unit_cost,m.reference_type,m.reference_id,m.comment,COALESCE(u.display_name,'')
FROM stock_movements m LEFT JOIN users u ON u.id=m.user_id WHERE m.product_id=@p AND m.warehouse_id=@w ORDER BY m.id DESC LIMIT @limit;", "@p", productId, "@w", warehouseId, "@limit", limit))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new StockMovementRow { Id = reader.GetInt64(0), CreatedAt = Sql.Time(reader, 1), MovementType = reader.GetString(2), Quantity = Sql.Dec(reader, 3), UnitCost = Sql.Dec(reader, 4),
                        ReferenceType = Sql.Text(reader, 5), ReferenceId = Sql.LongOrNull(reader, 6), Comment = Sql.Text(reader, 7), UserName = Sql.Text(reader, 8) });
            return result;
        }

        private static List<StockBalanceRow> Read(long warehouseId, string query, int? limit)
        {
            var result = new List<StockBalanceRow>();
            // A null or whitespace query becomes empty, which makes @q='' true and turns the
            // filter off. Otherwise name, internal code and SKU match through the
            // normalized_contains_ci SQL function, while a barcode must equal the trimmed text
            // exactly. The limit is written into the text only when one is given, so null means no
            // limit.
            string text = (query ?? string.Empty).Trim();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, Balances + @"AND (@q='' OR normalized_contains_ci(p.name,@q)=1 OR normalized_contains_ci(p.internal_code,@q)=1 OR normalized_contains_ci(p.sku,@q)=1
 OR EXISTS(SELECT 1 FROM product_barcodes b WHERE b.product_id=p.id AND b.barcode=@q)) ORDER BY p.name COLLATE NOCASE" + (limit.HasValue ? " LIMIT " + limit.Value : "") + ";", "@w", warehouseId, "@q", text))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new StockBalanceRow { ProductId = reader.GetInt64(0), InternalCode = Sql.Text(reader, 1), Sku = Sql.Text(reader, 2), ProductName = reader.GetString(3), CategoryName = Sql.Text(reader, 4),
                        UnitName = Sql.Text(reader, 5), Quantity = Sql.Dec(reader, 6), PurchasePrice = Sql.Dec(reader, 7), RetailPrice = Sql.Dec(reader, 8) });
            return result;
        }
    }
}
