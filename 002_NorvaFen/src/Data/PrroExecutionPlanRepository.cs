/*
 * Keeps one execution plan per fiscal job in SQLite, together with a log of every change made to a
 * plan. EnsureSchema creates the tables, and each public method calls it first, so the tables
 * always exist before a query runs. GetRows builds one projection row per open job by joining the
 * job with its payload snapshot, envelope, chain, shift, activation and saved plan. SaveProjection
 * takes such a row back and upserts the plan. Inside the same write transaction it also logs an
 * event when the state, hash, reason or fingerprint changed, and GetRecentEvents reads that log
 * newest first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Has no fields; each method opens and disposes its own connection, so no state carries over
    /// between calls.
    /// </summary>
    public sealed class PrroExecutionPlanRepository
    {
        /// <summary>
        /// Creates the activation repository's schema first, then this file's two tables and their
        /// indexes. IF NOT EXISTS means repeated calls change nothing once the tables exist.
        /// </summary>
        public void EnsureSchema()
        {
            new PrroProtocolActivationRepository().EnsureSchema();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // The plan table is keyed by fiscal_job_id, so a job has at most one plan. The
                // CHECK rejects any state outside the four listed, so saving another State makes
                // the insert throw before Commit is reached. The event table has no uniqueness
                // constraint, so each logged change adds a row.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_execution_plans(
 fiscal_job_id INTEGER PRIMARY KEY,
 store_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 state TEXT NOT NULL DEFAULT 'Blocked',
 plan_sha256 TEXT NOT NULL,
 contract_fingerprint TEXT NOT NULL,
 payload_snapshot_id INTEGER NULL,
 payload_sha256 TEXT NULL,
 check_local_number INTEGER NULL,
 previous_xml_sha256 TEXT NULL,
 block_reason TEXT NULL,
 updated_at TEXT NOT NULL,
 CHECK(state IN ('Blocked','DryRunReady','ExecutionReady','NeedsReview'))
);
CREATE INDEX IF NOT EXISTS ix_prro_native_execution_plans_store ON prro_native_execution_plans(store_id,state,fiscal_profile_id,fiscal_job_id);
CREATE TABLE IF NOT EXISTS prro_native_execution_plan_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 previous_state TEXT NULL,
 new_state TEXT NOT NULL,
 previous_plan_sha256 TEXT NULL,
 new_plan_sha256 TEXT NOT NULL,
 contract_fingerprint TEXT NOT NULL,
 details TEXT NULL,
 created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_execution_plan_events_job ON prro_native_execution_plan_events(fiscal_job_id,id);
";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Returns the rows in job creation order, or an empty list when the store has no open
        /// NorvaFenPRRO jobs. Most text columns are wrapped in COALESCE so GetString never meets
        /// NULL; only the nullable ids, numbers and dates are read with null checks.
        /// </summary>
        public List<PrroExecutionPlanRow> GetRows(long storeId)
        {
            EnsureSchema();
            var rows = new List<PrroExecutionPlanRow>();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // One row per unfinished job of this store sent through NorvaFenPRRO; Done and
                // Cancelled jobs are excluded. Missing related data is reported through fallbacks:
                // an envelope shows as 'Draft', chain trust as 'Unknown', the shift as 'Closed',
                // and both activation and plan as 'Blocked', so a job with no prior records looks
                // blocked rather than ready. The chain, shift and activation joins are per fiscal
                // profile, so every job of the same profile sees the same values. If any
                // left-joined table holds more than one row for a job or profile, that job appears
                // more than once.
                cmd.CommandText = @"
SELECT j.id,j.fiscal_profile_id,fp.name,le.name,COALESCE(j.fiscal_number,''),j.operation_type,COALESCE(sl.sale_id,rl.return_id),j.status,j.idempotency_key,
       COALESCE(j.external_request_id,''),j.send_started_at,
       ps.id,COALESCE(ps.status,''),COALESCE(ps.canonical_sha256,''),COALESCE(ps.protocol_revision,''),COALESCE(ps.xml_schema_status,''),
       COALESCE(e.state,'Draft'),e.check_local_number,COALESCE(e.payload_sha256,''),COALESCE(e.previous_xml_sha256,''),
       COALESCE(ch.trust_state,'Unknown'),COALESCE(ch.previous_xml_sha256,''),COALESCE(sh.status,'Closed'),COALESCE(a.state,'Blocked'),
       COALESCE(p.state,'Blocked'),COALESCE(p.block_reason,''),COALESCE(p.contract_fingerprint,''),COALESCE(p.plan_sha256,''),COALESCE(p.updated_at,j.updated_at)
FROM prro_fiscal_jobs j
JOIN fiscal_profiles fp ON fp.id=j.fiscal_profile_id
JOIN legal_entities le ON le.id=j.legal_entity_id
LEFT JOIN fiscal_sale_legs sl ON sl.id=j.sale_leg_id
LEFT JOIN fiscal_return_legs rl ON rl.id=j.return_leg_id
LEFT JOIN prro_fiscal_payload_snapshots ps ON ps.fiscal_job_id=j.id
LEFT JOIN prro_native_check_envelopes e ON e.fiscal_job_id=j.id
LEFT JOIN prro_native_chain_state ch ON ch.fiscal_profile_id=j.fiscal_profile_id
LEFT JOIN prro_native_shift_state sh ON sh.fiscal_profile_id=j.fiscal_profile_id
LEFT JOIN prro_native_activation_state a ON a.fiscal_profile_id=j.fiscal_profile_id
LEFT JOIN prro_native_execution_plans p ON p.fiscal_job_id=j.id
WHERE fp.store_id=@store AND j.provider_type='NorvaFenPRRO' AND j.status NOT IN ('Done','Cancelled')
ORDER BY j.created_at,j.id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                // The reader indices must follow the SELECT column order exactly, so adding a
                // column shifts every later index. SourceDocumentId is the sale id, or the return
                // id when there is no sale leg. UpdatedAt uses the job's own updated_at when no
                // plan exists yet, and becomes DateTime.MinValue if the text does not parse.
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        rows.Add(new PrroExecutionPlanRow
                        {
                            StoreId = storeId,
                            FiscalJobId = r.GetInt64(0),
                            FiscalProfileId = r.GetInt64(1),
                            FiscalProfileName = r.GetString(2),
                            LegalEntityName = r.GetString(3),
                            FiscalNumber = r.GetString(4),
                            OperationType = r.GetString(5),
                            SourceDocumentId = r.IsDBNull(6) ? (long?)null : r.GetInt64(6),
                            JobStatus = r.GetString(7),
                            IdempotencyKey = r.GetString(8),
                            ExternalRequestId = r.GetString(9),
                            SendStartedAt = ReadDate(r, 10),
                            PayloadSnapshotId = r.IsDBNull(11) ? (long?)null : r.GetInt64(11),
                            PayloadStatus = r.GetString(12),
                            PayloadSha256 = r.GetString(13),
                            PayloadProtocolRevision = r.GetString(14),
                            XmlSchemaStatus = r.GetString(15),
                            EnvelopeState = r.GetString(16),
                            CheckLocalNumber = ReadInt(r, 17),
                            EnvelopePayloadSha256 = r.GetString(18),
                            EnvelopePreviousXmlSha256 = r.GetString(19),
                            ChainTrustState = r.GetString(20),
                            CurrentPreviousXmlSha256 = r.GetString(21),
                            ShiftStatus = r.GetString(22),
                            ActivationState = r.GetString(23),
                            State = r.GetString(24),
                            BlockReason = r.GetString(25),
                            ContractFingerprint = r.GetString(26),
                            PlanSha256 = r.GetString(27),
                            UpdatedAt = ReadDate(r, 28) ?? DateTime.MinValue
                        });
            }
            return rows;
        }
        /// <summary>
        /// contractFingerprint is passed separately rather than taken from the row. After a
        /// successful commit it is copied into row.ContractFingerprint, so the caller's row matches
        /// what was stored.
        /// </summary>
        public void SaveProjection(PrroExecutionPlanRow row, string contractFingerprint)
        {
            if (row == null) throw new ArgumentNullException("row");
            EnsureSchema();
            // A single timestamp is used for both the plan and the event, so the two records
            // written by one save carry the same time.
            string now = DateTime.UtcNow.ToString("o");
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // These stay null when the job has no plan yet; a null oldState later forces an
                // event to be logged.
                string oldState = null, oldHash = null, oldReason = null, oldFingerprint = null;
                using (var read = c.CreateCommand())
                {
                    read.Transaction = tx;
                    // The old values are read inside the write transaction, before the upsert
                    // overwrites them, so the comparison sees the previous plan. block_reason is
                    // coalesced to an empty string so that a stored NULL compares equal to a null
                    // BlockReason.
                    read.CommandText = "SELECT state,plan_sha256,COALESCE(block_reason,''),contract_fingerprint FROM prro_native_execution_plans WHERE fiscal_job_id=@job;";
                    read.Parameters.AddWithValue("@job", row.FiscalJobId);
                    using (var r = read.ExecuteReader())
                        if (r.Read()) { oldState = r.GetString(0); oldHash = r.GetString(1); oldReason = r.GetString(2); oldFingerprint = r.GetString(3); }
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // On conflict every column except fiscal_job_id is replaced, so the plan
                    // always reflects the latest projection in full. Blank hashes and reasons, and
                    // missing ids, are stored as NULL.
                    cmd.CommandText = @"INSERT INTO prro_native_execution_plans(fiscal_job_id,store_id,fiscal_profile_id,state,plan_sha256,contract_fingerprint,payload_snapshot_id,payload_sha256,check_local_number,previous_xml_sha256,block_reason,updated_at)
VALUES(@job,@store,@profile,@state,@plan,@contract,@snapshot,@payload,@local,@previous,@reason,@now)
ON CONFLICT(fiscal_job_id) DO UPDATE SET store_id=excluded.store_id,fiscal_profile_id=excluded.fiscal_profile_id,state=excluded.state,plan_sha256=excluded.plan_sha256,contract_fingerprint=excluded.contract_fingerprint,payload_snapshot_id=excluded.payload_snapshot_id,payload_sha256=excluded.payload_sha256,check_local_number=excluded.check_local_number,previous_xml_sha256=excluded.previous_xml_sha256,block_reason=excluded.block_reason,updated_at=excluded.updated_at;";
                    cmd.Parameters.AddWithValue("@job", row.FiscalJobId);
                    cmd.Parameters.AddWithValue("@store", row.StoreId);
                    cmd.Parameters.AddWithValue("@profile", row.FiscalProfileId);
                    // A null State is stored as 'Blocked', which matches the GetRows fallback for
                    // a job without a plan.
                    cmd.Parameters.AddWithValue("@state", row.State ?? "Blocked");
                    cmd.Parameters.AddWithValue("@plan", row.PlanSha256 ?? string.Empty);
                    cmd.Parameters.AddWithValue("@contract", contractFingerprint ?? string.Empty);
                    cmd.Parameters.AddWithValue("@snapshot", row.PayloadSnapshotId.HasValue ? row.PayloadSnapshotId.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@payload", string.IsNullOrWhiteSpace(row.PayloadSha256) ? (object)DBNull.Value : row.PayloadSha256);
                    cmd.Parameters.AddWithValue("@local", row.CheckLocalNumber.HasValue ? row.CheckLocalNumber.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@previous", string.IsNullOrWhiteSpace(row.EnvelopePreviousXmlSha256) ? (object)DBNull.Value : row.EnvelopePreviousXmlSha256);
                    cmd.Parameters.AddWithValue("@reason", string.IsNullOrWhiteSpace(row.BlockReason) ? (object)DBNull.Value : row.BlockReason);
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.ExecuteNonQuery();
                }
                // An event is logged for a first save, or when state, plan hash, reason or
                // fingerprint differs. Example: the stored plan is Blocked with reason "x". Saving
                // the same state, hash and fingerprint with reason "x" logs nothing; saving with
                // BlockReason null compares "x" to "" and logs an event.
                if (oldState == null || !string.Equals(oldState, row.State, StringComparison.Ordinal) || !string.Equals(oldHash, row.PlanSha256, StringComparison.Ordinal) || !string.Equals(oldReason, row.BlockReason ?? string.Empty, StringComparison.Ordinal) || !string.Equals(oldFingerprint, contractFingerprint, StringComparison.Ordinal))
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO prro_native_execution_plan_events(store_id,fiscal_job_id,fiscal_profile_id,previous_state,new_state,previous_plan_sha256,new_plan_sha256,contract_fingerprint,details,created_at)
VALUES(@store,@job,@profile,@oldState,@newState,@oldHash,@newHash,@contract,@details,@now);";
                        cmd.Parameters.AddWithValue("@store", row.StoreId);
                        cmd.Parameters.AddWithValue("@job", row.FiscalJobId);
                        cmd.Parameters.AddWithValue("@profile", row.FiscalProfileId);
                        // previous_state and previous_plan_sha256 stay NULL on the first event for
                        // a job; GetRecentEvents shows them as empty strings.
                        cmd.Parameters.AddWithValue("@oldState", oldState != null ? oldState : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@newState", row.State ?? "Blocked");
                        cmd.Parameters.AddWithValue("@oldHash", oldHash != null ? oldHash : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@newHash", row.PlanSha256 ?? string.Empty);
                        cmd.Parameters.AddWithValue("@contract", contractFingerprint ?? string.Empty);
                        cmd.Parameters.AddWithValue("@details", string.IsNullOrWhiteSpace(row.BlockReason) ? (object)DBNull.Value : row.BlockReason);
                        cmd.Parameters.AddWithValue("@now", now);
                        cmd.ExecuteNonQuery();
                    }
                // Committing once makes the plan and its event visible together. If any command
                // throws, Commit is not reached.
                tx.Commit();
            }
            row.ContractFingerprint = contractFingerprint ?? string.Empty;
            // This time is taken after the commit, so it can be slightly later than the updated_at
            // text stored in the table.
            row.UpdatedAt = DateTime.UtcNow;
        }
        /// <summary>
        /// Returns up to limit events for the store, newest first by id. A limit below 1 is raised
        /// to 1, so a limit of 0 still returns at most one event.
        /// </summary>
        public List<PrroExecutionPlanEvent> GetRecentEvents(long storeId, int limit = 50)
        {
            EnsureSchema();
            var rows = new List<PrroExecutionPlanEvent>();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,store_id,fiscal_job_id,fiscal_profile_id,COALESCE(previous_state,''),new_state,COALESCE(previous_plan_sha256,''),new_plan_sha256,contract_fingerprint,COALESCE(details,''),created_at FROM prro_native_execution_plan_events WHERE store_id=@store ORDER BY id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@store", storeId);
                cmd.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(new PrroExecutionPlanEvent { Id = r.GetInt64(0), StoreId = r.GetInt64(1), FiscalJobId = r.GetInt64(2), FiscalProfileId = r.GetInt64(3), PreviousState = r.GetString(4), NewState = r.GetString(5), PreviousPlanSha256 = r.GetString(6), NewPlanSha256 = r.GetString(7), ContractFingerprint = r.GetString(8), Details = r.GetString(9), CreatedAt = ReadDate(r, 10) ?? DateTime.MinValue });
            }
            return rows;
        }
        /// <summary>
        /// Returns null both for SQL NULL and for text that does not parse. RoundtripKind keeps the
        /// UTC kind of values written with the "o" format.
        /// </summary>
        private static DateTime? ReadDate(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return null;
            DateTime d; return DateTime.TryParse(r.GetString(i), null, System.Globalization.DateTimeStyles.RoundtripKind, out d) ? d : (DateTime?)null;
        }
        /// <summary>
        /// Convert.ToInt32 throws OverflowException if the stored value is outside the int range.
        /// </summary>
        private static int? ReadInt(SqliteDataReader r, int i) { return r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetInt64(i)); }
    }
}
