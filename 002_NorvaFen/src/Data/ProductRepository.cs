/*
 * Keeps the product catalogue in SQLite and reads it back as Product objects. Every read goes
 * through Query, which runs the shared SelectProduct text with a caller's WHERE or ORDER BY tail
 * bound to a single @value parameter. It then fills each product's barcodes with a second query on
 * the same connection. Save checks a product and writes it, its barcode set and a price-history
 * row in one write transaction. Purchase posting calls WritePriceHistory too, so both paths record
 * price changes the same way. Stock is never stored on a product: SelectProduct derives it from
 * stock_movements, so Save and Delete work through movements instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>The catalogue: products, barcodes, categories and the price history. Stock is the sum of stock_movements.</summary>
    public sealed partial class ProductRepository
    {
        /// <summary>
        /// The trailing space lets callers append a WHERE or ORDER BY clause directly. Column order
        /// is fixed because Query reads fields by position 0 to 14. The correlated subquery at
        /// position 14 gives stock summed over all warehouses, or 0 when a product has no
        /// movements.
        /// </summary>
        private const string SelectProduct = @"SELECT p.id,p.internal_code,p.sku,p.name,p.category_id,c.name,p.unit_name,p.purchase_price,p.retail_price,p.minimum_price,p.minimum_stock,p.is_active,p.is_weighted,p.mini_t400_tax_number,
(SELECT COALESCE(SUM(m.quantity),0) FROM stock_movements m WHERE m.product_id=p.id)
FROM products p LEFT JOIN product_categories c ON c.id=p.category_id ";

        /// <summary>
        /// Returns the id of the category with the trimmed name and inserts an active one only when
        /// CategoryByName finds none. For a category that already exists, the tax number argument
        /// is not applied.
        /// </summary>
        public long AddCategory(string name, int? miniT400TaxNumber = null)
        {
            string value = (name ?? string.Empty).Trim();
            // A null, empty or whitespace-only name is rejected before any connection is opened.
            if (value.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть назву категорії."));
            using (var connection = Database.OpenConnection())
            {
                long? existing = CategoryByName(connection, value);
                if (existing.HasValue) return existing.Value;
                return Sql.Insert(connection, null, "INSERT INTO product_categories(name,mini_t400_tax_number,is_active,created_at) VALUES(@name,@tax,1,@now)",
                    "@name", value, "@tax", miniT400TaxNumber, "@now", Sql.Now());
            }
        }

        /// <summary>
        /// Only active categories are returned, sorted by name with SQLite's NOCASE collation. A
        /// NULL tax number stays null instead of being read as 0.
        /// </summary>
        public List<ProductCategory> GetCategories()
        {
            var result = new List<ProductCategory>();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, "SELECT id,name,mini_t400_tax_number FROM product_categories WHERE is_active=1 ORDER BY name COLLATE NOCASE;"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new ProductCategory { Id = reader.GetInt64(0), Name = reader.GetString(1), MiniT400TaxNumber = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2) });
            return result;
        }

        /// <summary>Creates or updates a product with its barcodes; a price change is written to the history under the given source.</summary>
        public long Save(Product product, long userId, string source = "ProductEdited")
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            // The internal code is optional. Once trimmed, an empty code is stored as NULL through
            // the values array and skips the uniqueness check below.
            string code = (product.InternalCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(product.Name)) throw new InvalidOperationException(LocalizationService.T("Вкажіть назву товару."));
            if (product.PurchasePrice < 0 || product.RetailPrice < 0 || product.MinimumPrice < 0)
                throw new InvalidOperationException(LocalizationService.T("Ціна не може бути від'ємною."));
            // Barcodes are trimmed, blanks are dropped and exact duplicates are removed before the
            // conflict checks and the insert. For example, {" A1 ", "A1", "", null} becomes
            // {"A1"}.
            var barcodes = (product.Barcodes ?? new List<string>()).Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Both uniqueness checks run inside the write transaction and exclude the
                // product's own id, so re-saving a product with its current code or barcodes
                // passes. A null scalar result is taken as no conflicting row.
                if (code.Length > 0 && Sql.Scalar(connection, tx, "SELECT id FROM products WHERE internal_code=@code AND id<>@id;", "@code", code, "@id", product.Id) != null)
                    throw new InvalidOperationException(LocalizationService.T("Товар з таким кодом уже існує") + ": " + code);
                foreach (string barcode in barcodes)
                    if (Sql.Scalar(connection, tx, "SELECT product_id FROM product_barcodes WHERE barcode=@barcode AND product_id<>@id;", "@barcode", barcode, "@id", product.Id) != null)
                        throw new InvalidOperationException(LocalizationService.T("Штрихкод уже належить іншому товару") + ": " + barcode);
                string now = Sql.Now();
                // These stay null for a new product, which makes the later price comparison differ
                // and the history source ProductCreated.
                decimal? oldPurchase = null, oldRetail = null;
                long id = product.Id;
                // One parameter array serves both the INSERT and the UPDATE. A null or blank unit
                // name is stored as "шт".
                object[] values =
                {
                    "@id", id, "@code", code.Length == 0 ? null : code, "@sku", product.Sku, "@name", product.Name.Trim(), "@category", product.CategoryId,
                    "@unit", string.IsNullOrWhiteSpace(product.UnitName) ? "шт" : product.UnitName.Trim(), "@purchase", product.PurchasePrice, "@retail", product.RetailPrice,
                    "@minPrice", product.MinimumPrice, "@minStock", product.MinimumStock, "@active", product.IsActive, "@weighted", product.IsWeighted,
                    "@tax", product.MiniT400TaxNumber, "@now", now
                };
                if (id == 0)
                {
                    id = Sql.Insert(connection, tx, @"INSERT INTO products(internal_code,sku,name,category_id,unit_name,purchase_price,retail_price,minimum_price,minimum_stock,is_active,is_weighted,mini_t400_tax_number,created_at,updated_at)
VALUES(@code,@sku,@name,@category,@unit,@purchase,@retail,@minPrice,@minStock,@active,@weighted,@tax,@now,@now)", values);
                    // A new product's opening stock becomes an Initial movement in warehouse 1 at
                    // the purchase price, because stock is only ever the sum of movements. A
                    // quantity of zero writes no movement.
                    if (product.StockQuantity != 0)
                        Sql.Execute(connection, tx, "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,user_id,created_at) VALUES(@p,1,'Initial',@q,@cost,'Product',@u,@now);",
                            "@p", id, "@q", product.StockQuantity, "@cost", product.PurchasePrice, "@u", userId, "@now", now);
                }
                else
                {
                    // The old prices are read inside the transaction before the UPDATE, so the
                    // history check compares against what was stored. A missing id throws before
                    // anything is written.
                    using (var command = Sql.Command(connection, tx, "SELECT purchase_price,retail_price FROM products WHERE id=@id;", "@id", id))
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException(LocalizationService.T("Товар не знайдено."));
                        oldPurchase = Sql.Dec(reader, 0);
                        oldRetail = Sql.Dec(reader, 1);
                    }
                    Sql.Execute(connection, tx, @"UPDATE products SET internal_code=@code,sku=@sku,name=@name,category_id=@category,unit_name=@unit,purchase_price=@purchase,retail_price=@retail,
minimum_price=@minPrice,minimum_stock=@minStock,is_active=@active,is_weighted=@weighted,mini_t400_tax_number=@tax,updated_at=@now WHERE id=@id;", values);
                }
                // History is written only when a price changed, and always for a new product. A
                // new product gets ProductCreated, MiniT400Sync passes through unchanged, and any
                // other source becomes ProductEdited, so Save(p, u, "Import") is recorded as
                // ProductEdited.
                if (oldPurchase != product.PurchasePrice || oldRetail != product.RetailPrice)
                    WritePriceHistory(connection, tx, id, product.PurchasePrice, product.RetailPrice, oldPurchase == null ? "ProductCreated" : source == "MiniT400Sync" ? source : "ProductEdited", null, userId, now);
                // The barcode set is replaced as a whole, so a barcode left out of
                // product.Barcodes is removed from the product.
                Sql.Execute(connection, tx, "DELETE FROM product_barcodes WHERE product_id=@id;", "@id", id);
                foreach (string barcode in barcodes)
                    Sql.Execute(connection, tx, "INSERT INTO product_barcodes(product_id,barcode) VALUES(@id,@barcode);", "@id", id, "@barcode", barcode);
                tx.Commit();
                // The id is written back only after the commit, so a failed save leaves a new
                // product's Id at 0.
                product.Id = id;
                return id;
            }
        }

        /// <summary>
        /// Takes the caller's connection and transaction so the history row commits or rolls back
        /// together with the price change it records. referenceId links the row to a source
        /// document such as a purchase session and may be null.
        /// </summary>
        internal static void WritePriceHistory(SqliteConnection connection, SqliteTransaction tx, long productId, decimal purchase, decimal retail, string source, long? referenceId, long userId, string now)
        {
            Sql.Execute(connection, tx, "INSERT INTO product_price_history(product_id,purchase_price,retail_price,source_type,reference_id,user_id,changed_at) VALUES(@p,@purchase,@retail,@source,@ref,@u,@now);",
                "@p", productId, "@purchase", purchase, "@retail", retail, "@source", source, "@ref", referenceId, "@u", userId, "@now", now);
        }

        /// <summary>
        /// Single returns the first matching product or null.
        /// </summary>
        public Product GetById(long id) => Single("WHERE p.id=@value", id);

        public Product GetByInternalCodeExact(string code) => Single("WHERE p.internal_code=@value", (code ?? string.Empty).Trim());

        /// <summary>The cashier lookup: an exact barcode first, then an exact internal code.</summary>
        public Product GetByBarcodeOrCodeExact(string text)
        {
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0) return null;
            // An active product holding the barcode wins. If there is none, the text is tried as
            // an internal code, and that product is returned even when it is inactive.
            return GetProductsByBarcodeExact(value).FirstOrDefault(x => x.IsActive) ?? GetByInternalCodeExact(value);
        }

        public List<Product> GetProductsByBarcodeExact(string barcode)
        {
            // Every product holding the barcode is returned, sorted by name. The int.MaxValue
            // limit tells Query to add no LIMIT clause.
            return Query("WHERE p.id IN (SELECT product_id FROM product_barcodes WHERE barcode=@value) ORDER BY p.name COLLATE NOCASE", (barcode ?? string.Empty).Trim(), int.MaxValue);
        }

        /// <summary>Name, code, SKU or barcode contains the text, in any letter case.</summary>
        public List<Product> SearchAll(string query)
        {
            string text = (query ?? string.Empty).Trim();
            // An empty query matches every product through @value=''. Otherwise a product
            // qualifies when normalized_contains_ci reports a match on its name, internal code,
            // SKU or any of its barcodes.
            return Query(@"WHERE (@value='' OR normalized_contains_ci(p.name,@value)=1 OR normalized_contains_ci(p.internal_code,@value)=1 OR normalized_contains_ci(p.sku,@value)=1
 OR EXISTS(SELECT 1 FROM product_barcodes b WHERE b.product_id=p.id AND normalized_contains_ci(b.barcode,@value)=1)) ORDER BY p.name COLLATE NOCASE", text, int.MaxValue);
        }

        public List<Product> SearchAdvanced(ProductSearchCriteria criteria, int limit, bool activeOnly)
        {
            criteria = criteria ?? new ProductSearchCriteria();
            // Filtering happens in memory. The text search narrows rows in SQL first, or every
            // product is loaded when AnyText is blank, and the other criteria are then applied to
            // the loaded list.
            IEnumerable<Product> rows = (string.IsNullOrWhiteSpace(criteria.AnyText) ? GetAllForExcelExport() : SearchAll(criteria.AnyText));
            rows = rows.Where(p => (!activeOnly || p.IsActive)
                && SearchTextMatcher.NormalizedContains(p.InternalCode, criteria.InternalCode)
                && SearchTextMatcher.NormalizedContains(p.Name, criteria.Name)
                && SearchTextMatcher.NormalizedContains(p.Sku, criteria.Sku)
                && (string.IsNullOrWhiteSpace(criteria.Barcode) || p.Barcodes.Any(b => SearchTextMatcher.NormalizedContains(b, criteria.Barcode)))
                && SearchTextMatcher.NormalizedContains(p.CategoryName, criteria.Category)
                && (!criteria.PriceFrom.HasValue || p.RetailPrice >= criteria.PriceFrom.Value)
                && (!criteria.PriceTo.HasValue || p.RetailPrice <= criteria.PriceTo.Value)
                && (!criteria.StockFrom.HasValue || p.StockQuantity >= criteria.StockFrom.Value)
                && (!criteria.StockTo.HasValue || p.StockQuantity <= criteria.StockTo.Value));
            // A negative limit is clamped to 0, which gives an empty list.
            return rows.Take(Math.Max(0, limit)).ToList();
        }

        public List<Product> GetAllForExcelExport() => Query("ORDER BY p.name COLLATE NOCASE", null, int.MaxValue);

        /// <summary>
        /// Throws whenever the UPDATE affects anything other than exactly one row, so an unknown id
        /// fails.
        /// </summary>
        public void SetActive(long id, bool active, long userId)
        {
            using (var connection = Database.OpenConnection())
                if (Sql.Execute(connection, null, "UPDATE products SET is_active=@active,updated_at=@now WHERE id=@id;", "@active", active, "@now", Sql.Now(), "@id", id) != 1)
                    throw new InvalidOperationException(LocalizationService.T("Товар не знайдено."));
        }

        /// <summary>Deletes a product that no document or movement refers to; otherwise it can only be made inactive.</summary>
        public void Delete(long id, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Any movement, sale line or purchase line that refers to the product blocks
                // deletion. The three counts are added, so one reference in any table is enough.
                long uses = Convert.ToInt64(Sql.Scalar(connection, tx, @"SELECT (SELECT COUNT(*) FROM stock_movements WHERE product_id=@id)+(SELECT COUNT(*) FROM sale_items WHERE product_id=@id)
+(SELECT COUNT(*) FROM purchase_items WHERE product_id=@id);", "@id", id));
                if (uses > 0) throw new InvalidOperationException(LocalizationService.T("Товар уже є в документах; його можна лише зробити неактивним."));
                // Barcodes and price history are deleted first, inside the same transaction as the
                // product row.
                Sql.Execute(connection, tx, "DELETE FROM product_barcodes WHERE product_id=@id; DELETE FROM product_price_history WHERE product_id=@id; DELETE FROM products WHERE id=@id;", "@id", id);
                tx.Commit();
            }
        }

        public void UpdateRetailPriceFromMiniT400(long id, decimal retailPrice, long userId)
        {
            if (retailPrice < 0) throw new InvalidOperationException(LocalizationService.T("Ціна не може бути від'ємною."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The purchase price is read both to confirm the product exists and to carry it
                // unchanged into the history row. A history row is written even when the retail
                // price equals the stored one.
                object purchase = Sql.Scalar(connection, tx, "SELECT purchase_price FROM products WHERE id=@id;", "@id", id);
                if (purchase == null) throw new InvalidOperationException(LocalizationService.T("Товар не знайдено."));
                string now = Sql.Now();
                Sql.Execute(connection, tx, "UPDATE products SET retail_price=@price,updated_at=@now WHERE id=@id;", "@price", retailPrice, "@now", now, "@id", id);
                WritePriceHistory(connection, tx, id, Sql.Dec(purchase), retailPrice, "MiniT400Sync", null, userId, now);
                tx.Commit();
            }
        }

        public List<ProductPriceHistoryEntry> GetPriceHistory(long productId)
        {
            var result = new List<ProductPriceHistoryEntry>();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, @"SELECT h.id,h.purchase_price,h.retail_price,h.source_type,h.reference_id,u.display_name,h.changed_at
FROM product_price_history h LEFT JOIN users u ON u.id=h.user_id WHERE h.product_id=@p ORDER BY h.id DESC;", "@p", productId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new ProductPriceHistoryEntry { Id = reader.GetInt64(0), PurchasePrice = Sql.Dec(reader, 1), RetailPrice = Sql.Dec(reader, 2), SourceType = reader.GetString(3),
                        ReferenceId = Sql.LongOrNull(reader, 4), UserName = Sql.Text(reader, 5), ChangedAt = Sql.Time(reader, 6) });
            return result;
        }

        public List<ProductPurchaseHistoryEntry> GetPurchaseHistory(long productId)
        {
            var result = new List<ProductPurchaseHistoryEntry>();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, @"SELECT i.id,p.number,s.number,s.session_date,COALESCE(sp.name,p.supplier_name,''),i.quantity,pr.unit_name,i.unit_cost,COALESCE(i.markup_percent,0),i.retail_price
FROM purchase_items i JOIN purchase_sessions s ON s.id=i.session_id JOIN purchases p ON p.id=s.purchase_id JOIN products pr ON pr.id=i.product_id LEFT JOIN suppliers sp ON sp.id=p.supplier_id
WHERE i.product_id=@p AND s.status='Posted' ORDER BY s.session_date DESC,i.id DESC;", "@p", productId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new ProductPurchaseHistoryEntry { PurchaseItemId = reader.GetInt64(0), PurchaseNumber = Sql.Text(reader, 1), SessionNumber = Sql.Text(reader, 2), SessionDate = Sql.Time(reader, 3),
                        SupplierName = Sql.Text(reader, 4), Quantity = Sql.Dec(reader, 5), UnitName = Sql.Text(reader, 6), UnitCost = Sql.Dec(reader, 7), MarkupPercent = Sql.Dec(reader, 8), RetailPrice = Sql.Dec(reader, 9) });
            return result;
        }

        private Product Single(string where, object value) => Query(where, value, 1).FirstOrDefault();

        private static List<Product> Query(string where, object value, int limit)
        {
            var result = new List<Product>();
            using (var connection = Database.OpenConnection())
            {
                // The WHERE tail is concatenated, but the search value is always bound as @value.
                // A limit of int.MaxValue means no LIMIT clause, so Single's limit of 1 becomes "
                // LIMIT 1;".
                using (var command = Sql.Command(connection, null, SelectProduct + where + (limit == int.MaxValue ? ";" : " LIMIT " + limit + ";"), "@value", value))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new Product
                        {
                            // is_active and is_weighted count as true only when the stored value
                            // is exactly 1.
                            Id = reader.GetInt64(0), InternalCode = Sql.Text(reader, 1), Sku = Sql.Text(reader, 2), Name = reader.GetString(3), CategoryId = Sql.LongOrNull(reader, 4),
                            CategoryName = Sql.Text(reader, 5), UnitName = Sql.Text(reader, 6), PurchasePrice = Sql.Dec(reader, 7), RetailPrice = Sql.Dec(reader, 8), MinimumPrice = Sql.Dec(reader, 9),
                            MinimumStock = Sql.Dec(reader, 10), IsActive = reader.GetInt64(11) == 1, IsWeighted = reader.GetInt64(12) == 1, MiniT400TaxNumber = reader.GetInt32(13), StockQuantity = Sql.Dec(reader, 14)
                        });
                // Barcodes for all returned ids are loaded in one extra query instead of one query
                // per product. This query is skipped when nothing matched. ORDER BY id keeps each
                // product's barcodes in insertion order.
                var byId = result.ToDictionary(x => x.Id);
                if (byId.Count > 0)
                    using (var command = Sql.Command(connection, null, "SELECT product_id,barcode FROM product_barcodes WHERE product_id IN (" + string.Join(",", byId.Keys) + ") ORDER BY id;"))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) byId[reader.GetInt64(0)].Barcodes.Add(reader.GetString(1));
            }
            return result;
        }
    }
}
