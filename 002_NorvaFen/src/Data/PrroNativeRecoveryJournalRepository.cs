/*
 * Records each native PRRO startup recovery run in SQLite, with one row per run in
 * prro_native_recovery_runs and one row per reported item in prro_native_recovery_run_items.
 * BeginRun creates a row in state Started. CompleteRun or FailRun then moves that row to a final
 * state, but only while it is still Started. MarkPreviousStartedInterrupted closes any Started
 * rows a store left behind, so it must run before BeginRun; otherwise it would also mark the new
 * run Interrupted. GetLatest reads back the highest-id run for a store, and timestamps are stored
 * as round-trip "o" text that it parses back to UTC.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    /// <summary>
    /// Each public method opens its own connection, and each write commits its own transaction, so
    /// nothing is shared between calls except the database.
    /// </summary>
    public sealed class PrroNativeRecoveryJournalRepository
    {
        /// <summary>
        /// Building an instance runs the idempotent CREATE ... IF NOT EXISTS batch, so the tables
        /// exist before any other method is used.
        /// </summary>
        public PrroNativeRecoveryJournalRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // The CHECK limits state to the four values the methods write. Counters default to
                // 0 until CompleteRun fills them. run_items links to runs only by the run_id
                // value, with no declared foreign key. The (store_id,id) index serves GetLatest's
                // filter and ORDER BY id DESC.
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS prro_native_recovery_runs(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 app_version TEXT NOT NULL,
 state TEXT NOT NULL,
 result_status TEXT NULL,
 interrupted_sending_quarantined INTEGER NOT NULL DEFAULT 0,
 preparation_recoveries INTEGER NOT NULL DEFAULT 0,
 outcome_projections INTEGER NOT NULL DEFAULT 0,
 needs_review_count INTEGER NOT NULL DEFAULT 0,
 pending_count INTEGER NOT NULL DEFAULT 0,
 started_at TEXT NOT NULL,
 completed_at TEXT NULL,
 message TEXT NULL,
 CHECK(state IN ('Started','Completed','Failed','Interrupted'))
);
CREATE TABLE IF NOT EXISTS prro_native_recovery_run_items(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 run_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL DEFAULT 0,
 fiscal_profile_id INTEGER NOT NULL DEFAULT 0,
 stage TEXT NOT NULL,
 before_state TEXT NULL,
 after_state TEXT NULL,
 changed INTEGER NOT NULL DEFAULT 0,
 needs_review INTEGER NOT NULL DEFAULT 0,
 message TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_recovery_runs_store
 ON prro_native_recovery_runs(store_id,id);
CREATE INDEX IF NOT EXISTS ix_prro_native_recovery_items_run
 ON prro_native_recovery_run_items(run_id,id);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns how many Started rows for the store were closed, which is 0 when the last run
        /// finished normally. An existing message is kept and the note is appended after " | ",
        /// e.g. "Native PRRO startup recovery started. | Previous recovery run did not complete;
        /// ...".
        /// </summary>
        public int MarkPreviousStartedInterrupted(long storeId, DateTime utcNow)
        {
            if (storeId <= 0)
                throw new ArgumentOutOfRangeException("storeId");

            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE prro_native_recovery_runs
SET state='Interrupted',
completed_at=@now,
message=CASE
 WHEN message IS NULL OR message='' THEN
  'Previous recovery run did not complete; marked Interrupted on next startup.'
 ELSE message || ' | Previous recovery run did not complete; marked Interrupted on next startup.'
END
WHERE store_id=@store
  AND state='Started';";
                // ToUniversalTime treats an Unspecified-kind value as local time, so callers
                // should pass UTC. The "o" format is what GetLatest parses with RoundtripKind.
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@store", storeId);
                int changed = cmd.ExecuteNonQuery();
                tx.Commit();
                return changed;
            }
        }

        /// <summary>
        /// appVersion is trimmed and must be 1 to 64 characters, otherwise
        /// InvalidOperationException is thrown before any database work. The returned id comes from
        /// last_insert_rowid() in the same batch and connection, and it is the runId that
        /// CompleteRun and FailRun expect.
        /// </summary>
        public long BeginRun(long storeId, string appVersion, DateTime utcNow)
        {
            if (storeId <= 0)
                throw new ArgumentOutOfRangeException("storeId");

            string safeVersion = DemandText(appVersion, "appVersion", 64);
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO prro_native_recovery_runs(
store_id,app_version,state,started_at,message)
VALUES(@store,@version,'Started',@now,'Native PRRO startup recovery started.');
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@store", storeId);
                cmd.Parameters.AddWithValue("@version", safeVersion);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                long id = Convert.ToInt64(cmd.ExecuteScalar());
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// The run update and every item insert share one transaction. Any exception before Commit,
        /// including the compare-and-set failure or a bad stage, leaves the run Started and writes
        /// no items.
        /// </summary>
        public void CompleteRun(
            long runId,
            PrroNativeStartupRecoveryReport report,
            DateTime utcNow)
        {
            if (runId <= 0)
                throw new ArgumentOutOfRangeException("runId");
            if (report == null)
                throw new ArgumentNullException("report");

            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // WHERE state='Started' is a compare-and-set. A run that is already Completed,
                    // Failed or Interrupted, or an unknown id, updates 0 rows and is reported by
                    // the throw below.
                    cmd.CommandText = @"UPDATE prro_native_recovery_runs
SET state='Completed',
result_status=@status,
interrupted_sending_quarantined=@q,
preparation_recoveries=@prep,
outcome_projections=@outcomes,
needs_review_count=@review,
pending_count=@pending,
completed_at=@now,
message=@message
WHERE id=@id AND state='Started';";
                    // A null status is stored as an empty string, and GetLatest turns it back into
                    // null through EmptyToNull.
                    cmd.Parameters.AddWithValue("@status", report.Status ?? string.Empty);
                    cmd.Parameters.AddWithValue("@q", report.InterruptedSendingQuarantined);
                    cmd.Parameters.AddWithValue("@prep", report.PreparationRecoveries);
                    cmd.Parameters.AddWithValue("@outcomes", report.OutcomeProjections);
                    cmd.Parameters.AddWithValue("@review", report.NeedsReviewCount);
                    cmd.Parameters.AddWithValue("@pending", report.PendingCount);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@message",
                        PrroNativeRecoveryJournalPolicy.SanitizeMessage(report.Message));
                    cmd.Parameters.AddWithValue("@id", runId);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException(
                            "Recovery run Started -> Completed compare-and-set failed.");
                }

                // report.Items must not be null. A null collection throws here, inside the
                // transaction, so nothing is committed.
                foreach (PrroNativeStartupRecoveryItem item in report.Items)
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO prro_native_recovery_run_items(
run_id,fiscal_job_id,fiscal_profile_id,stage,before_state,after_state,
changed,needs_review,message)
VALUES(@run,@job,@profile,@stage,@before,@after,@changed,@review,@message);";
                        cmd.Parameters.AddWithValue("@run", runId);
                        cmd.Parameters.AddWithValue("@job", item.FiscalJobId);
                        cmd.Parameters.AddWithValue("@profile", item.FiscalProfileId);
                        // A null stage becomes "Unknown". A blank stage or one longer than 64
                        // characters throws and aborts the whole completion.
                        cmd.Parameters.AddWithValue("@stage",
                            DemandText(item.Stage ?? "Unknown", "stage", 64));
                        // Db turns blank text into SQL NULL and trims everything else.
                        cmd.Parameters.AddWithValue("@before", Db(item.BeforeState));
                        cmd.Parameters.AddWithValue("@after", Db(item.AfterState));
                        cmd.Parameters.AddWithValue("@changed", item.Changed ? 1 : 0);
                        cmd.Parameters.AddWithValue("@review", item.NeedsReview ? 1 : 0);
                        cmd.Parameters.AddWithValue("@message",
                            Db(PrroNativeRecoveryJournalPolicy.SanitizeMessage(item.Message)));
                        cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// A runId of 0 or less returns without touching the database, so a failure path can call
        /// this even when BeginRun never returned an id.
        /// </summary>
        public void FailRun(long runId, Exception error, DateTime utcNow)
        {
            if (runId <= 0)
                return;

            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The row count is not checked. If the run is no longer Started, nothing changes
                // and no error is raised, unlike CompleteRun.
                cmd.CommandText = @"UPDATE prro_native_recovery_runs
SET state='Failed',
completed_at=@now,
message=@message
WHERE id=@id AND state='Started';";
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                // A null exception gets a fixed message, and every message passes through the
                // journal policy's sanitizer before storage.
                cmd.Parameters.AddWithValue("@message",
                    PrroNativeRecoveryJournalPolicy.SanitizeMessage(
                        error == null ? "Unknown recovery failure." : error.Message));
                cmd.Parameters.AddWithValue("@id", runId);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns null when the store has no runs; storeId is not validated here. COALESCE turns
        /// NULL result_status and message into ''. The status then maps back to null, while Message
        /// stays an empty string.
        /// </summary>
        public PrroNativeRecoveryRun GetLatest(long storeId)
        {
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT id,store_id,app_version,state,COALESCE(result_status,''),
interrupted_sending_quarantined,preparation_recoveries,outcome_projections,
needs_review_count,pending_count,started_at,completed_at,COALESCE(message,'')
FROM prro_native_recovery_runs
WHERE store_id=@store
ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;

                    return new PrroNativeRecoveryRun
                    {
                        Id = r.GetInt64(0),
                        StoreId = r.GetInt64(1),
                        AppVersion = r.GetString(2),
                        State = r.GetString(3),
                        ResultStatus = EmptyToNull(r.GetString(4)),
                        InterruptedSendingQuarantined = r.GetInt32(5),
                        PreparationRecoveries = r.GetInt32(6),
                        OutcomeProjections = r.GetInt32(7),
                        NeedsReviewCount = r.GetInt32(8),
                        PendingCount = r.GetInt32(9),
                        StartedAtUtc = DateTime.Parse(
                            r.GetString(10), null,
                            DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        CompletedAtUtc = r.IsDBNull(11) ? null : (DateTime?)DateTime.Parse(
                            r.GetString(11), null,
                            DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        Message = r.GetString(12)
                    };
                }
            }
        }

        /// <summary>
        /// Trims the value and requires 1 to max characters, e.g. "  1.2.0 " becomes "1.2.0". Null
        /// and whitespace-only values are rejected.
        /// </summary>
        static string DemandText(string value, string name, int max)
        {
            string safe = (value ?? string.Empty).Trim();
            if (safe.Length == 0 || safe.Length > max)
                throw new InvalidOperationException(name + " is invalid.");
            return safe;
        }

        /// <summary>
        /// Returns DBNull for null or whitespace so optional columns store NULL rather than empty
        /// text.
        /// </summary>
        static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Maps null or whitespace to null and trims any other value.
        /// </summary>
        static string EmptyToNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
