/*
 * Runs an end-to-end check of promotion pricing and the loyalty bonus program against an isolated
 * database, raising an InvalidOperationException on the first expectation that fails and counting
 * every check made in Checks. Run first saves the module flag, program settings and the set of
 * active promotions, then deactivates all promotions so only the rule it creates can affect
 * prices, and restores all three in its finally block. The steps run in a fixed order because they
 * share one customer, one promotion and one bonus balance, so each expected balance builds on the
 * ones before. The Sale and Return helpers prepare documents the way a checkout would (promotion
 * applied, bonus quoted, remainder paid by card) before the repositories post them.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure;

internal static class PromotionsLoyaltySelfTest
{
    /// <summary>
    /// Number of Check calls made by the last Run, including a failing one, because Check counts
    /// before it throws.
    /// </summary>
    public static int Checks { get; private set; }
    internal static void Run()
    {
        // Refuses to run outside the automated test context, because the test writes products,
        // customers, sales and users.
        if (!Database.IsAutomatedTestContext) throw new InvalidOperationException("Loyalty tests require isolated data.");
        Checks = 0;
        bool originalModule = ModuleRuntime.Current.PromotionsLoyalty;
        var loyalty = new LoyaltyProgramRepository();
        LoyaltyProgramSettings originalSettings = loyalty.Settings();
        // Ids of promotions active before the test, so the finally block can switch exactly these
        // back on.
        long[] originallyActive = new PromotionManagementRepository().Load().Where(x =>
            x.IsActive).Select(x => x.Id).ToArray();
        Execute("UPDATE promotions SET is_active=0");
        try
        {
            ModuleRuntime.Current.PromotionsLoyalty = true;
            var rules = new PromotionManagementRepository();
            var optional = new OptionalModulesRepository();
            long p = Product("97881");
            long q = Product("97882");
            var customers = new CustomerRepository();
            // With a credit limit, since a later step sells to this customer partly on debt.
            long customer = customers.Save(new Customer { Name = "QA Бонуси Їжак", CreditAllowed = true, CreditLimit = 1000m }, 1);
            // Disabled program with 3 percent earn and a 20 percent spend limit.
            SetSettings(false, 3m, 20m);
            Sale disabled = Sale(p, customer, 1m, 0m);
            new SaleRepository().PostSale(disabled, 1);
            Check(optional.GetLoyaltyBalance(customer) == 0m && Scalar("SELECT COUNT(*) FROM loyalty_sale_items WHERE sale_id=" + disabled.Id) == 0m,
                "Disabled program never silently earns.");
            var promo = new Promotion { Name = "QA категорія", ScopeType = "Product", ScopeId = p,
                DiscountType = "Percent", DiscountValue = 10, StartsAt = DateTime.Today, IsActive = true };
            rules.Save(promo, 1);
            var line = Line(p, 2);
            line.DiscountPercent = 5;
            PromotionCalculator.Apply(line, rules.Load(), null, null, DateTime.Today);
            // The promotion gives 10 percent of 200 = 20, the manual 5 percent only 10, so the
            // larger one applies alone and the line records the promotion id.
            Check(line.DiscountAmount == 20m && line.PromotionId == promo.Id, "Best offer, not sum with manual discount.");
            line.DiscountPercent = 15;
            PromotionCalculator.Apply(line, rules.Load(), null, null, DateTime.Today);
            // Manual 15 percent of 200 = 30 beats the promotion's 20, so no promotion id is kept.
            Check(line.DiscountAmount == 30m && line.PromotionId == null, "Better manual discount wins.");
            line.MinimumPrice = 99.995m;
            line.DiscountPercent = 0m;
            PromotionCalculator.Apply(line, rules.Load(), null, null, DateTime.Today);
            // Two units at a minimum of 99.995 give a floor of 199.99 for the line, so only 0.01
            // of discount is allowed.
            Check(line.LineTotal == 199.99m && line.DiscountAmount == 0.01m,
                "Fractional minimum price protects every cent.");
            var stale = rules.Load().Single(x => x.Id == promo.Id);
            promo.DiscountValue = 11;
            rules.Save(promo, 1);
            // stale still holds the revision read before the update to 11, so saving it must fail.
            Reject(() => rules.Save(stale, 1), "Concurrent edit cannot overwrite newer rule.");
            promo.DiscountValue = 10;
            promo.PromoCode = "ЇЖАК"; rules.Save(promo, 1);
            // One unit at 100 with the 10 percent rule gives 10; the code is looked up in a
            // different letter case than it was saved.
            decimal? found = optional.FindBestPromotion(p, null, 1, 100, customer, "їжак")?.DiscountAmount;
            Check(found == 10m, "Unicode code through compatible API.");
            Reject(() => rules.Save(new Promotion { Name = "Duplicate", PromoCode = "їжак", DiscountValue = 5 }, 1),
                "Unicode duplicate promo code rejected.");

            long group = optional.SaveCustomerGroup(new CustomerGroup { Name = "QA Постійні" }, 1);
            optional.AssignCustomerGroup(customer, group, 1);
            promo.CustomerGroupId = group; promo.MinimumQuantity = 2; rules.Save(promo, 1);
            Check(optional.FindBestPromotion(p, null, 1, 100, customer, "їжак") == null, "Quantity threshold enforced.");
            Check(optional.FindBestPromotion(p, null, 2, 100, null, "їжак") == null, "Group requires matching customer.");
            decimal? qualified = optional.FindBestPromotion(p, null, 2, 100, customer, "їжак")?.DiscountAmount;
            // Two units at 100 with 10 percent gives 20 once group, quantity and code all match.
            Check(qualified == 20m, "Code, customer and quantity match.");
            promo.StartsAt = DateTime.Today.AddDays(1); rules.Save(promo, 1);
            Check(optional.FindBestPromotion(p, null, 2, 100, customer, "їжак") == null, "Future promotion does not apply.");
            promo.StartsAt = DateTime.Today.AddDays(-2); promo.EndsAt = DateTime.Today.AddDays(-1); rules.Save(promo, 1);
            Check(optional.FindBestPromotion(p, null, 2, 100, customer, "їжак") == null, "Expired promotion does not apply.");
            promo.IsActive = false; rules.Save(promo, 1);
            // The caps add to 0.06, so 0.05 must be spread without any share going over its own
            // cap.
            var allocation = PromotionCalculator.Allocate(0.05m, [0.01m, 0.02m, 0.03m]);
            Check(allocation.Sum() == 0.05m && allocation[0] <= 0.01m && allocation[1] <= 0.02m, "Exact bounded cent allocation.");

            SetSettings(true, 3m, 20m);
            loyalty.Adjust(customer, 50m, "QA starting balance", 1);
            Reject(() => loyalty.Adjust(customer, 1m, "", 1), "Mandatory adjustment reason.");
            Reject(() => loyalty.Adjust(customer, -0.001m, "QA", 1), "Fractional-cent adjustment rejected.");
            Reject(() => loyalty.Adjust(customer, -51m, "QA", 1), "No negative manual spend.");
            LoyaltyCartQuote limit = loyalty.Quote([Line(p, 1)], customer, 0m);
            // 20 percent of the 100 line is 20, below the 50 balance, so the percentage is the
            // limit.
            Check(limit.MaximumSpend == 20m && limit.Balance == 50m, "Balance and 20 percent limit.");
            SaleItem nearMinimum = Line(p, 1); nearMinimum.MinimumPrice = 95m;
            // Only 100 - 95 = 5 of the line is above its minimum price, so bonus spend is capped
            // at 5 rather than 20.
            Check(loyalty.Quote([nearMinimum], customer, 0m).MaximumSpend == 5m,
                "Loyalty respects minimum price.");
            Reject(() => loyalty.Quote([Line(p, 1)], customer, 20.01m), "Over-limit spend rejected.");
            Reject(() => loyalty.Quote([Line(p, 1)], null, 1), "Anonymous cannot spend.");

            Sale sale = Sale(p, customer, 3m, 10m);
            string before = Fingerprint(customer);
            // Hook that throws just before commit, so every write of PostSale has been made and
            // must be undone; the finally clears it so later posts go through.
            LoyaltyProgramRepository.TestBeforeCommit = () => throw new InvalidOperationException("QA injected sale failure");
            try { Reject(() => new SaleRepository().PostSale(sale, 1), "Injected sale failure."); }
            finally { LoyaltyProgramRepository.TestBeforeCommit = null; }
            // Identical row counts and balance, plus an unassigned sale id, show nothing from the
            // failed post survived.
            Check(Fingerprint(customer) == before && sale.Id == 0,
                "Sale, stock, payments, audit, outbox and bonus roll back together.");
            new SaleRepository().PostSale(sale, 1);
            // Three units are 300, bonus pays 10, card pays 290, and 3 percent of 290 is 8.70, so
            // 50 - 10 + 8.70 = 48.70.
            Check(optional.GetLoyaltyBalance(customer) == 48.70m, "Spend 10, earn 8.70 on paid 290.");
            Reject(() => new SaleRepository().PostSale(sale, 1), "No repeated posting of completed sale object.");
            SaleReturn ret = Return(sale, 1); before = Fingerprint(customer);
            LoyaltyProgramRepository.TestBeforeCommit = () => throw new InvalidOperationException("QA injected return failure");
            try { Reject(() => new ReturnRepository().PostReturn(ret, 1), "Injected return failure."); }
            finally { LoyaltyProgramRepository.TestBeforeCommit = null; }
            Check(Fingerprint(customer) == before && ret.Id == 0, "Return and bonus ledger atomic rollback.");
            new ReturnRepository().PostReturn(ret, 1);
            // Returning one of three units gives back 10 / 3 = 3.33 of spent bonus and takes back
            // 8.70 / 3 = 2.90 earned, so 48.70 + 3.33 - 2.90 = 49.13.
            Check(optional.GetLoyaltyBalance(customer) == 49.13m, "First partial return: restore 3.33, reverse 2.90.");
            Reject(() => new ReturnRepository().PostReturn(ret, 1), "No repeated completed return.");
            // Second unit returned with the module still on; the third is returned with it
            // switched off.
            new ReturnRepository().PostReturn(Return(sale, 1), 1);
            ModuleRuntime.Current.PromotionsLoyalty = false;
            // Reversal is financial correction, not a new optional behavior.
            new ReturnRepository().PostReturn(Return(sale, 1), 1);
            Check(optional.GetLoyaltyBalance(customer) == 50m, "Final partial return restores all cents, even with module disabled.");
            ModuleRuntime.Current.PromotionsLoyalty = true;

            Sale credit = Sale(q, customer, 1m, 0m);
            // Replaces the card payment Sale added, so half of the 100 is owed; 3 percent of the
            // paid 50 is 1.50, giving 50 + 1.50 = 51.50.
            credit.Payments = [new Payment { PaymentType = "Card", Amount = 50m }, new Payment { PaymentType = "Debt", Amount = 50m }];
            new SaleRepository().PostSale(credit, 1);
            Check(optional.GetLoyaltyBalance(customer) == 51.50m, "Earn only paid part, not customer debt.");

            Sale changedPolicy = Sale(q, customer, 1m, 1m);
            // The sale carries the revision quoted at 3 percent; saving 4 percent moves the
            // revision, so posting must fail and write nothing.
            SetSettings(true, 4m, 20m); before = Fingerprint(customer);
            Reject(() => new SaleRepository().PostSale(changedPolicy, 1), "Stale bonus policy rejected.");
            Check(Fingerprint(customer) == before, "Stale quote leaves no records.");
            SetSettings(true, 3m, 20m);

            // Reactivates the promotion with no code, group or date end so it applies to plain
            // sales.
            promo.EndsAt = null; promo.StartsAt = DateTime.Today; promo.IsActive = true;
            promo.CustomerGroupId = null; promo.MinimumQuantity = 1; promo.PromoCode = "";
            rules.Save(promo, 1);
            Sale staleSale = Sale(p, customer, 1m, 0m);
            promo.DiscountValue = 20; rules.Save(promo, 1); // changed after the sale object was quoted
            Reject(() => new SaleRepository().PostSale(staleSale, 1), "Stale promotion rejected before posting.");
            Sale promoAndBonus = Sale(p, customer, 1m, 5m);
            // Quoted at 20 percent, so the discount is 20 and a bonus spend of 5 leaves 75 net.
            new SaleRepository().PostSale(promoAndBonus, 1);
            Check(Scalar("SELECT COUNT(*) FROM sale_promotions WHERE sale_id=" + promoAndBonus.Id) == 1 &&
                  Scalar("SELECT COUNT(*) FROM promotion_sale_items WHERE sale_item_id=" + promoAndBonus.Items[0].Id) == 1,
                "Promotion link retained alongside bonus discount.");
            // Statistics filtered to today; the 5 of bonus must not count as promotion discount.
            PromotionStatisticsRow stats = rules.Statistics(DateTime.Today, DateTime.Today, 1).Single(x => x.PromotionId == promo.Id);
            Check(stats.ReceiptCount == 1 && stats.DiscountAmount == 20m && stats.NetRevenue == 75m,
                "Stats count only promo line net revenue, not bonus as promo.");
            // Returning the only unit is a full return, which brings the promotion's receipt,
            // discount and revenue back to zero.
            new ReturnRepository().PostReturn(Return(promoAndBonus, 1), 1);
            stats = rules.Statistics(DateTime.Today, DateTime.Today, 1).Single(x => x.PromotionId == promo.Id);
            Check(stats.ReceiptCount == 0 && stats.DiscountAmount == 0m && stats.NetRevenue == 0m, "Stats reverse full returns.");

            long other = customers.Save(new Customer { Name = "QA spent then returned" }, 1);
            Sale earned = Sale(q, other, 1m, 0m); new SaleRepository().PostSale(earned, 1);
            Sale spent = Sale(q, other, 1m, 3m); new SaleRepository().PostSale(spent, 1);
            new ReturnRepository().PostReturn(Return(earned, 1), 1);
            // Earned 3 percent of 100 (3.00), then spent 3, which leaves the 2.91 earned on the 97
            // paid in the second sale. Returning the first sale takes back 3.00, leaving -0.09 in
            // points rather than money owed.
            Check(optional.GetLoyaltyBalance(other) == -0.09m, "Previously spent earnings reversed without inventing monetary debt.");
            // A balance of -0.09 leaves nothing to spend.
            Check(loyalty.Quote([Line(q, 1)], other, 0).MaximumSpend == 0m, "Negative balance cannot spend.");
            Check(loyalty.History(other, DateTime.Today, DateTime.Today, 1).Count == 4,
                "Traceable earn/spend/return history.");
            Reject(() => loyalty.History(other, DateTime.Today, DateTime.Today.AddDays(-1), 1), "Invalid history period.");

            // User created only to hit the permission guards of the three calls below.
            Execute("INSERT INTO users(login,password_hash,display_name,role_id,is_active,created_at)VALUES('qa-loyalty-no-rights','x','QA restricted',3,1,'2026-01-01');");
            long restricted = (long)Scalar("SELECT id FROM users WHERE login='qa-loyalty-no-rights'");
            Reject(() => rules.Save(new Promotion { Name = "Unauthorized" }, restricted), "Repository permission guard.");
            Reject(() => loyalty.Adjust(customer, 1m, "QA", restricted), "Bonus adjustment permission guard.");
            Reject(() => loyalty.SaveSettings(new LoyaltyProgramSettings(), loyalty.Settings().Revision, restricted), "Program settings permission guard.");
            // SQLite's foreign key check lists every row whose reference points nowhere, so zero
            // rows means the ledgers stay linked.
            Check(Scalar("SELECT COUNT(*) FROM pragma_foreign_key_check") == 0, "No broken foreign keys.");
        }
        finally
        {
            LoyaltyProgramRepository.TestBeforeCommit = null;
            // Passes the current revision so the save is not refused as a stale edit.
            loyalty.SaveSettings(originalSettings, loyalty.Settings().Revision, 1);
            ModuleRuntime.Current.PromotionsLoyalty = originalModule;
            // An empty NOT IN list is not valid SQL, so 0 fills it when nothing was active before.
            Execute("UPDATE promotions SET is_active=0 WHERE id NOT IN (" +
                    (originallyActive.Length == 0 ? "0" : string.Join(",", originallyActive)) + ")");
            if (originallyActive.Length != 0) Execute("UPDATE promotions SET is_active=1 WHERE id IN (" +
                string.Join(",", originallyActive) + ")");
        }
    }
    /// <summary>
    /// Saves program settings against the current revision, which also moves the revision used by
    /// the stale-policy check.
    /// </summary>
    private static void SetSettings(bool enabled, decimal earn, decimal spend)
    {
        var repo = new LoyaltyProgramRepository();
        repo.SaveSettings(new LoyaltyProgramSettings { Enabled = enabled, EarnPercent = earn, MaximumSpendPercent = spend },
            repo.Settings().Revision, 1);
    }
    /// <summary>
    /// Undiscounted line at a fixed unit price of 100.
    /// </summary>
    private static SaleItem Line(long p, decimal qty) => new()
    { ProductId = p, ProductName = "QA loyalty", UnitName = "шт", Quantity = qty, UnitPrice = 100m, LineTotal = 100m * qty };
    /// <summary>
    /// Builds a one-line sale the way checkout does: applies current promotions with the customer's
    /// group, quotes the requested bonus spend, subtracts that bonus from the line and pays the
    /// rest by card. The stored settings revision lets PostSale reject the sale if the policy
    /// changed after quoting.
    /// </summary>
    private static Sale Sale(long p, long c, decimal qty, decimal spend)
    {
        var sale = new Sale { CustomerId = c, PromotionQuoteRequired = true, LoyaltySpendRequested = spend, Items = [Line(p, qty)] };
        using (var connection = Database.OpenConnection())
            PromotionCalculator.Apply(sale.Items[0], PromotionManagementRepository.Load(connection), PromotionManagementRepository.CustomerGroup(connection, null, c), null, DateTime.Today);
        LoyaltyCartQuote quote = new LoyaltyProgramRepository().Quote(sale.Items, c, spend);
        sale.LoyaltySettingsRevision = quote.Settings.Revision;
        sale.Items[0].LoyaltyDiscountAmount = quote.LineDiscounts[0];
        // The bonus is added to the promotion discount already on the line, not put in its place.
        sale.Items[0].DiscountAmount += quote.LineDiscounts[0];
        sale.Items[0].LineTotal -= quote.LineDiscounts[0];
        sale.Payments.Add(new Payment { PaymentType = "Card", Amount = sale.Items[0].LineTotal });
        return sale;
    }
    private static SaleReturn Return(Sale sale, decimal qty)
    {
        // The helper sales have one line, so Single takes it.
        SaleReturnItem item = new ReturnRepository().GetReturnableItems(sale.Id).Single();
        item.Quantity = qty;
        // Returning the last remaining quantity takes exactly what is left, so rounding never
        // leaves cents behind: on a 290 line, two single units at 96.67 leave 290 - 193.34 = 96.66
        // for the third.
        decimal current = qty == item.AvailableToReturn ? PromotionCalculator.Money(item.OriginalLineTotal - item.AlreadyReturnedAmount)
            : decimal.Round(item.OriginalLineTotal / item.SoldQuantity * qty, 2);
        return new SaleReturn { SaleId = sale.Id, WarehouseId = 1, CashRegisterId = 1, CustomerId = sale.CustomerId,
            Items = [item], Payments = [new ReturnPayment { PaymentType = "Card", Amount = current }] };
    }
    /// <summary>
    /// Creates a product priced 100 with a purchase price of 10 and books 100 units into warehouse
    /// 1, so the test sales have stock.
    /// </summary>
    private static long Product(string code)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO products(internal_code,name,unit_name,purchase_price,retail_price,minimum_stock,is_active,created_at,updated_at)VALUES(@code,'QA loyalty','шт',10,100,0,1,@at,@at);SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("@code", code);
        command.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
        long id = Convert.ToInt64(command.ExecuteScalar()!);
        Execute($"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES({id},1,'Purchase',100,10,1,'2026-01-01')");
        return id;
    }
    /// <summary>
    /// Row counts of every table a sale or return writes, joined with the customer's balance; two
    /// equal fingerprints mean a failed post left no trace.
    /// </summary>
    private static string Fingerprint(long customer) => string.Join("|", new[] { "sales", "sale_items", "payments", "sale_returns",
        "sale_return_items", "sale_return_payments", "stock_movements", "cash_movements", "audit_log", "sync_outbox",
        "loyalty_transactions", "loyalty_sale_items", "loyalty_return_items", "promotion_sale_items" }.Select(t =>
        Scalar("SELECT COUNT(*) FROM " + t).ToString(CultureInfo.InvariantCulture))) + "|" +
        new OptionalModulesRepository().GetLoyaltyBalance(customer);
    private static void Check(bool value, string message)
    { Checks++; if (!value) throw new InvalidOperationException("Promotions/loyalty: " + message); }
    /// <summary>
    /// Only InvalidOperationException and UnauthorizedAccessException count as a rejection; any
    /// other exception escapes, and a call that does not throw fails the check.
    /// </summary>
    private static void Reject(Action action, string message)
    {
        bool rejected = false;
        try { action(); } catch (InvalidOperationException) { rejected = true; } catch (UnauthorizedAccessException) { rejected = true; }
        Check(rejected, message);
    }
    private static decimal Scalar(string sql)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
    private static void Execute(string sql)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
