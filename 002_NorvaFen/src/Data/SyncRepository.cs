/*
 * Builds per-day summaries of posted sales, returns, payments, purchases and debt payments from
 * the local SQLite store, and keeps the records the cloud upload depends on. BuildSnapshot reads
 * one local day and stamps it with a CloudHistoryHash. GetDayState compares that hash with the one
 * SaveDayResult last stored, to decide whether the day still has to be sent. Outbox progress lives
 * in a single cursor row: GetUnsentEvents reads past it, SaveEventCursor moves it forward, and
 * GetStats and ValidateLocalQueue measure the outbox against it. Only the save methods create the
 * sync tables, so readers first check that the tables exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Sync;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// The store side of cloud sync: day snapshots built from posted documents, the acknowledged
    /// hash per day, and the cursor of outbox events the cloud has accepted.
    /// </summary>
    public sealed class SyncRepository
    {
        /// <summary>
        /// Two tables: one row per business date with its last acknowledged hash and attempt
        /// history, and a single cursor row whose CHECK pins singleton_id to 1. IF NOT EXISTS lets
        /// the save methods run this script on every call.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS cloud_day_sync(business_date TEXT PRIMARY KEY, status TEXT NOT NULL, attempt_count INTEGER NOT NULL DEFAULT 0, snapshot_hash TEXT, last_success_at TEXT, last_error TEXT, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS cloud_sync_cursor(singleton_id INTEGER PRIMARY KEY CHECK(singleton_id=1), last_sent_outbox_id INTEGER NOT NULL DEFAULT 0, last_error TEXT, updated_at TEXT NOT NULL);";

        /// <summary>
        /// Turns a local time into round-trip UTC text. The day window is compared with stored
        /// timestamps as text, so it only matches timestamps written in this same UTC "o" format.
        /// </summary>
        private static string Utc(DateTime local) => local.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// NULL or DBNull reads as 0, so sums over empty sets and missing costs add nothing instead
        /// of throwing.
        /// </summary>
        private static decimal Dec(object value) => value == null || value is DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// pairs alternates parameter name and value, so its length must be even; a null value is
        /// bound as DBNull.Value.
        /// </summary>
        private static SqliteCommand Command(SqliteConnection c, string sql, params object[] pairs)
        {
            var command = c.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < pairs.Length; i += 2) command.Parameters.AddWithValue((string)pairs[i], pairs[i + 1] ?? DBNull.Value);
            return command;
        }

        private static bool HasTable(SqliteConnection c, string table)
        {
            // Looks in sqlite_master so that readers can run before the save methods have created
            // the sync tables.
            using (var q = Command(c, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@t", "@t", table))
                return Convert.ToInt64(q.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Posted sales and returns of one local business date (yyyy-MM-dd): totals, payments,
        /// hours, the 20 best-selling products and the categories.
        /// </summary>
        public CloudSnapshot BuildSnapshot(string businessDate, string storeGlobalId, string deviceId)
        {
            // ParseExact accepts only yyyy-MM-dd and throws FormatException otherwise. The window
            // runs from local midnight to the next local midnight, each converted to UTC, so a day
            // is the local calendar day whatever the offset.
            DateTime day = DateTime.ParseExact(businessDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The same @from/@to pair goes to every query below and is half-open: the start is
            // included and the end excluded.
            object[] window = { "@from", Utc(day), "@to", Utc(day.AddDays(1)) };
            var daily = new CloudDailyMetric { Date = businessDate };
            var hours = new Dictionary<int, CloudHourlyMetric>();
            var products = new Dictionary<string, CloudProductMetric>();
            var categories = new Dictionary<string, CloudCategoryMetric>();
            // Returns the bucket for the local hour of a stored timestamp and creates it on first
            // use, so only hours with activity appear.
            CloudHourlyMetric Hour(string at)
            {
                // RoundtripKind keeps the stored UTC marker, and ToLocalTime puts the row back
                // into the local hour (0–23) in which it happened.
                int h = DateTime.Parse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime().Hour;
                if (!hours.TryGetValue(h, out var metric)) hours.Add(h, metric = new CloudHourlyMetric { Hour = h });
                return metric;
            }
            using (var c = Database.OpenConnection())
            {
                // Each posted sale counts once as a receipt and adds its total both to its hour
                // and to the day.
                using (var q = Command(c, "SELECT s.created_at,s.total_amount FROM sales s WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to", window))
                using (var r = q.ExecuteReader())
                    while (r.Read()) { var h = Hour(r.GetString(0)); h.SalesTotal += Dec(r.GetValue(1)); h.ReceiptCount++; daily.SalesTotal += Dec(r.GetValue(1)); daily.ReceiptCount++; }
                // Posted returns add only to ReturnTotal here; they do not lower the receipt count
                // or SalesTotal.
                using (var q = Command(c, "SELECT r.created_at,r.total_amount FROM sale_returns r WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to", window))
                using (var r = q.ExecuteReader())
                    while (r.Read()) { Hour(r.GetString(0)).ReturnTotal += Dec(r.GetValue(1)); daily.ReturnTotal += Dec(r.GetValue(1)); }
                // Sale lines add quantity, sales and profit; return lines take them back.
                const string lines = @"SELECT 0,s.created_at,COALESCE(g.global_id,CAST(i.product_id AS TEXT)),COALESCE(p.name,i.product_name),CAST(COALESCE(p.category_id,0) AS TEXT),COALESCE(pc.name,'Без категорії'),i.quantity,i.line_total,i.unit_cost
FROM sale_items i JOIN sales s ON s.id=i.sale_id LEFT JOIN products p ON p.id=i.product_id LEFT JOIN product_categories pc ON pc.id=p.category_id LEFT JOIN sync_entity_identity g ON g.entity_type='Product' AND g.local_id=i.product_id
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to
UNION ALL SELECT 1,r.created_at,COALESCE(g.global_id,CAST(i.product_id AS TEXT)),COALESCE(p.name,i.product_name),CAST(COALESCE(p.category_id,0) AS TEXT),COALESCE(pc.name,'Без категорії'),i.quantity,i.line_total,i.unit_cost
FROM sale_return_items i JOIN sale_returns r ON r.id=i.return_id LEFT JOIN products p ON p.id=i.product_id LEFT JOIN product_categories pc ON pc.id=p.category_id LEFT JOIN sync_entity_identity g ON g.entity_type='Product' AND g.local_id=i.product_id
WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to";
                // Column 0 tags each row, 0 for a sale line and 1 for a return line. A product
                // without a global id falls back to its local id as text, and a missing category
                // becomes id "0" with a fixed fallback name.
                using (var q = Command(c, lines, window))
                using (var r = q.ExecuteReader())
                    while (r.Read())
                    {
                        bool isReturn = r.GetInt32(0) == 1; decimal quantity = Dec(r.GetValue(6)), total = Dec(r.GetValue(7));
                        // Profit is line total minus quantity times unit cost, negated for
                        // returns. A sale of 2 with total 100 and unit cost 30 gives 40; the same
                        // return gives −40.
                        decimal profit = (total - quantity * Dec(r.GetValue(8))) * (isReturn ? -1 : 1);
                        Hour(r.GetString(1)).GrossProfit += profit; daily.GrossProfit += profit;
                        // Products are keyed by their id text, and the name comes from the first
                        // row seen for that key.
                        if (!products.TryGetValue(r.GetString(2), out var product)) products.Add(r.GetString(2), product = new CloudProductMetric { ProductId = r.GetString(2), Name = r.GetString(3) });
                        if (!categories.TryGetValue(r.GetString(4), out var category)) categories.Add(r.GetString(4), category = new CloudCategoryMetric { CategoryId = r.GetString(4), Name = r.GetString(5) });
                        // A return raises the product's ReturnQuantity but lowers its category's
                        // Quantity, and it lowers the SalesTotal of both.
                        if (isReturn) { product.ReturnQuantity += quantity; product.SalesTotal -= total; category.Quantity -= quantity; category.SalesTotal -= total; }
                        else { product.Quantity += quantity; product.SalesTotal += total; category.Quantity += quantity; category.SalesTotal += total; }
                        product.GrossProfit += profit; category.GrossProfit += profit;
                    }
                // Only the Cash, Card and Debt payment types are summed; any other type is
                // ignored.
                using (var q = Command(c, "SELECT p.payment_type,SUM(p.amount) FROM payments p JOIN sales s ON s.id=p.sale_id WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to GROUP BY p.payment_type", window))
                using (var r = q.ExecuteReader())
                    while (r.Read())
                        switch (r.GetString(0)) { case "Cash": daily.CashTotal += Dec(r.GetValue(1)); break; case "Card": daily.CardTotal += Dec(r.GetValue(1)); break; case "Debt": daily.DebtTotal += Dec(r.GetValue(1)); break; }
                // Debt created that day is the Debt share of the payments on posted sales.
                daily.DebtCreatedTotal = daily.DebtTotal;
                // Purchases are dated by posted_at, not created_at.
                using (var q = Command(c, "SELECT COALESCE(SUM(total_cost),0) FROM purchase_sessions WHERE status='Posted' AND posted_at>=@from AND posted_at<@to", window))
                    daily.PurchaseTotal = Dec(q.ExecuteScalar());
                // ABS makes debt payments count as positive whatever sign they are stored with.
                // Unlike the other queries, this one has no status filter.
                using (var q = Command(c, "SELECT COALESCE(SUM(ABS(amount)),0) FROM customer_debt_transactions WHERE transaction_type='DebtPayment' AND created_at>=@from AND created_at<@to", window))
                    daily.DebtPaidTotal = Dec(q.ExecuteScalar());
            }
            var snapshot = new CloudSnapshot
            {
                Identity = new CloudSnapshotIdentity { StoreGlobalId = storeGlobalId, DeviceId = deviceId },
                Daily = daily,
                Details = new CloudSnapshotDetails
                {
                    Hourly = hours.Values.OrderBy(x => x.Hour).ToList(),
                    TopProducts = products.Values.OrderByDescending(x => x.SalesTotal).ThenBy(x => x.ProductId, StringComparer.Ordinal).Take(20).ToList(),
                    Categories = categories.Values.OrderBy(x => x.CategoryId, StringComparer.Ordinal).ToList()
                }
            };
            // The hash is computed on the finished snapshot, after every list has been sorted and
            // trimmed.
            snapshot.HistoryHash = CloudHistoryHash.Compute(snapshot);
            return snapshot;
        }

        /// <summary>
        /// A day is pending while its current figures differ from the ones the cloud acknowledged.
        /// </summary>
        public CloudDaySyncState GetDayState(string businessDate, string currentHash = null)
        {
            // With no table or no row for the date, SnapshotHash stays null, so the day counts as
            // pending.
            var state = new CloudDaySyncState { BusinessDate = businessDate };
            using (var c = Database.OpenConnection())
            {
                if (HasTable(c, "cloud_day_sync"))
                    using (var q = Command(c, "SELECT snapshot_hash,last_success_at,last_error,status,attempt_count FROM cloud_day_sync WHERE business_date=@d", "@d", businessDate))
                    using (var r = q.ExecuteReader())
                        if (r.Read())
                        {
                            state.SnapshotHash = r.IsDBNull(0) ? null : r.GetString(0);
                            // Stored as round-trip text and returned in UTC.
                            state.LastSuccessAtUtc = r.IsDBNull(1) ? (DateTime?)null : DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
                            state.LastError = r.IsDBNull(2) ? null : r.GetString(2);
                            state.Status = r.GetString(3);
                            state.AttemptCount = r.GetInt32(4);
                        }
            }
            // If no hash is supplied, the day's snapshot is rebuilt with the current store and
            // device identity. This reopens the database and runs every snapshot query again.
            if (currentHash == null)
            {
                var identity = new NetworkIdentityService().GetSnapshot(false);
                currentHash = BuildSnapshot(businessDate, identity.StoreGlobalId, identity.DeviceId).HistoryHash;
            }
            string hash = currentHash;
            // Hashes are compared case-insensitively. A null stored hash never equals a computed
            // hash, so the day is pending.
            state.IsPending = !string.Equals(state.SnapshotHash, hash, StringComparison.OrdinalIgnoreCase);
            return state;
        }

        /// <summary>
        /// One state per local date from the first to the last, both included.
        /// </summary>
        public List<CloudDaySyncState> GetDayStates(DateTime from, DateTime to)
        {
            // Each day is computed separately, rebuilding its own snapshot; a from later than to
            // gives an empty list.
            var states = new List<CloudDaySyncState>();
            // .Date drops the time parts, so both end days are taken as whole days.
            for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
                states.Add(GetDayState(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            return states;
        }

        /// <summary>
        /// Records an acknowledged hash (success) or the error of a failed attempt; an error keeps
        /// the last acknowledged hash.
        /// </summary>
        public void SaveDayResult(string businessDate, string acknowledgedHash, string error)
        {
            using (var c = Database.OpenConnection())
            {
                using (var schema = Command(c, Schema)) schema.ExecuteNonQuery();
                string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // On success, the hash and success time are written and the error is cleared. On
                // failure, the attempt count goes up and the error is stored, but snapshot_hash
                // and last_success_at keep their earlier values. Either path starts attempt_count
                // at 1 when the row is first created.
                string sql = error == null
                    ? "INSERT INTO cloud_day_sync(business_date,status,attempt_count,snapshot_hash,last_success_at,last_error,updated_at) VALUES(@d,'Synced',1,@h,@now,NULL,@now) ON CONFLICT(business_date) DO UPDATE SET status='Synced',attempt_count=attempt_count+1,snapshot_hash=@h,last_success_at=@now,last_error=NULL,updated_at=@now"
                    : "INSERT INTO cloud_day_sync(business_date,status,attempt_count,last_error,updated_at) VALUES(@d,'Retry',1,@e,@now) ON CONFLICT(business_date) DO UPDATE SET status='Retry',attempt_count=attempt_count+1,last_error=@e,updated_at=@now";
                using (var q = Command(c, sql, "@d", businessDate, "@h", acknowledgedHash, "@e", error, "@now", now)) q.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Outbox events after the cursor, oldest first.
        /// </summary>
        public List<Dictionary<string, object>> GetUnsentEvents(int limit)
        {
            var events = new List<Dictionary<string, object>>();
            // The cursor is read first through its own command. ORDER BY id returns the oldest
            // events first, and limit caps the batch size.
            using (var c = Database.OpenConnection())
            using (var q = Command(c, "SELECT id,event_id,event_type,entity_type,entity_global_id,operation,revision,occurred_at,payload_json,payload_sha256 FROM sync_outbox WHERE id>@cursor ORDER BY id LIMIT @limit", "@cursor", Cursor(c), "@limit", limit))
            using (var r = q.ExecuteReader())
                while (r.Read())
                {
                    var e = new Dictionary<string, object>();
                    // Keys are the selected column names, and SQL NULL becomes a null value.
                    for (int i = 0; i < r.FieldCount; i++) e[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                    events.Add(e);
                }
            return events;
        }

        /// <summary>
        /// Records progress of the outbox upload. MAX stops the cursor moving backwards when an
        /// older id is saved. last_error is overwritten on every call, so a null error clears a
        /// previous failure.
        /// </summary>
        public void SaveEventCursor(long lastSentId, string error)
        {
            using (var c = Database.OpenConnection())
            {
                using (var schema = Command(c, Schema)) schema.ExecuteNonQuery();
                using (var q = Command(c, "INSERT INTO cloud_sync_cursor(singleton_id,last_sent_outbox_id,last_error,updated_at) VALUES(1,@id,@e,@now) ON CONFLICT(singleton_id) DO UPDATE SET last_sent_outbox_id=MAX(last_sent_outbox_id,@id),last_error=@e,updated_at=@now",
                    "@id", lastSentId, "@e", error, "@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))) q.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Events after the cursor are pending, or waiting for a retry when the last attempt failed;
        /// the rest were accepted by the cloud.
        /// </summary>
        public SyncQueueStats GetStats()
        {
            using (var c = Database.OpenConnection())
            {
                // The cursor is 0 when its table or row is missing, so every event counts as not
                // yet sent.
                long cursor = Cursor(c);
                string error = null;
                if (HasTable(c, "cloud_sync_cursor"))
                    using (var q = Command(c, "SELECT last_error FROM cloud_sync_cursor WHERE singleton_id=1")) error = q.ExecuteScalar() as string;
                int after, before;
                using (var q = Command(c, "SELECT COUNT(*) FROM sync_outbox WHERE id>@cursor", "@cursor", cursor)) after = Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture);
                using (var q = Command(c, "SELECT COUNT(*) FROM sync_outbox WHERE id<=@cursor", "@cursor", cursor)) before = Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture);
                // Events past the cursor are reported all as Pending or all as Retry, depending on
                // whether an error is stored. With cursor 10, ids 1–15 and an error stored, the
                // result is Pending 0, Retry 5, Sent 10.
                return new SyncQueueStats { Pending = error == null ? after : 0, Retry = error == null ? 0 : after, Sent = before };
            }
        }

        /// <summary>
        /// Throws when the cursor points past the outbox, which happens only when the outbox was
        /// replaced under it (a restored or foreign database).
        /// </summary>
        public void ValidateLocalQueue()
        {
            using (var c = Database.OpenConnection())
            {
                long cursor = Cursor(c);
                // An empty outbox gives 0, so any positive cursor throws.
                using (var q = Command(c, "SELECT COALESCE(MAX(id),0) FROM sync_outbox"))
                    if (cursor > Convert.ToInt64(q.ExecuteScalar(), CultureInfo.InvariantCulture))
                        throw new InvalidOperationException("Курсор передачі в хмару вказує за межі локального outbox.");
            }
        }

        private static long Cursor(SqliteConnection c)
        {
            // A missing table means nothing was ever sent.
            if (!HasTable(c, "cloud_sync_cursor")) return 0;
            using (var q = Command(c, "SELECT last_sent_outbox_id FROM cloud_sync_cursor WHERE singleton_id=1"))
                return Convert.ToInt64(q.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
        }
    }
}
