/*
 * Self-checks sales history in two stages: pure date-stepping checks on
 * SalesHistoryPresentation.AdjacentDay, then checks against a temporary SQLite database in a fresh
 * temp directory. In the database stage, sales and payments are inserted with raw SQL, and
 * SaleRepository period totals and the presentation summary are compared with exact kopeck
 * amounts. Every passing Check increments AssertionCount, and the first failure throws with its
 * reason, ending the run. The test database and licence overrides are scoped by using blocks, so
 * Initialize and every repository call must stay inside them.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    // Isolated QA exercises the exact repository and UI formatting helpers.
    internal static class SalesHistorySelfTest
    {
        /// <summary>
        /// Reset to zero at the start of Run, so after a run it holds only that run's count of
        /// passed checks.
        /// </summary>
        internal static int AssertionCount { get; private set; }

        internal static void Run()
        {
            AssertionCount = 0;
            // Midnight of the tested day; later hour offsets place sales inside it.
            DateTime date = new DateTime(2026, 10, 14);
            Check(SalesHistoryPresentation.AdjacentDay(date, -1) == date.AddDays(-1), "Previous day");
            Check(SalesHistoryPresentation.AdjacentDay(date, 1) == date.AddDays(1), "Next day");
            Check(SalesHistoryPresentation.AdjacentDay(new DateTime(2026, 1, 1), -1)
                == new DateTime(2025, 12, 31), "Year boundary");
            Check(SalesHistoryPresentation.AdjacentDay(new DateTime(2024, 3, 1), -1)
                == new DateTime(2024, 2, 29), "Leap day");
            // Starting at 17:00 and stepping back must still land on midnight, so AdjacentDay
            // returns a whole date rather than subtracting 24 hours from the time.
            DateTime adjusted = SalesHistoryPresentation.AdjacentDay(date.AddHours(17), -1);
            Check(adjusted.TimeOfDay == TimeSpan.Zero, "One whole local day");
            // Stepping back from one day above MinValue must return the input unchanged, so
            // navigation is expected to stop there rather than underflow.
            Check(SalesHistoryPresentation.AdjacentDay(DateTime.MinValue.AddDays(1), -1)
                == DateTime.MinValue.AddDays(1), "Lower query boundary");
            // From the day before MaxValue.Date, stepping forward must also return the input,
            // keeping room for an exclusive next-day upper bound.
            DateTime maximumDay = DateTime.MaxValue.Date;
            Check(SalesHistoryPresentation.AdjacentDay(maximumDay.AddDays(-1), 1)
                == maximumDay.AddDays(-1), "Upper exclusive boundary");

            // The GUID gives each run its own directory and database file.
            string directory = Path.Combine(Path.GetTempPath(), "NorvaFen-SalesHistory-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(directory, "test.db")))
            using (DesktopEntitlement.UseQaLicensed())
            {
                Database.Initialize();
                SaleRepository repository = new SaleRepository();
                // Queried before any insert, so an empty period must report zero sales.
                Check(repository.GetHistoryTotalsByPeriod(date, date).SaleCount == 0, "Empty day");

                // Keeps the id of the mixed-payment sale so a return can be attached to it later;
                // 40.11 + 61.26 = 101.37 matches the sale total.
                long gross = Sale(date.AddHours(12), 101.37M, new[] { "Cash", "Card" }, new[] { 40.11M, 61.26M });
                Sale(date.AddHours(14), 10.10M, new[] { "Cash" }, new[] { 10.10M });
                Sale(date.AddHours(16), 20.20M, new[] { "Card" }, new[] { 20.20M });
                Sale(date.AddHours(17), 30.30M, new[] { "Debt" }, new[] { 30.30M });
                Sale(date.AddHours(18), 5.05M, new[] { "Other" }, new[] { 5.05M });
                // 23:59 on the previous day and midnight on the next day sit just outside the
                // tested day and probe both edges.
                Sale(date.AddDays(-1).AddHours(23).AddMinutes(59), 1M, new[] { "Cash" }, new[] { 1M });
                Sale(date.AddDays(1), 2M, new[] { "Card" }, new[] { 2M });

                SalesHistoryTotals totals = repository.GetHistoryTotalsByPeriod(date, date);
                // 101.37 + 10.10 + 20.20 + 30.30 + 5.05 = 167.02 over five sales, even though the
                // mixed sale has two payment rows.
                Check(totals.SaleCount == 5 && totals.TotalAmount == 167.02M, "Mixed payments do not duplicate sale total");
                // Cash 40.11 + 10.10 = 50.21; card 61.26 + 20.20 = 81.46.
                Check(totals.CashAmount == 50.21M && totals.CardAmount == 81.46M,
                    "Mixed cash/card are allocated by payment amount");
                Check(totals.DebtAmount == 30.30M && totals.OtherAmount == 5.05M, "Debt/other remain separate");
                Check(totals.TotalAmount == totals.CashAmount + totals.CardAmount + totals.DebtAmount + totals.OtherAmount,
                    "Payment totals agree");
                // Widening to three days adds the 1 and 2 edge sales: 167.02 + 3 = 170.02.
                Check(repository.GetHistoryTotalsByPeriod(date.AddDays(-1), date.AddDays(1)).TotalAmount == 170.02M,
                    "Inclusive local date range");
                Check(repository.GetHistoryTotalsByPeriod(date.AddDays(-1), date.AddDays(-1)).CashAmount == 1M
                    && repository.GetHistoryTotalsByPeriod(date.AddDays(1), date.AddDays(1)).CardAmount == 2M,
                    "Midnight period boundaries");

                // Returns/refunds are deliberately NOT subtracted from sales payment totals.
                using (SqliteConnection connection = Database.OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Posted return of 10 at 19:00 on the tested day, tied to the mixed sale; the
                    // expected totals afterwards are unchanged.
                    command.CommandText = @"INSERT INTO sale_returns(number,sale_id,warehouse_id,cash_register_id,status,total_amount,created_by,created_at,posted_at)
VALUES('HISTORY-RETURN',@sale,1,1,'Posted',10,1,@now,@now)";
                    command.Parameters.AddWithValue("@sale", gross);
                    // Stored like sale times: converted to UTC and written as a round-trip "o"
                    // string.
                    command.Parameters.AddWithValue("@now", date.AddHours(19).ToUniversalTime().ToString("o"));
                    command.ExecuteNonQuery();
                }
                totals = repository.GetHistoryTotalsByPeriod(date, date);
                Check(totals.TotalAmount == 167.02M && totals.CashAmount == 50.21M,
                    "Gross sale payments are not return/refund cash flows");
                // The summary is expected to contain the cash and card amounts formatted with
                // "N2".
                string summary = SalesHistoryPresentation.Summary(totals, 5);
                Check(summary.Contains(totals.CashAmount.ToString("N2")) && summary.Contains(totals.CardAmount.ToString("N2")),
                    "Cash/card amounts displayed");

                bool rejected = false;
                // A from-date after the to-date must raise ArgumentException; any other exception
                // escapes and ends the run.
                try { repository.GetHistoryTotalsByPeriod(date.AddDays(1), date); }
                catch (ArgumentException) { rejected = true; }
                Check(rejected, "Inverted period rejected");

                using (SqliteConnection connection = Database.OpenConnection())
                using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                {
                    // 5001 receipts, one more than the 5000-row grid limit passed below, inserted
                    // through the shared overload and committed once.
                    for (int index = 0; index < 5001; index++)
                        Sale(connection, transaction, date.AddDays(2).AddHours(12), 0.01M, new[] { "Cash" }, new[] { 0.01M });
                    transaction.Commit();
                }
                var grid = repository.GetSalesByPeriod(date.AddDays(2), date.AddDays(2), 5000);
                totals = repository.GetHistoryTotalsByPeriod(date.AddDays(2), date.AddDays(2));
                Check(grid.Count == 5000 && totals.SaleCount == 5001, "Totals are not truncated by the grid row limit");
                // 5001 × 0.01 = 50.01, with no rounding drift.
                Check(totals.TotalAmount == 50.01M && totals.CashAmount == 50.01M, "Exact kopeck aggregation across 5001 receipts");
                // The summary gets the truncated grid count, so 5000 must appear while the totals
                // still cover all 5001 sales.
                Check(SalesHistoryPresentation.Summary(totals, grid.Count).Contains("5000"), "Truncation made explicit while totals cover full period");
                // The 5001 rows on day two must leave the first day's cash at 50.21.
                Check(repository.GetHistoryTotalsByPeriod(date, date).CashAmount == 50.21M, "Other days never pollute totals");
            }
        }

        /// <summary>
        /// Opens its own connection and write transaction for one sale, commits, and returns the
        /// new sale id.
        /// </summary>
        private static long Sale(DateTime local, decimal amount, string[] types, decimal[] payments)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                long id = Sale(connection, transaction, local, amount, types, payments);
                transaction.Commit();
                return id;
            }
        }

        /// <summary>
        /// Inserts one posted sale whose subtotal and total both equal amount, then one payment row
        /// per entry of types; payments is read at the same index, so it must be at least as long
        /// as types.
        /// </summary>
        private static long Sale(SqliteConnection connection, SqliteTransaction transaction, DateTime local,
            decimal amount, string[] types, decimal[] payments)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // SELECT last_insert_rowid() in the same command text makes ExecuteScalar return
                // the new sale id.
                command.CommandText = @"INSERT INTO sales(number,warehouse_id,cash_register_id,status,subtotal,total_amount,created_by,created_at,posted_at)
VALUES(@number,1,1,'Posted',@amount,@amount,1,@now,@now);SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@number", "HISTORY-" + Guid.NewGuid().ToString("N"));
                // Invariant culture keeps a dot decimal separator whatever the current culture is.
                command.Parameters.AddWithValue("@amount", amount.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@now", local.ToUniversalTime().ToString("o"));
                long id = Convert.ToInt64(command.ExecuteScalar());

                // The command is reused: the sale parameters stay in its collection, and @now
                // keeps the sale time for the payment rows.
                command.CommandText = "INSERT INTO payments(sale_id,payment_type,amount,created_at) VALUES(@sale,@type,@payment,@now)";
                command.Parameters.AddWithValue("@sale", id);
                // Created once with empty placeholders, then reassigned and executed once per
                // payment.
                SqliteParameter type = command.Parameters.AddWithValue("@type", "");
                SqliteParameter value = command.Parameters.AddWithValue("@payment", "");
                for (int index = 0; index < types.Length; index++)
                {
                    type.Value = types[index];
                    value.Value = payments[index].ToString(CultureInfo.InvariantCulture);
                    command.ExecuteNonQuery();
                }
                return id;
            }
        }

        /// <summary>
        /// Throws on the first failure, so AssertionCount only ever counts passed checks.
        /// </summary>
        private static void Check(bool passed, string reason)
        {
            if (!passed)
                throw new InvalidOperationException("Sales history: " + reason);
            AssertionCount++;
        }
    }
}
