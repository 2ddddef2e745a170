/*
 * Runs an end-to-end self-test against a fresh database in a temporary directory and throws
 * InvalidOperationException at the first failed expectation. Run posts sales, returns and debt
 * payments through the real repositories. It then drives MiniT400Service with FakeClient instances
 * that share one FakeState, so the test can count receipt opens, closed receipts and payment lines
 * across retries. Check asserts that a condition holds, and Must asserts that an action is refused
 * by throwing. The step order matters because later steps reuse the product, counters, `service`,
 * `device` and `result` set earlier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>Isolated self-test against a temporary file-backed database and a simulated fiscal device.</summary>
    internal static class MiniT400DebtSelfTest
    {
        internal static void Run()
        {
            // A unique directory per run keeps the database, and the MigrationBackups folder
            // counted later, free of files from earlier runs.
            string root = Path.Combine(Path.GetTempPath(), "NorvaFen-MiniDebt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Every repository call inside this block works on test.db for the current context;
            // disposing the scope at the end leaves that context.
            using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(root, "test.db")))
            {
                Database.Initialize();
                // Stock and prices here match what the Sale helper posts, which is 100 per unit.
                // The opening movement of 1000 units lets every later sale post without running
                // out of stock.
                long product = new ProductRepository().Save(new Product { InternalCode = "98910", Name = "MINI debt fixture", UnitName = "шт", RetailPrice = 100, PurchasePrice = 10, IsActive = true }, 1, "SelfTest");
                Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + product + ",1,'Opening',1000,10,1,'2026-09-01T00:00:00Z')");
                // An open shift on cash register 1 is needed before the sales and cash repayments
                // below can be posted.
                new CashRepository().OpenShift(1, 10000m, 1);
                var customers = new CustomerRepository(); var repo = new MiniT400DebtRepository(); var mini = new MiniT400Repository();
                // Sale(…, 500, cash: 100) posts 5 units at 100 and pays Cash 100 plus Debt 400.
                // The 400 debt part is what makes the sale deferred instead of queued for
                // hardware.
                long customer = Customer(); Sale sale = Sale(product, customer, 500m, cash: 100m);
                string doc = "SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=";
                Check(Text(doc + sale.Id) == "Deferred", "Mixed debt must be deferred.");
                Check(mini.GetForSale(sale.Id) == null, "Debt sale created a hardware Pending.");
                // The factory throws if it is ever invoked. A Blocked result shows that the
                // service refused the unpaid sale before creating any device client.
                Check(Service(s => { throw new Exception("Unpaid debt reached COM factory"); }).FiscalizeSale(sale.Id, true).Blocked, "Unpaid direct service call was allowed.");
                // Both calls must throw. A deferred debt sale may neither be queued manually nor
                // have its payment type rewritten.
                Must(() => mini.EnsureSalePending(sale.Id)); Must(() => new SaleRepository().ChangeSinglePaymentType(sale.Id, "Cash", 1));
                // These row counts are baseline figures. They are compared again after
                // fiscalization to prove that sending the receipt added no stock or sales rows.
                decimal stock = Scalar("SELECT COUNT(*) FROM stock_movements"); decimal sales = Scalar("SELECT COUNT(*) FROM sales");
                // Paying 150 of the 400 debt leaves 250 outstanding, so the sale must stay
                // deferred with no receipt row.
                customers.RecordDebtPayment(customer, 150m, "Card", "partial", 1);
                Check(mini.GetForSale(sale.Id) == null && repo.GetOutstanding(customer).Single().Remaining == 250m, "Partial payment must stay deferred.");
                // Paying the last 250 settles the lot. The allocation result must list only this
                // sale, and it becomes Pending in the receipt queue.
                Check(customers.RecordDebtPaymentAllocated(customer, 250m, "Card", "settled", 1, null).SequenceEqual(new[] { sale.Id }) && mini.GetForSale(sale.Id).Status == "Pending", "Full repayment did not enqueue exactly the original sale.");
                var resolved = repo.GetResolvedPayments(sale.Id);
                // The resolved composition keeps the original Cash 100. The two card repayments,
                // 150 and 250, sum to Card 400.
                Check(resolved.Single(p => p.PaymentType == "Cash").Amount == 100 && resolved.Single(p => p.PaymentType == "Card").Amount == 400, "Cash100 + Card400 snapshot wrong.");
                // Both snapshot updates must throw, so the stored composition cannot be altered
                // after it is resolved.
                Must(() => Exec("UPDATE mini_t400_deferred_debt_sales SET cash_kopecks=1 WHERE sale_id=" + sale.Id));
                Must(() => Exec("UPDATE debt_payment_allocations SET amount_kopecks=1 WHERE source_sale_id=" + sale.Id));
                // Failures = 1 makes the first OpenSaleReceipt time out in the default "Safe"
                // mode, which leaves no receipt open and the counter unchanged, so a retry is
                // allowed.
                var device = new FakeState { ExpectedTotal = 500m, Failures = 1 };
                var service = Service(_ => new FakeClient(device));
                decimal cash = Scalar("SELECT COUNT(*) FROM cash_movements");
                var result = service.FiscalizeSale(sale.Id, true);
                // Expected trace: the first open fails, the second succeeds, and the payments
                // reach 500 and close one receipt. That gives AttemptCount 2, OpenCalls 2 and
                // Counter 1.
                Check(result.Success && result.AttemptCount == 2 && device.Counter == 1 && device.OpenCalls == 2, "Deferred safe retry must create exactly one receipt.");
                // The fake records payment lines as "type:amount". The expectation is that Cash
                // maps to protocol type 0 and Card to 2, with the 5 units sent as a single item
                // line.
                Check(device.Payments.SequenceEqual(new[] { "0:100", "2:400" }) && device.Items == 1, "Original goods/resolved payment composition changed.");
                // A repeat call on a Done sale must succeed without opening another receipt, so
                // OpenCalls stays at 2.
                Check(service.FiscalizeSale(sale.Id, true).Success && device.OpenCalls == 2, "Done sale resent.");
                Check(Text(doc + sale.Id) == "Done", "Deferred Done state not synchronized.");
                Check(Scalar("SELECT COUNT(*) FROM stock_movements") == stock && Scalar("SELECT COUNT(*) FROM sales") == sales && Scalar("SELECT COUNT(*) FROM cash_movements") == cash, "Fiscalizing repayment duplicated local accounting.");

                // This fresh customer owes two debt-only sales of 100 and 200. They are used to
                // test explicit allocation.
                customer = Customer(); var paidAuto = Sale(product, customer, 100m); var younger = Sale(product, customer, 200m);
                // The younger lot is given the full 200 of the payment below.
                var lots = repo.GetOutstanding(customer); lots.Single(x => x.SourceSaleId == younger.Id).Amount = 200m;
                decimal transactions = Scalar("SELECT COUNT(*) FROM customer_debt_transactions"), cashBeforeInvalid = Scalar("SELECT COUNT(*) FROM cash_movements");
                // With 1 placed on the other lot, the split no longer matches the 200 payment, so
                // the call must throw. The next check confirms that it left no debt transaction or
                // cash movement behind.
                lots[0].Amount = 1m; Must(() => customers.RecordDebtPaymentAllocated(customer, 200m, "Cash", "invalid split", 1, lots));
                Check(Scalar("SELECT COUNT(*) FROM customer_debt_transactions") == transactions && Scalar("SELECT COUNT(*) FROM cash_movements") == cashBeforeInvalid, "Invalid allocations did not roll back all effects.");
                // With the other lot set to 0, the split sums to exactly 200 and pays only the
                // younger sale.
                lots[0].Amount = 0m; var paid = customers.RecordDebtPaymentAllocated(customer, 200m, "Cash", "explicit younger", 1, lots);
                Check(Scalar("SELECT COUNT(*) FROM cash_movements") == cashBeforeInvalid + 1, "Cash repayment was not booked exactly once.");
                Check(paid.SequenceEqual(new[] { younger.Id }) && repo.GetOutstanding(customer).Single().SourceSaleId == paidAuto.Id, "Explicit allocation paid the wrong sale.");
                // The younger sale's debt is fully paid, so a debt-type return against it has
                // nothing left to reduce.
                Check(new ReturnRepository().GetDebtReturnLimit(younger.Id) == 0m, "Already paid sale can reduce another sale's debt.");
                // Reusing the same lots after the younger sale is paid must be rejected.
                Must(() => customers.RecordDebtPaymentAllocated(customer, 100m, "Cash", "stale split", 1, lots));
                // A write-off clears the older 100 lot without a payment, so no receipt may be
                // queued. The sale is instead marked for manual handling.
                customers.WriteOffDebt(customer, 100m, "write-off is not payment", 1);
                Check(mini.GetForSale(paidAuto.Id) == null && Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + paidAuto.Id) == "NeedsManualFiscalization", "Write-off auto-fiscalized sale.");
                // An "Other" tender has no protocol payment type here, so full repayment must also
                // end in NeedsManualFiscalization rather than a queued receipt.
                customer = Customer(); var other = Sale(product, customer, 100m); customers.RecordDebtPayment(customer, 100m, "Other", "unmapped tender", 1);
                Check(mini.GetForSale(other.Id) == null && Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + other.Id) == "NeedsManualFiscalization", "Other guessed a protocol payment type.");
                customer = Customer(); var twoA = Sale(product, customer, 100m); var twoB = Sale(product, customer, 100m);
                // A 150 card payment with no explicit lots is allocated FIFO. The first sale takes
                // 100 and is returned as settled; the second takes 50 and still has 50
                // outstanding.
                Check(customers.RecordDebtPaymentAllocated(customer, 150m, "Card", "two lots", 1, null).SequenceEqual(new[] { twoA.Id }) && repo.GetOutstanding(customer).Single().Remaining == 50m, "Payment across two lots was not allocated FIFO.");
                customers.RecordDebtPayment(customer, 50m, "Cash", "finish second lot", 1);
                // The second lot ends with Card 50 from the earlier payment and Cash 50 from this
                // one, so every resolved line equals 50.
                Check(repo.GetResolvedPayments(twoB.Id).All(x => x.Amount == 50m), "Mixed repayment composition across lots is wrong.");
                // Each pair is (cash, card) on a 500 sale. The pairs give debt parts of 400, 300
                // and 500; the last one is a pure debt sale.
                foreach (var mix in new[] { (0m, 100m), (100m, 100m), (0m, 0m) })
                {
                    customer = Customer(); var mixed = Sale(product, customer, 500m, cash: mix.Item1, card: mix.Item2);
                    Check(mini.GetForSale(mixed.Id) == null, "Mixed/pure debt enqueued before repayment.");
                    // The remaining debt is paid in cash, for example 500 − 100 − 100 = 300 for
                    // the second pair.
                    customers.RecordDebtPayment(customer, 500m - mix.Item1 - mix.Item2, "Cash", "mixed source", 1);
                    // The check expects exactly one Card entry that equals the card amount paid at
                    // sale time, including 0 for the pure-debt pair.
                    Check(repo.GetResolvedPayments(mixed.Id).Single(x => x.PaymentType == "Card").Amount == mix.Item2, "Original immediate card payment lost.");
                }
                customer = Customer(); var failed = Sale(product, customer, 100m); cash = Scalar("SELECT COUNT(*) FROM cash_movements");
                // The trigger aborts only the receipt insert for this sale. Full repayment
                // therefore fails at the enqueue step.
                Exec("CREATE TRIGGER qa_queue_failure BEFORE INSERT ON mini_t400_receipts WHEN NEW.sale_id=" + failed.Id + " BEGIN SELECT RAISE(ABORT,'injected enqueue failure'); END");
                Must(() => customers.RecordDebtPayment(customer, 100m, "Cash", "atomic failure", 1));
                // After the failure, the payment, the allocation snapshot, the status change and
                // the cash movement must all be absent, and the 100 debt must still be owed.
                Check(customers.GetDebt(customer) == 100m && mini.GetForSale(failed.Id) == null && Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + failed.Id) == "Deferred" && Scalar("SELECT COUNT(*) FROM debt_payment_allocations WHERE source_sale_id=" + failed.Id) == 0 && Scalar("SELECT COUNT(*) FROM cash_movements") == cash, "Enqueue failure partially committed payment/snapshot/cash.");
                // Once the trigger is removed, the same payment succeeds and clears this
                // customer's debt.
                Exec("DROP TRIGGER qa_queue_failure"); customers.RecordDebtPayment(customer, 100m, "Cash", "atomic success", 1);

                // A 200 debt sale has 1 unit (100) returned against the debt. Only 100 stays owed.
                customer = Customer(); var returned = Sale(product, customer, 200m); Return(returned.Id, "Debt", false);
                customers.RecordDebtPayment(customer, 100m, "Card", "remaining after return", 1);
                // After the remaining 100 is paid, no receipt may be queued for the sale.
                Check(mini.GetForSale(returned.Id) == null && customers.GetDebt(customer) == 0m, "Return counted as receipt funding.");

                // This opening-debt transaction belongs to no sale. Paying it must create a
                // LegacyOpeningDebt allocation with a null source sale.
                customer = Customer(); Exec("INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,payment_type,user_id,created_at) VALUES(" + customer + ",'OpeningDebt',100,'Debt',1,'2026-09-01T00:00:00Z')");
                customers.RecordDebtPayment(customer, 100m, "Cash", "legacy opening", 1);
                Check(Scalar("SELECT COUNT(*) FROM debt_payment_allocations WHERE allocation_kind='LegacyOpeningDebt' AND source_sale_id IS NULL")==1, "Legacy payment invented a source sale.");
                Check(customers.GetDebt(customer)==0m, "Legacy balance not paid.");
                // Every DEBT_PAYMENT_ALLOCATED audit row must reference an existing customer debt
                // transaction.
                Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='DEBT_PAYMENT_ALLOCATED' AND (entity_type<>'CustomerDebtTransaction' OR entity_id NOT IN (SELECT id FROM customer_debt_transactions))") == 0, "Allocation audit lost its payment reference.");

                // Failures of 1, 2 or 3 give 2, 3 and 3 attempts. Only the third case exhausts the
                // limit; it stays Pending with no closed receipt.
                foreach (int number in new[] { 1, 2, 3 })
                {
                    Sale doomed = Sale(product, null, 100m, cash: 100m);
                    device = new FakeState { ExpectedTotal = 100m, Failures = number };
                    result = Service(_ => new FakeClient(device)).FiscalizeSale(doomed.Id, true);
                    Check(result.AttemptCount == Math.Min(number + 1, 3) && device.OpenCalls == result.AttemptCount, "Retry limit wrong."); Check(number == 3 ? (!result.Success && mini.GetForSale(doomed.Id).Status == "Pending" && device.Counter == 0) : (result.Success && device.Counter == 1), "Safe retry result wrong.");
                }
                // In each mode the failed open leaves doubt about the device state. "Open" leaves
                // a receipt open, "Advanced" bumps the counter, "Partial" passes 1 in the timeout,
                // and "Unknown" makes the status read fail. None of these may be retried.
                foreach (string mode in new[] { "Partial", "Open", "Advanced", "Unknown" })
                {
                    Sale ambiguous = Sale(product, null, 100m, cash: 100m);
                    device = new FakeState { ExpectedTotal = 100m, Failures = 1, Mode = mode };
                    result = Service(_ => new FakeClient(device)).FiscalizeSale(ambiguous.Id, true);
                    Check(device.OpenCalls == 1 && result.AttemptCount == 1 && result.NeedsReview && !result.Success, "Ambiguous " + mode + " was retried or incorrectly confirmed.");
                }
                Sale missing = Sale(product, null, 100m, cash: 100m);
                // The first two GetStatus calls time out. The service must still finish with a
                // single open, using status reads alone.
                device = new FakeState { ExpectedTotal = 100m, StatusFailures = 2 };
                Check(Service(_ => new FakeClient(device)).FiscalizeSale(missing.Id, true).Success && device.OpenCalls == 1, "Read-only status recovery failed.");
                // LostPayAck closes the receipt before throwing, so the status read shows it as
                // done. PartialPay throws after the first payment line, so the outcome cannot be
                // confirmed.
                foreach (string mode in new[] { "LostPayAck", "PartialPay" })
                {
                    Sale ambiguous = Sale(product, null, 100m, cash: 100m);
                    device = new FakeState { ExpectedTotal = 100m, Mode = mode };
                    result = Service(_ => new FakeClient(device)).FiscalizeSale(ambiguous.Id, true);
                    Check(device.OpenCalls == 1 && (mode == "LostPayAck" ? result.Success && device.Counter == 1 : result.NeedsReview), "Payment response ambiguity was handled unsafely: " + mode);
                }
                // Posts a hardware-fiscalized cash return of 1 unit (100) against the sale
                // fiscalized above.
                long returnId = Return(missing.Id, "Cash", true);
                // Two failed opens and then a success should use all 3 attempts and close one
                // return receipt.
                device = new FakeState { ExpectedTotal = 100m, Failures = 2 };
                result = Service(_ => new FakeClient(device)).FiscalizeReturn(returnId);
                Check(result.Success && result.AttemptCount == 3 && device.Counter == 1, "Return retry did not close exactly one return.");
                Check(new ReturnRepository().GetById(returnId).Status == "Posted", "Hardware retry changed local return.");

                Sale concurrentSale = Sale(product, null, 100m, cash: 100m);
                device = new FakeState { ExpectedTotal = 100m, Failures = 1 }; var concurrent = Service(_ => new FakeClient(device));
                // Both calls share one service and one device. With Failures = 1, a correct
                // outcome is two opens in total, one closed receipt, and success for both callers
                // within 10 seconds.
                var first = Task.Run(() => concurrent.FiscalizeSale(concurrentSale.Id, true)); var second = Task.Run(() => concurrent.FiscalizeSale(concurrentSale.Id, true));
                Check(Task.WaitAll(new Task[] { first, second }, 10000) && first.Result.Success && second.Result.Success && device.Counter == 1 && device.OpenCalls == 2, "Concurrent cashier/history actions created duplicate receipt or deadlock.");
 
                Sale shutdownSale = Sale(product, null, 100m, cash: 100m);
                device = new FakeState { ExpectedTotal = 100m, Failures = 2 }; Task<bool> shutdown = null;
                try {
                    // The third constructor argument here starts a shutdown quiesce. The checks
                    // below expect it to run during the first call, after which the service must
                    // stop retrying.
                    service = new MiniT400Service(new MiniT400Settings { Enabled = true, FiscalizeSales = true }, _ => new FakeClient(device), _ => { shutdown = MiniT400Service.BeginShutdownQuiesceAsync(TimeSpan.FromSeconds(5)); });
                    result = service.FiscalizeSale(shutdownSale.Id, true);
                    // The shutdown task must complete with true within 10 seconds. The sale must
                    // stay Pending after a single attempt.
                    Check(shutdown != null && shutdown.Wait(10000) && shutdown.Result, "Shutdown did not release the device lease."); Check(result.AttemptCount == 1 && device.OpenCalls == 1 && mini.GetForSale(shutdownSale.Id).Status == "Pending", "Shutdown allowed another fiscal retry.");
                    Check(service.FiscalizeSale(shutdownSale.Id, true).Blocked && device.OpenCalls == 1, "Quiesced service accessed hardware.");
                } finally { MiniT400Service.CancelShutdownQuiesce(); }

                foreach (string legacy in new[] { "Pending", "Sending", "NeedsReview", "Done", "Dismissed" })
                {
                    // Deleting the deferred row and inserting a receipt row by hand creates a debt
                    // sale that sits in the queue under the given status.
                    Sale oldDebt = Sale(product, Customer(), 100m); Exec("DELETE FROM mini_t400_deferred_debt_sales WHERE sale_id=" + oldDebt.Id);
                    Exec("INSERT INTO mini_t400_receipts(sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at) VALUES(" + oldDebt.Id + ",'" + legacy + "'," + (legacy == "Pending" ? "NULL,NULL" : "3181,3181") + ",'legacy evidence','2026-09-06T00:00:00Z','2026-09-06T00:00:00Z')");
                    // Restart recovery turns Pending into Dismissed and Sending into NeedsReview.
                    // The other statuses stay unchanged.
                    mini.RecoverAfterProcessRestart(); string expected = legacy == "Pending" ? "Dismissed" : legacy == "Sending" ? "NeedsReview" : legacy;
                    Check(mini.GetForSale(oldDebt.Id).Status == expected, "Unsafe legacy recovery: " + legacy);
                    // The factory throws if it is called. The service must end in Success, Blocked
                    // or NeedsReview and must not try to send the debt sale.
                    var legacyResult = Service(_ => throw new Exception("Legacy debt reached hardware")).FiscalizeSale(oldDebt.Id, true); Check(legacyResult.Success || legacyResult.Blocked || legacyResult.NeedsReview, "Legacy debt not blocked.");
                }
                VerifyReturnStockFixture();
                // The counted value is the number of sales, despite the variable name. Removing
                // the schema version key makes Initialize rerun the debt migration.
                decimal backupStockBefore = Scalar("SELECT COUNT(*) FROM sales"); Exec("DELETE FROM app_meta WHERE key='mini_t400_debt_schema_version'");
                // Initialize runs twice to show that the migration backup is taken only once.
                Database.Initialize(); Database.Initialize();
                Check(Directory.GetFiles(Path.Combine(root, "MigrationBackups"), "NorvaFen_before-mini-debt_*.db").Length == 1, "Pre-migration backup not idempotent.");
                Check(Scalar("SELECT COUNT(*) FROM sales") == backupStockBefore, "Migration changed historical sales.");
                // SQLite's integrity_check returns "ok" when it finds nothing wrong.
                // foreign_key_check returns no rows when every reference resolves.
                using (var connection = Database.OpenConnection()) using (var integrity = connection.CreateCommand()) { integrity.CommandText = "PRAGMA integrity_check"; Check(Convert.ToString(integrity.ExecuteScalar()) == "ok", "Integrity failed."); integrity.CommandText="PRAGMA foreign_key_check"; using (var r=integrity.ExecuteReader()) Check(!r.Read(),"Foreign keys failed."); }
            }
        }

        private static long Customer()
        {
            // The GUID gives each fixture customer a distinct name. Credit is allowed up to 10000,
            // so the debt sales can post.
            return new CustomerRepository().Save(new Customer { Name = "Debt fixture " + Guid.NewGuid().ToString(), CreditAllowed = true, CreditLimit = 10000m, IsActive = true }, 1);
        }

        private static void VerifyReturnStockFixture()
        {
            // Synthetic duplicate reproduces the exact stock/cash numbers from RET-000005.
            long product = new ProductRepository().Save(new Product { InternalCode = "12081", Name = "Банка 0,5л — synthetic fixture", UnitName = "шт", RetailPrice = 13m, IsActive = true }, 1, "SelfTest");
            // 20 units of starting stock. Two sales of 15 each bring it to −10, and the return of
            // 15 brings it back to 5.
            Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,user_id,created_at) VALUES(" + product + ",1,'ClientShopSync',20,1,'2026-08-21T00:00:00Z')");
            Sale sale = null;
            // The same sale is posted twice. Only the last flag differs between the passes, and
            // `sale` refers to the second posting afterwards.
            for (int pass = 0; pass < 2; pass++)
            {
                // 15 units at 13 give the 195 cash total.
                sale = new Sale { WarehouseId = 1, CashRegisterId = 1, Items = new List<SaleItem> { new SaleItem { ProductId = product, InternalCode = "12081", ProductName = "Банка 0,5л", UnitName = "шт", Quantity = 15m, UnitPrice = 13m } }, Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 195m } } };
                new SaleRepository().PostSale(sale, 1, false, pass == 1);
            }
            // Marks the second sale Done in the receipt queue. The values passed to BeginSale and
            // MarkDone are used as given.
            var mini = new MiniT400Repository(); mini.BeginSale(sale.Id, 3142); mini.MarkDone(sale.Id, 3143);
            var returns = new ReturnRepository(); var item = returns.GetReturnableItems(sale.Id).Single(); item.Quantity = 15m;
            decimal cash = new CashRepository().GetExpectedBalance(1);
            // A cash refund of 195 for all 15 units, posted with the last flag set to true.
            long returnId = returns.PostReturn(new SaleReturn { SaleId = sale.Id, Items = new List<SaleReturnItem> { item }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 195m } } }, 1, false, true);
            // The return is moved to NeedsReview, with the same value given to BeginReturn and the
            // review call, and with an error text that the evidence check later searches for.
            mini.BeginReturn(returnId, 3181); mini.MarkReturnNeedsReview(returnId, "MINI-T400ME відхилив команду (NAC1): O2, код 16", 3181);
            Check(new ProductRepository().GetById(product).StockQuantity == 5m, "20 -15 -15 +15 must be 5.");
            Check(new CashRepository().GetExpectedBalance(1) == cash - 195m, "Local return must pay out 195 once.");
            // Dismissing the review must touch only the queue row and leave stock, cash and the
            // return status as they are.
            new MiniT400Service().DismissReturnNeedsReview(returnId, 1, "Synthetic RET-000005 manual reconciliation");
            Check(new ProductRepository().GetById(product).StockQuantity == 5m && new CashRepository().GetExpectedBalance(1) == cash - 195m && returns.GetById(returnId).Status == "Posted", "Dismiss changed local return accounting.");
            // The dismissed row must keep both stored values and the device error text.
            Check(mini.GetForReturn(returnId).Status == "Dismissed" && mini.GetForReturn(returnId).ReceiptBefore == 3181 && mini.GetForReturn(returnId).ReceiptAfter == 3181 && mini.GetForReturn(returnId).Error.Contains("код 16"), "Return evidence lost.");
        }

        private static Sale Sale(long product, long? customer, decimal total, decimal cash = 0m, decimal card = 0m)
        {
            // Quantity is total / 100 at unit price 100, so a total of 500 posts 5 units.
            var sale = new Sale { WarehouseId = 1, CashRegisterId = 1, CustomerId = customer, Items = new List<SaleItem> { new SaleItem { ProductId = product, InternalCode = "98910", ProductName = "MINI debt fixture", UnitName = "шт", Quantity = total / 100m, UnitPrice = 100m } }, Payments = new List<Payment>() };
            if (cash > 0m) sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            if (card > 0m) sale.Payments.Add(new Payment { PaymentType = "Card", Amount = card });
            // Whatever is not covered by cash and card becomes Debt. No Debt line is added when
            // cash plus card reaches the total.
            if (total > cash + card) sale.Payments.Add(new Payment { PaymentType = "Debt", Amount = total - cash - card });
            new SaleRepository().PostSale(sale, 1, false, true);
            return sale;
        }

        private static long Return(long saleId, string type, bool hardware)
        {
            // Single requires the sale to have exactly one returnable line. The return always
            // covers 1 unit with a 100 payment of the given type.
            var repo = new ReturnRepository(); var item = repo.GetReturnableItems(saleId).Single(); item.Quantity = 1m;
            return repo.PostReturn(new SaleReturn { SaleId = saleId, Items = new List<SaleReturnItem> { item }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = type, Amount = 100m } } }, 1, false, hardware);
        }

        private static MiniT400Service Service(Func<MiniT400Settings, IMiniT400FiscalClient> factory)
        {
            // Fiscalization is enabled and the shutdown callback does nothing. Each call gets a
            // new service over the same database.
            return new MiniT400Service(new MiniT400Settings { Enabled = true, FiscalizeSales = true }, factory, _ => { });
        }

        /// <summary>
        /// Each helper opens its own connection for one statement and disposes it straight away.
        /// </summary>
        private static void Exec(string sql) { using (var c = Database.OpenConnection()) using (var x = c.CreateCommand()) { x.CommandText = sql; x.ExecuteNonQuery(); } }
        private static string Text(string sql) { using (var c = Database.OpenConnection()) using (var x = c.CreateCommand()) { x.CommandText = sql; return Convert.ToString(x.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Parses with the invariant culture, so COUNT results parse the same whatever the
        /// machine's locale. A non-numeric value throws FormatException.
        /// </summary>
        private static decimal Scalar(string sql) { return decimal.Parse(Text(sql), CultureInfo.InvariantCulture); }
        /// <summary>
        /// The first false condition ends the whole run with its message.
        /// </summary>
        private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Does the opposite of Check: it passes only if the action throws, of any exception type.
        /// Normal completion counts as a failure.
        /// </summary>
        private static void Must(Action action)
        {
            try { action(); } catch { return; }
            throw new InvalidOperationException("Unsafe operation was accepted.");
        }

        private sealed class FakeState
        {
            /// <summary>
            /// One FakeState is shared by every FakeClient that the factory creates. This keeps
            /// Failures, counters and the payment log intact across retries and concurrent calls.
            /// </summary>
            internal int Failures,OpenCalls,StatusFailures,Items; internal uint Counter; internal bool ReceiptOpen,OpenFailed; internal decimal ExpectedTotal,Paid; internal string Mode="Safe"; internal List<string> Payments=new List<string>();
        }

        private sealed class FakeClient : IMiniT400FiscalClient
        {
            private readonly FakeState state; internal FakeClient(FakeState value) { state = value; }
            /// <summary>
            /// The post-decrement means every call lowers StatusFailures, even when it is already
            /// zero or less. A value of 2 therefore fails exactly the first two reads.
            /// </summary>
            public MiniT400Status GetStatus() { if (state.StatusFailures-- > 0 || (state.OpenFailed && state.Mode == "Unknown")) throw new TimeoutException("Fake GS timeout"); return new MiniT400Status { LastClosedReceiptNumber = state.Counter, ReceiptOpen = state.ReceiptOpen }; }
            public uint GetMonitorErrorMask() { return 0; }
            /// <summary>
            /// Returns one product with the requested code at 10000 kopecks, matching the 100 unit
            /// price used by the fixtures.
            /// </summary>
            public List<MiniT400Product> ReadProducts(uint from, uint to) { return new List<MiniT400Product> { new MiniT400Product { Code = from, PriceKopecks = 10000, AdditionalFlags = 1 } }; }
            public void RegisterCashier(int cashierNumber, uint password) { }
            public void OpenSaleReceipt(bool isReturn)
            {
                state.OpenCalls++;
                // Failures counts down on each open. For example, Failures = 2 fails the first two
                // opens and lets the third succeed.
                if (state.Failures-- > 0)
                {
                    state.OpenFailed = true;
                    if (state.Mode == "Open") state.ReceiptOpen = true;
                    if (state.Mode == "Advanced") state.Counter++;
                    // The "Partial" mode passes 1 instead of 0 as the timeout's last argument.
                    throw new MiniT400ResponseTimeoutException("Fake OB timeout", "OB", state.Mode == "Partial" ? 1 : 0);
                }
                state.OpenFailed = false; state.ReceiptOpen = true;
            }
            public void AddSaleItem(uint code, decimal quantity, bool weighted) { state.Items++; }
            public void ApplyPositionAdjustment(decimal amountUah, bool discount) { }
            public void Pay(int paymentType, decimal amountUah)
            {
                // G29 drops trailing zeros, so 100.00 is logged as "100". Paid accumulates across
                // the Pay calls of one receipt.
                state.Payments.Add(paymentType + ":" + amountUah.ToString("G29", CultureInfo.InvariantCulture)); state.Paid += amountUah;
                if (state.Mode == "PartialPay") throw new MiniT400ResponseTimeoutException("Fake partial payment response", "O2", 1);
                // The receipt closes and the counter advances only when cumulative payments equal
                // ExpectedTotal, for example 100 + 400 = 500.
                if (state.Paid == state.ExpectedTotal) { state.ReceiptOpen = false; state.Counter++; }
                // The receipt is already closed when this throws, so a status read shows the
                // advanced counter even though the acknowledgement was lost.
                if (state.Mode == "LostPayAck") throw new MiniT400ResponseTimeoutException("Fake lost final payment ACK", "O2", 0);
            }
            public void CancelReceipt() { state.ReceiptOpen = false; }
            public void Dispose() { }
        }
    }
}
