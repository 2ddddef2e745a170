/*
 * Drives a sale through SalesCheckoutService in the order the Sales section uses. The order is
 * Line, then Preview and Price, then Payments for the change, then ChooseFiscalRoute, then
 * AuthorizeNegativeStock, and finally Checkout with the confirmation and print callbacks. The
 * first test adds a promotion and a loyalty spend and checks that the totals, the fiscal queue,
 * the printed receipt and the bonus balance agree, then returns the sale and checks that the
 * bonuses come back. The second test walks the fiscal route choice under each setting, the payment
 * checks and the negative-stock confirmation. Module flags on ModuleRuntime.Current are shared
 * process state, so each test restores them in a finally block.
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
    /// The Sales section's jobs through the checkout service the section calls: selling with a
    /// promotion and a bonus spend, the fiscal flags the routing picks, the receipt dispatch and
    /// the return, on a fresh data folder with the trial guard answered as licensed.
    /// </summary>
    [Collection("Shop data directory")]
    public class ShopSalesTests : ShopDataTest
    {

        public ShopSalesTests() : base("sales") { }

        /// <summary>
        /// Reads one numeric value with invariant culture; the queries here are COUNT and SUM over
        /// rows this test just created.
        /// </summary>
        private static decimal Scalar(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand()) { command.CommandText = sql; return Convert.ToDecimal(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture); }
        }

        [Fact]
        public void SaleWithPromotionAndBonusSpendIsPostedFiscalisedPrintedAndItsReturnGivesTheBonusesBack()
        {
            // The current flag is kept so the finally block can restore it for other tests that
            // share ModuleRuntime.Current.
            bool module = ModuleRuntime.Current.PromotionsLoyalty;
            ModuleRuntime.Current.PromotionsLoyalty = true;
            try
            {
                // The fourth argument is the stock, so 10 units on hand cover the 2 sold and no
                // negative-stock prompt is needed.
                long product = Product("7001", 50m, 100m, 10m);
                long customer = new CustomerRepository().Save(new Customer { Name = "Покупець", IsActive = true }, 1);
                var loyalty = new LoyaltyProgramRepository();
                // Earning 3% and spending at most 20% of the total; the current settings revision
                // must be passed for the save.
                loyalty.SaveSettings(new LoyaltyProgramSettings { Enabled = true, EarnPercent = 3m, MaximumSpendPercent = 20m }, loyalty.Settings().Revision, 1);
                // Sets the customer's starting balance to 50, which the balance checks below count
                // from.
                loyalty.Adjust(customer, 50m, "Початковий баланс", 1);
                new PromotionManagementRepository().Save(new Promotion { Name = "Мінус 10%", ScopeType = "Product", ScopeId = product, DiscountType = "Percent", DiscountValue = 10m, StartsAt = DateTime.Today }, 1);
                // Automatic CheckBox fiscalisation is what makes ChooseFiscalRoute pick the
                // CheckBox queue below.
                new CheckBoxSettingsService().Save(new CheckBoxSettings { Enabled = true, AutoFiscalizeSales = true });
                new ReceiptPrintSettingsService().Save(new ReceiptPrintSettings { Mode = ReceiptAfterSaleMode.Ask });
                // Opens the cash shift before checkout.
                new CashRepository().OpenShift(1, 0m, 1);

                // The section: a cart line, the customer, the benefits dialog's spend, the payment dialog.
                var checkout = new SalesCheckoutService();
                var sale = new Sale { CustomerId = customer, LoyaltySpendRequested = 10m, Items = { SalesCheckoutService.Line(new ProductRepository().GetById(product), 2m) } };
                // Two units at 100 are 200; less 10% off they are 180; 20% of 180 gives the 36
                // maximum spend.
                Assert.Equal(36m, checkout.Preview(sale, "", 0m).MaximumSpend);
                checkout.Price(sale);
                // The requested spend of 10 comes off the discounted 180, leaving 170.
                Assert.Equal(170m, sale.Items.Sum(x => x.LineTotal));
                // The fourth amount, 200 tendered against 170, gives the change of 30.
                sale.Payments = SalesCheckoutService.Payments(170m, 0m, 0m, 200m, out decimal change);
                Assert.Equal(30m, change);
                SaleFiscalChoice fiscal = checkout.ChooseFiscalRoute(sale);
                // Only the CheckBox channel is queued: not the MINI-T400 and not native.
                Assert.True(fiscal.EnqueueCheckBox && !fiscal.EnqueueMiniT400 && !fiscal.Native);
                MerchandiseReceipt printed = null;
                // The stock answer is false because no shortage should be asked about. The print
                // callback captures the receipt so its number and change can be checked.
                SaleCheckoutResult result = checkout.Checkout(sale, 1, fiscal, checkout.AuthorizeNegativeStock(sale, 1, _ => false), change, () => true, (receipt, settings) => { printed = receipt; return true; });

                Assert.Equal(ReceiptDispatchResult.Printed, result.Receipt);
                Assert.Equal(result.Sale.Number, printed.Number);
                Assert.Equal(30m, printed.Change);
                // The fiscal record is created Pending, because the sale was only queued to
                // CheckBox.
                Assert.Equal("Pending", new FiscalRepository().GetForSale(sale.Id).Status);
                Assert.Equal(1m, Scalar("SELECT COUNT(*) FROM sale_promotions WHERE sale_id=" + sale.Id));
                // The spent bonuses are stored against the sale's items and add up to the
                // requested 10.
                Assert.Equal(10m, Scalar("SELECT SUM(CAST(spent AS REAL)) FROM loyalty_sale_items WHERE sale_id=" + sale.Id));
                // 50 - 10 spent + 3% of the 170 paid.
                Assert.Equal(45.10m, new OptionalModulesRepository().GetLoyaltyBalance(customer));

                // Every returnable line is returned, with a cash refund equal to their total.
                List<SaleReturnItem> lines = new ReturnRepository().GetReturnableItems(sale.Id);
                SaleReturn document = checkout.PostReturn(sale.Id, lines, new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = lines.Sum(x => x.LineTotal) } }, 1);
                // The return gives back the 10 spent and takes back the 5.10 earned, so the
                // balance is 50 again.
                Assert.Equal(50m, new OptionalModulesRepository().GetLoyaltyBalance(customer));
                Assert.Equal(1m, Scalar("SELECT COUNT(*) FROM loyalty_return_items WHERE return_id=" + document.Id));
                Assert.NotNull(new FiscalRepository().GetForReturn(document.Id));
                // Posting the same return or the same sale a second time is refused.
                Assert.Throws<InvalidOperationException>(() => new ReturnRepository().PostReturn(document, 1));
                Assert.Throws<InvalidOperationException>(() => new SaleRepository().PostSale(sale, 1));
            }
            finally { ModuleRuntime.Current.PromotionsLoyalty = module; }
        }

        [Fact]
        public void CheckoutBranchesFollowTheSettingsAndRefuseWhatTheyMust()
        {
            long product = Product("7002", 20m, 40m, 1m);
            var checkout = new SalesCheckoutService();
            // No customer and no loyalty are involved, so the total is just 2 × 40.
            var sale = new Sale { Items = { SalesCheckoutService.Line(new ProductRepository().GetById(product), 2m) } };
            checkout.Price(sale);
            Assert.Equal(80m, sale.Items.Sum(x => x.LineTotal));

            // No fiscal setting on: no channel. MINI-T400ME fiscalising: queued, or deferred for a debt sale.
            sale.Payments = SalesCheckoutService.Payments(80m, 80m, 0m, 0m, out decimal change);
            // No fiscal setting has been saved yet, so no channel is chosen.
            SaleFiscalChoice none = checkout.ChooseFiscalRoute(sale);
            Assert.False(none.EnqueueCheckBox || none.EnqueueMiniT400 || none.DeferMiniT400 || none.Native);
            new MiniT400SettingsService().Save(new MiniT400Settings { Enabled = true, FiscalizeSales = true });
            Assert.True(checkout.ChooseFiscalRoute(sale).EnqueueMiniT400);
            // The same lines paid fully by the third amount are deferred for the MINI-T400 instead
            // of queued.
            SaleFiscalChoice debt = checkout.ChooseFiscalRoute(new Sale { Items = sale.Items, Payments = SalesCheckoutService.Payments(80m, 0m, 80m, 0m, out change) });
            Assert.True(debt.DeferMiniT400 && !debt.EnqueueMiniT400);

            // Native PRRO on: without a native profile the settings still decide; with a default
            // native profile the sale goes there, ready, and no legacy channel is queued.
            bool native = ModuleRuntime.Current.NativePrro;
            ModuleRuntime.Current.NativePrro = true;
            try
            {
                // With native PRRO on but no native profile yet, the saved MINI-T400 setting still
                // routes the sale.
                Assert.True(checkout.ChooseFiscalRoute(sale).EnqueueMiniT400);
                var routing = new FiscalRoutingRepository();
                long store = routing.GetStoreIdForCashRegister(1);
                long entity = routing.CreateLegalEntity(new LegalEntityRecord { StoreId = store, Name = "ФОП Тест", EntityType = "FOP", IsActive = true });
                // An enabled default profile for the register's store is what switches routing to
                // native.
                routing.CreateFiscalProfile(new FiscalProfile { StoreId = store, LegalEntityId = entity, Name = "ПРРО", ProviderType = "NorvaFenPRRO", IsEnabled = true, IsDefault = true });
                SaleFiscalChoice routed = checkout.ChooseFiscalRoute(sale);
                // The preflight allows the sale and counts its one line as native.
                Assert.True(routed.Native && routed.Preflight.Allowed && routed.Preflight.NativeLines == 1);
                Assert.False(routed.EnqueueCheckBox || routed.EnqueueMiniT400 || routed.DeferMiniT400);
            }
            finally { ModuleRuntime.Current.NativePrro = native; }

            // Cash below the 80 total is refused.
            Assert.Throws<InvalidOperationException>(() => SalesCheckoutService.Payments(80m, 0m, 0m, 79.99m, out change));
            // Amounts adding up to 90 against an 80 total are refused.
            Assert.Throws<InvalidOperationException>(() => SalesCheckoutService.Payments(80m, 50m, 40m, 0m, out change));

            // Two units against one in stock under the default Warn policy: the seller's answer decides.
            Assert.Throws<OperationCanceledException>(() => checkout.AuthorizeNegativeStock(sale, 1, _ => false));
            // Answering yes returns an authorization marked as confirmed by the seller.
            NegativeStockAuthorization confirmed = checkout.AuthorizeNegativeStock(sale, 1, _ => true);
            Assert.True(confirmed.SellerConfirmedWarning);
            // Checkout without the authorization is refused, because the sale needs it with stock
            // short.
            Assert.Throws<InvalidOperationException>(() => checkout.Checkout(sale, 1, new SaleFiscalChoice(), null, null, () => true, (r, s) => true));
            SaleCheckoutResult posted = checkout.Checkout(sale, 1, new SaleFiscalChoice(), confirmed, null, () => true, (r, s) => true);
            // This test saves no receipt print settings, and the dispatch result is Off.
            Assert.Equal(ReceiptDispatchResult.Off, posted.Receipt);
            // One unit in stock minus the two sold leaves −1.
            Assert.Equal(-1m, Scalar("SELECT SUM(quantity) FROM stock_movements WHERE product_id=" + product));
        }

        [Fact]
        public void PromotionsLoyaltySelfTestPasses()
        {
            // Runs only the named suite; the failure message lists every result's name and
            // message.
            SelfTestReport report = new SelfTestService().Run(new[] { "PromotionsLoyaltySelfTest" });
            Assert.True(report.Passed, string.Join("; ", report.Results.Select(x => x.Name + ": " + x.Message)));
        }
    }
}
