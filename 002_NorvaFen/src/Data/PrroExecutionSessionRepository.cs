/*
 * Keeps durable SQLite records of one-shot TEST execution sessions for a fiscal job, plus an
 * append-only event log of their state changes. Arm first checks the candidate and the runtime
 * contract snapshot. Then, in one write transaction, it retires a stale Armed row through
 * ExpireAndInvalidateArmed. It either reuses a matching live session or re-checks durable
 * prerequisites with DemandCurrentExecutionEvidence and inserts a new Armed row. Cancel and
 * Reconcile move an Armed row to a terminal state in the same transactional way. Every state
 * change written here is logged through InsertEvent in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// v0.24 durable arming records for the future one-shot TEST execution.
    ///
    /// This repository does not encrypt key material and does not call ПРРО.
    /// It records exact evidence/plan/contract authorization and reconciles
    /// session state against durable jobs/attempts/operations. Nothing here
    /// reads TESTAPI or PROD credentials and nothing emits live ПРРО/POST.
    /// </summary>
    public sealed class PrroExecutionSessionRepository
    {
        /// <summary>
        /// Creates the evidence repository's schema first, then the session and event tables. Every
        /// statement uses IF NOT EXISTS, so repeated calls change nothing. The partial unique index
        /// on fiscal_job_id WHERE state='Armed' lets a job hold at most one Armed session at a
        /// time, while terminal rows may accumulate. The CHECK restricts state to the six listed
        /// values.
        /// </summary>
        public void EnsureSchema()
        {
            new PrroExecutionEvidenceRepository().EnsureSchema();
            using var conn = Database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_execution_sessions(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 session_nonce TEXT NOT NULL UNIQUE,
 evidence_sha256 TEXT NOT NULL,
 plan_sha256 TEXT NOT NULL,
 contract_fingerprint TEXT NOT NULL,
 state TEXT NOT NULL,
 armed_by_user_id INTEGER NOT NULL,
 armed_at TEXT NOT NULL,
 expires_at TEXT NOT NULL,
 consumed_at TEXT NULL,
 invalidated_at TEXT NULL,
 reason TEXT NULL,
 CHECK(state IN ('Armed','Consumed','Expired','Invalidated','Cancelled','NeedsReview'))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_execution_sessions_active_job ON prro_native_execution_sessions(fiscal_job_id) WHERE state='Armed';
CREATE INDEX IF NOT EXISTS ix_prro_native_execution_sessions_store ON prro_native_execution_sessions(store_id,fiscal_profile_id,fiscal_job_id,id);
CREATE TABLE IF NOT EXISTS prro_native_execution_session_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 session_id INTEGER NULL,
 event_type TEXT NOT NULL,
 details TEXT NULL,
 created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_execution_session_events_store ON prro_native_execution_session_events(store_id,id);
";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the newest Armed session for the job, or null. It does not filter by store or by
        /// time and expires nothing itself. A returned session may therefore already be past
        /// ExpiresAt until Arm or Reconcile runs for that job.
        /// </summary>
        public PrroExecutionSessionRow? GetActive(long fiscalJobId)
        {
            EnsureSchema();
            using var conn = Database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT id,store_id,fiscal_job_id,fiscal_profile_id,session_nonce,evidence_sha256,plan_sha256,contract_fingerprint,state,armed_by_user_id,armed_at,expires_at,consumed_at,invalidated_at,COALESCE(reason,'')
FROM prro_native_execution_sessions WHERE fiscal_job_id=@job AND state='Armed' ORDER BY id DESC LIMIT 1;";
            cmd.Parameters.AddWithValue("@job", fiscalJobId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadSession(r) : null;
        }
        /// <summary>
        /// Returns an Armed session for the candidate. The current one is reused when its evidence,
        /// plan and contract all match case-insensitively and it has not expired; otherwise a new
        /// row is inserted with a fresh nonce. All precondition failures throw before any
        /// connection is opened.
        /// </summary>
        public PrroExecutionSessionRow Arm(PrroExecutionSessionCandidateRow row, long userId, DateTime utcNow, TimeSpan ttl)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            if (userId <= 0) throw new ArgumentOutOfRangeException(nameof(userId));
            if (!row.IsArmable) throw new InvalidOperationException("TEST session не Armable: " + row.BlockReason);
            // TTL must lie in the range (0, 15 minutes]. For example, 15 minutes is accepted, and
            // 15 minutes plus one tick is rejected.
            if (ttl <= TimeSpan.Zero || ttl > TimeSpan.FromMinutes(15)) throw new InvalidOperationException("TEST session TTL має бути більше 0 і не більше 15 хвилин.");
            var snapshot = PrroProtocolContractRegistry.GetSnapshot();
            // The snapshot must report sale/return execution wired, production execution off and
            // the test-only boundary verified. Its fingerprint must also equal the candidate's,
            // ignoring case. A null snapshot fails the same way.
            if (snapshot == null || !snapshot.RemoteSaleReturnExecutionWired || snapshot.ProductionExecutionEnabled || !snapshot.TestOnlyBoundaryVerified || !string.Equals(snapshot.ContractFingerprint, row.ContractFingerprint, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("TEST session arm відхилено: поточний runtime/contract не підтверджує TEST-only execution contract.");
            EnsureSchema();
            // Expiry derives from the caller's clock. For example, utcNow 10:00:00Z with a
            // 5-minute TTL stores 10:05:00Z. Timestamps are written in the round-trip "o" format
            // so that ReadDate parses them back with their kind.
            var expires = utcNow.Add(ttl);
            var nonce = Guid.NewGuid().ToString("N");
            using var conn = Database.OpenConnection();
            // Retiring, reading, re-checking and inserting all share this transaction, so the
            // prerequisite check and the unique index see one consistent view.
            using var tx = Database.BeginWriteTransaction(conn);
            // Must run before ReadActive. After it, any remaining Armed row matches the candidate
            // and is unexpired, so it gets reused. Without this step, a stale Armed row would make
            // the later INSERT violate the one-Armed-per-job index.
            ExpireAndInvalidateArmed(conn, tx, row, utcNow);
            var existing = ReadActive(conn, tx, row.FiscalJobId);
            // Idempotent re-arm: the existing session, nonce included, is returned unchanged and
            // no event is logged. Expiry uses a strict comparison here, consistent with the
            // inclusive expired test in ExpireAndInvalidateArmed.
            if (existing != null && string.Equals(existing.EvidenceSha256, row.EvidenceSha256, StringComparison.OrdinalIgnoreCase) && string.Equals(existing.PlanSha256, row.PlanSha256, StringComparison.OrdinalIgnoreCase) && string.Equals(existing.ContractFingerprint, row.ContractFingerprint, StringComparison.OrdinalIgnoreCase) && existing.ExpiresAt > utcNow)
            { tx.Commit(); return existing; }
            // Runs only when a new row is about to be inserted; a reused session skips this
            // durable re-check.
            DemandCurrentExecutionEvidence(conn, tx, row);
            long id;
            using (var cmd = conn.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = @"INSERT INTO prro_native_execution_sessions(store_id,fiscal_job_id,fiscal_profile_id,session_nonce,evidence_sha256,plan_sha256,contract_fingerprint,state,armed_by_user_id,armed_at,expires_at,reason)
VALUES(@store,@job,@profile,@nonce,@evidence,@plan,@contract,'Armed',@user,@now,@expires,@reason);
SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@store", row.StoreId);cmd.Parameters.AddWithValue("@job", row.FiscalJobId);cmd.Parameters.AddWithValue("@profile", row.FiscalProfileId);cmd.Parameters.AddWithValue("@nonce", nonce);cmd.Parameters.AddWithValue("@evidence", row.EvidenceSha256);cmd.Parameters.AddWithValue("@plan", row.PlanSha256);cmd.Parameters.AddWithValue("@contract", row.ContractFingerprint);cmd.Parameters.AddWithValue("@user", userId);cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));cmd.Parameters.AddWithValue("@expires", expires.ToString("o"));cmd.Parameters.AddWithValue("@reason", "Explicit TEST arm. One-shot; no network call performed by v0.24.");id = Convert.ToInt64(cmd.ExecuteScalar()); }
            // The event details carry only a short prefix of each hash via Short, plus the full
            // expiry timestamp.
            InsertEvent(conn, tx, row.StoreId, row.FiscalJobId, row.FiscalProfileId, id, "Armed", "Evidence " + Short(row.EvidenceSha256) + " · plan " + Short(row.PlanSha256) + " · expires " + expires.ToString("o"), utcNow);
            tx.Commit();
            // Mirrors the inserted values; ConsumedAt and InvalidatedAt stay null for a fresh
            // session.
            return new PrroExecutionSessionRow { Id=id,StoreId=row.StoreId,FiscalJobId=row.FiscalJobId,FiscalProfileId=row.FiscalProfileId,SessionNonce=nonce,EvidenceSha256=row.EvidenceSha256,PlanSha256=row.PlanSha256,ContractFingerprint=row.ContractFingerprint,State="Armed",ArmedByUserId=userId,ArmedAt=utcNow,ExpiresAt=expires,Reason="Explicit TEST arm. One-shot; no network call performed by v0.24." };
        }

        /// <summary>
        /// Moves the job's Armed session for this store to Cancelled and logs an event. It returns
        /// false when no Armed row matches both store and job, or when the guarded UPDATE changes
        /// no row. The transaction is committed on those false paths too, with nothing written.
        /// </summary>
        public bool Cancel(long storeId, long fiscalJobId, long userId, DateTime utcNow)
        {
            EnsureSchema();
            using var conn = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(conn);
            // profile is taken from the session row so that the event records the session's own
            // fiscal profile.
            long? id = null; long profile = 0;
            using (var q = conn.CreateCommand()) { q.Transaction = tx; q.CommandText = "SELECT id,fiscal_profile_id FROM prro_native_execution_sessions WHERE store_id=@store AND fiscal_job_id=@job AND state='Armed' LIMIT 1;"; q.Parameters.AddWithValue("@store",storeId);q.Parameters.AddWithValue("@job",fiscalJobId);using var r=q.ExecuteReader(); if(r.Read()){id=r.GetInt64(0);profile=r.GetInt64(1);} }
            if(id==null){tx.Commit();return false;}
            // The state='Armed' guard makes cancellation single-use: a row already moved to
            // another state yields zero updated rows, and therefore false.
            using(var u=conn.CreateCommand()){u.Transaction=tx;u.CommandText="UPDATE prro_native_execution_sessions SET state='Cancelled',invalidated_at=@now,reason=@reason WHERE id=@id AND state='Armed';";u.Parameters.AddWithValue("@now",utcNow.ToString("o"));u.Parameters.AddWithValue("@reason","Cancelled explicitly by user #"+userId+" before transport handoff.");u.Parameters.AddWithValue("@id",id.Value);if(u.ExecuteNonQuery()!=1){tx.Commit();return false;}}
            InsertEvent(conn,tx,storeId,fiscalJobId,profile,id,"Cancelled","Cancelled explicitly by user #"+userId+" before transport handoff.",utcNow);tx.Commit();return true;
        }

        /// <summary>
        /// Runs ExpireAndInvalidateArmed for the candidate's job in its own write transaction
        /// without arming anything. A null candidate returns before the schema or database is
        /// touched.
        /// </summary>
        public void Reconcile(PrroExecutionSessionCandidateRow row, DateTime utcNow)
        {
            if(row==null)return;EnsureSchema();using var conn=Database.OpenConnection();using var tx=Database.BeginWriteTransaction(conn);ExpireAndInvalidateArmed(conn,tx,row,utcNow);tx.Commit();
        }
        /// <summary>
        /// Durable pre-transport session consumption is intentionally disabled until v0.25 wires the actual
        /// sale/return execution path at the one-shot TEST boundary. This avoids a hollow green path that
        /// claims a box was consumed without the real job/attempt/idempotency state machine participating.
        /// </summary>
        public bool TryConsumeForTransportHandoff(long fiscalJobId, string evidenceSha256, string planSha256, string contractFingerprint, DateTime utcNow)
        {
            // No physical session is consumed inside this repository stub. Returning false keeps the box armed
            // but non-consumable until the explicit v0.25 business execution path can atomically update the
            // job, idempotency operation, finalized physical session, and session row together.
            return false;
        }

        /// <summary>
        /// Lists the newest events first for one store. limit is clamped to 1..1000, so 0 becomes 1
        /// and 5000 becomes 1000. NULL details are read back as empty strings.
        /// </summary>
        public List<PrroExecutionSessionEvent> GetRecentEvents(long storeId, int limit=100)
        {
            EnsureSchema();var list=new List<PrroExecutionSessionEvent>();using var c=Database.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,store_id,fiscal_job_id,fiscal_profile_id,session_id,event_type,COALESCE(details,''),created_at FROM prro_native_execution_session_events WHERE store_id=@store ORDER BY id DESC LIMIT @limit;";cmd.Parameters.AddWithValue("@store",storeId);cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(1000,limit)));using var r=cmd.ExecuteReader();while(r.Read())list.Add(new PrroExecutionSessionEvent { Id=r.GetInt64(0),StoreId=r.GetInt64(1),FiscalJobId=r.GetInt64(2),FiscalProfileId=r.GetInt64(3),SessionId=r.IsDBNull(4)?(long?)null:r.GetInt64(4),EventType=r.GetString(5),Details=r.GetString(6),CreatedAt=ReadDate(r.GetString(7)) });return list;
        }
        /// <summary>
        /// Same query as GetActive, but bound to the caller's transaction so that Arm sees the
        /// state left by ExpireAndInvalidateArmed.
        /// </summary>
        static PrroExecutionSessionRow? ReadActive(SqliteConnection c,SqliteTransaction tx,long fiscalJobId){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=@"SELECT id,store_id,fiscal_job_id,fiscal_profile_id,session_nonce,evidence_sha256,plan_sha256,contract_fingerprint,state,armed_by_user_id,armed_at,expires_at,consumed_at,invalidated_at,COALESCE(reason,'')
FROM prro_native_execution_sessions WHERE fiscal_job_id=@job AND state='Armed' ORDER BY id DESC LIMIT 1;";cmd.Parameters.AddWithValue("@job",fiscalJobId);using var r=cmd.ExecuteReader();return r.Read()?ReadSession(r):null;}
        /// <summary>
        /// Requires the join to count exactly one row, otherwise it throws. The job must be
        /// Pending, not started and have no external request id. Plan and evidence must be
        /// ExecutionReady with matching hashes and contract. The envelope must be Ready with a
        /// local number in 1..2147483646. Chain state must be Trusted, with a 64-character previous
        /// XML hash equal to the envelope's. The payload snapshot must be Frozen, with its
        /// canonical hash equal to the envelope's payload hash. The shift must be Open.
        /// </summary>
        static void DemandCurrentExecutionEvidence(SqliteConnection c,SqliteTransaction tx,PrroExecutionSessionCandidateRow row)
        {
            // Hash comparisons use lower() on both sides, so letter case never decides a match. A
            // missing shift row counts as Closed and fails the check.
            using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=@"SELECT COUNT(*)
FROM prro_fiscal_jobs j
JOIN prro_native_execution_plans ep ON ep.fiscal_job_id=j.id
JOIN prro_native_execution_evidence ev ON ev.fiscal_job_id=j.id AND lower(ev.evidence_sha256)=lower(@evidence)
JOIN prro_native_check_envelopes ce ON ce.fiscal_job_id=j.id
JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=j.fiscal_profile_id
JOIN prro_fiscal_payload_snapshots ps ON ps.fiscal_job_id=j.id
LEFT JOIN prro_native_shift_state sh ON sh.fiscal_profile_id=j.fiscal_profile_id
WHERE j.id=@job AND j.status='Pending' AND j.send_started_at IS NULL AND COALESCE(j.external_request_id,'')=''
  AND ep.state='ExecutionReady' AND lower(ep.plan_sha256)=lower(@plan) AND lower(ep.contract_fingerprint)=lower(@contract)
  AND ev.evidence_state='ExecutionReady' AND lower(ev.plan_sha256)=lower(ep.plan_sha256) AND lower(ev.contract_fingerprint)=lower(@contract)
  AND ce.state='Ready' AND ce.check_local_number>0 AND ce.check_local_number<2147483647
  AND cs.trust_state='Trusted' AND length(COALESCE(cs.previous_xml_sha256,''))=64 AND lower(ce.previous_xml_sha256)=lower(cs.previous_xml_sha256)
  AND ps.status='Frozen' AND length(COALESCE(ps.canonical_sha256,''))=64 AND lower(ce.payload_sha256)=lower(ps.canonical_sha256)
  AND COALESCE(sh.status,'Closed')='Open';";
            cmd.Parameters.AddWithValue("@job",row.FiscalJobId); cmd.Parameters.AddWithValue("@evidence",row.EvidenceSha256??string.Empty); cmd.Parameters.AddWithValue("@plan",row.PlanSha256??string.Empty); cmd.Parameters.AddWithValue("@contract",row.ContractFingerprint??string.Empty);
            var ok=Convert.ToInt64(cmd.ExecuteScalar())==1; if(!ok)throw new InvalidOperationException("TEST session arm відхилено: durable execution prerequisites змінилися після UI/evidence projection.");
        }
        /// <summary>
        /// Retires the job's Armed session when it no longer holds; a still-valid session is left
        /// untouched with no event. Reasons are tested in priority order: expiry, then NeedsReview,
        /// then not armable or any hash mismatch. For example, a session that is both expired and
        /// mismatched is recorded as Expired.
        /// </summary>
        static void ExpireAndInvalidateArmed(SqliteConnection c,SqliteTransaction tx,PrroExecutionSessionCandidateRow row,DateTime utcNow)
        {
            long? id=null; string? evidence=null,plan=null,contract=null,exp=null; long store=0,profile=0;
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id,store_id,fiscal_profile_id,evidence_sha256,plan_sha256,contract_fingerprint,expires_at FROM prro_native_execution_sessions WHERE fiscal_job_id=@job AND state='Armed' LIMIT 1;";q.Parameters.AddWithValue("@job",row.FiscalJobId);using var r=q.ExecuteReader();if(r.Read()){id=r.GetInt64(0);store=r.GetInt64(1);profile=r.GetInt64(2);evidence=r.GetString(3);plan=r.GetString(4);contract=r.GetString(5);exp=r.GetString(6);}}
            if(id==null)return;
            // Expiry is inclusive: expires_at equal to utcNow counts as expired. Unparseable text
            // reads as DateTime.MinValue and is therefore expired too.
            var expired=ReadDate(exp!)<=utcNow; string? state=null,reason=null;
            if(expired){state="Expired";reason="TTL expired before transport handoff.";}
            else if(row.NeedsReview){state="NeedsReview";reason="Current evidence/job entered NeedsReview; one-shot session invalidated.";}
            else if(!row.IsArmable || !string.Equals(evidence,row.EvidenceSha256,StringComparison.OrdinalIgnoreCase) || !string.Equals(plan,row.PlanSha256,StringComparison.OrdinalIgnoreCase) || !string.Equals(contract,row.ContractFingerprint,StringComparison.OrdinalIgnoreCase)) {state="Invalidated";reason="Current evidence/plan/contract no longer matches Armed session.";}
            if(state==null)return;
            // The event is written only when the guarded UPDATE changed exactly one row, so a row
            // that has already left Armed produces no duplicate event. Store and profile come from
            // the session row, not the candidate.
            using(var u=c.CreateCommand()){u.Transaction=tx;u.CommandText="UPDATE prro_native_execution_sessions SET state=@state,invalidated_at=@now,reason=@reason WHERE id=@id AND state='Armed';";u.Parameters.AddWithValue("@state",state);u.Parameters.AddWithValue("@now",utcNow.ToString("o"));u.Parameters.AddWithValue("@reason",reason);u.Parameters.AddWithValue("@id",id.Value);if(u.ExecuteNonQuery()==1)InsertEvent(c,tx,store,row.FiscalJobId,profile,id,state,reason!,utcNow);}
        }
        /// <summary>
        /// Appends one event inside the caller's transaction. A missing session id and blank
        /// details are stored as NULL.
        /// </summary>
        static void InsertEvent(SqliteConnection c,SqliteTransaction tx,long store,long job,long profile,long? session,string type,string details,DateTime utcNow)
        {using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO prro_native_execution_session_events(store_id,fiscal_job_id,fiscal_profile_id,session_id,event_type,details,created_at) VALUES(@store,@job,@profile,@session,@type,@details,@now);";cmd.Parameters.AddWithValue("@store",store);cmd.Parameters.AddWithValue("@job",job);cmd.Parameters.AddWithValue("@profile",profile);cmd.Parameters.AddWithValue("@session",session.HasValue?(object)session.Value:DBNull.Value);cmd.Parameters.AddWithValue("@type",type);cmd.Parameters.AddWithValue("@details",string.IsNullOrWhiteSpace(details)?(object)DBNull.Value:details);cmd.Parameters.AddWithValue("@now",utcNow.ToString("o"));cmd.ExecuteNonQuery();}
        /// <summary>
        /// Maps columns by position, so the order must match the SELECT lists in GetActive and
        /// ReadActive. Column 14 is COALESCEd, so Reason is never null.
        /// </summary>
        static PrroExecutionSessionRow ReadSession(SqliteDataReader r)=>new PrroExecutionSessionRow { Id=r.GetInt64(0),StoreId=r.GetInt64(1),FiscalJobId=r.GetInt64(2),FiscalProfileId=r.GetInt64(3),SessionNonce=r.GetString(4),EvidenceSha256=r.GetString(5),PlanSha256=r.GetString(6),ContractFingerprint=r.GetString(7),State=r.GetString(8),ArmedByUserId=r.GetInt64(9),ArmedAt=ReadDate(r.GetString(10)),ExpiresAt=ReadDate(r.GetString(11)),ConsumedAt=r.IsDBNull(12)?(DateTime?)null:ReadDate(r.GetString(12)),InvalidatedAt=r.IsDBNull(13)?(DateTime?)null:ReadDate(r.GetString(13)),Reason=r.GetString(14) };
        /// <summary>
        /// Parses timestamps with their kind preserved and falls back to DateTime.MinValue instead
        /// of throwing.
        /// </summary>
        static DateTime ReadDate(string value)=>DateTime.TryParse(value,null,System.Globalization.DateTimeStyles.RoundtripKind,out var d)?d:DateTime.MinValue;
        /// <summary>
        /// Shortens a value for display. For example, a 64-character hash becomes its first 12
        /// characters plus an ellipsis. A 5-character value keeps all 5 characters plus the
        /// ellipsis. A null or blank value becomes a dash.
        /// </summary>
        static string Short(string? value)=>string.IsNullOrWhiteSpace(value)?"—":value!.Substring(0,Math.Min(12,value.Length))+"…";
    }
}
