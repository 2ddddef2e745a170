/*
 * Runs self-checks of director analytics and payroll, and throws on the first expectation that
 * fails. Run refuses to start outside the automated-test database, resets the counter, then runs
 * Formulas before Transactions. Formulas feeds hand-built facts, rules and shift rows to the
 * calculator, and tests the timeline and CSV helpers with no database writes. Transactions inserts
 * users, a register, a sale, lines, payments and a return through raw SQL and repositories, and
 * checks self-payout, document and snapshot behaviour. Shared static state (the runtime
 * director-network flag, the self-payment policy and the commit hook) is changed inside try blocks
 * and restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Each private helper opens its own connection, so every SQL statement here runs and commits
    /// on its own.
    /// </summary>
    internal static class DirectorPayrollSelfTest
    {
        /// <summary>
        /// Counts every Check call, including the one that throws, so after a failure it shows how
        /// far the run got.
        /// </summary>
        public static int Checks { get; private set; }

        /// <summary>
        /// Formulas runs first because it needs no seeded rows; Transactions depends on user 1 and
        /// on store, warehouse and product rows with id 1 or a minimum id.
        /// </summary>
        public static void Run()
        {
            // The guard runs before any insert or update, so the checks cannot touch live data.
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("Payroll checks require isolated data.");
            Checks = 0;
            Formulas();
            Transactions();
        }

        /// <summary>
        /// Builds a Custom range covering exactly one local day, from midnight to the next
        /// midnight. AsOfLocal is the current clock, so shifts that are still open are measured up
        /// to now.
        /// </summary>
        private static PayrollInput Input(long employee, DateTime day)
        {
            return new PayrollInput
            {
                EmployeeId = employee,
                Range = new AnalyticsQuery
                {
                    Period = "Custom",
                    FromLocal = day.Date,
                    ToLocalExclusive = day.Date.AddDays(1),
                    AsOfLocal = DateTime.Now
                }
            };
        }

        /// <summary>
        /// Each block builds its expected value by hand. The shop-daily cases show that turnover is
        /// rounded down to a 1000 step: 4999.99 gives 500, 5000 and 5999.99 both give 550, and each
        /// further 1000 adds 50.
        /// </summary>
        private static void Formulas()
        {
            // Two days back keeps the test day complete, and AsOfLocal stays later than every
            // shift and event placed on it.
            var day = DateTime.Today.AddDays(-2);
            var input = Input(1, day);
            var rule = PayrollRule.ShopDaily(1);
            foreach (var item in new[] { Tuple.Create(4999.99M, 500M), Tuple.Create(5000M, 550M),
                Tuple.Create(5999.99M, 550M), Tuple.Create(6000M, 600M), Tuple.Create(7000M, 650M),
                Tuple.Create(8000M, 700M) })
            {
                var dayFacts = new PayrollFacts
                {
                    Days = 1,
                    Sales = item.Item1,
                    Daily = new List<PayrollDay> { new PayrollDay { Day = day, Sales = item.Item1 } }
                };
                // Exact decimal equality is used, so any rounding change in the calculator shows
                // up here.
                Check(PayrollCalculator.Calculate(rule, input, dayFacts).Payable == item.Item2,
                    "Shop daily boundary " + item.Item1);
            }
            // The range is widened to two days so that both daily rows fall inside it.
            input.Range.ToLocalExclusive = day.AddDays(2);
            var facts1 = new PayrollFacts
            {
                Days = 2,
                Sales = 12000,
                Daily = new List<PayrollDay>
                {
                    new PayrollDay { Day = day, Sales = 6000 }, new PayrollDay { Day = day.AddDays(1), Sales = 6000 }
                }
            };
            // Each 6000 day earns 600 on its own, for a total of 1200; applying the scale once to
            // 12000 would give a different result.
            Check(PayrollCalculator.Calculate(rule, input, facts1).Payable == 1200, "Two days not one bonus from aggregated turnover.");
            // Both the daily row and the total are given the return. Day one drops to 4900 net and
            // earns 500, day two keeps 600, so the expected total is 1100.
            facts1.Daily[0].Returns = 1100;
            facts1.Returns = 1100;
            Check(PayrollCalculator.Calculate(rule, input, facts1).Payable == 1100, "Returns reduce only the day's bonus.");
            rule.DeductReturns = false;
            Check(PayrollCalculator.Calculate(rule, input, facts1).Payable == 1200, "Explicit no-return policy.");
            // A step size of zero must be rejected with an exception of the kinds Reject accepts,
            // not a divide-by-zero error, which Reject would let escape.
            rule.StepSize = 0;
            Reject(() => PayrollCalculator.Calculate(rule, input, facts1), "No division by zero.");

            input = Input(1, day);
            // User 1 has two shifts that overlap on the same day, 9–17 and 10–18. Their union is
            // 9–18, so the expected hours are 9, not 16, and the shift count is 2. User 2's
            // 24-hour shift must not be counted.
            var shifts = new[]
            {
                new DirectorShiftRow { UserId = 1, Start = day.AddHours(9), End = day.AddHours(17) },
                new DirectorShiftRow { UserId = 1, Start = day.AddHours(10), End = day.AddHours(18) },
                new DirectorShiftRow { UserId = 2, Start = day, End = day.AddDays(1) }
            };
            var facts = PayrollCalculator.Facts(new DirectorEvent[0], shifts, input, false);
            Check(facts.Hours == 9 && facts.Days == 1 && facts.Shifts == 2, "Parallel registers union; only owning employee.");
            // A shift from 22:00 the previous day to 03:00 is clipped at midnight to 3 hours.
            // Because it started before the range, it adds no shift start.
            facts = PayrollCalculator.Facts(new DirectorEvent[0], new[] {
                new DirectorShiftRow { UserId = 1, Start = day.AddHours(-2), End = day.AddHours(3) }
            }, input, false);
            Check(facts.Hours == 3 && facts.Days == 1 && facts.Shifts == 0, "Clip midnight shift; starts outside period do not count.");
            // The range is copied before AsOfLocal is set to noon, so the calculation clock is
            // fixed and does not depend on when the run happens.
            var input2 = input.Range.Copy();
            input2.AsOfLocal = day.AddHours(12);
            input.Range = input2;
            // The row has no End, so it is an open shift from 9:00. Measured to the noon clock it
            // gives 3 hours.
            facts = PayrollCalculator.Facts(new DirectorEvent[0], new[] { new DirectorShiftRow { UserId = 1, Start = day.AddHours(9) } }, input, false);
            Check(facts.Hours == 3 && facts.OpenShifts == 1, "Open shift counts to calculation clock.");
            rule = new PayrollRule { EmployeeId = 1, FixedMode = "Hour", Rate = 50, CommissionBase = "None" };
            // With 3 hours at a rate of 50, the result is 150. The shift and day modes below each
            // count 1, so both give 50.
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 150, "Hourly rate.");
            rule.FixedMode = "Shift";
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 50, "Per shift start.");
            rule.FixedMode = "Day";
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 50, "Day rate.");
            // The range is 1–15 January, 15 days of a 31-day month, and 3100 × 15 / 31 = 1500.
            input = Input(1, new DateTime(DateTime.Today.Year, 1, 1));
            input.Range.ToLocalExclusive = input.Range.FromLocal.AddDays(15);
            rule.FixedMode = "MonthlyCalendar"; rule.Rate = 3100;
            Check(PayrollCalculator.Calculate(rule, input, new PayrollFacts()).Payable == 1500, "Calendar monthly proration.");

            input = Input(1, day);
            rule = new PayrollRule { EmployeeId = 1, FixedMode = "None", Percent = 5 };
            // At 5%, net revenue 10000 − 1000 gives 450, gross profit 3000 − 300 gives 135, and
            // paid 7000 − 500 gives 325.
            facts = new PayrollFacts { Sales = 10000, Returns = 1000, SaleProfit = 3000, ReturnProfit = 300, PaidSales = 7000, PaidReturns = 500 };
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 450, "Net revenue commission.");
            rule.CommissionBase = "GrossProfit";
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 135, "Profit commission.");
            rule.CommissionBase = "Paid";
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 325, "Paid commission excludes debt.");
            rule.CommissionBase = "NetRevenue"; rule.Progressive = true;
            // The tiers are marginal. On 25000, the first 10000 at 2% is 200 and the remaining
            // 15000 at 4% is 600, for 800.
            rule.Tiers = new List<PayrollTier> { new PayrollTier { From = 0, Percent = 2 }, new PayrollTier { From = 10000, Percent = 4 } };
            facts.Sales = 25000; facts.Returns = 0;
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 800, "Marginal progressive percentages.");
            // The expected 450 fits tiers applied to the 15000 above target: 10000 at 2% is 200,
            // 5000 at 4% is 200, and the 50 plan bonus is added.
            rule.Target = 10000; rule.OnlyAboveTarget = true; rule.TargetBonus = 50;
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == 450, "Only above target plus plan bonus.");
            // The expected −300 fits this order: 450 is raised to the 600 minimum, the 500 bonus
            // makes 1100, that is capped at the 700 maximum, and then 900 deduction and 100
            // advance are subtracted. A negative payable is kept as it is.
            rule.Minimum = 600; rule.Maximum = 700; input.Bonus = 500; input.Deduction = 900; input.Advance = 100; input.Reason = "QA ручне уточнення";
            Check(PayrollCalculator.Calculate(rule, input, facts).Payable == -300, "Limits, deductions and negative payable explicit.");
            // With a bonus, deduction or advance present, an empty reason must fail the
            // calculation.
            input.Reason = "";
            Reject(() => PayrollCalculator.Calculate(rule, input, facts), "Adjustment reason mandatory.");
            rule.Tiers[0] = null;
            Reject(() => rule.Validate(), "Null tier validation.");

            input = Input(1, day);
            // Only seller 1's event belongs to employee 1 when shop turnover is off. Its 2000 debt
            // is left out of PaidSales, which leaves 4000.
            var events = new[]
            {
                new DirectorEvent { SellerId = 1, At = day.AddHours(10), Revenue = 6000, Cash = 4000, Debt = 2000 },
                new DirectorEvent { SellerId = 2, At = day.AddHours(10), Revenue = 1000, Cash = 1000 }
            };
            facts = PayrollCalculator.Facts(events, shifts, input, false);
            Check(facts.Sales == 6000 && facts.PaidSales == 4000, "Profile attribution and paid base.");
            // With the last argument true, both sellers count, giving 7000 on one day. The
            // shop-daily scale pays 650 for that.
            var facts2 = PayrollCalculator.Facts(events, shifts, input, true);
            Check(facts2.Sales == 7000 && facts2.Daily.Count == 1, "Optional shop turnover.");
            Check(PayrollCalculator.Calculate(PayrollRule.ShopDaily(1), input, facts2).Payable == 650, "Shop turnover daily bonus.");

            // The two-day range has one event, on the second morning. The timeline must still
            // produce a zero point for the first day, and the points must be in date order.
            var q = new DirectorQuery { Range = new AnalyticsQuery { FromLocal = day, ToLocalExclusive = day.AddDays(2), AsOfLocal = DateTime.Now } };
            var snapshot = new DirectorSnapshot { Query = q };
            snapshot.Events = new List<DirectorEvent> { new DirectorEvent { At = day.AddDays(1).AddHours(9), Revenue = 100 } };
            var timeline = DirectorRepository.Points(snapshot);
            Check(timeline.Count == 2 && timeline[0].Revenue == 0 && timeline[1].Revenue == 100, "Chronological graph and zero days.");
            q.Grouping = "Weekday";
            // Weekday grouping must give seven labels in a fixed Monday-first order, whatever
            // events exist.
            Check(DirectorRepository.Points(snapshot).Select(x => x.Label).SequenceEqual(new[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Нд" }), "Weekday order.");
            // A cell starting with "=" must come back with an apostrophe prefix, so a spreadsheet
            // does not read it as a formula.
            Check(AnalyticsCsvExporter.Cell("=cmd").Contains("'=cmd"), "CSV injection guard.");
        }

        /// <summary>
        /// The 625 wage differs from the calculated 600 on purpose, so that the stored document
        /// keeps the calculated and paid amounts separate.
        /// </summary>
        private static void Transactions()
        {
            const decimal wage = 625;
            var repo = new PayrollRepository();
            // User 1 acts as the root account. Its super-admin flag is briefly cleared further
            // down.
            var root = new UserRepository().GetById(1);
            Check(!repo.SelfPaymentEnabled(root), "Default permission is OFF.");
            var ordinary = CreateUser("payroll-admin", 1);
            var employee = CreateUser("payroll-employee", 3);
            // The employee gets the cash.movement permission by direct insert and is then read
            // again, so that the object used below comes from the stored rows.
            Execute("INSERT INTO user_permissions(user_id,permission_key,is_allowed) VALUES(" + employee.Id + ",'cash.movement',1)");
            employee = new UserRepository().GetById(employee.Id);
            Reject(() => repo.Employees(ordinary), "Ordinary Admin denied director payroll.");
            Reject(() => new DirectorRepository().Load(ordinary, new DirectorQuery(), System.Threading.CancellationToken.None), "Ordinary Admin denied all cabinet data.");
            var register = CreateRegister();
            // The shift opens with 10000, which later bounds the 10001 payout attempt and the
            // expected 10000 − wage balance.
            new CashRepository().OpenShift(register, 10000, employee.Id);
            var sale = CreateSale(employee.Id, register, 6000);
            var rule = PayrollRule.ShopDaily(employee.Id);
            // The scope is set to the employee's own turnover, so only sales created by the
            // employee feed the preview.
            rule.RevenueScope = "Employee";
            repo.SaveRule(root, rule, "QA власний шаблон");
            Reject(() => repo.PreviewOwn(employee, register), "Self-pay OFF blocks preview.");
            // The previous network flag is saved so the finally block can put it back even if a
            // check throws.
            bool networkBefore = ModuleRuntime.Current.DirectorNetwork;
            ModuleRuntime.Current.DirectorNetwork = true;
            try
            {
                repo.SetSelfPaymentEnabled(root, true);
                var preview = repo.PreviewOwn(employee, register);
                // The single 6000 sale in the employee's own scope must give 600 over one day.
                Check(preview.Payable == 600 && preview.Facts.Days == 1, "Own day 6000 turnover -> 600 wage.");
                // A paid amount that differs from the preview needs a non-empty reason.
                Reject(() => repo.WithdrawOwn(employee, register, preview, 650, "", Guid.NewGuid()), "Override requires reason.");
                // Counts are taken before the failing attempts and compared afterwards, to prove
                // that no document or cash movement was left behind.
                var docsBefore = Scalar("SELECT COUNT(*) FROM director_payroll_documents");
                var movesBefore = Scalar("SELECT COUNT(*) FROM cash_movements");
                Reject(() => repo.WithdrawOwn(employee, register, preview, 10001, "QA недостатня каса", Guid.NewGuid()), "Insufficient cash.");
                Check(Scalar("SELECT COUNT(*) FROM director_payroll_documents") == docsBefore && Scalar("SELECT COUNT(*) FROM cash_movements") == movesBefore, "No partial payout after validation failure.");
                // Changing the sale total after the preview must make the preview stale. The total
                // is put back and a fresh preview is taken before the next cases.
                Execute("UPDATE sales SET total_amount=6001 WHERE id=" + sale);
                Reject(() => repo.WithdrawOwn(employee, register, preview, 600, "", Guid.NewGuid()), "Sale changed after preview.");
                Execute("UPDATE sales SET total_amount=6000 WHERE id=" + sale);
                preview = repo.PreviewOwn(employee, register);
                // Each change made after the preview must make the withdrawal fail, and each is
                // undone before the next case: policy off, permission revoked, rule rate changed.
                repo.SetSelfPaymentEnabled(root, false);
                Reject(() => repo.WithdrawOwn(employee, register, preview, 600, "", Guid.NewGuid()), "Policy disabled after preview.");
                repo.SetSelfPaymentEnabled(root, true);
                Execute("UPDATE user_permissions SET is_allowed=0 WHERE user_id=" + employee.Id);
                Reject(() => repo.WithdrawOwn(employee, register, preview, 600, "", Guid.NewGuid()), "Permission revoked after preview.");
                Execute("UPDATE user_permissions SET is_allowed=1 WHERE user_id=" + employee.Id);
                var changed = repo.GetRule(root, employee.Id);
                changed.Rate = 550;
                repo.SaveRule(root, changed, "QA зміна ставки");
                Reject(() => repo.WithdrawOwn(employee, register, preview, 600, "", Guid.NewGuid()), "Rule changed after preview.");
                changed.Rate = 500;
                repo.SaveRule(root, changed, "QA повернути ставку");
                preview = repo.PreviewOwn(employee, register);
                // The hook throws just before commit. The counts below must be unchanged, so the
                // document and the cash movement are expected to roll back together. The finally
                // block clears the hook so later withdrawals can commit.
                PayrollRepository.TestBeforeCommit = () => { throw new InvalidOperationException("Injected payroll rollback"); };
                try { Reject(() => repo.WithdrawOwn(employee, register, preview, 600, "", Guid.NewGuid()), "Rollback injection."); }
                finally { PayrollRepository.TestBeforeCommit = null; }
                Check(Scalar("SELECT COUNT(*) FROM director_payroll_documents") == docsBefore && Scalar("SELECT COUNT(*) FROM cash_movements") == movesBefore, "Atomic salary / cash / audit rollback.");
                // Reusing one operation id makes a retry return the first document id. The same id
                // with a different amount must fail.
                var operation = Guid.NewGuid();
                var id = repo.WithdrawOwn(employee, register, preview, wage, "QA доплата за додаткову роботу", operation);
                Check(repo.WithdrawOwn(employee, register, preview, wage, "QA доплата за додаткову роботу", operation) == id, "Retry does not double payment.");
                Reject(() => repo.WithdrawOwn(employee, register, preview, 626, "QA доплата за додаткову роботу", operation), "Changed retry blocked.");
                // A new operation id for a day that is already paid must be rejected.
                Reject(() => repo.WithdrawOwn(employee, register, repo.PreviewOwn(employee, register), 600, "", Guid.NewGuid()), "Second daily payout blocked.");
                var row = repo.Documents(root).Single(x => x.Id == id);
                // The stored row keeps the calculated 600 apart from the 625 actually paid, and it
                // links the cash movement.
                Check(row.Status == "Paid" && row.Payable == 600 && row.PaidAmount == wage && row.CashMovementId.HasValue, "Calculated vs actual amount and linked movement.");
                Check(new CashRepository().GetExpectedBalance(register) == 10000 - wage, "Actual cash matches payout.");
                Reject(() => repo.Cancel(root, id, "QA"), "Paid document cannot be cancelled as unpaid.");
                // The cash movement tied to the payout must refuse a manual edit.
                Reject(() => new CashRepository().UpdateManualMovement(row.CashMovementId.Value, 600, "QA", root.Id), "Linked salary movement cannot be casually rewritten.");
                // Saving a new rate after payment must leave the stored snapshot text byte-equal.
                var nextRule = repo.GetRule(root, employee.Id); nextRule.Rate = 700; repo.SaveRule(root, nextRule, "QA нова ставка");
                Check(repo.Documents(root).Single(x => x.Id == id).Snapshot == row.Snapshot, "Old salary snapshot immutable.");
                // The snapshot must read back with today's local date as its start, so the
                // calendar day survives serialization.
                Check(PayrollRepository.ReadSnapshot(row.Snapshot).Input.Range.FromLocal == DateTime.Today, "Stored local calendar date preserved.");
                // A manual timesheet for yesterday gives one day without shift rows and needs a
                // reason.
                var manual = Input(employee.Id, DateTime.Today.AddDays(-1));
                manual.ManualTime = true;
                manual.Days = 1M;
                manual.Reason = "QA табель";
                var preview2 = repo.Preview(root, manual);
                var saveId = Guid.NewGuid();
                // Saving again with the same id returns the same document. A new id over the same
                // period is rejected until the first document is cancelled.
                var unpaid = repo.SavePreview(root, preview2, saveId);
                Check(repo.SavePreview(root, preview2, saveId) == unpaid, "Unpaid save retry safe.");
                Reject(() => repo.SavePreview(root, preview2, Guid.NewGuid()), "Overlapping periods blocked.");
                repo.Cancel(root, unpaid, "QA виправити");
                Check(repo.SavePreview(root, preview2, Guid.NewGuid()) != unpaid, "Cancelled unpaid calculation may be recalculated.");
                // Clearing the flag in the database while the cached root object still holds it
                // must deny access. The finally block restores the flag even if the check fails.
                Execute("UPDATE users SET is_super_admin=0 WHERE id=1");
                try { Reject(() => repo.Documents(root), "Root role rechecked from DB, not cached object."); }
                finally { Execute("UPDATE users SET is_super_admin=1 WHERE id=1"); }
                // Filtering on the employee and the new register should isolate the one 6000 sale,
                // so receipts equal 1.
                var query = new DirectorQuery { Range = Input(employee.Id, DateTime.Today).Range };
                query.Range.UserId = employee.Id; query.Range.CashRegisterId = register;
                // The audit row count is compared around a cabinet load, so reads must not add
                // audit rows.
                var auditBefore = Scalar("SELECT COUNT(*) FROM audit_log");
                var snapshot = new DirectorRepository().Load(root, query, System.Threading.CancellationToken.None);
                Check(snapshot.Revenue == 6000 && snapshot.Receipts == 1, "Actual director headers, profile/register filters.");
                Check(Scalar("SELECT COUNT(*) FROM audit_log") == auditBefore, "Cabinet read does not write business audit.");

                long productId = (long)Scalar("SELECT MIN(id) FROM products");
                // Timestamps are one second in the past, like the sale's, so the rows fall before
                // the refreshed AsOfLocal.
                var junctionAt = DateTime.UtcNow.AddSeconds(-1).ToString("o");
                // Two lines of 3000 each, with unit cost 50 and discounts 10 and 20, then 4000
                // cash and 2000 card payments. One 3000 line is returned with 2000 cash and 1000
                // card, by the ordinary user rather than the seller.
                Execute("INSERT INTO sale_items(sale_id,product_id,product_name,unit_name,quantity,unit_price,line_total,unit_cost,discount_amount) VALUES(" + sale + "," + productId + ",'QA','шт',1,3000,3000,50,10),(" + sale + "," + productId + ",'QA','шт',1,3000,3000,50,20)");
                long saleItem = (long)Scalar("SELECT MIN(id) FROM sale_items WHERE sale_id=" + sale);
                Execute("INSERT INTO payments(sale_id,payment_type,amount,created_at) VALUES(" + sale + ",'Cash',4000,'" + junctionAt + "'),(" + sale + ",'Card',2000,'" + junctionAt + "')");
                Execute("INSERT INTO sale_returns(number,sale_id,warehouse_id,cash_register_id,status,total_amount,created_by,created_at,posted_at) VALUES('PAYROLL-RETURN'," + sale + ",1," + register + ",'Posted',3000," + ordinary.Id + ",'" + junctionAt + "','" + junctionAt + "')");
                long ret = (long)Scalar("SELECT id FROM sale_returns WHERE number='PAYROLL-RETURN'");
                Execute("INSERT INTO sale_return_items(return_id,sale_item_id,product_id,product_name,quantity,unit_price,line_total,unit_cost,discount_amount) VALUES(" + ret + "," + saleItem + "," + productId + ",'QA',1,3000,3000,50,10);INSERT INTO sale_return_payments(return_id,payment_type,amount,created_at) VALUES(" + ret + ",'Cash',2000,'" + junctionAt + "'),(" + ret + ",'Card',1000,'" + junctionAt + "')");
                // The clock is refreshed because these rows were inserted after the query range
                // was built.
                query.Range.AsOfLocal = DateTime.Now;
                snapshot = new DirectorRepository().Load(root, query, System.Threading.CancellationToken.None);
                // The expected header totals are 6000 − 3000 = 3000 revenue and 3000 − 50
                // remaining cost = 2950 profit. The one receipt and 3000 of returns must not be
                // multiplied by the joined line and payment rows.
                Check(snapshot.Revenue == 3000 && snapshot.Profit == 2950 && snapshot.Receipts == 1 && snapshot.Returns == 3000, "Line/payment joins do not multiply header totals or historical costs.");
                var returnEvent = snapshot.Events.Single(x => x.IsReturn);
                // Discounts net to 30 − 10 = 20. The return is credited to the employee, so only
                // one seller appears.
                Check(returnEvent.SellerId == employee.Id && snapshot.Sellers.Count == 1 &&
                    snapshot.Events.Sum(x => x.Discount) == 20, "Return belongs to original seller, not return operator; net discounts.");
                // Net cash is 4000 − 2000 and net card is 2000 − 1000.
                Check(snapshot.Events.Sum(x => x.Cash) == 2000 && snapshot.Events.Sum(x => x.Card) == 1000,
                    "Split sale and return payments remain exact.");
                // The balance is 10000 minus the 625 payout. The sale and return moved no register
                // cash through these direct inserts.
                Check(snapshot.Products.Rows.Single(x => x.ProductId == productId).NetRevenue == 3000 && snapshot.CashBalance == 10000 - wage,
                    "Product report and signed cash balance match their independent ledgers.");
            }
            finally
            {
                // Shared runtime and policy state is restored even when a check throws partway
                // through.
                ModuleRuntime.Current.DirectorNetwork = networkBefore;
                repo.SetSelfPaymentEnabled(root, false);
                PayrollRepository.TestBeforeCommit = null;
            }
        }

        private static User CreateUser(string login, int role)
        {
            long id;
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // The insert copies user 1's password hash and reads the new row id in the same
                // command. The user is created active and not super-admin.
                cmd.CommandText = "INSERT INTO users(login,password_hash,display_name,role_id,is_active,is_super_admin,created_at) SELECT @n,password_hash,@n,@r,1,0,@now FROM users WHERE id=1;SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@n", login); cmd.Parameters.AddWithValue("@r", role);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                id = Convert.ToInt64(cmd.ExecuteScalar());
            }
            return new UserRepository().GetById(id);
        }

        private static long CreateRegister()
        {
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // The register is created under store 1 and its new id is returned.
                cmd.CommandText = "INSERT INTO cash_registers(store_id,name,is_active,created_at) VALUES(1,'QA зарплатня',1,@now);SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        private static long CreateSale(long employee, long register, decimal total)
        {
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // A posted sale with a fixed number, timed one second in the past so it lies
                // inside ranges that end at the current clock.
                cmd.CommandText = "INSERT INTO sales(number,warehouse_id,cash_register_id,status,total_amount,created_by,created_at,posted_at) VALUES('PAYROLL-SALE',1,@r,'Posted',@a,@u,@now,@now);SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@r", register); cmd.Parameters.AddWithValue("@a", total);
                cmd.Parameters.AddWithValue("@u", employee);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.AddSeconds(-1).ToString("o"));
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
        /// <summary>
        /// Scalar returns decimal; callers cast the result to long where they need an id.
        /// </summary>
        private static decimal Scalar(string sql) { using (var connection = Database.OpenConnection()) using (var cmd = connection.CreateCommand()) { cmd.CommandText = sql; return Convert.ToDecimal(cmd.ExecuteScalar()); } }
        private static void Execute(string sql) { using (var connection = Database.OpenConnection()) using (var cmd = connection.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }
        /// <summary>
        /// Every expectation goes through Check, so any failure stops the run with a prefixed
        /// message.
        /// </summary>
        private static void Check(bool yes, string message) { Checks++; if (!yes) throw new InvalidOperationException("Director/Payroll QA: " + message); }
        /// <summary>
        /// Only the two expected exception types count as a rejection. Any other exception escapes
        /// to the caller, and an action that completes fails the check.
        /// </summary>
        private static void Reject(Action action, string message) { bool ok = false; try { action(); } catch (InvalidOperationException) { ok = true; } catch (UnauthorizedAccessException) { ok = true; } Check(ok, message); }
    }
}
