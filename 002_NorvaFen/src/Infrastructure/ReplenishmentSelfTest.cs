/*
 * Self-tests the replenishment logic and its repository against an isolated automated-test
 * database, and also holds a per-user settings store and two sales-history display helpers. Run
 * first checks the calculator in memory by mutating one shared row step by step, so each
 * expectation depends on the state left by the steps before it. It then seeds products, sales,
 * stock and a barcode in one transaction, saves rules, and exercises plan loading and draft-order
 * creation, including rollback, idempotency and order status changes. Each assertion goes through
 * Check, which counts it in Checks and throws on the first failure.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class ReplenishmentSelfTest
    {
        /// <summary>
        /// Counts every assertion evaluated in the last Run, including the one that failed, because
        /// Check increments before it throws.
        /// </summary>
        public static int Checks { get; private set; }

        internal static void Run()
        {
            // The fixture writes real rows, adds a trigger and changes prices, so it refuses to
            // run outside the automated-test database.
            if (!Database.IsAutomatedTestContext) throw new InvalidOperationException("Replenishment fixtures require an isolated automated-test database.");
            Checks = 0;
            var now = DateTime.Now;
            var options = new ReplenishmentOptions { WarehouseId = 1, SalesDays = 30, SafetyDays = 3 };
            // The following steps reuse and mutate this one row, so reordering or removing a step
            // changes what the later expectations see.
            var row = Row(1, now);
            row.Sold = 30;
            row.Stock = 2;
            row.Rule.Method = "DaysCover";
            row.Rule.LeadDays = 2;
            row.Rule.PackSize = 6;
            ReplenishmentCalculator.Calculate(row, options, now);
            // With 30 sold over a 30-day window, daily sales are 1, and the expected 18 is a whole
            // number of packs of 6.
            Check(row.SuggestedQuantity == 18, "Lead+safety+target, pack ceil.");
            // Drafts equal to the previous suggestion of 18 should cover the whole need, so the
            // suggestion drops to 0.
            row.Drafts = 18;
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.SuggestedQuantity == 0, "Drafts prevent duplicate suggestion.");
            options.IncludeDrafts = false;
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.SuggestedQuantity == 18, "Explicit exclusion of drafts.");
            options.IncludeDrafts = true; row.Drafts = 0;
            row.Incoming = 18;
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.SuggestedQuantity == 0, "Ordered incoming reduces suggestion.");
            // With no sales there is no demand, so days of cover must stay null rather than a
            // large sentinel.
            row.Incoming = 0; row.Sold = 0;
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(!row.DaysCover.HasValue && row.SuggestedQuantity == 0, "No fabricated demand or 999 days.");
            // Returns of 50 exceed the 30 sold, yet daily sales must stay 30 / 30 = 1.
            row.Sold = 30; row.Returned = 50;
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.DailySales == 1, "Historical-sale returns do not erase current gross demand.");
            // The product record is only 2 days old, but a first sale 100 days ago means the full
            // 30-day window still applies.
            row.CreatedLocal = now.AddDays(-2); row.FirstSaleLocal = now.AddDays(-100);
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.DailySales == 1, "Imported older history uses full window.");
            // Without a first-sale date, the 2-day-old product is observed for 2 days, so 2 sold
            // gives 1 per day.
            row.FirstSaleLocal = null; row.Sold = 2; ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.DailySales == 1 && row.ObservationDays == 2, "New product uses observed lifetime.");
            row.CreatedLocal = now.AddDays(-100); row.Sold = 30;
            row.Rule.Method = "ReorderPoint";
            row.Rule.ReorderPoint = 0; row.Rule.ReorderQuantity = 7; row.Stock = 4;
            ReplenishmentCalculator.Calculate(row, options, now);
            // ReorderQuantity 7 is rounded up to the next multiple of pack size 6, which is 12.
            Check(row.SuggestedQuantity == 12, "Lead+safety raises trigger; fixed order rounds up.");
            row.Rule.IsEnabled = false; ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.SuggestedQuantity == 0, "Disabled rule.");
            row.Rule.IsEnabled = true; row.Rule.Method = "MinMax";
            // Stock of -2 with maximum 12 needs 14, which rounds up to 18 in packs of 6, and the
            // warning must mention the negative stock.
            row.Rule.MinimumQuantity = 2; row.Rule.MaximumQuantity = 12; row.Stock = -2; row.Sold = 0;
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.SuggestedQuantity == 18 && row.Warning.Contains("Від’ємний"), "Negative stock and pack ceiling.");
            row.OrderQuantity = 7;
            // 7 is not a multiple of pack size 6. A budget of 0 is used in these checks wherever
            // no budget limit is meant to apply.
            Reject(() => ReplenishmentCalculator.ValidateSelection(new[] { row }, 0), "Nonmultiple manual qty rejected.");
            row.OrderQuantity = 12;
            // 12 units at unit cost 10 cost 120, so a budget of 120 passes and 119 fails.
            Check(ReplenishmentCalculator.ValidateSelection(new[] { row }, 120) == 120, "Exact budget.");
            Reject(() => ReplenishmentCalculator.ValidateSelection(new[] { row }, 119), "Budget overrun rejected.");
            // 0.375 is exactly 3 packs of 0.125, so fractional pack sizes must validate.
            row.Rule.PackSize = .125m; row.OrderQuantity = .375m;
            Check(ReplenishmentCalculator.ValidateSelection(new[] { row }, 0) == .375m, "Fractional packaging.");
            // 1 × 0.005 = 0.005 must round up to 0.01, so a half kopeck rounds up.
            Check(new SupplierOrderItem { OrderedQuantity = 1, UnitCost = .005m }.LineTotal == .01m, "Order line uses kopeck rounding.");
            row.OrderQuantity = -1;
            Reject(() => ReplenishmentCalculator.ValidateSelection(new[] { row }, 0), "Negative qty.");
            row.OrderQuantity = .375m;
            // The same row passed twice counts as a duplicate product.
            Reject(() => ReplenishmentCalculator.ValidateSelection(new[] { row, row }, 0), "Duplicate product.");
            row.SupplierActive = false;
            Reject(() => ReplenishmentCalculator.ValidateSelection(new[] { row }, 0), "Inactive supplier.");
            Reject(() => new ReplenishmentOptions { SalesDays = 0 }.Validate(), "Zero days.");
            Reject(() => new ReplenishmentOptions { SalesDays = 366 }.Validate(), "Too many days.");
            Reject(() => new ReplenishmentOptions { SafetyDays = -1 }.Validate(), "Negative safety.");

            // Fixture suppliers and the category are saved as user 1, outside the product
            // transaction below.
            var category = new ProductRepository().AddCategory("Replenishment isolated fixture");
            var supplierRepo = new SupplierRepository();
            var supplierA = supplierRepo.Save(new Supplier { Name = "ПОПОВНЕННЯ Їжак", IsActive = true }, 1);
            var supplierB = supplierRepo.Save(new Supplier { Name = "ПОПОВНЕННЯ Другий", IsActive = true }, 1);
            var ids = new System.Collections.Generic.List<long>();
            using (var connection = Database.OpenConnection())
            using (var transaction = Database.BeginWriteTransaction(connection))
            {
                // Four products are created 100 days ago: product 1 costs 20 and the rest cost 10,
                // product 3 is inactive, and all have minimum stock 2.
                for (var i = 0; i < 4; i++)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "INSERT INTO products(internal_code,sku,name,category_id,unit_name,purchase_price,retail_price,minimum_stock,is_active,created_at,updated_at)VALUES(@code,@sku,@name,@category,'шт',@cost,30,2,@active,@at,@at);SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@code", (988100 + i).ToString());
                        command.Parameters.AddWithValue("@sku", "ҐРУНТ-" + i);
                        command.Parameters.AddWithValue("@name", "ЇЖАК поповнення " + i);
                        command.Parameters.AddWithValue("@category", category);
                        command.Parameters.AddWithValue("@cost", i == 1 ? 20 : 10);
                        command.Parameters.AddWithValue("@active", i == 3 ? 0 : 1);
                        command.Parameters.AddWithValue("@at", now.AddDays(-100).ToUniversalTime().ToString("o"));
                        ids.Add(Convert.ToInt64(command.ExecuteScalar()));
                    }
                }
                for (var i = 0; i < 2; i++)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // The sale_items insert takes last_insert_rowid() from the sales insert
                        // just before it in the same command, which links the item to its sale.
                        // Product 0 sells 30 and product 1 sells 60.
                        command.CommandText = "INSERT INTO sales(number,warehouse_id,cash_register_id,status,total_amount,created_by,created_at,posted_at)VALUES(@number,1,1,'Posted',30,1,@at,@at);INSERT INTO sale_items(sale_id,product_id,product_name,unit_name,quantity,unit_price,line_total,unit_cost)VALUES(last_insert_rowid(),@product,'ЇЖАК','шт',@qty,30,30,10);";
                        command.Parameters.AddWithValue("@number", "REPLEN-QA-" + i);
                        command.Parameters.AddWithValue("@at", now.AddHours(-1).ToUniversalTime().ToString("o"));
                        command.Parameters.AddWithValue("@product", ids[i]);
                        command.Parameters.AddWithValue("@qty", i == 0 ? 30 : 60);
                        command.ExecuteNonQuery();
                    }
                }
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Gives product 1 a stock of 2 through a purchase movement and attaches the
                    // barcode that a later check searches for.
                    command.CommandText = "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(@p,1,'Purchase',2,20,1,@at);INSERT INTO product_barcodes(product_id,barcode)VALUES(@p,'4820888882222');";
                    command.Parameters.AddWithValue("@p", ids[1]);
                    command.Parameters.AddWithValue("@at", now.ToUniversalTime().ToString("o"));
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            var repo = new ReplenishmentRepository();
            // Product 0 gets min 2 and max 12 with pack 6, product 1 gets a 14-day cover target,
            // and product 2 gets no rule or supplier.
            repo.SaveRule(new ReplenishmentRule { ProductId = ids[0], SupplierId = supplierA, PackSize = 6, LeadDays = 2, MinimumQuantity = 2, MaximumQuantity = 12 }, 1);
            repo.SaveRule(new ReplenishmentRule { ProductId = ids[1], SupplierId = supplierB, PackSize = 6, LeadDays = 2, Method = "DaysCover", TargetDays = 14 }, 1);
            var plan = repo.LoadPlan(options);
            var selected = plan.Rows.Where(x => ids.Take(2).Contains(x.ProductId)).ToList();
            // This needs the test database to already hold more than 1000 active products besides
            // the fixture.
            Check(plan.Rows.Count > 1000, "Full catalog beyond1000.");
            Check(!plan.Rows.Any(x => x.ProductId == ids[3]), "Inactive products excluded.");
            // For product 0, with stock 0 and maximum 12, the expected result is 12. For product
            // 1, (2 lead + 3 safety + 14 target) days × 2 per day = 38, less stock 2 gives 36,
            // which is already a multiple of 6.
            Check(selected[0].SuggestedQuantity == 12 && selected[1].SuggestedQuantity == 36, "SQL demand, stock, rule and packaging.");
            // Product 2 has no rule, so its expected 2 equals its minimum_stock. It has no
            // supplier, so it must not be preselected.
            Check(plan.Rows.Single(x => x.ProductId == ids[2]).SuggestedQuantity == 2 && !plan.Rows.Single(x => x.ProductId == ids[2]).IsSelected, "Unassigned supplier warns and is not auto-selected.");
            Check(selected.Any(x => SearchTextMatcher.NormalizedContains(x.Sku, "ґрунт-1")) && selected.Any(x => x.Barcodes.Contains("4820888882222")), "Unicode SKU and barcode metadata.");
            // An already-cancelled token must make LoadPlan throw OperationCanceledException.
            var token = new CancellationTokenSource(); token.Cancel(); RejectCancel(() => repo.LoadPlan(options, token.Token));
            var beforeOrders = Count("supplier_orders"); var beforeMovements = Count("stock_movements"); var beforeSessions = Count("purchase_sessions");
            // The selection costs 12 × 10 + 36 × 20 = 840, so a budget of 839 must block it and
            // write no order.
            plan.Options.Budget = 839; Reject(() => repo.CreateDraftPlan(plan, selected, Guid.NewGuid(), 1), "Live budget gate."); Check(Count("supplier_orders") == beforeOrders, "Budget gate wrote nothing.");
            // Changing product 0's price after the plan was loaded makes the plan stale. The price
            // is restored right after the check.
            plan.Options.Budget = 0; Execute("UPDATE products SET purchase_price=11 WHERE id=" + ids[0]);
            Reject(() => repo.CreateDraftPlan(plan, selected, Guid.NewGuid(), 1), "Stale price rejected."); Check(Count("supplier_orders") == beforeOrders, "Stale snapshot wrote nothing.");
            Execute("UPDATE products SET purchase_price=10 WHERE id=" + ids[0]); Execute("UPDATE suppliers SET is_active=0 WHERE id=" + supplierB);
            Reject(() => repo.CreateDraftPlan(plan, selected, Guid.NewGuid(), 1), "Supplier deactivated after preview."); Check(Count("supplier_orders") == beforeOrders, "Multi-supplier validation atomic.");
            Execute("UPDATE suppliers SET is_active=1 WHERE id=" + supplierB);
            // The trigger aborts only the order insert for supplier B, so the order for supplier
            // A, already written in the same call, must be rolled back too. The finally block
            // drops the trigger even when a check throws, so later steps see a normal table.
            Execute("CREATE TRIGGER qa_replenishment_abort BEFORE INSERT ON supplier_orders WHEN NEW.supplier_id=" + supplierB + " BEGIN SELECT RAISE(ABORT,'QA injected second supplier failure');END;");
            try
            {
                var faulted = false;
                try { repo.CreateDraftPlan(plan, selected, Guid.NewGuid(), 1); }
                catch (SqliteException) { faulted = true; }
                Check(faulted && Count("supplier_orders") == beforeOrders, "Second-supplier failure rolls back first order and audit.");
            }
            finally { Execute("DROP TRIGGER qa_replenishment_abort;"); }
            var operation = Guid.NewGuid();
            // Reusing the same operation Guid must return the same two order ids without inserting
            // more rows.
            var ids1 = repo.CreateDraftPlan(plan, selected, operation, 1);
            Check(ids1.Count == 2 && Count("supplier_orders") == beforeOrders + 2, "One draft per supplier.");
            Check(repo.CreateDraftPlan(plan, selected, operation, 1).SequenceEqual(ids1) && Count("supplier_orders") == beforeOrders + 2, "Committed operation retry is idempotent.");
            Check(Count("stock_movements") == beforeMovements && Count("purchase_sessions") == beforeSessions, "Draft plan changes neither warehouse nor purchases.");
            Check(repo.LoadPlan(options).Rows.Where(x => ids.Take(2).Contains(x.ProductId)).All(x => x.SuggestedQuantity == 0), "Next calculation includes created drafts.");
            // A fresh Guid with the old plan must be rejected, because the drafts now exist and
            // the snapshot no longer matches.
            Reject(() => repo.CreateDraftPlan(plan, selected, Guid.NewGuid(), 1), "Old plan cannot create duplicate drafts.");
            var first = repo.GetOrder(ids1[0]);
            Check(first.Status == "Draft" && first.Items.Count == 1 && first.Items[0].OrderedQuantity == 12, "Draft details snapshot.");
            // Marking the draft ordered should move its 12 units from Drafts to Incoming.
            repo.MarkOrdered(first.Id, DateTime.Today.AddDays(2), 1);
            var target = repo.LoadPlan(options).Rows.Single(x => x.ProductId == first.Items[0].ProductId);
            Check(target.Incoming == 12 && target.Drafts == 0, "Draft-to-ordered moves quantities without duplication.");
            // Received 6 and rejected 3 leave 12 - 6 - 3 = 3 incoming. The values are written as
            // text here.
            Execute("UPDATE supplier_order_items SET received_quantity='6',rejected_quantity='3' WHERE supplier_order_id=" + first.Id);
            target = repo.LoadPlan(options).Rows.Single(x => x.ProductId == first.Items[0].ProductId);
            Check(target.Incoming == 3, "Received and rejected quantities removed from incoming.");
            repo.CancelOrder(ids1[1], 1);
            Check(repo.LoadPlan(options).Rows.Single(x => x.ProductId == ids[1]).SuggestedQuantity == 36, "Cancelled draft no longer suppresses demand.");
            // Inserting 305 extra drafts checks that GetOrders(-1) returns more than 300 orders
            // and that an older order can still be looked up directly.
            for (var i = 0; i < 305; i++)
            {
                Execute("INSERT INTO supplier_orders(number,supplier_id,warehouse_id,status,order_date,created_by,created_at)VALUES('REPLEN-LIMIT-" + i + "'," + supplierA + ",1,'Draft','2026-10-02',1,'2026-10-02T00:00:00.0000000Z');");
            }
            Check(repo.GetOrders(-1).Count > 300 && repo.GetOrder(first.Id)?.Items.Count == 1, "Full orders and direct historical detail lookup.");
            var settings = new ReplenishmentSettingsService();
            options.Budget = 987.65m; settings.Save(1, options);
            Check(settings.Load(1).Budget == 987.65m, "Per-user preferences persisted.");
        }

        /// <summary>
        /// Creates a calculator row with an active supplier, unit cost 10 and a product age of 100
        /// days, whose rule points to supplier 1.
        /// </summary>
        static ReplenishmentPlanRow Row(long id, DateTime now) => new ReplenishmentPlanRow
        {
            ProductId=id,ProductName="Тест",SupplierActive=true,UnitCost=10,CreatedLocal=now.AddDays(-100),
            Rule=new ReplenishmentRule{ProductId=id,SupplierId=1}
        };
        static void Check(bool value, string text)
        {
            Checks++;
            if (!value) throw new InvalidOperationException("Replenishment: " + text);
        }
        /// <summary>
        /// Only InvalidOperationException counts as a rejection. Any other exception escapes and
        /// ends Run.
        /// </summary>
        static void Reject(Action action, string text)
        {
            var rejected = false;
            try { action(); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected, text);
        }
        static void RejectCancel(Action action)
        {
            var rejected = false;
            try { action(); }
            catch (OperationCanceledException) { rejected = true; }
            Check(rejected, "Cancellation before SQL.");
        }
        /// <summary>
        /// Opens its own connection outside any fixture transaction, so counts reflect only
        /// committed data.
        /// </summary>
        static long Count(string table)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM " + table;
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
        /// <summary>
        /// Runs one statement on a fresh connection with no explicit transaction, so SQLite commits
        /// it right away.
        /// </summary>
        static void Execute(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }

    public sealed class ReplenishmentSettingsService
    {
        /// <summary>
        /// Stores one JSON file per user id in the application data directory.
        /// </summary>
        string PathFor(long userId) => System.IO.Path.Combine(AppPaths.DataDirectory, "replenishment-user-" + userId + ".json");
        public ReplenishmentOptions Load(long userId)
        {
            try
            {
                var path = PathFor(userId);
                // A missing file or one larger than 64 KiB yields default options without being
                // read.
                if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length > 64L * 1024) return new ReplenishmentOptions();
                var result = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<ReplenishmentOptions>(System.IO.File.ReadAllText(path));
                // Invalid stored values throw here, and the catch below turns any read, parse or
                // validation failure into defaults.
                result.Validate();
                return result;
            }
            catch { return new ReplenishmentOptions(); }
        }
        public void Save(long userId, ReplenishmentOptions value)
        {
            // Validation comes first, so invalid options never reach the file.
            value.Validate();
            var path = PathFor(userId);
            System.IO.Directory.CreateDirectory(AppPaths.DataDirectory);
            // The data is written to a uniquely named temporary file and then swapped in, so a
            // failed write never leaves a half-written settings file in place.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(temporary, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value), new System.Text.UTF8Encoding(false));
                // File.Replace needs an existing target, so a first save uses Move instead. No
                // backup copy is kept.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temporary, path, null);
                else System.IO.File.Move(temporary, path);
            }
            finally
            {
                // Removes the temporary file if the write, replace or move failed and left it
                // behind.
                if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary);
            }
        }
    }

    internal static class SalesHistoryPresentation
    {
        /// <summary>
        /// Returns the previous or next calendar day, dropping the time part. Results stay one day
        /// inside the DateTime range, so AddDays cannot overflow. Stepping back from MinValue.Date
        /// + 1 day returns that same day.
        /// </summary>
        internal static DateTime AdjacentDay(DateTime currentDay, int direction)
        {
            if (direction != -1 && direction != 1) throw new ArgumentOutOfRangeException(nameof(direction));
            var minimumDay = DateTime.MinValue.Date.AddDays(1);
            var maximumDay = DateTime.MaxValue.Date.AddDays(-1);
            var day = currentDay.Date;
            if (day <= minimumDay && direction < 0) return minimumDay;
            if (day >= maximumDay && direction > 0) return maximumDay;
            return day.AddDays(direction);
        }

        /// <summary>
        /// Builds a one-line sales summary with amounts formatted N2 in the current culture and
        /// labels passed through LocalizationService.T. Debt and other amounts appear only when
        /// nonzero.
        /// </summary>
        internal static string Summary(SalesHistoryTotals totals, int shownCount)
        {
            var text = LocalizationService.T("Продажів") + ": " + totals.SaleCount +
                       " · " + LocalizationService.T("сума") + ": " + totals.TotalAmount.ToString("N2") + " грн" +
                       " · " + LocalizationService.T("Готівка") + ": " + totals.CashAmount.ToString("N2") + " грн" +
                       " · " + LocalizationService.T("Картка") + ": " + totals.CardAmount.ToString("N2") + " грн";
            if (totals.DebtAmount != 0) text += " · " + LocalizationService.T("В борг") + ": " + totals.DebtAmount.ToString("N2") + " грн";
            if (totals.OtherAmount != 0) text += " · " + LocalizationService.T("Інші") + ": " + totals.OtherAmount.ToString("N2") + " грн";
            // When fewer receipts are shown than were counted (for example 200 of 250), the note
            // makes clear that the totals cover the whole period.
            if (totals.SaleCount > shownCount)
                text += " · " + LocalizationService.T("Показано чеків") + ": " + shownCount + " (" + LocalizationService.T("підсумки за весь період") + ")";
            return text;
        }
    }
}
