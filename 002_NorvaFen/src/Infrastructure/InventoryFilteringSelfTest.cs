/*
 * Runs in two stages against the automated-test database. First it drives InventoryFilter.Matches
 * on an in-memory InventoryItem to pin down search modes, case-insensitive Unicode matching, and
 * the category, supplier, tax and state filters. Then it seeds two products, raw stock movements
 * and a posted purchase, takes and posts an inventory, and exercises CancelPostedInventory. That
 * stage covers the permission check, refusal when a reversal would drive stock negative, refusal
 * while a later counted or posted inventory exists, and an append-only reversal that leaves the
 * document Cancelled. Each helper query opens its own connection, and Check throws on the first
 * failed expectation.
 */
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>Terminal Inventory filter + append-only original-posting cancellation QA.</summary>
    internal static class InventoryFilteringSelfTest
    {
        internal static void Run()
        {
            // The guard comes first because the second stage inserts products, movements,
            // purchases and audit rows, so it must not touch a non-test database.
            if (!Database.IsAutomatedTestContext)
                throw new System.InvalidOperationException("Inventory fixtures require isolated automated-test database.");
            var item = new InventoryItem { ProductName = "ВОДА Моршинська", InternalCode = "99801", Sku = "ЇЖАК", AllBarcodes = "4820990001234 4820990005678", CategoryId = 1, TaxNumber = 2, IsActive = true, IsWeighted = true };
            item.SupplierIds.Add(12);
            var search = new InventoryFilter { Search = "вода" };
            Check(search.Matches(item), "Unicode name search.");
            search.Search = "Вода"; Check(search.Matches(item), "Mixed-case name search.");
            // With no SearchMode set, the search looks at the name only, so the internal code does
            // not match.
            search.Search = "99801"; Check(!search.Matches(item), "Name-only search does not match code.");
            search.SearchMode = "Code"; Check(search.Matches(item), "Code search.");
            // Code mode also matches the SKU, again case-insensitively for Cyrillic letters.
            search.Search = "їжак"; Check(search.Matches(item), "Unicode SKU search.");
            search.SearchMode = "Barcode"; search.Search = "4820990005678"; Check(search.Matches(item), "Any barcode.");
            // An empty search no longer restricts the text, so only the category decides this
            // mismatch.
            search.Search = ""; search.CategoryId = 2; Check(!search.Matches(item), "Category mismatch.");
            search.CategoryId = 1; search.SupplierId = 12; search.TaxNumber = 2;
            Check(search.Matches(item), "Category/supplier/tax intersection.");
            search.SupplierId = 13; Check(!search.Matches(item), "Other supplier.");
            search.SupplierId = null; search.TaxNumber = 1; Check(!search.Matches(item), "Other tax group.");
            search.TaxNumber = null; search.State = "Uncounted"; Check(search.Matches(item), "Uncounted filter.");
            // Setting an actual quantity marks the item as counted; the same item is then expected
            // to show up under the Difference state.
            item.ActualQuantity = 1; Check(!search.Matches(item), "Counted item excluded from uncounted.");
            search.State = "Difference"; Check(search.Matches(item), "Difference filter.");
            search.State = "Inactive"; Check(!search.Matches(item), "Activity filter.");
            search.State = "Weighted"; Check(search.Matches(item), "Weighted filter.");

            var products = new ProductRepository();
            var category = products.AddCategory("Inventory filter fixture");
            long productId; long productId2;
            using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand()) {
                // The first product carries a category, tax number 1 and an SKU, while the second
                // has none of these, so the combined filter later can tell them apart.
                command.CommandText = "INSERT INTO products(internal_code,sku,name,category_id,unit_name,purchase_price,retail_price,minimum_stock,is_active,mini_t400_tax_number,created_at,updated_at)VALUES('97901','ЇЖАК-INV','ВОДА тестова',@category,'шт',5,10,0,1,1,@at,@at);SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@category", category); command.Parameters.AddWithValue("@at", System.DateTime.UtcNow.ToString("o"));
                productId = System.Convert.ToInt64(command.ExecuteScalar());
                // The command is reused, so the old parameters are cleared before the second
                // insert binds @at again.
                command.Parameters.Clear();
                command.CommandText = "INSERT INTO products(internal_code,name,unit_name,purchase_price,retail_price,minimum_stock,is_active,created_at,updated_at)VALUES('97902','ХЛІБ тестовий','шт',5,10,0,1,@at,@at);SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@at", System.DateTime.UtcNow.ToString("o")); productId2 = System.Convert.ToInt64(command.ExecuteScalar());
            }
            // Raw 'Purchase' movements set the starting stock in warehouse 1: 10 for the first
            // product and 5 for the second.
            Movement(productId, 10); Movement(productId2, 5);
            var supplier = new SupplierRepository().Save(new Supplier { Name = "Inventory supplied water", IsActive = true }, 1);
            var purchases = new PurchaseRepository();
            var purchaseId = purchases.CreatePurchase(new Purchase { SupplierId = supplier, SupplierName = "Inventory supplied water", WarehouseId = 1, DocumentDate = System.DateTime.Today }, 1);
            var sessionId = purchases.CreateDraftSession(purchaseId, 1);
            var session = purchases.GetSessionById(sessionId);
            session.Items.Add(new PurchaseItem { ProductId = productId, InternalCode = "97901", ProductName = "ВОДА тестова", UnitName = "шт", Quantity = 3, UnitCost = 5m, RetailPrice = 10, CurrentRetailPrice = 10, MarkupPercent = 100, MiniT400TaxNumber = 1 });
            // Posting this receipt links the supplier to the first product. The later stock checks
            // imply it also adds its 3 units, bringing that product's stock to 13.
            purchases.SaveDraftSession(session, 1); purchases.PostSession(sessionId, 1);

            var repo = new InventoryRepository();
            var inventory = repo.CreateInventory(1, "Inventory cancellation fixture", 1);
            var document = repo.GetInventory(inventory);
            var row = document.Items.Single(x => x.ProductId == productId);
            // The category, tax number and supplier list in the snapshot row must come from the
            // database, with the supplier taken from the posted receipt.
            Check(row.CategoryId == category && row.TaxNumber == 1 && row.SupplierIds.Contains(supplier), "SQL filter metadata from posted warehouse receipt.");
            Check(row.Sku == "ЇЖАК-INV", "SKU metadata.");
            var selected = new InventoryFilter { Search = "вода", CategoryId = category, SupplierId = supplier, TaxNumber = 1 };
            // Of the whole snapshot, only the first product satisfies name, category, supplier and
            // tax together.
            Check(document.Items.Count(selected.Matches) == 1, "Combined filter narrows full snapshot.");
            // Each row records when it was counted and the expected quantity at that moment.
            // Counts of 11 and 7 against stock of 13 and 5 give corrections of -2 and +2.
            foreach (var row2 in document.Items.Where(x => x.ProductId == productId || x.ProductId == productId2)) { row2.CountedAt = System.DateTime.Now; row2.ExpectedAtCount = repo.GetExpectedAt(inventory, row2.ProductId, row2.CountedAt.Value); row2.ActualQuantity = row2.ProductId == productId ? 11m : 7m; repo.SaveInventoryItem(inventory, row2); }
            repo.PostInventory(inventory, 1);
            Check(Stock(productId) == 11 && Stock(productId2) == 7, "Posting correction baseline.");
            var authorized = new User { Id = 1, RoleCode = "Admin", IsSuperAdmin = true };
            var denied = new User { Id = 1, RoleCode = "Guest" };
            var denyManage = false;
            // Only UnauthorizedAccessException counts as a denial here. The Guest user shares Id 1
            // with the admin, so the role alone decides.
            try { repo.CancelPostedInventory(inventory, denied, "QA reason"); } catch (System.UnauthorizedAccessException) { denyManage = true; }
            Check(denyManage && repo.GetInventory(inventory).Status == "Posted", "Cancellation permission separate from counting.");

            Movement(productId, -1); Scalar("SELECT COUNT(*) FROM stock_movements");
            // Stock is now 10 and 1, so reversing the +2 correction of the second product would
            // leave -1.
            Movement(productId2, -6);
            Reject(() => repo.CancelPostedInventory(inventory, authorized, "QA negative guard"), "Negative-stock reversal blocked.");
            // The first product's reversal would be fine on its own, yet no InventoryReversal
            // movement may exist, so the refusal covers the whole document.
            Check(repo.GetInventory(inventory).Status == "Posted" && Scalar("SELECT COUNT(*) FROM stock_movements WHERE movement_type='InventoryReversal' AND reference_id=" + inventory) == 0M, "Negative guard atomic; no partial inverse.");
            // Restores the second product to 7 so the later reversal arithmetic is unaffected.
            Movement(productId2, 6);

            // A later counted draft, then a later posted inventory, each independently blocks.
            var dependent = repo.CreateInventory(1, "Inventory dependent fixture", 1);
            var dependentRow = repo.GetInventory(dependent).Items.Single(x => x.ProductId == productId);
            // Counting at current stock (10) keeps this later inventory's own correction at zero;
            // having a counted row is enough to block cancellation.
            dependentRow.ActualQuantity = Stock(productId); dependentRow.CountedAt = System.DateTime.Now; repo.SaveInventoryItem(dependent, dependentRow);
            Reject(() => repo.CancelPostedInventory(inventory, authorized, "QA dependent guard"), "Counted later draft blocks cancellation.");
            repo.PostInventory(dependent, 1);
            Reject(() => repo.CancelPostedInventory(inventory, authorized, "QA posted dependent guard"), "Later posted inventory blocks cancellation.");
            // Cancelling the later inventory first clears the way for cancelling the original one.
            repo.CancelPostedInventory(dependent, authorized, "QA cancel dependent first");

            var movementsBefore = Scalar("SELECT COUNT(*) FROM stock_movements");
            // Returns the number of reversed corrections, each of which becomes an appended
            // inverse movement.
            var reversed = repo.CancelPostedInventory(inventory, authorized, "QA explicit cancellation");
            Check(reversed == 2, "Two original corrections reversed.");
            // Trace for the first product: 13 corrected to 11, less the later 1, plus the reversed
            // 2, gives 12. For the second: 7 less the reversed 2 gives 5.
            Check(Stock(productId) == 12 && Stock(productId2) == 5, "Original stock corrections removed; later -1 movement retained.");
            Check(Scalar("SELECT COUNT(*) FROM stock_movements") == movementsBefore + 2, "Append inverse movements; no deletion.");
            Check(repo.GetInventory(inventory).Status == "Cancelled" && repo.GetInventory(inventory).Items.Single(x => x.ProductId == productId).ActualQuantity == 11m, "Terminal status and count history retained.");
            // Cancelled is terminal: neither a second cancellation nor reposting is accepted.
            Reject(() => repo.CancelPostedInventory(inventory, authorized, "QA retry"), "Second cancellation rejected.");
            Reject(() => repo.PostInventory(inventory, 1), "Cancelled snapshot cannot repost.");
            Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='INVENTORY_CANCELLED' AND entity_id=" + inventory) == 1M, "One cancellation audit.");

            var zero = repo.CreateInventory(1, "Zero-difference cancellation", 1);
            var zeroRow = repo.GetInventory(zero).Items.Single(x => x.ProductId == productId2);
            // The second product's stock is 5 again, so counting 5 gives no correction and the
            // cancellation reverses nothing.
            zeroRow.CountedAt = System.DateTime.Now; zeroRow.ActualQuantity = 5; repo.SaveInventoryItem(zero, zeroRow); repo.PostInventory(zero, 1);
            Check(repo.CancelPostedInventory(zero, authorized, "QA zero correction") == 0, "Zero-correction posted inventory can cancel.");
        }
        private static void Check(bool condition, string text) { if (!condition) throw new System.InvalidOperationException("Inventory filter/cancel: " + text); }
        /// <summary>
        /// Only InvalidOperationException counts as a refusal; any other exception propagates out
        /// of Run.
        /// </summary>
        private static void Reject(System.Action action, string text) { var rejected = false; try { action(); } catch (System.InvalidOperationException) { rejected = true; } Check(rejected, text); }
        /// <summary>
        /// Stock is the sum of all movements for the product in warehouse 1, cast to REAL and
        /// defaulting to 0 when the product has none.
        /// </summary>
        private static decimal Stock(long id) { return Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE warehouse_id=1 AND product_id=" + id); }
        /// <summary>
        /// Opens a new connection per query and converts the single result to decimal.
        /// </summary>
        private static decimal Scalar(string sql) { using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand()) { command.CommandText = sql; return System.Convert.ToDecimal(command.ExecuteScalar()); } }
        /// <summary>
        /// Inserts a movement of type 'Purchase' with unit cost 5 and user 1; a negative quantity
        /// lowers the summed stock.
        /// </summary>
        private static void Movement(long id, decimal qty) { using (var connection = Database.OpenConnection()) using (var command = connection.CreateCommand()) { command.CommandText = "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(@p,1,'Purchase',@qty,5,1,@at);"; command.Parameters.AddWithValue("@p", id); command.Parameters.AddWithValue("@qty", qty); command.Parameters.AddWithValue("@at", System.DateTime.UtcNow.ToString("o")); command.ExecuteNonQuery(); } }
    }
}
