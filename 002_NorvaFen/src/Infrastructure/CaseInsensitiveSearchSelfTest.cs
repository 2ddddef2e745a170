/*
 * Seeds customers, a debt entry, a category, products and an inventory, then runs each search path
 * against them under three cultures and throws on the first failed check. The stored names and SKU
 * are upper-case Cyrillic while the queries use lower and mixed case, so every path must fold case
 * beyond ASCII and give the same result under any thread culture. Later checks cover literal % and
 * _, blank and unknown queries, and that deleted or inactive records stay out of filtered results.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class CaseInsensitiveSearchSelfTest
    {
        internal static void Run()
        {
            var customers = new CustomerRepository();
            // Main fixture: its name mixes several Cyrillic letters with a Latin marker word, and
            // its email holds the _ and % characters that the literal-punctuation checks rely on.
            long customerId = customers.Save(new Customer
            {
                Name = "ПЕТРЕНКО ЇЖАК ІРИНА ЄВГЕН ҐАНОК ЁЛКА SearchFixture",
                Phone = "+380 (67) 123-45-67",
                Email = "Upper_CASE%Search@example.test",
                CreditAllowed = true,
                IsActive = true
            }, 1);
            // Inactive customer that also carries the marker word; the picker check after the
            // culture loop expects it to be left out.
            long inactiveId = customers.Save(new Customer
            {
                Name = "Inactive SearchFixture",
                CreditAllowed = true,
                IsActive = false
            }, 1);
            // Saved normally and then soft-deleted by the SQL below, so plain search must exclude
            // it.
            long deletedId = customers.Save(new Customer { Name = "Deleted SearchFixture" }, 1);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // One command runs both statements: a CreditSale of 123.45 dated now in UTC
                // round-trip format, which falls inside the yesterday-to-tomorrow window of the
                // debt search, and the soft delete of the third customer.
                command.CommandText =
@"INSERT INTO customer_debt_transactions
(customer_id,transaction_type,amount,user_id,created_at)
VALUES(@id,'CreditSale',123.45,1,@now);
UPDATE customers SET is_deleted=1 WHERE id=@deleted;";
                command.Parameters.AddWithValue("@id", customerId);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@deleted", deletedId);
                command.ExecuteNonQuery();
            }

            var products = new ProductRepository();
            // The PRRO category lookup below finds this category with a multi-word lower-case
            // query.
            long categoryId = products.AddCategory("ЇЖАК ЄВГЕН ҐАНОК SearchFixture", null);
            long productId = products.Save(new Product
            {
                InternalCode = "90421",
                Name = "ПЕТРЕНКО ЇЖАК ІРИНА ЄВГЕН ҐАНОК ЁЛКА SearchFixture",
                Sku = "ШК-SearchFixture",
                CategoryId = categoryId,
                UnitName = "шт",
                PurchasePrice = 10,
                RetailPrice = 20,
                IsActive = true
            }, 1, "SelfTest Unicode search");
            long inactiveProductId = products.Save(new Product
            {
                InternalCode = "90422",
                Name = "Inactive SearchFixture",
                UnitName = "шт",
                PurchasePrice = 10,
                RetailPrice = 20,
                IsActive = false
            }, 1, "SelfTest Unicode search");

            var stock = new StockRepository();
            var prro = new PrroRoutingAdminRepository();
            var inventory = new InventoryRepository();
            // The product is placed in a new inventory so GetInventory can be filtered by the same
            // queries.
            long inventoryId = inventory.CreateInventory(1, "Unicode SearchFixture", 1);
            inventory.EnsureInventoryProduct(inventoryId, productId);

            // The loop overwrites the thread culture; the saved value is put back in finally even
            // when a check throws.
            var previousCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Each query hits the stored names in a different case pattern, e.g. "ірИНа"
                // against stored "ІРИНА"; the last is the Latin marker in mixed case.
                string[] queries = { "петренко", "Петренко", "ПЕТРЕНКО",
                                     "їжак", "ірИНа", "євген", "ґанок",
                                     "ёлка", "sEaRcHfIxTuRe" };
                // Running every check under uk-UA, en-US and ru-RU catches results that change
                // with the current culture.
                foreach (string cultureName in new[] { "uk-UA", "en-US", "ru-RU" })
                {
                    Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(cultureName);
                    foreach (string query in queries)
                    {
                        Check(customers.Search(query, false, 500).Any(x => x.Id == customerId), "Customer name: " + cultureName + "/" + query);
                        // The debt filter must return the customer with CurrentDebt equal to the
                        // 123.45 inserted above, not just any match.
                        Check(customers.Search(query, true, 500,
                            DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1))
                            .Any(x => x.Id == customerId && x.CurrentDebt == 123.45m), "Debt/date filter: " + query);
                        Check(customers.SearchForPicker(query, true, true, 1000).Any(x => x.Id == customerId), "Debtor picker: " + query);
                        Check(customers.SearchForPicker(query, false, true, 1000).Any(x => x.Id == customerId), "Full picker: " + query);
                        Check(stock.SearchBalances(query, 1, 1000).Any(x => x.ProductId == productId), "Stock name: " + query);
                        Check(prro.FindProducts(1, query, 80).Any(x => x.Id == productId), "PRRO product: " + query);
                        Check(products.SearchAll(query).Any(x => x.Id == productId), "Catalog: " + query);
                        Check(inventory.GetInventory(inventoryId, query).Items.Any(x => x.ProductId == productId), "Inventory: " + query);
                    }
                    Check(prro.FindCategories(1, "їжак євген ґанок", 80).Any(x => x.Id == categoryId), "PRRO category: " + cultureName);
                    Check(stock.SearchBalances("шк-searchfixture", 1, 1000).Any(x => x.ProductId == productId), "Stock SKU: " + cultureName);
                    var catalog = products.SearchAdvanced(new ProductSearchCriteria { Sku = "шк-searchfixture" }, 500, false);
                    Check(catalog.Any(x => x.Id == productId), "Catalog SKU");
                    Check(customers.Search("upper_case%search@EXAMPLE.TEST", false, 500)
                        .Any(x => x.Id == customerId), "Email case/literal punctuation");
                    Check(customers.Search("123-45-67", false, 500).Any(x => x.Id == customerId), "Phone partial match");
                    // A lone % or _ must match literally: every returned customer has to contain
                    // that character, so a query treated as a wildcard would return others and
                    // fail.
                    Check(customers.Search("%", false, 500)
                        .All(x => x.Email.Contains("%") || x.Name.Contains("%") || x.Phone.Contains("%")),
                        "Percent became a wildcard");
                    Check(customers.Search("_", false, 500)
                        .All(x => x.Email.Contains("_") || x.Name.Contains("_") || x.Phone.Contains("_")),
                        "Underscore became a wildcard");
                    // A blank query is expected to act as no filter and still return the main
                    // customer; an unknown string must return nothing.
                    Check(customers.Search(" ", false, 500).Any(x => x.Id == customerId), "Blank query");
                    Check(customers.Search("not-a-real-customer-search-927", false, 500).Count == 0, "Unknown query");
                }
                // Run once after the loop, these check the filters rather than case handling:
                // deleted and inactive fixtures stay out.
                Check(customers.Search("searchfixture", false, 500).All(x => x.Id != deletedId), "Deleted customer leaked into search");
                Check(customers.SearchForPicker("searchfixture", false, true, 1000)
                    .All(x => x.Id != inactiveId && x.Id != deletedId), "Picker activity filter changed");
                Check(stock.SearchBalances("searchfixture", 1, 1000).All(x => x.ProductId != inactiveProductId),
                    "Stock activity filter changed");
                // Routing must still find a product by its id written as an invariant-culture
                // number.
                Check(prro.FindProducts(1, productId.ToString(CultureInfo.InvariantCulture), 80).Any(x => x.Id == productId),
                    "Exact numeric routing lookup changed");
                Check(prro.FindProducts(1, "searchfixture", 80).All(x => x.Id != inactiveProductId),
                    "Routing activity filter changed");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previousCulture;
            }
        }

        /// <summary>
        /// Throws with a common prefix on the first failure, so Run stops there and the message
        /// names the failed path.
        /// </summary>
        private static void Check(bool passed, string message)
        {
            if (!passed)
                throw new InvalidOperationException("Unicode case-insensitive search: " + message);
        }
    }
}
