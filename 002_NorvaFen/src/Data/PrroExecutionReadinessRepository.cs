/*
 * Keeps per-store execution settings, per-profile shift state, a queue of shift service jobs (open
 * shift, X report, Z report) and time-limited per-profile leases in SQLite tables. Every public
 * method runs EnsureSchema first, directly or through GetProfiles, so callers need no setup call.
 * GetProfiles joins each enabled native profile with its shift state, its fiscal queue counts and
 * its lease, then adds the active service job with one more query per profile. Leases coordinate
 * workers: TryAcquireLease inserts only when no row exists, ReleaseLease deletes only the caller's
 * row, and RemoveExpiredLeases clears stale rows. Recover moves interrupted jobs and shift
 * transitions back to Pending or to NeedsReview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Has no fields, and each method opens its own connection, so calls share state only through
    /// the database tables.
    /// </summary>
    public sealed class PrroExecutionReadinessRepository
    {
        /// <summary>
        /// Uses IF NOT EXISTS for every table and index, so repeat calls change nothing. The CHECK
        /// constraints set the legal values that the other methods write. The partial unique index
        /// allows at most one job per profile and operation in Pending, Preparing, Sending or
        /// NeedsReview. A second enqueue of the same pair fails until the first job reaches Done,
        /// Error or Cancelled.
        /// </summary>
        public void EnsureSchema()
        {
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_execution_settings(
 store_id INTEGER PRIMARY KEY,
 cashier_preflight_mode TEXT NOT NULL DEFAULT 'Observe',
 simulator_enabled INTEGER NOT NULL DEFAULT 0,
 lease_seconds INTEGER NOT NULL DEFAULT 90,
 updated_at TEXT NOT NULL,
 CHECK(cashier_preflight_mode IN ('Observe','Block')),
 CHECK(simulator_enabled IN (0,1)),
 CHECK(lease_seconds BETWEEN 15 AND 600)
);
CREATE TABLE IF NOT EXISTS prro_native_shift_state(
 fiscal_profile_id INTEGER PRIMARY KEY,
 store_id INTEGER NOT NULL,
 status TEXT NOT NULL DEFAULT 'Closed',
 shift_token TEXT NULL,
 opened_at TEXT NULL,
 last_x_report_at TEXT NULL,
 closed_at TEXT NULL,
 last_error TEXT NULL,
 updated_at TEXT NOT NULL,
 CHECK(status IN ('Closed','Opening','Open','Closing','NeedsReview'))
);
CREATE INDEX IF NOT EXISTS ix_prro_native_shift_store ON prro_native_shift_state(store_id,status,fiscal_profile_id);
CREATE TABLE IF NOT EXISTS prro_native_service_jobs(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 operation_type TEXT NOT NULL,
 idempotency_key TEXT NOT NULL UNIQUE,
 status TEXT NOT NULL DEFAULT 'Pending',
 simulator_only INTEGER NOT NULL DEFAULT 1,
 last_error TEXT NULL,
 last_transition_note TEXT NULL,
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 preparing_at TEXT NULL,
 send_started_at TEXT NULL,
 completed_at TEXT NULL,
 CHECK(operation_type IN ('OpenShift','XReport','ZReport')),
 CHECK(status IN ('Pending','Preparing','Sending','Done','Error','NeedsReview','Cancelled')),
 CHECK(simulator_only IN (0,1))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_service_active
ON prro_native_service_jobs(fiscal_profile_id,operation_type)
WHERE status IN ('Pending','Preparing','Sending','NeedsReview');
CREATE INDEX IF NOT EXISTS ix_prro_native_service_queue
ON prro_native_service_jobs(store_id,status,fiscal_profile_id,id);
CREATE TABLE IF NOT EXISTS prro_native_profile_leases(
 fiscal_profile_id INTEGER PRIMARY KEY,
 owner_token TEXT NOT NULL,
 acquired_at TEXT NOT NULL,
 expires_at TEXT NOT NULL
);
";
                // One ExecuteNonQuery runs the whole batch of CREATE statements.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the store's settings and creates a default row (Observe, simulator off, 90
        /// seconds) if none exists. The insert and the read share one transaction, so the read sees
        /// the row the insert just made.
        /// </summary>
        public PrroNativeExecutionSettings GetSettings(long storeId)
        {
            // Rejects zero or negative ids before any database work.
            if (storeId <= 0L) throw new ArgumentOutOfRangeException("storeId");
            EnsureSchema();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand ins = conn.CreateCommand())
                {
                    ins.Transaction = tx;
                    // INSERT OR IGNORE leaves an existing row as it is, so saved settings are
                    // never reset to the defaults here.
                    ins.CommandText = "INSERT OR IGNORE INTO prro_native_execution_settings(store_id,cashier_preflight_mode,simulator_enabled,lease_seconds,updated_at)\r\nVALUES(@store,'Observe',0,90,@now);";
                    ins.Parameters.AddWithValue("@store", storeId);
                    ins.Parameters.AddWithValue("@now", now);
                    ins.ExecuteNonQuery();
                }
                PrroNativeExecutionSettings result;
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT store_id,cashier_preflight_mode,simulator_enabled,lease_seconds,updated_at FROM prro_native_execution_settings WHERE store_id=@store;";
                    cmd.Parameters.AddWithValue("@store", storeId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        // Reached only if the row is still missing after the insert in the same
                        // transaction.
                        if (!r.Read()) throw new InvalidOperationException("Native PRRO execution settings not found.");
                        // An updated_at that cannot be parsed becomes DateTime.MinValue through
                        // Parse and does not throw.
                        result = new PrroNativeExecutionSettings
                        {
                            StoreId = r.GetInt64(0), CashierPreflightMode = r.GetString(1), SimulatorEnabled = r.GetInt64(2) != 0L,
                            LeaseSeconds = Convert.ToInt32(r.GetInt64(3), CultureInfo.InvariantCulture), UpdatedAt = Parse(r.GetString(4))
                        };
                    }
                }
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// Creates or fully replaces the store's settings row. Validation and clamping run before
        /// EnsureSchema and before any connection opens.
        /// </summary>
        public void SaveSettings(PrroNativeExecutionSettings settings)
        {
            if (settings == null || settings.StoreId <= 0L) throw new ArgumentException("Invalid execution settings.");
            // The stored mode comes only from BlocksCashier: true gives Block, false gives
            // Observe. These are the only two values the CHECK allows.
            string mode = settings.BlocksCashier ? "Block" : "Observe";
            // Clamps the value to the 15..600 range of the CHECK so the upsert is never rejected.
            // For example, 5 becomes 15, 900 becomes 600 and 120 stays 120.
            int lease = Math.Max(15, Math.Min(600, settings.LeaseSeconds));
            EnsureSchema();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // On conflict every column except store_id is replaced with the new values.
                cmd.CommandText = "INSERT INTO prro_native_execution_settings(store_id,cashier_preflight_mode,simulator_enabled,lease_seconds,updated_at)\r\nVALUES(@store,@mode,@sim,@lease,@now)\r\nON CONFLICT(store_id) DO UPDATE SET cashier_preflight_mode=excluded.cashier_preflight_mode,simulator_enabled=excluded.simulator_enabled,lease_seconds=excluded.lease_seconds,updated_at=excluded.updated_at;";
                cmd.Parameters.AddWithValue("@store", settings.StoreId);
                cmd.Parameters.AddWithValue("@mode", mode);
                cmd.Parameters.AddWithValue("@sim", (settings.SimulatorEnabled != false) ? 1 : 0);
                cmd.Parameters.AddWithValue("@lease", lease);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists the store's enabled NorvaFenPRRO profiles whose legal entity is active. Default
        /// profiles come first, then the rest by name and id.
        /// </summary>
        public List<PrroNativeProfileExecutionRow> GetProfiles(long storeId)
        {
            EnsureSchema();
            // Expired leases are deleted first, so the join does not report stale owners.
            // LeaseBusy below still checks expiry against the clock.
            RemoveExpiredLeases();
            List<PrroNativeProfileExecutionRow> result = new List<PrroNativeProfileExecutionRow>();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // A profile with no shift row reads as Closed, and its UpdatedAt falls back to the
                // profile's updated_at. Pending counts only fiscal jobs that have a Frozen payload
                // snapshot with a non-empty hash. The other statuses are counted plainly. COALESCE
                // turns the NULL SUM of a profile with no jobs into 0.
                cmd.CommandText = @"
SELECT fp.id,fp.name,COALESCE(fp.fiscal_number,''),fp.legal_entity_id,le.name,
       COALESCE(ss.status,'Closed'),COALESCE(ss.shift_token,''),ss.opened_at,ss.last_x_report_at,ss.closed_at,COALESCE(ss.last_error,''),COALESCE(ss.updated_at,fp.updated_at),
       COALESCE((SELECT SUM(CASE WHEN j.status='Pending' AND EXISTS (SELECT 1 FROM prro_fiscal_payload_snapshots ps WHERE ps.fiscal_job_id=j.id AND ps.status='Frozen' AND COALESCE(ps.canonical_sha256,'')<>'') THEN 1 ELSE 0 END) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id),0),
       COALESCE((SELECT SUM(CASE WHEN j.status='Preparing' THEN 1 ELSE 0 END) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id),0),
       COALESCE((SELECT SUM(CASE WHEN j.status='Sending' THEN 1 ELSE 0 END) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id),0),
       COALESCE((SELECT SUM(CASE WHEN j.status='Done' THEN 1 ELSE 0 END) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id),0),
       COALESCE((SELECT SUM(CASE WHEN j.status='Error' THEN 1 ELSE 0 END) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id),0),
       COALESCE((SELECT SUM(CASE WHEN j.status='NeedsReview' THEN 1 ELSE 0 END) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id),0),
       COALESCE((SELECT SUM(CASE WHEN j.status='Cancelled' THEN 1 ELSE 0 END) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id),0),
       COALESCE(l.owner_token,''),l.expires_at
FROM fiscal_profiles fp
JOIN legal_entities le ON le.id=fp.legal_entity_id
LEFT JOIN prro_native_shift_state ss ON ss.fiscal_profile_id=fp.id
LEFT JOIN prro_native_profile_leases l ON l.fiscal_profile_id=fp.id
WHERE fp.store_id=@store AND fp.provider_type='NorvaFenPRRO' AND fp.is_enabled=1 AND le.is_active=1
ORDER BY fp.is_default DESC,fp.name,fp.id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        PrroNativeProfileExecutionRow row = new PrroNativeProfileExecutionRow
                        {
                            Shift = new PrroNativeShiftState
                            {
                                StoreId = storeId, FiscalProfileId = r.GetInt64(0), FiscalProfileName = r.GetString(1), FiscalNumber = r.GetString(2),
                                LegalEntityId = r.GetInt64(3), LegalEntityName = r.GetString(4), Status = r.GetString(5), ShiftToken = r.GetString(6), OpenedAt = ReadDate(r, 7), LastXReportAt = ReadDate(r, 8), ClosedAt = ReadDate(r, 9), LastError = r.GetString(10), UpdatedAt = Parse(r.GetString(11))
                            },
                            Fiscal = new PrroNativeFiscalQueueCounts { Pending=Convert.ToInt32(r.GetInt64(12)), Preparing=Convert.ToInt32(r.GetInt64(13)), Sending=Convert.ToInt32(r.GetInt64(14)), Done=Convert.ToInt32(r.GetInt64(15)), Error=Convert.ToInt32(r.GetInt64(16)), NeedsReview=Convert.ToInt32(r.GetInt64(17)), Cancelled=Convert.ToInt32(r.GetInt64(18)) },
                            LeaseOwner = r.GetString(19), LeaseExpiresAt = ReadDate(r,20)
                        };
                        // Busy needs a non-blank owner and an expiry still in the future. A lease
                        // that expired 10 seconds ago, or one stored with an empty owner, reads as
                        // not busy.
                        row.LeaseBusy = !string.IsNullOrWhiteSpace(row.LeaseOwner) && row.LeaseExpiresAt.HasValue && row.LeaseExpiresAt.Value > DateTime.UtcNow;
                        result.Add(row);
                    }
                }
            }
            // Runs after the reader is closed and issues one extra query per profile, so 5
            // profiles mean 5 more queries.
            foreach (PrroNativeProfileExecutionRow row in result) row.ServiceJob = GetActiveServiceJob(row.FiscalProfileId);
            return result;
        }

        /// <summary>
        /// Builds the full profile list and picks one shift from it. Returns null when the profile
        /// is not in this store's list: disabled, another provider, inactive legal entity or
        /// another store.
        /// </summary>
        public PrroNativeShiftState GetShift(long storeId, long fiscalProfileId)
        {
            foreach (PrroNativeProfileExecutionRow row in GetProfiles(storeId))
                if (row.FiscalProfileId == fiscalProfileId) return row.Shift;
            return null;
        }

        /// <summary>
        /// Returns the newest job by id in Pending, Preparing, Sending, NeedsReview or Error, or
        /// null. Error is included here although the unique index does not cover it, so a failed
        /// job stays visible until a newer job exists. Done and Cancelled jobs are never returned.
        /// </summary>
        public PrroNativeServiceJobRecord GetActiveServiceJob(long fiscalProfileId)
        {
            EnsureSchema();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT id,store_id,fiscal_profile_id,operation_type,idempotency_key,status,simulator_only,COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_native_service_jobs
WHERE fiscal_profile_id=@profile AND status IN ('Pending','Preparing','Sending','NeedsReview','Error') ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@profile", fiscalProfileId);
                using (SqliteDataReader r = cmd.ExecuteReader()) return r.Read() ? ReadServiceJob(r) : null;
            }
        }

        public long EnqueueServiceJob(long storeId, long fiscalProfileId, string operationType, bool simulatorOnly)
        {
            // Only the three operation names allowed by the table's CHECK pass. Any other string
            // throws before the schema or the database is touched.
            if (operationType != "OpenShift" && operationType != "XReport" && operationType != "ZReport") throw new InvalidOperationException("Unknown native PRRO service operation.");
            EnsureSchema();
            string now = DateTime.UtcNow.ToString("o");
            // The fresh GUID makes each key different. The UNIQUE idempotency_key column therefore
            // does not block a repeat request, but the partial active-job index does.
            string key = "prro-service:" + operationType + ":" + fiscalProfileId.ToString() + ":" + Guid.NewGuid().ToString("N");
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            {
                using (SqliteCommand find = conn.CreateCommand())
                {
                    find.Transaction = tx;
                    // The count must be exactly 1: the profile must exist, belong to this store,
                    // be a NorvaFenPRRO profile and be enabled. The legal entity's active flag is
                    // not checked here, unlike in GetProfiles.
                    find.CommandText = "SELECT COUNT(*) FROM fiscal_profiles WHERE id=@profile AND store_id=@store AND provider_type='NorvaFenPRRO' AND is_enabled=1;";
                    find.Parameters.AddWithValue("@profile", fiscalProfileId); find.Parameters.AddWithValue("@store", storeId);
                    if (Convert.ToInt64(find.ExecuteScalar(), CultureInfo.InvariantCulture) != 1L)
                        throw new InvalidOperationException("Native PRRO profile is not operational in this store.");
                }
                long id;
                using (SqliteCommand ins = conn.CreateCommand())
                {
                    ins.Transaction = tx;
                    // Inserts a Pending job and reads its new id through last_insert_rowid in the
                    // same command. If the active-job index rejects the insert, the exception
                    // propagates and the transaction is never committed.
                    ins.CommandText = "INSERT INTO prro_native_service_jobs(store_id,fiscal_profile_id,operation_type,idempotency_key,status,simulator_only,last_transition_note,created_at,updated_at)\r\nVALUES(@store,@profile,@operation,@key,'Pending',@sim,'Prepared locally; no transport handoff',@now,@now); SELECT last_insert_rowid();";
                    ins.Parameters.AddWithValue("@store", storeId); ins.Parameters.AddWithValue("@profile", fiscalProfileId); ins.Parameters.AddWithValue("@operation", operationType); ins.Parameters.AddWithValue("@key", key); ins.Parameters.AddWithValue("@sim", (simulatorOnly != false) ? 1 : 0); ins.Parameters.AddWithValue("@now", now);
                    id = Convert.ToInt64(ins.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Upserts a profile's shift row. The status string is not checked in C#: any value outside
        /// the CHECK list makes the statement fail.
        /// </summary>
        public void SetShiftState(long storeId, long fiscalProfileId, string status, string shiftToken, string error)
        {
            EnsureSchema();
            DateTime now = DateTime.UtcNow;
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Upsert rules. opened_at is set by the first Open after a close (or ever) and is
                // then kept through later Open calls. closed_at is set when the status is Closed
                // and cleared when the status is Open.
                // last_x_report_at is never changed here, because @x is always null. last_error is
                // always overwritten, so a blank error clears it.
                cmd.CommandText = @"INSERT INTO prro_native_shift_state(fiscal_profile_id,store_id,status,shift_token,opened_at,last_x_report_at,closed_at,last_error,updated_at)
VALUES(@profile,@store,@status,@token,@opened,@x,@closed,@error,@now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,status=excluded.status,shift_token=excluded.shift_token,
 opened_at=CASE WHEN excluded.status='Open' AND (prro_native_shift_state.opened_at IS NULL OR (prro_native_shift_state.closed_at IS NOT NULL AND prro_native_shift_state.closed_at>=prro_native_shift_state.opened_at)) THEN excluded.opened_at ELSE prro_native_shift_state.opened_at END,
 last_x_report_at=CASE WHEN excluded.last_x_report_at IS NOT NULL THEN excluded.last_x_report_at ELSE prro_native_shift_state.last_x_report_at END,
 closed_at=CASE WHEN excluded.status='Closed' THEN excluded.closed_at WHEN excluded.status='Open' THEN NULL ELSE prro_native_shift_state.closed_at END,
 last_error=excluded.last_error,updated_at=excluded.updated_at;";
                cmd.Parameters.AddWithValue("@profile", fiscalProfileId); cmd.Parameters.AddWithValue("@store", storeId); cmd.Parameters.AddWithValue("@status", status);
                // A blank token is stored as NULL. Because the upsert always overwrites
                // shift_token, passing a blank token clears a stored one.
                cmd.Parameters.AddWithValue("@token", (!string.IsNullOrWhiteSpace(shiftToken)) ? ((object)shiftToken) : DBNull.Value);
                // Worked case: a shift opened at 09:00 is closed at 17:00. An Open at 08:00 the
                // next day finds closed_at >= opened_at and takes the new time. A second Open at
                // 10:00 finds closed_at already NULL, cleared by the earlier Open, so 08:00 is
                // kept. The times are compared as round-trip strings.
                cmd.Parameters.AddWithValue("@opened", (status == "Open") ? ((object)now.ToString("o")) : DBNull.Value);
                cmd.Parameters.AddWithValue("@x", DBNull.Value);
                // Only a Closed status carries a closing time. Other non-Open statuses keep the
                // stored closed_at through the upsert.
                cmd.Parameters.AddWithValue("@closed", (status == "Closed") ? ((object)now.ToString("o")) : DBNull.Value);
                cmd.Parameters.AddWithValue("@error", (!string.IsNullOrWhiteSpace(error)) ? ((object)error) : DBNull.Value);
                cmd.Parameters.AddWithValue("@now", now.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes last_x_report_at, the only place in this class that sets it. It changes nothing,
        /// and raises no error, when the profile has no shift row or its status is not Open.
        /// </summary>
        public void MarkXReport(long fiscalProfileId)
        {
            EnsureSchema();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE prro_native_shift_state SET last_x_report_at=@now,updated_at=@now WHERE fiscal_profile_id=@profile AND status='Open';";
                cmd.Parameters.AddWithValue("@profile", fiscalProfileId);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Expired rows are removed first, so a lapsed lease held by another owner can be taken.
        /// INSERT OR IGNORE affects 1 row only when no lease row exists. An unexpired lease, even
        /// the caller's own, gives 0 and false, so a lease cannot be renewed this way. A ttl of 90
        /// seconds at 12:00:00 gives an expiry of 12:01:30.
        /// </summary>
        public bool TryAcquireLease(long fiscalProfileId, string ownerToken, TimeSpan ttl)
        {
            EnsureSchema();
            RemoveExpiredLeases();
            DateTime now = DateTime.UtcNow;
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT OR IGNORE INTO prro_native_profile_leases(fiscal_profile_id,owner_token,acquired_at,expires_at) VALUES(@profile,@owner,@now,@expires);";
                // A null owner is stored as an empty string, which GetProfiles then reports as not
                // busy.
                cmd.Parameters.AddWithValue("@profile", fiscalProfileId); cmd.Parameters.AddWithValue("@owner", ownerToken ?? string.Empty); cmd.Parameters.AddWithValue("@now", now.ToString("o")); cmd.Parameters.AddWithValue("@expires", now.Add(ttl).ToString("o"));
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Deletes the lease only when the owner token matches. With a wrong token it does nothing
        /// and raises no error. A null owner is mapped to an empty string, the same mapping
        /// TryAcquireLease uses.
        /// </summary>
        public void ReleaseLease(long fiscalProfileId, string ownerToken)
        {
            EnsureSchema();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM prro_native_profile_leases WHERE fiscal_profile_id=@profile AND owner_token=@owner;";
                cmd.Parameters.AddWithValue("@profile", fiscalProfileId); cmd.Parameters.AddWithValue("@owner", ownerToken ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns how many rows were deleted. An expiry equal to the current time already counts
        /// as expired because of &lt;=. The check compares the stored round-trip strings.
        /// </summary>
        public int RemoveExpiredLeases()
        {
            EnsureSchema();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM prro_native_profile_leases WHERE expires_at<=@now;";
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes expired leases outside the transaction, then runs three status rewrites in one
        /// transaction and reports each count. Unexpired leases are left in place.
        /// </summary>
        public PrroNativeRecoveryResult Recover()
        {
            EnsureSchema();
            PrroNativeRecoveryResult result = new PrroNativeRecoveryResult { ExpiredLeasesRemoved = RemoveExpiredLeases() };
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(conn))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Preparing jobs go back to Pending with preparing_at cleared.
                    cmd.CommandText = "UPDATE prro_native_service_jobs SET status='Pending',preparing_at=NULL,updated_at=@now,last_transition_note='Startup recovery: Preparing -> Pending' WHERE status='Preparing';";
                    cmd.Parameters.AddWithValue("@now", now);
                    result.ServicePreparingReturnedToPending = cmd.ExecuteNonQuery();
                }
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Sending jobs are moved to NeedsReview, not back to Pending. A NeedsReview
                    // job still holds the active-job index, so no new job for the same profile and
                    // operation can be enqueued until it is resolved.
                    cmd.CommandText = "UPDATE prro_native_service_jobs SET status='NeedsReview',updated_at=@now,last_error='Startup recovery: interrupted after transport handoff',last_transition_note='Sending -> NeedsReview' WHERE status='Sending';";
                    cmd.Parameters.AddWithValue("@now", now);
                    result.ServiceSendingMovedToNeedsReview = cmd.ExecuteNonQuery();
                }
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // A shift left in Opening or Closing becomes NeedsReview. Its token and
                    // timestamps are kept.
                    cmd.CommandText = "UPDATE prro_native_shift_state SET status='NeedsReview',last_error='Startup recovery: interrupted shift transition',updated_at=@now WHERE status IN ('Opening','Closing');";
                    cmd.Parameters.AddWithValue("@now", now);
                    result.ShiftTransitionsMovedToNeedsReview = cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            return result;
        }

        /// <summary>
        /// Returns the distinct fiscal profile ids of the saga's Fiscal-kind jobs in ascending
        /// order. The list is empty when the saga has no such jobs.
        /// </summary>
        public List<long> GetSagaFiscalProfileIds(long sagaId)
        {
            EnsureSchema(); List<long> list=new List<long>();
            using (SqliteConnection conn = Database.OpenConnection())
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT DISTINCT j.fiscal_profile_id
FROM prro_payment_fiscal_saga_jobs l
JOIN prro_fiscal_jobs j ON j.id=l.job_id
WHERE l.saga_id=@saga AND l.job_kind='Fiscal' ORDER BY j.fiscal_profile_id;";
                cmd.Parameters.AddWithValue("@saga", sagaId);
                using (SqliteDataReader r = cmd.ExecuteReader()) while (r.Read()) list.Add(r.GetInt64(0));
            }
            return list;
        }

        /// <summary>
        /// The ordinals follow the SELECT in GetActiveServiceJob. last_error and
        /// last_transition_note arrive through COALESCE as empty strings, so GetString never meets
        /// NULL there.
        /// </summary>
        private static PrroNativeServiceJobRecord ReadServiceJob(SqliteDataReader reader)
        {
            return new PrroNativeServiceJobRecord
            {
                Id = reader.GetInt64(0),StoreId = reader.GetInt64(1),FiscalProfileId = reader.GetInt64(2),OperationType = reader.GetString(3),IdempotencyKey = reader.GetString(4),
                Status = reader.GetString(5),SimulatorOnly = reader.GetInt64(6) != 0L,LastError = reader.GetString(7),LastTransitionNote = reader.GetString(8),
                CreatedAt = Parse(reader.GetString(9)),UpdatedAt = Parse(reader.GetString(10)),PreparingAt = ReadDate(reader, 11),SendStartedAt = ReadDate(reader, 12),CompletedAt = ReadDate(reader, 13)
            };
        }

        /// <summary>
        /// A NULL column gives null. Any other value goes through Parse, so unreadable text becomes
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime? ReadDate(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? (DateTime?)null : Parse(reader.GetString(ordinal));
        }

        /// <summary>
        /// RoundtripKind keeps the UTC kind of the "o" strings written by this class. Text that
        /// cannot be parsed gives DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime Parse(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result : DateTime.MinValue;
        }

    }
}
