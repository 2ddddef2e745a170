/*
 * Exports the product catalogue to an .xlsx sheet with MiniExcel and imports one back. Read turns
 * sheet rows into Row objects and collects validation errors. Plan matches each row to an existing
 * product, compares it with the database, marks it Changed and returns a category map.
 * PreviewImport runs Plan without a transaction just to report counts. Import repeats Read and
 * Plan inside a write transaction, inserts the new categories, writes each changed product with a
 * price-history entry, and commits once at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using MiniExcelLibs;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// The product catalogue to and from an .xlsx sheet. Import finds a product by internal code,
    /// or else by a barcode that belongs to exactly one product; it creates and updates products
    /// and categories in one transaction after a PRE_IMPORT backup, deletes nothing and never
    /// touches stock.
    /// </summary>
    public sealed class ProductExcelService
    {
        /// <summary>
        /// These headers are both the export keys and the names Read looks up, and the code refers
        /// to them by index. Renaming or reordering one changes both directions. The last column is
        /// exported but never read back.
        /// </summary>
        private static readonly string[] Columns = { "Код", "Артикул", "Назва", "Категорія", "Од.", "Закупівельна ціна", "Роздрібна ціна", "Мінімальний залишок", "Штрихкоди", "Активний", "Залишок" };

        /// <summary>
        /// Line is the sheet row number, counting the header. ProductId stays 0 for a product still
        /// to be created, and Plan sets Changed.
        /// </summary>
        private sealed class Row
        {
            public int Line; public string Code, Sku, Name, Category, Unit, Barcodes; public decimal Purchase, Retail, MinimumStock; public bool Active;
            public long ProductId; public bool Changed;
        }

        public ProductExcelExportResult Export(string path)
        {
            var products = new ProductRepository().SearchAll(string.Empty);
            // Barcodes are joined with ", ", which Split reads back. Active becomes так or ні, and
            // Read treats ні as inactive.
            var rows = products.Select(p => new Dictionary<string, object>
            {
                { Columns[0], p.InternalCode ?? "" }, { Columns[1], p.Sku ?? "" }, { Columns[2], p.Name }, { Columns[3], p.CategoryName ?? "" }, { Columns[4], p.UnitName },
                { Columns[5], p.PurchasePrice }, { Columns[6], p.RetailPrice }, { Columns[7], p.MinimumStock }, { Columns[8], string.Join(", ", p.Barcodes ?? new List<string>()) },
                { Columns[9], p.IsActive ? "так" : "ні" }, { Columns[10], p.StockQuantity }
            }).ToList();
            // overwriteFile: true replaces an existing file at the path.
            MiniExcel.SaveAs(path, rows, overwriteFile: true);
            return new ProductExcelExportResult { ProductCount = rows.Count, FilePath = path };
        }

        public ProductExcelImportPreview PreviewImport(string path, bool canCreateCategories)
        {
            var preview = new ProductExcelImportPreview();
            var rows = Read(path, preview);
            using (var connection = Database.OpenConnection())
                Plan(connection, null, rows, preview, canCreateCategories);
            preview.ErrorCount = preview.Errors.Count;
            return preview;
        }

        public ProductExcelImportResult Import(string path, long? userId, bool canCreateCategories)
        {
            var plan = new ProductExcelImportPreview();
            var rows = Read(path, plan);
            // Read errors stop the import before any backup is made. Only the first five errors
            // appear in the message.
            if (plan.Errors.Count > 0) throw new InvalidDataException("У файлі є помилки: " + string.Join("; ", plan.Errors.Take(5)));
            // The backup is made before the write transaction opens.
            var result = new ProductExcelImportResult { BackupFilePath = new BackupService().CreatePreImportBackup().FilePath };
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Planning runs again inside the transaction, so matches and counts reflect the
                // database as this transaction sees it, not as it was at preview time.
                var categories = Plan(connection, tx, rows, plan, canCreateCategories);
                // Throwing here disposes the uncommitted transaction, which rolls it back. This
                // covers a refused category or barcodes that belong to several products.
                if (plan.Errors.Count > 0) throw new InvalidDataException(string.Join("; ", plan.Errors.Take(5)));
                string now = Sql.Now();
                // ToList copies the names first because the loop writes into the same dictionary.
                // The spelling inserted is the one from the first row that named the category.
                foreach (var name in categories.Where(x => x.Value == 0).Select(x => x.Key).ToList())
                    categories[name] = Sql.Insert(connection, tx, "INSERT INTO product_categories(name,is_active,created_at) VALUES(@n,1,@now)", "@n", name, "@now", now);
                foreach (var row in rows.Where(x => x.Changed))
                {
                    // The array alternates parameter names and values. An empty code is stored as
                    // NULL, and an empty category as a NULL category_id.
                    object[] values =
                    {
                        "@id", row.ProductId, "@code", row.Code.Length == 0 ? null : row.Code, "@sku", row.Sku, "@name", row.Name,
                        "@category", row.Category.Length == 0 ? (object)null : categories[row.Category], "@unit", row.Unit, "@purchase", row.Purchase,
                        "@retail", row.Retail, "@minStock", row.MinimumStock, "@active", row.Active, "@now", now
                    };
                    // A new row receives its id here, and the price history and barcodes below
                    // need that id.
                    if (row.ProductId == 0)
                        row.ProductId = Sql.Insert(connection, tx, "INSERT INTO products(internal_code,sku,name,category_id,unit_name,purchase_price,retail_price,minimum_stock,is_active,created_at,updated_at) VALUES(@code,@sku,@name,@category,@unit,@purchase,@retail,@minStock,@active,@now,@now)", values);
                    else
                        Sql.Execute(connection, tx, "UPDATE products SET internal_code=@code,sku=@sku,name=@name,category_id=@category,unit_name=@unit,purchase_price=@purchase,retail_price=@retail,minimum_stock=@minStock,is_active=@active,updated_at=@now WHERE id=@id", values);
                    // Every changed row, new or updated, gets a price-history entry, even when
                    // only the name changed. A null user is recorded as 0.
                    ProductRepository.WritePriceHistory(connection, tx, row.ProductId, row.Purchase, row.Retail, "ExcelImport", null, userId ?? 0, now);
                    // An empty barcode cell leaves the stored barcodes alone. A non-empty one
                    // replaces the whole set: stored 111 and 222 with the cell 333 leaves only
                    // 333.
                    if (row.Barcodes.Length > 0)
                    {
                        Sql.Execute(connection, tx, "DELETE FROM product_barcodes WHERE product_id=@id", "@id", row.ProductId);
                        foreach (string barcode in Split(row.Barcodes))
                            Sql.Execute(connection, tx, "INSERT INTO product_barcodes(product_id,barcode) VALUES(@id,@b)", "@id", row.ProductId, "@b", barcode);
                    }
                }
                tx.Commit();
            }
            // These counts come from the second Plan run, not from the preview shown earlier.
            result.ImportedRows = rows.Count; result.Created = plan.Created; result.Updated = plan.Updated; result.Unchanged = plan.Unchanged;
            return result;
        }

        /// <summary>
        /// Splits on comma or semicolon, trims each part, drops blanks and removes exact
        /// duplicates. For example, " 111; 222,111" gives 111 and 222.
        /// </summary>
        private static IEnumerable<string> Split(string barcodes) => barcodes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal);

        private static List<Row> Read(string path, ProductExcelImportPreview preview)
        {
            var rows = new List<Row>();
            // Starting at 1 for the header makes the first data row report as 2. Incrementing
            // before the blank-row skip keeps later numbers aligned.
            int line = 1;
            foreach (IDictionary<string, object> cells in MiniExcel.Query(path, useHeaderRow: true))
            {
                line++;
                // A missing column reads as an empty string, not as an error.
                string Text(int column) => cells.TryGetValue(Columns[column], out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
                decimal Number(int column)
                {
                    // Removes spaces and turns a decimal comma into a point, so "1 234,50" becomes
                    // 1234.50. A value such as "1,234.50" becomes "1.234.50" and is rejected.
                    // Rejected and negative values add an error and count as 0, and accepted
                    // values are rounded to four places.
                    string text = Text(column).Replace(" ", "").Replace(',', '.');
                    if (text.Length == 0) return 0m;
                    if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0) return Math.Round(value, 4);
                    preview.Errors.Add("Рядок " + line + ": «" + Columns[column] + "» має бути невід’ємним числом.");
                    return 0m;
                }
                // A row with all cells blank is skipped without an error.
                if (cells.Values.All(x => string.IsNullOrWhiteSpace(Convert.ToString(x, CultureInfo.InvariantCulture)))) continue;
                var row = new Row
                {
                    Line = line, Code = Text(0), Sku = Text(1), Name = Text(2), Category = Text(3), Unit = Text(4).Length == 0 ? "шт" : Text(4),
                    Purchase = Number(5), Retail = Number(6), MinimumStock = Number(7), Barcodes = Text(8),
                    Active = !new[] { "ні", "no", "false", "0" }.Contains(Text(9).ToLowerInvariant())
                };
                // A row without a name is still added, so Plan still counts it.
                if (row.Name.Length == 0) preview.Errors.Add("Рядок " + line + ": не вказано назву.");
                rows.Add(row);
            }
            // Codes are compared case-sensitively, so A1 and a1 are not reported as duplicates.
            foreach (var duplicate in rows.Where(x => x.Code.Length > 0).GroupBy(x => x.Code).Where(g => g.Count() > 1))
                preview.Errors.Add("Код " + duplicate.Key + " повторюється в рядках " + string.Join(", ", duplicate.Select(x => x.Line)) + ".");
            preview.DataRowCount = rows.Count;
            return rows;
        }

        /// <summary>
        /// Finds each row's product and counts what the import would do; returns the categories by
        /// name, 0 for the ones still to be created.
        /// </summary>
        private static Dictionary<string, long> Plan(SqliteConnection connection, SqliteTransaction tx, List<Row> rows, ProductExcelImportPreview preview, bool canCreateCategories)
        {
            // Category names match ignoring case. When stored names differ only in case, the first
            // one read keeps its id.
            var categories = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using (var q = Sql.Command(connection, tx, "SELECT id,name FROM product_categories"))
            using (var r = q.ExecuteReader())
                while (r.Read()) if (!categories.ContainsKey(r.GetString(1))) categories.Add(r.GetString(1), r.GetInt64(0));
            // The counts are reset so they reflect only this run.
            preview.Created = preview.Updated = preview.Unchanged = 0;
            foreach (var row in rows)
            {
                if (row.Category.Length > 0 && !categories.ContainsKey(row.Category))
                {
                    // Without permission an error is recorded, but the name is still added with id
                    // 0, so later rows with that category do not repeat the error.
                    if (!canCreateCategories) preview.Errors.Add("Рядок " + row.Line + ": категорії «" + row.Category + "» немає, а створювати категорії вам не дозволено.");
                    categories.Add(row.Category, 0);
                }
                // A row with a code is matched by that code alone. If no product has the code, the
                // row becomes a new product even when its barcodes belong to an existing one.
                object id = row.Code.Length > 0 ? Sql.Scalar(connection, tx, "SELECT id FROM products WHERE internal_code=@c", "@c", row.Code) : null;
                if (id == null && row.Code.Length == 0)
                {
                    var owners = Split(row.Barcodes).Select(b => Sql.Scalar(connection, tx, "SELECT product_id FROM product_barcodes WHERE barcode=@b", "@b", b)).Where(x => x != null).Select(Convert.ToInt64).Distinct().ToList();
                    // Several barcodes that all belong to one product still match it. When none is
                    // found, the row becomes a new product.
                    if (owners.Count == 1) id = owners[0];
                    else if (owners.Count > 1) preview.Errors.Add("Рядок " + row.Line + ": штрихкоди належать різним товарам.");
                }
                row.ProductId = id == null ? 0 : Convert.ToInt64(id);
                // New products count as Created and skip the comparison.
                if (row.ProductId == 0) { row.Changed = true; preview.Created++; continue; }
                using (var q = Sql.Command(connection, tx, "SELECT p.sku,p.name,COALESCE(c.name,''),p.unit_name,p.purchase_price,p.retail_price,COALESCE(p.minimum_stock,0),p.is_active,COALESCE((SELECT GROUP_CONCAT(barcode,', ') FROM product_barcodes WHERE product_id=p.id),'') FROM products p LEFT JOIN product_categories c ON c.id=p.category_id WHERE p.id=@id", "@id", row.ProductId))
                using (var r = q.ExecuteReader())
                {
                    r.Read();
                    // The code itself is not compared. Category is compared ignoring case.
                    // Barcodes count only when the cell is non-empty, and they are compared as
                    // sorted sets after Split, so "222, 111" equals "111;222".
                    row.Changed = Sql.Text(r, 0) != row.Sku || Sql.Text(r, 1) != row.Name || !string.Equals(Sql.Text(r, 2), row.Category, StringComparison.OrdinalIgnoreCase) || Sql.Text(r, 3) != row.Unit
                        || Sql.Dec(r, 4) != row.Purchase || Sql.Dec(r, 5) != row.Retail || Sql.Dec(r, 6) != row.MinimumStock || (r.GetInt64(7) == 1) != row.Active
                        || (row.Barcodes.Length > 0 && !Split(Sql.Text(r, 8)).OrderBy(x => x).SequenceEqual(Split(row.Barcodes).OrderBy(x => x)));
                }
                if (row.Changed) preview.Updated++; else preview.Unchanged++;
            }
            // This count includes categories that were refused for lack of permission.
            preview.NewCategories = categories.Count(x => x.Value == 0);
            return categories;
        }
    }
}
