/*
 * Renames a category after a name check that ignores letter case, and runs bulk product edits in
 * stages. First permissions are checked and the distinct products loaded. Next each updated
 * product and stock target is computed in memory, so any validation error throws before anything
 * is written. Then a backup is taken, a new category is added if needed, catalogue updates with
 * price history and one audit row are committed in one transaction, and stock targets are posted
 * through a separate stock count. The catalogue commit comes before the count is created, so the
 * two are not one atomic step. The numeric helpers share BulkValue and differ only in rounding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    /// <summary>
    /// Category renaming and bulk editing of the chosen products. A bulk edit is checked whole
    /// before anything is written; a backup is taken first; the catalogue changes go in one
    /// transaction, and stock changes are posted as a stock count of the request's warehouse.
    /// </summary>
    public sealed partial class ProductRepository
    {
        public void RenameCategory(long id, string name)
        {
            string value = (name ?? string.Empty).Trim();
            if (value.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть назву категорії."));
            using (var connection = Database.OpenConnection())
            {
                long? same = CategoryByName(connection, value);
                // Matching its own id is allowed, so a category can be renamed to another letter
                // case of its own name, such as "fruit" to "Fruit".
                if (same.HasValue && same.Value != id)
                    throw new InvalidOperationException(LocalizationService.T("Категорія з такою назвою вже існує."));
                // An update count other than 1 means no row has this id.
                if (Sql.Execute(connection, null, "UPDATE product_categories SET name=@name WHERE id=@id;", "@name", value, "@id", id) != 1)
                    throw new InvalidOperationException(LocalizationService.T("Категорію не знайдено."));
            }
        }

        /// <summary>The category of that name in any letter case, Cyrillic included (SQLite's NOCASE folds only Latin letters).</summary>
        private static long? CategoryByName(Microsoft.Data.Sqlite.SqliteConnection connection, string name)
        {
            // Scans every category with trimmed stored names; the lowest id wins if several match.
            using (var command = Sql.Command(connection, null, "SELECT id,name FROM product_categories ORDER BY id;"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    if (string.Equals(reader.GetString(1).Trim(), name, StringComparison.CurrentCultureIgnoreCase)) return reader.GetInt64(0);
            return null;
        }

        /// <summary>Sets the request's fields a preset stands for; None changes nothing.</summary>
        public static void ApplyPreset(ProductBulkEditRequest request, ProductBulkEditPreset preset)
        {
            // Presets only set fields, so they add to whatever the request already asks for.
            if (preset == ProductBulkEditPreset.Activate || preset == ProductBulkEditPreset.Deactivate) { request.ChangeActive = true; request.IsActive = preset == ProductBulkEditPreset.Activate; }
            if (preset == ProductBulkEditPreset.ZeroStock) request.StockOperation = BulkStockOperation.Zero;
        }

        public ProductBulkEditResult ApplyBulkEdit(ProductBulkEditRequest request, User user)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            PermissionService.Demand(user, "products.edit", "масове редагування товарів");
            // The stock permission is demanded only when the edit changes stock.
            if (request.StockOperation != BulkStockOperation.None) PermissionService.Demand(user, "inventory.count", "зміна залишків товарів");
            // Ids are made distinct, and ids with no product are dropped, so SelectedCount counts
            // only the products found.
            List<Product> products = (request.ProductIds ?? new List<long>()).Distinct().Select(GetById).Where(x => x != null).ToList();
            // The "N" format gives 32 hex digits; this id tags both the audit row and the stock
            // count's comment.
            var result = new ProductBulkEditResult { SelectedCount = products.Count, BatchId = Guid.NewGuid().ToString("N") };

            ProductCategory category = null;
            string newCategory = null;
            // A category id takes precedence over a name. ChangeCategory with neither an id nor a
            // name clears the category.
            if (request.ChangeCategory && request.CategoryId.HasValue)
                category = GetCategories().FirstOrDefault(x => x.Id == request.CategoryId.Value) ?? throw new InvalidOperationException(LocalizationService.T("Категорію не знайдено."));
            else if (request.ChangeCategory && !string.IsNullOrWhiteSpace(request.CategoryName))
                newCategory = request.CategoryName.Trim();
            string unit = (request.UnitName ?? string.Empty).Trim();
            // A blank unit is an error only when the unit is being changed.
            if (request.ChangeUnit && unit.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть одиницю виміру."));

            var catalog = new List<Tuple<Product, Product>>();
            var stock = new List<Tuple<long, decimal>>();
            foreach (Product original in products)
            {
                // The original stays untouched for the comparison below. With Shared rounding and
                // a retail operation, the raw result goes through
                // PricingRules.ToConfiguredRetailPrice instead of accounting rounding.
                var updated = new Product
                {
                    Id = original.Id, Name = BulkName(original.Name, request), CategoryId = original.CategoryId, CategoryName = original.CategoryName, UnitName = request.ChangeUnit ? unit : original.UnitName,
                    IsActive = request.ChangeActive ? request.IsActive : original.IsActive, MiniT400TaxNumber = request.ChangeMiniT400TaxNumber ? request.MiniT400TaxNumber : original.MiniT400TaxNumber,
                    PurchasePrice = BulkMoney(original.PurchasePrice, request.PurchasePriceOperation, request.PurchasePriceValue, original.Name),
                    MinimumPrice = BulkMoney(original.MinimumPrice, request.MinimumPriceOperation, request.MinimumPriceValue, original.Name),
                    RetailPrice = request.RetailRounding == BulkRoundingMode.Shared && request.RetailPriceOperation != BulkNumericOperation.None
                        ? PricingRules.ToConfiguredRetailPrice(BulkValue(original.RetailPrice, request.RetailPriceOperation, request.RetailPriceValue, original.Name))
                        : BulkMoney(original.RetailPrice, request.RetailPriceOperation, request.RetailPriceValue, original.Name),
                    MinimumStock = BulkNumber(original.MinimumStock, request.MinimumStockOperation, request.MinimumStockValue, original.Name)
                };
                if (category != null) { updated.CategoryId = category.Id; updated.CategoryName = category.Name; }
                else if (request.ChangeCategory && newCategory == null) { updated.CategoryId = null; updated.CategoryName = null; }
                // An empty name, such as Replace with blank text, aborts the whole edit before any
                // write, even though earlier products passed.
                if (updated.Name.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть назву товару."));
                // A new category has no id yet, so it counts as a change only when the old name
                // differs ignoring case. Only products with a real change enter the catalogue
                // list.
                if ((newCategory != null ? !string.Equals(original.CategoryName, newCategory, StringComparison.OrdinalIgnoreCase) : updated.CategoryId != original.CategoryId)
                    || updated.Name != original.Name || updated.UnitName != original.UnitName || updated.IsActive != original.IsActive || updated.MiniT400TaxNumber != original.MiniT400TaxNumber
                    || updated.PurchasePrice != original.PurchasePrice || updated.RetailPrice != original.RetailPrice || updated.MinimumPrice != original.MinimumPrice || updated.MinimumStock != original.MinimumStock)
                    catalog.Add(Tuple.Create(original, updated));
                if (request.StockOperation != BulkStockOperation.None)
                {
                    decimal current = WarehouseStock(original.Id, request.WarehouseId);
                    // For example, current 5 with Subtract 8 throws in BulkValue, and Add 2.5
                    // gives 7.5 rounded to 3 decimals.
                    decimal target = request.StockOperation == BulkStockOperation.Zero ? 0m : BulkNumber(current, request.StockOperation == BulkStockOperation.Set ? BulkNumericOperation.Set
                        : request.StockOperation == BulkStockOperation.Add ? BulkNumericOperation.Add : BulkNumericOperation.Subtract, request.StockValue, original.Name);
                    // A target equal to the current stock is skipped.
                    if (target != current) stock.Add(Tuple.Create(original.Id, target));
                }
            }
            // With nothing to change, no backup is taken and only SelectedCount and BatchId are
            // set.
            if (catalog.Count == 0 && stock.Count == 0) return result;

            // The backup is taken before any write, including the new category.
            result.BackupFilePath = new BackupService().CreatePreBulkProductBackup().FilePath;
            if (newCategory != null)
            {
                // The category is added before and outside the transaction below, and is given to
                // every catalogue change.
                long id = AddCategory(newCategory);
                foreach (var change in catalog) { change.Item2.CategoryId = id; change.Item2.CategoryName = newCategory; }
            }
            if (catalog.Count > 0)
                using (var connection = Database.OpenConnection())
                using (var tx = Database.BeginWriteTransaction(connection))
                {
                    // One timestamp is shared by the updates, the price history and the audit row.
                    string now = Sql.Now();
                    foreach (var change in catalog)
                    {
                        Product x = change.Item2;
                        Sql.Execute(connection, tx, @"UPDATE products SET name=@name,category_id=@category,unit_name=@unit,is_active=@active,mini_t400_tax_number=@tax,purchase_price=@purchase,retail_price=@retail,
minimum_price=@minPrice,minimum_stock=@minStock,updated_at=@now WHERE id=@id;", "@name", x.Name, "@category", x.CategoryId, "@unit", x.UnitName, "@active", x.IsActive, "@tax", x.MiniT400TaxNumber,
                            "@purchase", x.PurchasePrice, "@retail", x.RetailPrice, "@minPrice", x.MinimumPrice, "@minStock", x.MinimumStock, "@now", now, "@id", x.Id);
                        // History is written only when the purchase or retail price changed; a
                        // minimum-price change alone adds none.
                        if (x.PurchasePrice != change.Item1.PurchasePrice || x.RetailPrice != change.Item1.RetailPrice)
                            WritePriceHistory(connection, tx, x.Id, x.PurchasePrice, x.RetailPrice, "ProductEdited", null, user.Id, now);
                    }
                    // One audit row covers the whole batch, with entity id 0 and the batch id, the
                    // count and the comment in its details.
                    ReplenishmentRepository.Audit(connection, tx, user.Id, "PRODUCTS_BULK_EDITED", "Product", 0, "batch=" + result.BatchId + "; products=" + catalog.Count + "; " + (request.Comment ?? string.Empty), now);
                    tx.Commit();
                }
            result.CatalogChangedCount = catalog.Count;

            if (stock.Count > 0)
            {
                var inventory = new InventoryRepository();
                // The count's comment carries the batch id, which ties it to the audit row.
                long id = inventory.CreateInventory(request.WarehouseId, LocalizationService.T("Масове редагування") + " " + result.BatchId + (string.IsNullOrWhiteSpace(request.Comment) ? string.Empty : "; " + request.Comment.Trim()), user.Id);
                foreach (var change in stock)
                {
                    // Each target becomes the counted quantity of its product on the new count.
                    inventory.EnsureInventoryProduct(id, change.Item1);
                    inventory.SaveInventoryItem(id, new InventoryItem { ProductId = change.Item1, ActualQuantity = change.Item2, CountedAt = DateTime.Now });
                }
                // The count is posted under the editing user, and its id and number go into the
                // result.
                inventory.PostInventory(id, user.Id);
                result.InventoryId = id;
                result.InventoryNumber = inventory.GetInventory(id).Number;
                result.StockChangedCount = stock.Count;
            }
            return result;
        }

        /// <summary>
        /// Prefix and Suffix join with no separator and trim the whole result; for example, "New "
        /// and "Tea" give "New Tea". FindReplace is case-sensitive, and an empty find text returns
        /// the name as it was, untrimmed.
        /// </summary>
        private static string BulkName(string name, ProductBulkEditRequest request)
        {
            string value = request.NameValue ?? string.Empty;
            switch (request.NameOperation)
            {
                case BulkNameOperation.Replace: return value.Trim();
                case BulkNameOperation.Prefix: return (value + name).Trim();
                case BulkNameOperation.Suffix: return (name + value).Trim();
                case BulkNameOperation.FindReplace: return string.IsNullOrEmpty(request.NameFind) ? name : name.Replace(request.NameFind, value).Trim();
                default: return name;
            }
        }

        /// <summary>
        /// Applies the operation, then rejects a negative result by naming the product. For
        /// example, 200 with IncreasePercent 15 gives 230, and DecreasePercent above 100 throws.
        /// Unknown operations return the old value unchecked.
        /// </summary>
        private static decimal BulkValue(decimal old, BulkNumericOperation operation, decimal value, string product)
        {
            decimal result;
            switch (operation)
            {
                case BulkNumericOperation.Set: result = value; break;
                case BulkNumericOperation.Add: result = old + value; break;
                case BulkNumericOperation.Subtract: result = old - value; break;
                case BulkNumericOperation.IncreasePercent: result = old * (1m + value / 100m); break;
                case BulkNumericOperation.DecreasePercent: result = old * (1m - value / 100m); break;
                default: return old;
            }
            if (result < 0) throw new InvalidOperationException(LocalizationService.T("Значення не може стати від'ємним") + ": " + product);
            return result;
        }

        /// <summary>
        /// Rounds to 3 decimals with midpoints away from zero, so 1.2345 becomes 1.235.
        /// </summary>
        private static decimal BulkNumber(decimal old, BulkNumericOperation operation, decimal value, string product) =>
            operation == BulkNumericOperation.None ? old : decimal.Round(BulkValue(old, operation, value, product), 3, MidpointRounding.AwayFromZero);

        private static decimal BulkMoney(decimal old, BulkNumericOperation operation, decimal value, string product) =>
            operation == BulkNumericOperation.None ? old : PricingRules.ToAccountingMoney(BulkValue(old, operation, value, product));

        /// <summary>
        /// Opens a connection for each product and sums the signed movement quantities in the one
        /// warehouse; no movements gives 0.
        /// </summary>
        private static decimal WarehouseStock(long productId, long warehouseId)
        {
            using (var connection = Database.OpenConnection())
                return Sql.Dec(Sql.Scalar(connection, null, "SELECT COALESCE(SUM(quantity),0) FROM stock_movements WHERE product_id=@p AND warehouse_id=@w;", "@p", productId, "@w", warehouseId));
        }
    }
}
