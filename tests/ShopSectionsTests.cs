/*
 * Exercises the purchase, catalogue, debt and write-off work of the main-menu sections through the
 * repository calls those sections make, as user 1. Scalar and Stock read the database directly so
 * the tests can check cash and stock movements that the repositories don't return. Purchases are
 * posted as draft sessions whose settlement callback is asked or skipped according to the posting
 * setting. Bulk edits are applied under a temporarily switched rounding mode. Debt sales are
 * posted and then settled by payment and write-off. Each check builds on the state left by the
 * previous call in the same test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The jobs the main-menu sections reach (purchases, write-offs and counts, products,
    /// customers' debts) through the same repository calls the sections make, on a fresh data
    /// folder with the trial guard answered as licensed.
    /// </summary>
    [Collection("Shop data directory")]
    public class ShopSectionsTests : ShopDataTest
    {

        public ShopSectionsTests() : base("sections") { }

        /// <summary>
        /// Read from the database on every access, so each use gets a fresh user 1.
        /// </summary>
        private static User Admin => new UserRepository().GetById(1);

        private static decimal Scalar(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                object value = command.ExecuteScalar();
                // An empty or NULL result reads as 0. Otherwise the value goes through an
                // invariant string, so numbers and text both parse.
                return value == null || value is DBNull ? 0m : decimal.Parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Stock is the sum of movements in warehouse 1 only.
        /// </summary>
        private static decimal Stock(long product) => Scalar("SELECT COALESCE(SUM(quantity),0) FROM stock_movements WHERE warehouse_id=1 AND product_id=" + product);

        private static PurchaseItem Line(long product, decimal quantity, decimal cost, decimal retail) =>
            new PurchaseItem { ProductId = product, ProductName = "Товар", UnitName = "шт", Quantity = quantity, UnitCost = cost, RetailPrice = retail, MiniT400TaxNumber = 2 };

        [Fact]
        public void PurchaseSessionIsPostedWithTheSettlementThePostingSettingAsksFor()
        {
            long supplier = new SupplierRepository().Save(new Supplier { Name = "Молокозавод", IsActive = true }, 1);
            long milk = Product("8101", 20m, 30m, 0m), kefir = Product("8102", 10m, 15m, 0m);
            var purchases = new PurchaseRepository();
            long purchase = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierId = supplier, DocumentDate = DateTime.Today }, 1);
            // A purchase with no session lines has nothing to post and is refused.
            Assert.Throws<InvalidOperationException>(() => purchases.PostDraftSession(purchase, 1, s => null));

            long session = purchases.AddDraftSessionLine(purchase, Line(milk, 4m, 20m, 32m), 1);
            // A second line joins the open session instead of starting a new one.
            Assert.Equal(session, purchases.AddDraftSessionLine(purchase, Line(kefir, 2m, 10m, 15m), 1));
            var asked = new List<decimal>();
            // The callback receives the session and returns the settlement to record: here 60 of
            // the 100 session total.
            purchases.PostDraftSession(purchase, 1, s => { asked.Add(s.TotalCost); return new SupplierSettlement { SupplierId = s.SupplierId.Value, Amount = 60m, PaymentMethod = "Other", CashRegisterId = 1 }; });
            // The callback was asked once, for 4 × 20 + 2 × 10 = 100.
            Assert.Equal(new[] { 100m }, asked);
            Assert.Equal(4m, Stock(milk));
            // Posting also sets the product's retail price from the line's 32.
            Assert.Equal(32m, new ProductRepository().GetById(milk).RetailPrice);
            // After posting, no draft session is left for the purchase.
            Assert.Null(purchases.FindDraftSession(purchase));

            // With this setting off, the settlement must not be asked for, which the throwing
            // callback below proves.
            new PurchasePostingSettingsRepository().Save(false, 1);
            purchases.AddDraftSessionLine(purchase, Line(milk, 1m, 20m, 32m), 1);
            purchases.PostDraftSession(purchase, 1, s => throw new InvalidOperationException("Не має питати."));
            Purchase details = purchases.GetPurchase(purchase);
            // Two sessions hold three lines: 100 + 20 = 120 in cost.
            Assert.Equal(2, details.SessionCount);
            Assert.Equal(3, details.Items.Count);
            Assert.Equal(120m, details.TotalCost);
            // Paid is the 60 settlement plus 20 recorded as an External payment for the second
            // session, leaving 40 owed.
            Assert.Equal(80m, details.PaidAmount);
            Assert.Equal(40m, details.DebtAmount);
            Assert.Equal(1m, Scalar("SELECT COUNT(*) FROM supplier_payments WHERE payment_method='External' AND amount=20"));

            new PurchasePostingSettingsRepository().Save(true, 1);
            // A purchase named only by SupplierName has no supplier id, so no settlement is asked
            // for and the whole 10 stays as debt.
            long anonymous = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Ринок", DocumentDate = DateTime.Today }, 1);
            purchases.AddDraftSessionLine(anonymous, Line(kefir, 1m, 10m, 15m), 1);
            purchases.PostDraftSession(anonymous, 1, s => throw new InvalidOperationException("Без постачальника не питає."));
            Assert.Equal(10m, purchases.GetPurchase(anonymous).DebtAmount);
        }

        [Fact]
        public void BulkEditRaisesPricesByTheShopRoundingAndSetsStockThroughAPostedCount()
        {
            long tea = Product("8201", 6m, 10m, 5m), coffee = Product("8202", 12m, 19.99m, 2m), other = Product("8203", 1m, 3m, 4m);
            var products = new ProductRepository();
            // The switched rounding applies to the whole process, so the finally block puts back
            // LegacyDownTenth.
            PricingRules.ConfigureRetailPriceRounding(RetailPriceRoundingMode.NearestWhole);
            try
            {
                // The unknown id 999999 is dropped, which is why two products count as selected.
                var request = new ProductBulkEditRequest { ProductIds = new List<long> { tea, coffee, 999999 }, RetailPriceOperation = BulkNumericOperation.IncreasePercent, RetailPriceValue = 10m,
                    RetailRounding = BulkRoundingMode.Shared, StockOperation = BulkStockOperation.Set, StockValue = 7m, Comment = "Переоцінка" };
                // The preset adds deactivation to the request, which the IsActive check below
                // confirms.
                ProductRepository.ApplyPreset(request, ProductBulkEditPreset.Deactivate);
                Assert.Throws<UnauthorizedAccessException>(() => products.ApplyBulkEdit(request, new User { Id = 1, RoleCode = "Guest" }));

                ProductBulkEditResult result = products.ApplyBulkEdit(request, Admin);
                Assert.Equal(2, result.SelectedCount);
                Assert.Equal(2, result.CatalogChangedCount);
                Assert.Equal(2, result.StockChangedCount);
                // A catalogue change writes a backup file before applying.
                Assert.True(File.Exists(result.BackupFilePath));
                // The stock is set through an inventory count, which comes out Posted.
                Assert.Equal("Posted", new InventoryRepository().GetInventory(result.InventoryId.Value).Status);
                // A 10% rise gives 11 for tea and 21.989 for coffee, which nearest-whole rounding
                // turns into 22.
                Assert.Equal(new[] { 11m, 22m }, new[] { tea, coffee }.Select(x => products.GetById(x).RetailPrice));
                Assert.All(new[] { tea, coffee }, x => Assert.False(products.GetById(x).IsActive));
                // Both stocks are set to 7; the third product is outside the request and keeps its
                // 4.
                Assert.Equal(new[] { 7m, 7m, 4m }, new[] { tea, coffee, other }.Select(Stock));
                // The first price-history entry is the newest, 22.
                Assert.Equal(22m, products.GetPriceHistory(coffee).First().RetailPrice);
            }
            finally { PricingRules.ConfigureRetailPriceRounding(RetailPriceRoundingMode.LegacyDownTenth); }

            var tooDeep = new ProductBulkEditRequest { ProductIds = new List<long> { other, tea }, ChangeActive = true, IsActive = true, PurchasePriceOperation = BulkNumericOperation.DecreasePercent, PurchasePriceValue = 150m };
            // A 150% decrease would make the price negative, so the whole request is refused.
            Assert.Throws<InvalidOperationException>(() => products.ApplyBulkEdit(tooDeep, Admin));
            // The activation in that refused request was not applied either, so tea stays
            // inactive.
            Assert.False(products.GetById(tea).IsActive);

            // Adding 0 changes nothing, so no count is created and no backup is written.
            ProductBulkEditResult unchanged = products.ApplyBulkEdit(new ProductBulkEditRequest { ProductIds = new List<long> { other }, StockOperation = BulkStockOperation.Add, StockValue = 0m }, Admin);
            Assert.Equal(0, unchanged.CatalogChangedCount + unchanged.StockChangedCount);
            Assert.Null(unchanged.InventoryId);
            Assert.Null(unchanged.BackupFilePath);
        }

        [Fact]
        public void CategoryIsAddedAndRenamedButNeverOntoAnotherCategorysName()
        {
            var products = new ProductRepository();
            long drinks = products.AddCategory("Напої"), food = products.AddCategory("Їжа");
            // Names match after trimming and ignoring case, so the existing id comes back.
            Assert.Equal(drinks, products.AddCategory(" напої"));
            // The new name is stored trimmed.
            products.RenameCategory(drinks, " Холодні напої ");
            Assert.Equal("Холодні напої", products.GetCategories().Single(x => x.Id == drinks).Name);
            // A rename that matches another category's name, ignoring case, is refused.
            Assert.Throws<InvalidOperationException>(() => products.RenameCategory(food, "холодні НАПОЇ"));
            Assert.Throws<InvalidOperationException>(() => products.RenameCategory(food, " "));
            // An id with no category is refused.
            Assert.Throws<InvalidOperationException>(() => products.RenameCategory(999999, "Інше"));
            // The refused renames left food's name as it was.
            Assert.Equal("Їжа", products.GetCategories().Single(x => x.Id == food).Name);
        }

        [Fact]
        public void PaymentAgainstADebtSalePaysThatSaleAndAWriteOffTakesTheRestWithoutMoney()
        {
            // Stock of 100 covers the debt sales below.
            long bread = Product("8301", 50m, 100m, 100m);
            long customer = new CustomerRepository().Save(new Customer { Name = "Борщук", CreditAllowed = true, CreditLimit = 10000m, IsActive = true }, 1);
            new CashRepository().OpenShift(1, 0m, 1);
            // The quantity is the total divided by the price, so 300 sells 3 units at 100, and the
            // whole amount is paid as Debt.
            Sale Debt(decimal total)
            {
                var sale = new Sale { WarehouseId = 1, CashRegisterId = 1, CustomerId = customer, Items = new List<SaleItem> { new SaleItem { ProductId = bread, InternalCode = "8301", ProductName = "Товар 8301", UnitName = "шт", Quantity = total / 100m, UnitPrice = 100m } },
                    Payments = new List<Payment> { new Payment { PaymentType = "Debt", Amount = total } } };
                new SaleRepository().PostSale(sale, 1, false, true);
                return sale;
            }
            Sale older = Debt(300m), younger = Debt(200m);
            var customers = new CustomerRepository();
            // Each outstanding debt carries the sale it came from and its credit transaction id,
            // which a payment names.
            List<DebtPaymentAllocation> debts = new MiniT400DebtRepository().GetOutstanding(customer);
            long youngerLot = debts.Single(x => x.SourceSaleId == younger.Id).CreditTransactionId;

            decimal cash = Scalar("SELECT COALESCE(SUM(amount),0) FROM cash_movements");
            // 250 is more than the 200 owed on the younger sale, so the payment is refused.
            Assert.Throws<InvalidOperationException>(() => customers.RecordDebtSalePayment(customer, youngerLot, 250m, "Cash", "", 1));
            customers.RecordDebtSalePayment(customer, youngerLot, 200m, "Cash", "", 1);
            // The cash payment adds 200 to the cash movements.
            Assert.Equal(cash + 200m, Scalar("SELECT COALESCE(SUM(amount),0) FROM cash_movements"));
            // Only the older sale still owes money.
            Assert.Equal(new long?[] { older.Id }, new MiniT400DebtRepository().GetOutstanding(customer).Select(x => x.SourceSaleId));

            // A write-off needs a reason that isn't blank.
            Assert.Throws<InvalidOperationException>(() => customers.WriteOffDebt(customer, 100m, " ", 1));
            // 300.01 is more than the 300 still owed, so it is refused.
            Assert.Throws<InvalidOperationException>(() => customers.WriteOffDebt(customer, 300.01m, "Безнадійний", 1));
            customers.WriteOffDebt(customer, 300m, "Безнадійний", 1);
            Assert.Equal(0m, customers.GetDebt(customer));
            // The write-off clears the debt without moving any cash.
            Assert.Equal(cash + 200m, Scalar("SELECT COALESCE(SUM(amount),0) FROM cash_movements"));
        }

        [Fact]
        public void WriteOffSectionShowsAPostedWriteOffsHistoryAndReopensTheOpenCountUntilItIsPosted()
        {
            long salt = Product("8401", 3m, 5m, 10m);
            var inventory = new InventoryRepository();
            // Writes off 2 of the 10 in stock.
            long writeOff = inventory.PostWriteOff(new WriteOffDocument { WarehouseId = 1, Reason = "Бій", Items = new List<WriteOffItem> { new WriteOffItem { ProductId = salt, Quantity = 2m } } }, 1);
            var history = inventory.WriteOffHistory(writeOff, Admin);
            Assert.Equal("Проведено", history.Single().Action);
            Assert.Contains("Бій", history.Single().Snapshot);
            // The history is refused to the Cashier role.
            Assert.Throws<UnauthorizedAccessException>(() => inventory.WriteOffHistory(writeOff, new User { Id = 1, RoleCode = "Cashier" }));

            Assert.Null(inventory.FindDraftInventory(1));
            // A new count for warehouse 1 becomes its open draft until it is posted.
            long count = inventory.CreateInventory(1, string.Empty, 1);
            Assert.Equal(count, inventory.FindDraftInventory(1));
            var row = inventory.GetInventory(count).Items.Single(x => x.ProductId == salt);
            row.ActualQuantity = 6m; row.CountedAt = DateTime.Now;
            // The edited row must be saved before posting, or the count keeps the old value.
            inventory.SaveInventoryItem(count, row);
            inventory.PostInventory(count, 1);
            Assert.Null(inventory.FindDraftInventory(1));
            // Posting sets the stock to the counted 6, where it stood at 8 after the write-off.
            Assert.Equal(6m, Stock(salt));
        }
    }
}
