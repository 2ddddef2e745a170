/*
 * Builds a dashboard snapshot for a user from sales, payments and returns over the last 30 days
 * plus counts and balances from other repositories. Build reads the 30-day window once as hourly
 * points, sums today's points, and reads yesterday up to the same clock time for comparison.
 * ReadPoints runs one SQL query that groups events by hour and kind, then spreads each row into
 * revenue, cash, card, other and receipt fields. Supplier debts and the backup entry are filled
 * only when the user has the matching permission.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    public sealed class ModernDashboardRepository
    {
        public ModernDashboardSnapshot Build(User user)
        {
            var now = DateTime.Now;
            // The window runs from midnight 30 days ago to now, and today's figures are filtered
            // from it in memory rather than queried again.
            var points = ReadPoints(now.Date.AddDays(-30), now);
            var today = points.Where(p => p.LocalTime.Date == now.Date).ToList();
            // Yesterday is read from its midnight to the current time minus one day, so at 14:30
            // the comparison covers 00:00–14:30 of yesterday.
            var previous = ReadPoints(now.Date.AddDays(-1), now.AddDays(-1));
            var miniSettings = new MiniT400SettingsService().Load();
            var miniRecovery = new MiniT400Repository().GetRecoverySummary();
            var fiscalQueue = new FiscalRepository().GetQueueStats();
            var cloudQueue = new SyncRepository().GetStats();
            // Pending documents add fiscal pending, MINI-T400 recovery pending and receipts still
            // in Sending, while cloud pending adds all four non-finished queue states.
            var snapshot = new ModernDashboardSnapshot
            {
                CapturedAt = now,
                Shift = new CashRepository().GetOpenShift(1),
                Revenue = today.Sum(p => p.Revenue),
                Cash = today.Sum(p => p.Cash),
                Card = today.Sum(p => p.Card),
                Receipts = today.Sum(p => p.Receipts),
                Returns = new ReturnRepository().TodayReturns(),
                CashBalance = new CashRepository().GetCurrentCashBalance(1),
                StockValue = new StockRepository().TotalInventoryValue(1),
                OtherPayments = today.Sum(p => p.Other),
                PreviousRevenue = previous.Sum(p => p.Revenue),
                PreviousCash = previous.Sum(p => p.Cash),
                PreviousCard = previous.Sum(p => p.Card),
                PreviousReceipts = previous.Sum(p => p.Receipts),
                PendingDocuments = fiscalQueue.Pending + miniRecovery.PendingTotal + ReadMiniSendingCount(),
                ReviewDocuments = fiscalQueue.Errors + fiscalQueue.NeedsReview + miniRecovery.NeedsReviewTotal,
                FiscalStatus = miniSettings.Enabled ? "MINI-T400 · зв’язок не перевірено" : "Стан ПРРО — у розділі фіскалізації",
                FiscalRoute = miniSettings.Enabled ? "MiniT400" : "Fiscal",
                CloudEnabled = new CloudSyncSettingsService().Load().Enabled,
                CloudPendingEvents = cloudQueue.Pending + cloudQueue.Sending + cloudQueue.Retry + cloudQueue.Failed,
                CloudState = new SyncRepository().GetDayState(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                NegativeStockIncidents = new NegativeStockControlRepository().GetRecentIncidentCount(7),
                LowStock = new StockRepository().GetSoonEndingProducts(1),
                SupplierDebts = PermissionService.Has(user, "suppliers.manage")
                    ? new SupplierRepository().GetAll(false).Where(p => p.Debt > 0.004m).OrderByDescending(p => p.Debt).ToList()
                    : new List<Supplier>(),
                Points = points
            };
            // Without backups.view LastBackup keeps its default, and with it an empty backup list
            // gives null through FirstOrDefault.
            if (PermissionService.Has(user, "backups.view")) snapshot.LastBackup = new BackupService().GetBackups().FirstOrDefault();
            return snapshot;
        }
        /// <summary>
        /// Counts receipts and return receipts whose status is Sending, added to the pending total
        /// in Build.
        /// </summary>
        private static int ReadMiniSendingCount()
        {
            using (var conn = Database.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT (SELECT COUNT(*) FROM mini_t400_receipts WHERE status='Sending')+(SELECT COUNT(*) FROM mini_t400_return_receipts WHERE status='Sending');";
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns one point per hour and event kind, ordered by the earliest event time in each
        /// group.
        /// </summary>
        public static List<DashboardPeriodPoint> ReadPoints(DateTime fromLocal, DateTime toLocal)
        {
            var result = new List<DashboardPeriodPoint>();
            using (var conn = Database.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // The hour key is the first 13 characters of the stored timestamp, for example
                // "2024-05-01T14", and payments take their sale's time, so they fall in the same
                // hour as that sale.
                cmd.CommandText = @"
WITH events(at,kind,amount) AS (
SELECT s.created_at,'Sale',s.total_amount FROM sales s WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to
UNION ALL
SELECT s.created_at,p.payment_type,p.amount FROM payments p JOIN sales s ON s.id=p.sale_id WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to
UNION ALL
SELECT r.created_at,'Return',r.total_amount FROM sale_returns r WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to
)
SELECT MIN(at),kind,SUM(CAST(amount AS REAL)),COUNT(*) FROM events
GROUP BY substr(at,1,13),kind ORDER BY MIN(at);";
                // Bounds are sent as UTC round-trip strings and compared as text, with the upper
                // bound excluded, so stored timestamps must use this format for the range to
                // match.
                cmd.Parameters.AddWithValue("@from", fromLocal.ToUniversalTime().ToString("O"));
                cmd.Parameters.AddWithValue("@to", toLocal.ToUniversalTime().ToString("O"));
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // The stored UTC time is parsed with its kind kept, then shown in local
                        // time.
                        var at = DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
                        var kind = r.GetString(1);
                        // The summed REAL is turned into invariant text before decimal parsing, so
                        // the current culture's separator does not change the value.
                        var amount = decimal.Parse(Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        // A Sale row sets Revenue and the receipt count, a Return row subtracts
                        // from Revenue, Cash and Card rows fill their fields, and any other
                        // payment type goes to Other; two sales of 100 and 50 in one hour give
                        // Revenue 150 and Receipts 2.
                        result.Add(new DashboardPeriodPoint
                        {
                            LocalTime = at,
                            Revenue = kind == "Sale" ? amount : kind == "Return" ? -amount : 0,
                            Cash = kind == "Cash" ? amount : 0,
                            Card = kind == "Card" ? amount : 0,
                            Other = kind != "Sale" && kind != "Return" && kind != "Cash" && kind != "Card" ? amount : 0,
                            Receipts = kind == "Sale" ? Convert.ToInt32(r.GetValue(3)) : 0
                        });
                    }
            }
            return result;
        }
    }
}
