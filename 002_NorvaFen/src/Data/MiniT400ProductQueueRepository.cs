/*
 * Keeps a SQLite queue of per-product jobs that send the products of posted purchase sessions to a
 * MINI device, plus a map from product to stored rro_code. EnqueueSession and CancelSession write
 * inside the caller's transaction, and RecoverToday fills in today's posted sessions that have no
 * jobs. A worker takes jobs from Due and re-checks them with IsCurrent. It then either calls Fail,
 * or calls Confirm with the ProductStamp value it read earlier. Every update after enqueue matches
 * on the job's generation and Pending status, so a job that was re-enqueued, cancelled or
 * confirmed in the meantime is left untouched.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace NorvaFen.Data
{
    /// <summary>
    /// One job row joined with its product name and session number, as filled by Read. The public
    /// properties are read-only aliases of the internal fields. StatusDisplay maps Confirmed,
    /// Attention and Cancelled to their texts, and any other status, Pending included, to the
    /// waiting text.
    /// </summary>
    internal sealed class MiniT400ProductJob
    {
        internal long Id, SessionId, ProductId;
        internal long? UserId;
        /// <summary>
        /// Generation is the token captured at read time; IsCurrent, Fail, Confirm and Retry's
        /// caller compare it against the row so that changes made after the read win.
        /// </summary>
        internal string Generation, DeviceKey, ProductName, SessionNumber, Status, LastError;
        internal int Attempts;
        public string Session => SessionNumber; public string Product => ProductName; public string State => StatusDisplay;
        public int TryCount => Attempts; public string Reason => LastError;
        internal string StatusDisplay => Status == "Confirmed" ? "Підтверджено" : Status == "Attention" ? "Потребує уваги" : Status == "Cancelled" ? "Скасовано" : "Очікує";
    }
    /// <summary>
    /// Counts for a status line: Pending covers today's run day only, Older covers pending jobs
    /// from other days, and Attention covers any day. Message reports everything as passed only
    /// when all three counts are zero, and it does not use NextAttemptUtc.
    /// </summary>
    internal sealed class MiniT400ProductQueueSummary
    {
        internal int Pending, Attention, Older; internal DateTime? NextAttemptUtc;
        internal string Message => Pending + Attention + Older == 0 ? "MINI: усі товари передано"
            : "MINI: очікує " + Pending + " · увага " + Attention + " · попередні дні " + Older;
    }
    internal sealed class MiniT400ProductQueueRepository
    {
        /// <summary>
        /// run_day key: invariant yyyy-MM-dd of an already-local time, so culture settings cannot
        /// change the stored text.
        /// </summary>
        internal static string Day(DateTime local) => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// Identifies the serial setup a job belongs to. A null port becomes empty, and the port is
        /// trimmed and upper-cased, so " com3 " at 9600 gives a key starting "COM3|9600|", followed
        /// by the parity and stop-bit values as text.
        /// </summary>
        internal static string DeviceKey(MiniT400Settings s) => (s.PortName ?? "").Trim().ToUpperInvariant() + "|" + s.BaudRate + "|" + s.Parity + "|" + s.StopBits;
        /// <summary>
        /// Creates one job per distinct product in the session's purchase_items; the call does
        /// nothing when the device or auto-sync is off. On a (session_id, product_id) conflict the
        /// existing row, even a Confirmed or Cancelled one, is reset to Pending with attempts 0, a
        /// cleared error and no verified_at.
        /// </summary>
        internal static void EnqueueSession(SqliteConnection c, SqliteTransaction tx, long session, long? user, string posted, MiniT400Settings settings)
        {
            if (!settings.Enabled || !settings.AutoSyncPurchaseProducts) return;
            using (var q = c.CreateCommand()) { q.Transaction = tx;
            q.CommandText = @"
INSERT INTO mini_t400_product_jobs(session_id,product_id,generation,source_posted_at,run_day,device_key,created_by,status,next_attempt_at)
SELECT @session,pi.product_id,@generation,@posted,@day,@device,@user,'Pending',@posted
FROM purchase_items pi WHERE pi.session_id=@session GROUP BY pi.product_id
ON CONFLICT(session_id,product_id) DO UPDATE SET generation=excluded.generation,source_posted_at=excluded.source_posted_at,
 run_day=excluded.run_day,device_key=excluded.device_key,created_by=excluded.created_by,status='Pending',
 attempts=0,next_attempt_at=excluded.next_attempt_at,last_error='',verified_at=NULL;";
            // One fresh generation is shared by every row this call inserts or resets, which makes
            // tokens held by a worker from an earlier enqueue stale.
            q.Parameters.AddWithValue("@session", session); q.Parameters.AddWithValue("@generation", Guid.NewGuid().ToString("N"));
            q.Parameters.AddWithValue("@posted", posted);
            // posted must parse, or DateTime.Parse throws and nothing is written. RoundtripKind
            // keeps its UTC marker or offset, so the local run_day is correct; a session posted
            // late in the evening may land on a different day than its UTC text shows. Sessions
            // from earlier days therefore get an old run_day, so Due skips them and Summary counts
            // them as Older.
            q.Parameters.AddWithValue("@day", Day(DateTime.Parse(posted, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime()));
            q.Parameters.AddWithValue("@device", DeviceKey(settings));
            q.Parameters.AddWithValue("@user", user.HasValue ? (object)user.Value : DBNull.Value); q.ExecuteNonQuery(); }
        }
        /// <summary>
        /// Does two repairs in one write transaction, so either both are committed or neither: it
        /// enqueues today's posted sessions that have no jobs, and it reopens Attention jobs that
        /// carry one specific old error text.
        /// </summary>
        internal void RecoverToday(MiniT400Settings settings, DateTime localNow)
        {
            if (!settings.Enabled || !settings.AutoSyncPurchaseProducts) return;
            using (var c = Database.OpenConnection()) using (var tx = Database.BeginWriteTransaction(c)) {
                var missing=new List<Tuple<long,long?,string>>();
                using(var q=c.CreateCommand()){q.Transaction=tx;
                    q.CommandText=@"SELECT id,created_by,posted_at FROM purchase_sessions ps WHERE status='Posted'
 AND posted_at>=@start AND posted_at<@end AND NOT EXISTS(SELECT 1 FROM mini_t400_product_jobs j WHERE j.session_id=ps.id)";
                    // Today's window runs from local midnight to the next midnight, converted to
                    // UTC round-trip strings and compared as text with posted_at.
                    q.Parameters.AddWithValue("@start",localNow.Date.ToUniversalTime().ToString("o"));
                    q.Parameters.AddWithValue("@end",localNow.Date.AddDays(1).ToUniversalTime().ToString("o"));
                    // The rows are collected first and enqueued after the reader closes, so the
                    // inserts do not run on this command while it is still reading.
                    using(var r=q.ExecuteReader()) while(r.Read())missing.Add(Tuple.Create(r.GetInt64(0),r.IsDBNull(1)?(long?)null:r.GetInt64(1),r.GetString(2)));}
                // Each missing session is enqueued with its own creator and posted time, within
                // this transaction.
                foreach (var session in missing) EnqueueSession(c, tx, session.Item1, session.Item2, session.Item3, settings);
                // Only jobs that are today's, on the current device key, with last_error equal to
                // exactly the @legacy text, and whose session is still posted with the same
                // timestamp, go back to Pending with a new generation. Other Attention jobs stay
                // as they are.
                using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText=@"UPDATE mini_t400_product_jobs SET status='Pending',generation=@generation,
next_attempt_at=@now,last_error='',verified_at=NULL
WHERE status='Attention' AND run_day=@day AND device_key=@device AND last_error=@legacy
AND EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.id=session_id AND ps.status='Posted' AND ps.posted_at=source_posted_at)";
                    q.Parameters.AddWithValue("@generation",Guid.NewGuid().ToString("N"));q.Parameters.AddWithValue("@now",localNow.ToUniversalTime().ToString("o"));
                    q.Parameters.AddWithValue("@day",Day(localNow));q.Parameters.AddWithValue("@device",DeviceKey(settings));
                    q.Parameters.AddWithValue("@legacy","Незіставлена картка MINI має іншу назву або штрихкод. Перевірте відповідність вручну.");
                    int count=q.ExecuteNonQuery();
                    // An audit row is written only when something was reopened. The command is
                    // reused, so @now is already bound; @details gets the count, e.g. 3 reopened
                    // jobs give a details text ending in 3.
                    if(count>0){q.CommandText=@"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(NULL,'MINI_PRODUCT_CODE_MATCH_RECOVERY','MiniProductQueue',NULL,@details,@now)";
                    q.Parameters.AddWithValue("@details","Відновлено застарілі помилки зіставлення назви/штрихкоду: "+count);q.ExecuteNonQuery();}
                }
                tx.Commit();
            }
        }
        /// <summary>
        /// Marks every job of the session Cancelled, Confirmed ones included, within the caller's
        /// transaction. A later EnqueueSession resets these rows to Pending.
        /// </summary>
        internal static void CancelSession(SqliteConnection c, SqliteTransaction tx, long session) { using (var q = c.CreateCommand()) { q.Transaction = tx; q.CommandText = "UPDATE mini_t400_product_jobs SET status='Cancelled',last_error='Сесію повернуто в чернетку' WHERE session_id=@id"; q.Parameters.AddWithValue("@id", session); q.ExecuteNonQuery(); } }
        /// <summary>
        /// Returns at most maximum jobs for today's run day that are Pending and due, oldest
        /// next_attempt_at first, then by id. The inner joins drop jobs whose product or session
        /// row is missing. The posted_at check drops jobs whose session timestamp changed without a
        /// re-enqueue.
        /// </summary>
        internal List<MiniT400ProductJob> Due(DateTime localNow, DateTime utcNow, int maximum)
        {
            using (var c = Database.OpenConnection())
            using (var q = c.CreateCommand()) {
                q.CommandText = @"SELECT j.id,j.session_id,j.product_id,j.created_by,j.generation,j.device_key,p.name,ps.number,j.status,j.last_error,j.attempts
FROM mini_t400_product_jobs j JOIN products p ON p.id=j.product_id JOIN purchase_sessions ps ON ps.id=j.session_id
WHERE j.status='Pending' AND j.run_day=@day AND j.next_attempt_at<=@now AND ps.status='Posted' AND ps.posted_at=j.source_posted_at
ORDER BY j.next_attempt_at,j.id LIMIT @max";
                q.Parameters.AddWithValue("@day", Day(localNow)); q.Parameters.AddWithValue("@now", utcNow.ToString("o")); q.Parameters.AddWithValue("@max", maximum);
                return Read(q);
            }
        }
        /// <summary>
        /// Jobs shown to the user: Pending and Attention from any day, without the posted-session
        /// check, capped at 1000 and ordered by run_day then id.
        /// </summary>
        internal List<MiniT400ProductJob> List() { using (var c = Database.OpenConnection()) using (var q = c.CreateCommand()) { q.CommandText = "SELECT j.id,j.session_id,j.product_id,j.created_by,j.generation,j.device_key,p.name,ps.number,j.status,j.last_error,j.attempts FROM mini_t400_product_jobs j JOIN products p ON p.id=j.product_id JOIN purchase_sessions ps ON ps.id=j.session_id WHERE j.status IN ('Pending','Attention') ORDER BY j.run_day,j.id LIMIT 1000"; return Read(q); } }
        /// <summary>
        /// The column order must match the SELECTs in Due and List. Only created_by is
        /// null-checked; GetString throws if any other text column is NULL.
        /// </summary>
        private static List<MiniT400ProductJob> Read(SqliteCommand q) {
            var r = new List<MiniT400ProductJob>();
            using (var x = q.ExecuteReader()) while (x.Read()) r.Add(new MiniT400ProductJob {
                Id = x.GetInt64(0), SessionId = x.GetInt64(1), ProductId = x.GetInt64(2), UserId = x.IsDBNull(3) ? (long?)null : x.GetInt64(3),
                Generation = x.GetString(4), DeviceKey = x.GetString(5), ProductName = x.GetString(6), SessionNumber = x.GetString(7),
                Status = x.GetString(8), LastError = x.GetString(9), Attempts = x.GetInt32(10)
            }); return r;
        }
        /// <summary>
        /// Reads a single aggregate row. SUM over no matching rows gives NULL, which becomes 0.
        /// Only jobs whose session is still posted with the same timestamp are counted.
        /// </summary>
        internal MiniT400ProductQueueSummary Summary(DateTime localNow)
        {
            var first = new MiniT400ProductQueueSummary();
            using (var c = Database.OpenConnection())
            using (var q = c.CreateCommand()) {
                q.CommandText = @"SELECT
SUM(CASE WHEN status='Pending' AND run_day=@day THEN 1 ELSE 0 END),
SUM(CASE WHEN status='Attention' THEN 1 ELSE 0 END),
SUM(CASE WHEN status='Pending' AND run_day<>@day THEN 1 ELSE 0 END),
MIN(CASE WHEN status='Pending' AND run_day=@day THEN next_attempt_at ELSE NULL END)
FROM mini_t400_product_jobs j WHERE status IN ('Pending','Attention')
AND EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.id=j.session_id AND ps.status='Posted' AND ps.posted_at=j.source_posted_at)";
                q.Parameters.AddWithValue("@day", Day(localNow));
                using (var r = q.ExecuteReader()) if (r.Read()) {
                    first.Pending = r.IsDBNull(0) ? 0 : r.GetInt32(0); first.Attention = r.IsDBNull(1) ? 0 : r.GetInt32(1); first.Older = r.IsDBNull(2) ? 0 : r.GetInt32(2);
                    // The earliest next_attempt_at among today's pending jobs, parsed round-trip
                    // so its UTC kind is kept.
                    if (!r.IsDBNull(3)) first.NextAttemptUtc = DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
            } return first;
        }
        /// <summary>
        /// Opens its own connection; the caller reads this before sending and passes it to Confirm,
        /// which refuses if products.updated_at has changed since.
        /// </summary>
        internal string ProductStamp(long product) { using (var c = Database.OpenConnection()) return ProductStamp(c, null, product); }
        /// <summary>
        /// Returns null when the product has no map row. The checked cast throws OverflowException
        /// for a stored value outside uint, such as -1 or 4294967296.
        /// </summary>
        internal uint? Mapping(long product) { using (var c = Database.OpenConnection()) using (var q = c.CreateCommand()) { q.CommandText = "SELECT rro_code FROM mini_t400_product_map WHERE product_id=@id"; q.Parameters.AddWithValue("@id", product); object v = q.ExecuteScalar(); return v == null || v == DBNull.Value ? (uint?)null : checked((uint)Convert.ToInt64(v)); } }
        /// <summary>
        /// Reverse lookup: the code is widened to long for binding. If several rows share a code,
        /// ExecuteScalar returns the first row's product_id.
        /// </summary>
        internal long? CodeOwner(uint code) { using (var c = Database.OpenConnection()) using (var q = c.CreateCommand()) { q.CommandText = "SELECT product_id FROM mini_t400_product_map WHERE rro_code=@code"; q.Parameters.AddWithValue("@code", (long)code); object v = q.ExecuteScalar(); return v == null || v == DBNull.Value ? (long?)null : Convert.ToInt64(v); } }
        private static string ProductStamp(SqliteConnection c, SqliteTransaction tx, long product) { using (var q = c.CreateCommand()) { q.Transaction = tx; q.CommandText = "SELECT updated_at FROM products WHERE id=@id"; q.Parameters.AddWithValue("@id", product); return Convert.ToString(q.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        /// <summary>
        /// True only when exactly one row has this id and generation, is still Pending, and its
        /// session is still posted at the same time, so the worker can drop a job changed since
        /// Due.
        /// </summary>
        internal bool IsCurrent(MiniT400ProductJob job) { using (var c = Database.OpenConnection())
        using (var q = c.CreateCommand()) { q.CommandText = @"SELECT COUNT(*) FROM mini_t400_product_jobs j JOIN purchase_sessions ps ON ps.id=j.session_id
WHERE j.id=@id AND j.generation=@generation AND j.status='Pending' AND ps.status='Posted' AND ps.posted_at=j.source_posted_at"; q.Parameters.AddWithValue("@id", job.Id); q.Parameters.AddWithValue("@generation", job.Generation); return Convert.ToInt64(q.ExecuteScalar()) == 1; } }
        /// <summary>
        /// Counts an attempt and schedules the next one 5 minutes after utcNow. With attention set,
        /// the job becomes Attention, which Due no longer selects. A null reason is stored as
        /// empty, and a 2500-character reason keeps its first 2000 characters. A stale generation
        /// or non-Pending row makes the update match nothing, without error.
        /// </summary>
        internal void Fail(MiniT400ProductJob job, DateTime utcNow, string reason, bool attention) { using (var c = Database.OpenConnection()) using (var q = c.CreateCommand()) { q.CommandText = @"UPDATE mini_t400_product_jobs SET status=@status,attempts=attempts+1,next_attempt_at=@next,last_error=@error
WHERE id=@id AND generation=@generation AND status='Pending'"; q.Parameters.AddWithValue("@status", attention ? "Attention" : "Pending"); q.Parameters.AddWithValue("@next", utcNow.AddMinutes(5).ToString("o")); q.Parameters.AddWithValue("@error", (reason ?? "").Length > 2000 ? (reason ?? "").Substring(0, 2000) : (reason ?? "")); q.Parameters.AddWithValue("@id", job.Id); q.Parameters.AddWithValue("@generation", job.Generation); q.ExecuteNonQuery(); } }
        /// <summary>
        /// Runs in one write transaction and returns false without committing if the product
        /// changed since the stamp was read, if the product is already mapped to a different code
        /// (for example, mapped to 12 when code is 15), or if the job update does not hit exactly
        /// one row. Only after all three checks does it upsert the map with source PurchaseQueue
        /// and commit.
        /// </summary>
        internal bool Confirm(MiniT400ProductJob job, string stamp, uint code, DateTime now)
        {
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c)) {
                if (ProductStamp(c, tx, job.ProductId) != stamp) return false;
                using (var q = c.CreateCommand()) { q.Transaction = tx; q.CommandText = "SELECT rro_code FROM mini_t400_product_map WHERE product_id=@product"; q.Parameters.AddWithValue("@product", job.ProductId); object o = q.ExecuteScalar(); if (o != null && o != DBNull.Value && Convert.ToInt64(o) != code) return false; }
                using (var q = c.CreateCommand()) { q.Transaction = tx; q.CommandText = @"UPDATE mini_t400_product_jobs SET status='Confirmed',attempts=attempts+1,last_error='',verified_at=@now
WHERE id=@id AND generation=@generation AND status='Pending'
AND EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.id=session_id AND ps.status='Posted' AND ps.posted_at=source_posted_at)"; q.Parameters.AddWithValue("@now", now.ToString("o")); q.Parameters.AddWithValue("@id", job.Id); q.Parameters.AddWithValue("@generation", job.Generation); if (q.ExecuteNonQuery() != 1) return false; }
                using (var q = c.CreateCommand()) { q.Transaction = tx; q.CommandText = @"INSERT INTO mini_t400_product_map(product_id,rro_code,match_source,updated_at)
VALUES(@id,@code,'PurchaseQueue',@now) ON CONFLICT(product_id) DO UPDATE SET rro_code=excluded.rro_code,match_source=excluded.match_source,updated_at=excluded.updated_at"; q.Parameters.AddWithValue("@id", job.ProductId); q.Parameters.AddWithValue("@code", (long)code); q.Parameters.AddWithValue("@now", now.ToString("o")); q.ExecuteNonQuery(); }
                tx.Commit(); return true;
            }
        }
        /// <summary>
        /// The permission is checked before the settings check. Up to 1000 distinct ids are handled
        /// in one transaction. Each matching job becomes Pending on today's run day, due now, on
        /// the current device key, with a cleared error, so jobs from earlier days become visible
        /// to Due. Generation and attempts are not changed.
        /// </summary>
        internal void Retry(IEnumerable<long> ids,User actor,MiniT400Settings settings)
        {
            PermissionService.Demand(actor,"rro.minit400.sync","повторне передавання товарів MINI");
            if(!settings.Enabled||!settings.AutoSyncPurchaseProducts)throw new InvalidOperationException("Увімкніть автоматичне передавання товарів у налаштуваннях MINI.");
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){foreach(var id in ids.Distinct().Take(1000))using(var q=c.CreateCommand()){q.Transaction=tx;
                q.CommandText=@"UPDATE mini_t400_product_jobs SET status='Pending',run_day=@day,next_attempt_at=@now,device_key=@device,last_error=''
WHERE id=@id AND status IN ('Pending','Attention') AND EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.id=session_id AND ps.status='Posted' AND ps.posted_at=source_posted_at)";
                // Uses the system clock for every id rather than a passed-in time, so ids in the
                // same call can get slightly different @now values.
                q.Parameters.AddWithValue("@day",Day(DateTime.Now));q.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                q.Parameters.AddWithValue("@device",DeviceKey(settings));q.Parameters.AddWithValue("@id",id);q.ExecuteNonQuery();
                // Reuses the command with @id and @now already bound and adds @user. The audit row
                // is inserted for each id whether or not the UPDATE matched a row.
                q.CommandText=@"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,'MINI_PRODUCT_QUEUE_RETRY','MiniProductJob',@id,'Ручний повтор, включно з попередніми днями',@now)";
                q.Parameters.AddWithValue("@user",actor.Id);q.ExecuteNonQuery();}tx.Commit();}
        }
    }
}
