/*
 * Tracks a per-job handoff record through the states Prepared, TransportStarted, NeedsReview and
 * Cancelled. Each state change runs in one write transaction that also moves the matching
 * prro_fiscal_jobs row and appends an event, so the handoff, the job and the log never commit
 * apart. PrepareForTransport consumes an Armed execution session and moves the job from Pending to
 * Preparing. MarkTransportStarted then moves it to Sending, RollbackPreparedBeforeTransport
 * returns it to Pending, and MarkNeedsReview moves Sending to NeedsReview. Every public method
 * first calls EnsureSchema, and the prepare and start steps also require a test-only protocol
 * contract snapshot with production disabled.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;

using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Durable local TEST handoff. Фізичний мережевий transport усе ще не доданий і production вимкнений.
    /// </summary>
    public sealed class PrroTransportHandoffRepository
    {
        /// <summary>
        /// Column order here is the index order ReadRow reads (0 to 19), so adding or reordering a
        /// column needs the same change there. COALESCE turns a NULL request_sha256 or reason into
        /// an empty string, so ReadRow can call GetString on both without null checks.
        /// </summary>
        private const string SelectColumns =
            "SELECT id,store_id,fiscal_job_id,fiscal_profile_id,session_id,session_nonce,evidence_sha256,plan_sha256,contract_fingerprint,payload_sha256,envelope_id,check_local_number,previous_xml_sha256,state,prepared_by_user_id,prepared_at,transport_started_at,cancelled_at,COALESCE(request_sha256,''),COALESCE(reason,'')";

        /// <summary>
        /// Idempotent because every statement uses IF NOT EXISTS. Every public method calls it
        /// first, so each call opens its own connection and reissues the DDL before the real work.
        /// </summary>
        public void EnsureSchema()
        {
            // The session repository's schema comes first because PrepareForTransport reads and
            // updates prro_native_execution_sessions and writes session events inside its own
            // transaction.
            new PrroExecutionSessionRepository().EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // session_id is UNIQUE, so one session can back at most one handoff ever. The
                // partial unique index allows only one Prepared or TransportStarted handoff per
                // fiscal job, while Cancelled and NeedsReview rows may pile up. The CHECK limits
                // state to exactly the four values this class writes. Events keep handoff_id and
                // details nullable.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_transport_handoffs(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 session_id INTEGER NOT NULL UNIQUE,
 session_nonce TEXT NOT NULL,
 evidence_sha256 TEXT NOT NULL,
 plan_sha256 TEXT NOT NULL,
 contract_fingerprint TEXT NOT NULL,
 payload_sha256 TEXT NOT NULL,
 envelope_id INTEGER NOT NULL,
 check_local_number INTEGER NOT NULL,
 previous_xml_sha256 TEXT NOT NULL,
 state TEXT NOT NULL,
 prepared_by_user_id INTEGER NOT NULL,
 prepared_at TEXT NOT NULL,
 transport_started_at TEXT NULL,
 cancelled_at TEXT NULL,
 request_sha256 TEXT NULL,
 reason TEXT NULL,
 CHECK(state IN ('Prepared','TransportStarted','Cancelled','NeedsReview'))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_transport_handoffs_active_job
 ON prro_native_transport_handoffs(fiscal_job_id) WHERE state IN ('Prepared','TransportStarted');
CREATE INDEX IF NOT EXISTS ix_prro_native_transport_handoffs_store
 ON prro_native_transport_handoffs(store_id,fiscal_profile_id,fiscal_job_id,id);
CREATE TABLE IF NOT EXISTS prro_native_transport_handoff_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 handoff_id INTEGER NULL,
 event_type TEXT NOT NULL,
 details TEXT NULL,
 created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_transport_handoff_events_store
 ON prro_native_transport_handoff_events(store_id,id);
";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the job's existing Prepared handoff if there is one. Otherwise it checks every
        /// prerequisite in one join, inserts a Prepared row, consumes the session, moves the job to
        /// Preparing and logs two events, all in one transaction. After commit it rereads the row
        /// through GetById. Invalid ids, a non-test contract or a failed prerequisite throw instead
        /// of returning null.
        /// </summary>
        public PrroTransportHandoffRow PrepareForTransport(long fiscalJobId, long userId, DateTime utcNow)
        {
            // Ids must be positive. Zero is also what the other methods use as their not-found
            // marker.
            if (fiscalJobId <= 0)
            {
                throw new ArgumentOutOfRangeException("fiscalJobId");
            }

            if (userId <= 0)
            {
                throw new ArgumentOutOfRangeException("userId");
            }

            // Checked before any database work, so a production-enabled or unverified contract
            // snapshot blocks the call without opening a transaction.
            DemandCurrentTestContract();
            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                // Makes a repeated call safe. A second call for the same job returns the earlier
                // Prepared row instead of failing, as it otherwise would, because the session is
                // already Consumed and the job is no longer Pending. The commit only closes a
                // transaction that wrote nothing.
                PrroTransportHandoffRow existing = ReadPreparedForJob(c, tx, fiscalJobId);
                if (existing != null)
                {
                    tx.Commit();
                    return existing;
                }

                long sessionId;
                long storeId;
                long profileId;
                long envelopeId;
                int localNumber;
                string nonce;
                string evidence;
                string planSha;
                string contract;
                string payloadSha;
                string localPrev;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The join accepts a session only when all durable state agrees: it is Armed
                    // and not expired; the job is Pending with no send start and no external
                    // request id; the plan and evidence are ExecutionReady with matching plan hash
                    // and fingerprint; the envelope is Ready with a local number from 1 to
                    // 2147483646, so GetInt32 fits; the chain is Trusted with a 64-character
                    // previous hash equal to the envelope's; and the frozen payload hash equals
                    // the envelope's. Hashes compare through lower(), so letter case never blocks
                    // a match.
                    cmd.CommandText =
                        "SELECT es.id,es.store_id,es.fiscal_profile_id,es.session_nonce,es.evidence_sha256,es.plan_sha256,es.contract_fingerprint,\r\n" +
                        "       ps.canonical_sha256,ce.id,ce.check_local_number,ce.previous_xml_sha256\r\n" +
                        "FROM prro_native_execution_sessions es\r\n" +
                        "JOIN prro_fiscal_jobs j ON j.id=es.fiscal_job_id\r\n" +
                        "JOIN prro_native_execution_plans ep ON ep.fiscal_job_id=j.id\r\n" +
                        "JOIN prro_native_execution_evidence ev ON ev.fiscal_job_id=j.id AND lower(ev.evidence_sha256)=lower(es.evidence_sha256)\r\n" +
                        "JOIN prro_native_check_envelopes ce ON ce.fiscal_job_id=j.id\r\n" +
                        "JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=j.fiscal_profile_id\r\n" +
                        "JOIN prro_fiscal_payload_snapshots ps ON ps.fiscal_job_id=j.id\r\n" +
                        "LEFT JOIN prro_native_shift_state sh ON sh.fiscal_profile_id=j.fiscal_profile_id\r\n" +
                        "WHERE es.fiscal_job_id=@job AND es.state='Armed' AND es.expires_at>@now\r\n" +
                        "  AND j.status='Pending' AND j.send_started_at IS NULL AND COALESCE(j.external_request_id,'')=''\r\n" +
                        "  AND ep.state='ExecutionReady' AND lower(ep.plan_sha256)=lower(es.plan_sha256) AND lower(ep.contract_fingerprint)=lower(es.contract_fingerprint)\r\n" +
                        "  AND ev.evidence_state='ExecutionReady' AND lower(ev.plan_sha256)=lower(ep.plan_sha256) AND lower(ev.contract_fingerprint)=lower(es.contract_fingerprint)\r\n" +
                        "  AND ce.state='Ready' AND ce.check_local_number>0 AND ce.check_local_number<2147483647\r\n" +
                        "  AND cs.trust_state='Trusted' AND length(COALESCE(cs.previous_xml_sha256,''))=64 AND lower(ce.previous_xml_sha256)=lower(cs.previous_xml_sha256)\r\n" +
                        "  AND ps.status='Frozen' AND length(COALESCE(ps.canonical_sha256,''))=64 AND lower(ce.payload_sha256)=lower(ps.canonical_sha256)\r\n" +
                        "  AND COALESCE(sh.status,'Closed')='Open'\r\n" +
                        "LIMIT 1;";
                    // A missing shift row counts as Closed through COALESCE, so the query needs an
                    // explicit Open shift.
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);
                    // expires_at is compared as text against this round-trip string. That ordering
                    // matches time order only while both sides use the same ISO 8601 shape and
                    // offset.
                    cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        // No row means at least one prerequisite failed. The message does not say
                        // which one, so diagnosis means rechecking each joined table.
                        if (!r.Read())
                        {
                            throw new InvalidOperationException("TEST transport handoff заблоковано: Armed session або durable execution prerequisites вже неактуальні.");
                        }

                        // Reader indexes follow the SELECT list. Index 7 is the payload snapshot's
                        // canonical hash, which the WHERE already tied to the envelope's payload
                        // hash.
                        sessionId = r.GetInt64(0);
                        storeId = r.GetInt64(1);
                        profileId = r.GetInt64(2);
                        nonce = r.GetString(3);
                        evidence = r.GetString(4);
                        planSha = r.GetString(5);
                        contract = r.GetString(6);
                        payloadSha = r.GetString(7);
                        envelopeId = r.GetInt64(8);
                        localNumber = r.GetInt32(9);
                        localPrev = r.GetString(10);
                    }
                }

                // The live snapshot's fingerprint must equal the one stored when the session was
                // armed, ignoring case. A null snapshot also blocks. Throwing here leaves the
                // transaction uncommitted, so nothing is written.
                PrroProtocolContractSnapshot snapshot = PrroProtocolContractRegistry.GetSnapshot();
                if (snapshot == null || !string.Equals(snapshot.ContractFingerprint, contract, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("TEST transport handoff заблоковано: protocol contract fingerprint змінився після Arm.");
                }

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The insert and last_insert_rowid run in one command. If a handoff already
                    // exists for this session, or an active one exists for this job, the unique
                    // constraints make the insert throw.
                    cmd.CommandText =
                        "INSERT INTO prro_native_transport_handoffs(store_id,fiscal_job_id,fiscal_profile_id,session_id,session_nonce,evidence_sha256,plan_sha256,contract_fingerprint,payload_sha256,envelope_id,check_local_number,previous_xml_sha256,state,prepared_by_user_id,prepared_at,reason)\r\n" +
                        "VALUES(@store,@job,@profile,@session,@nonce,@evidence,@plan,@contract,@payload,@envelope,@local,@previous,'Prepared',@user,@now,@reason);\r\n" +
                        "SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@store", storeId);
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);
                    cmd.Parameters.AddWithValue("@profile", profileId);
                    cmd.Parameters.AddWithValue("@session", sessionId);
                    cmd.Parameters.AddWithValue("@nonce", nonce);
                    cmd.Parameters.AddWithValue("@evidence", evidence);
                    cmd.Parameters.AddWithValue("@plan", planSha);
                    cmd.Parameters.AddWithValue("@contract", contract);
                    cmd.Parameters.AddWithValue("@payload", payloadSha);
                    cmd.Parameters.AddWithValue("@envelope", envelopeId);
                    cmd.Parameters.AddWithValue("@local", localNumber);
                    cmd.Parameters.AddWithValue("@previous", localPrev);
                    cmd.Parameters.AddWithValue("@user", userId);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@reason", "v0.25 local TEST handoff prepared. Network transport has NOT started.");
                    // ExecuteScalar returns the first column of the first result row, here the new
                    // handoff id from the trailing SELECT.
                    long handoffId = Convert.ToInt64(cmd.ExecuteScalar());
                    using (SqliteCommand consume = c.CreateCommand())
                    {
                        consume.Transaction = tx;
                        // The state='Armed' guard plus the row-count check turns a concurrent
                        // consume into an exception. Because nothing is committed yet, the
                        // inserted handoff row is discarded with the transaction.
                        consume.CommandText = "UPDATE prro_native_execution_sessions SET state='Consumed',consumed_at=@now,reason='Consumed atomically by v0.25 durable transport handoff.' WHERE id=@id AND state='Armed';";
                        consume.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                        consume.Parameters.AddWithValue("@id", sessionId);
                        if (consume.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException("Armed TEST session змінилася під час створення transport handoff.");
                        }
                    }
                    using (SqliteCommand job = c.CreateCommand())
                    {
                        job.Transaction = tx;
                        // Repeats the Pending, no-send-start and no-external-id conditions from
                        // the join. A job that changed between the read and this write fails the
                        // whole transaction, including the insert and the session consume.
                        job.CommandText = "UPDATE prro_fiscal_jobs SET status='Preparing',preparing_at=@now,updated_at=@now,last_transition_note=@note\r\n" +
                                          "WHERE id=@job AND status='Pending' AND send_started_at IS NULL AND COALESCE(external_request_id,'')='';";
                        job.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                        job.Parameters.AddWithValue("@note", "v0.25 TEST transport handoff Prepared; network not started.");
                        job.Parameters.AddWithValue("@job", fiscalJobId);
                        if (job.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException("Fiscal job змінив стан під час створення transport handoff.");
                        }
                    }
                    // One event goes to the session log and one to the handoff log. Hashes are
                    // trimmed by Short to keep the details readable.
                    InsertSessionEvent(c, tx, storeId, fiscalJobId, profileId, sessionId, "ConsumedForHandoff", "Armed session consumed atomically with durable handoff #" + handoffId + ". No network call.", utcNow);
                    InsertEvent(c, tx, storeId, fiscalJobId, profileId, handoffId, "Prepared", "Session #" + sessionId + " · evidence " + Short(evidence) + " · plan " + Short(planSha) + " · local " + localNumber + ". Network not started.", utcNow);
                    tx.Commit();
                    // Runs after commit on a new connection, so it reads the committed row. Its
                    // own EnsureSchema call repeats the DDL.
                    return GetById(handoffId);
                }
            }
        }

        /// <summary>
        /// Returns false, rather than throwing, when the handoff is no longer eligible or the
        /// contract fingerprint drifted. It throws for a rejected request hash, a non-test
        /// contract, or a job that cannot move from Preparing to Sending. Once it returns true, no
        /// method in this class can move the handoff back to Prepared or Cancelled; it can only go
        /// to NeedsReview.
        /// </summary>
        public bool MarkTransportStarted(long handoffId, string requestSha256, DateTime utcNow)
        {
            // The request hash is validated by PrroTransportHandoffPolicy before any database
            // work. The value is stored lowercased further down.
            PrroTransportHandoffPolicy.DemandRequestHash(requestSha256);
            DemandCurrentTestContract();
            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                long storeId = 0;
                long jobId = 0;
                long profileId = 0;
                string contract = null;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Rechecks every prerequisite against values frozen on the handoff row rather
                    // than on the session. That covers the exact envelope id, local number,
                    // payload and previous hashes, plan, evidence, contract, chain trust, frozen
                    // payload and open shift. The job must now be Preparing with no send start or
                    // external request id.
                    cmd.CommandText = "SELECT h.store_id,h.fiscal_job_id,h.fiscal_profile_id,h.contract_fingerprint\r\n" +
                                      "FROM prro_native_transport_handoffs h\r\n" +
                                      "JOIN prro_fiscal_jobs j ON j.id=h.fiscal_job_id\r\n" +
                                      "JOIN prro_native_execution_plans ep ON ep.fiscal_job_id=j.id\r\n" +
                                      "JOIN prro_native_execution_evidence ev ON ev.fiscal_job_id=j.id AND lower(ev.evidence_sha256)=lower(h.evidence_sha256)\r\n" +
                                      "JOIN prro_native_check_envelopes ce ON ce.id=h.envelope_id AND ce.fiscal_job_id=j.id\r\n" +
                                      "JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=j.fiscal_profile_id\r\n" +
                                      "JOIN prro_fiscal_payload_snapshots ps ON ps.fiscal_job_id=j.id\r\n" +
                                      "LEFT JOIN prro_native_shift_state sh ON sh.fiscal_profile_id=j.fiscal_profile_id\r\n" +
                                      "WHERE h.id=@id AND h.state='Prepared' AND h.transport_started_at IS NULL\r\n" +
                                      "  AND j.status='Preparing' AND j.send_started_at IS NULL AND COALESCE(j.external_request_id,'')=''\r\n" +
                                      "  AND ep.state='ExecutionReady' AND lower(ep.plan_sha256)=lower(h.plan_sha256) AND lower(ep.contract_fingerprint)=lower(h.contract_fingerprint)\r\n" +
                                      "  AND ev.evidence_state='ExecutionReady' AND lower(ev.plan_sha256)=lower(h.plan_sha256) AND lower(ev.contract_fingerprint)=lower(h.contract_fingerprint)\r\n" +
                                      "  AND ce.state='Ready' AND ce.check_local_number=h.check_local_number AND lower(ce.payload_sha256)=lower(h.payload_sha256) AND lower(ce.previous_xml_sha256)=lower(h.previous_xml_sha256)\r\n" +
                                      "  AND cs.trust_state='Trusted' AND lower(cs.previous_xml_sha256)=lower(h.previous_xml_sha256)\r\n" +
                                      "  AND ps.status='Frozen' AND lower(ps.canonical_sha256)=lower(h.payload_sha256)\r\n" +
                                      "  AND COALESCE(sh.status,'Closed')='Open'\r\n" +
                                      "LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", handoffId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            storeId = r.GetInt64(0);
                            jobId = r.GetInt64(1);
                            profileId = r.GetInt64(2);
                            contract = r.GetString(3);
                        }
                    }
                }
                // jobId stays 0 when no row matched, so it doubles as the not-found flag. Real job
                // ids are positive. Committing here closes a transaction that wrote nothing.
                if (jobId <= 0)
                {
                    tx.Commit();
                    return false;
                }
                // Fingerprint drift since preparation yields false instead of an exception,
                // leaving the handoff Prepared so it can still be rolled back.
                PrroProtocolContractSnapshot snapshot = PrroProtocolContractRegistry.GetSnapshot();
                if (snapshot == null || !string.Equals(snapshot.ContractFingerprint, contract, StringComparison.OrdinalIgnoreCase))
                {
                    tx.Commit();
                    return false;
                }
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Guarded by state and a null transport_started_at, so of two concurrent
                    // callers only one gets a row count of 1. The other returns false.
                    cmd.CommandText = "UPDATE prro_native_transport_handoffs SET state='TransportStarted',transport_started_at=@now,request_sha256=@sha,reason='Transport boundary crossed. Automatic retry/rollback is forbidden.' WHERE id=@id AND state='Prepared' AND transport_started_at IS NULL;";
                    cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@sha", requestSha256.ToLowerInvariant());
                    cmd.Parameters.AddWithValue("@id", handoffId);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        tx.Commit();
                        return false;
                    }
                }
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // If the job no longer matches, the throw rolls back the handoff update made
                    // just above, so the handoff and the job cannot disagree.
                    cmd.CommandText = "UPDATE prro_fiscal_jobs SET status='Sending',send_started_at=@now,updated_at=@now,last_transition_note=@note WHERE id=@job AND status='Preparing' AND send_started_at IS NULL;";
                    cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@note", "v0.25 transport boundary crossed; blind retry forbidden.");
                    cmd.Parameters.AddWithValue("@job", jobId);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("Fiscal job не вдалося атомарно перевести Preparing → Sending.");
                    }
                }
                // From this event on, the outcome can only be settled through NeedsReview.
                // MarkNeedsReview accepts only TransportStarted handoffs.
                InsertEvent(c, tx, storeId, jobId, profileId, handoffId, "TransportStarted", "Request SHA " + Short(requestSha256) + ". From this point result is uncertain until reconciled.", utcNow);
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Cancels a Prepared handoff and returns its job from Preparing to Pending.
        /// PrroTransportHandoffPolicy.CanSafeRollback decides eligibility. The session consumed
        /// during preparation stays Consumed, so the job must be armed again before another
        /// PrepareForTransport can succeed. An ineligible or missing handoff returns false.
        /// </summary>
        public bool RollbackPreparedBeforeTransport(long handoffId, long userId, string reason, DateTime utcNow)
        {
            if (userId <= 0)
            {
                throw new ArgumentOutOfRangeException("userId");
            }

            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                long storeId = 0;
                long jobId = 0;
                long profileId = 0;
                string handoffState = null;
                string jobStatus = null;
                string requestSha = null;
                bool hasTransportStart = false;
                bool hasSendStart = false;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // An inner join, so a handoff whose job row is missing yields no row and is
                    // treated as not found.
                    cmd.CommandText = "SELECT h.store_id,h.fiscal_job_id,h.fiscal_profile_id,h.state,h.transport_started_at,j.status,j.send_started_at,COALESCE(j.external_request_id,'') FROM prro_native_transport_handoffs h JOIN prro_fiscal_jobs j ON j.id=h.fiscal_job_id WHERE h.id=@id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", handoffId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            storeId = r.GetInt64(0);
                            jobId = r.GetInt64(1);
                            profileId = r.GetInt64(2);
                            handoffState = r.GetString(3);
                            // Only whether the timestamps are set matters to the policy, so just
                            // their nullness is read.
                            hasTransportStart = !r.IsDBNull(4);
                            jobStatus = r.GetString(5);
                            hasSendStart = !r.IsDBNull(6);
                            // Holds the job's external_request_id, with NULL turned into an empty
                            // string. It is not the handoff's request_sha256, although the policy
                            // receives it as requestSha.
                            requestSha = r.GetString(7);
                        }
                    }
                }
                // A missing row leaves jobId at 0 and handoffState null, and both paths return
                // false without writing.
                if (jobId <= 0 || !PrroTransportHandoffPolicy.CanSafeRollback(handoffState, hasTransportStart, jobStatus, hasSendStart, requestSha))
                {
                    tx.Commit();
                    return false;
                }
                // A blank or null reason falls back to a default text. Otherwise surrounding
                // whitespace is trimmed before it is stored and logged.
                string cleanReason = string.IsNullOrWhiteSpace(reason) ? "Safe local rollback before transport start." : reason.Trim();
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The same Prepared and not-started guard as the policy check, repeated in SQL
                    // so a concurrent MarkTransportStarted cannot be overwritten.
                    cmd.CommandText = "UPDATE prro_native_transport_handoffs SET state='Cancelled',cancelled_at=@now,reason=@reason WHERE id=@id AND state='Prepared' AND transport_started_at IS NULL;";
                    cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@reason", cleanReason);
                    cmd.Parameters.AddWithValue("@id", handoffId);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        tx.Commit();
                        return false;
                    }
                }
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Clears preparing_at along with the status. If the job changed meanwhile, the
                    // throw also undoes the cancellation above.
                    cmd.CommandText = "UPDATE prro_fiscal_jobs SET status='Pending',preparing_at=NULL,updated_at=@now,last_transition_note=@note WHERE id=@job AND status='Preparing' AND send_started_at IS NULL AND COALESCE(external_request_id,'')='';";
                    cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@note", "v0.25 handoff rolled back safely before transport. Re-arm is required.");
                    cmd.Parameters.AddWithValue("@job", jobId);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("Fiscal job не вдалося повернути Preparing → Pending.");
                    }
                }
                InsertEvent(c, tx, storeId, jobId, profileId, handoffId, "SafeRollback", "User #" + userId + " · " + cleanReason + " · original Armed session remains Consumed; re-arm required.", utcNow);
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Only a TransportStarted handoff qualifies. Other states, or a missing id, return false.
        /// The handoff always moves to NeedsReview on success, but the job row changes only if it
        /// is still Sending, since that update's row count is not checked.
        /// </summary>
        public bool MarkNeedsReview(long handoffId, string reason, DateTime utcNow)
        {
            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                long storeId = 0;
                long jobId = 0;
                long profileId = 0;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT store_id,fiscal_job_id,fiscal_profile_id FROM prro_native_transport_handoffs WHERE id=@id AND state='TransportStarted' LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", handoffId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            storeId = r.GetInt64(0);
                            jobId = r.GetInt64(1);
                            profileId = r.GetInt64(2);
                        }
                    }
                }
                if (jobId <= 0)
                {
                    tx.Commit();
                    return false;
                }
                // A blank reason falls back to a default text. The same text becomes the handoff
                // reason, the job's transition note and the start of the event details.
                string clean = string.IsNullOrWhiteSpace(reason) ? "Transport result requires manual reconciliation." : reason.Trim();
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE prro_native_transport_handoffs SET state='NeedsReview',reason=@reason WHERE id=@id AND state='TransportStarted';";
                    cmd.Parameters.AddWithValue("@reason", clean);
                    cmd.Parameters.AddWithValue("@id", handoffId);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        tx.Commit();
                        return false;
                    }
                }
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // No row-count check here, so a job in any state other than Sending keeps its
                    // status while the handoff still commits as NeedsReview.
                    cmd.CommandText = "UPDATE prro_fiscal_jobs SET status='NeedsReview',updated_at=@now,last_transition_note=@note WHERE id=@job AND status='Sending';";
                    cmd.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@note", clean);
                    cmd.Parameters.AddWithValue("@job", jobId);
                    cmd.ExecuteNonQuery();
                }
                InsertEvent(c, tx, storeId, jobId, profileId, handoffId, "NeedsReview", clean + " Blind retry forbidden.", utcNow);
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Returns null when no row has this id. It uses its own connection without a transaction.
        /// </summary>
        public PrroTransportHandoffRow GetById(long id)
        {
            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = SelectColumns + " FROM prro_native_transport_handoffs WHERE id=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    return r.Read() ? ReadRow(r) : null;
                }
            }
        }

        /// <summary>
        /// Returns rows newest first by id. The limit is clamped to 1 through 1000, so 0 or -5
        /// becomes 1, 5000 becomes 1000, and 50 stays 50.
        /// </summary>
        public List<PrroTransportHandoffRow> GetRecent(long storeId, int limit = 200)
        {
            EnsureSchema();
            List<PrroTransportHandoffRow> result = new List<PrroTransportHandoffRow>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = SelectColumns + " FROM prro_native_transport_handoffs WHERE store_id=@store ORDER BY id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@store", storeId);
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(1000, limit)));
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        result.Add(ReadRow(r));
                    }
                }
            }
            return result;
        }

        public List<PrroTransportHandoffEvent> GetRecentEvents(long storeId, int limit = 200)
        {
            EnsureSchema();
            List<PrroTransportHandoffEvent> result = new List<PrroTransportHandoffEvent>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // NULL details come back as empty strings through COALESCE. A NULL handoff_id
                // stays null through the nullable HandoffId. The limit uses the same 1 to 1000
                // clamp as GetRecent.
                cmd.CommandText = "SELECT id,store_id,fiscal_job_id,fiscal_profile_id,handoff_id,event_type,COALESCE(details,''),created_at FROM prro_native_transport_handoff_events WHERE store_id=@store ORDER BY id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@store", storeId);
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(1000, limit)));
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        result.Add(new PrroTransportHandoffEvent
                        {
                            Id = r.GetInt64(0), StoreId = r.GetInt64(1), FiscalJobId = r.GetInt64(2), FiscalProfileId = r.GetInt64(3),
                            HandoffId = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                            EventType = r.GetString(5), Details = r.GetString(6), CreatedAt = ReadDate(r.GetString(7))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the newest Prepared row for the job. The partial unique index allows at most one
        /// active handoff per job anyway. It runs inside the caller's transaction so the check and
        /// the later insert see the same state.
        /// </summary>
        private static PrroTransportHandoffRow ReadPreparedForJob(SqliteConnection c, SqliteTransaction tx, long jobId)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = SelectColumns + " FROM prro_native_transport_handoffs WHERE fiscal_job_id=@job AND state='Prepared' ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@job", jobId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    return r.Read() ? ReadRow(r) : null;
                }
            }
        }

        /// <summary>
        /// The snapshot passes only when it exists, remote sale and return execution is wired,
        /// production execution is disabled and the test-only boundary is verified. Any other
        /// combination throws.
        /// </summary>
        private static void DemandCurrentTestContract()
        {
            PrroProtocolContractSnapshot snapshot = PrroProtocolContractRegistry.GetSnapshot();
            if (snapshot == null || !snapshot.RemoteSaleReturnExecutionWired || snapshot.ProductionExecutionEnabled || !snapshot.TestOnlyBoundaryVerified)
            {
                throw new InvalidOperationException("TEST transport handoff заблоковано: потрібен актуальний TEST-only execution contract; production має бути disabled.");
            }
        }

        /// <summary>
        /// A null handoff is stored as NULL, and blank or whitespace details are stored as NULL,
        /// which GetRecentEvents reads back as an empty string. The insert must run in the caller's
        /// transaction so the event rolls back with the state change it describes.
        /// </summary>
        private static void InsertEvent(SqliteConnection c, SqliteTransaction tx, long store, long job, long profile, long? handoff, string type, string details, DateTime now)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO prro_native_transport_handoff_events(store_id,fiscal_job_id,fiscal_profile_id,handoff_id,event_type,details,created_at) VALUES(@store,@job,@profile,@handoff,@type,@details,@now);";
                cmd.Parameters.AddWithValue("@store", store);
                cmd.Parameters.AddWithValue("@job", job);
                cmd.Parameters.AddWithValue("@profile", profile);
                cmd.Parameters.AddWithValue("@handoff", handoff.HasValue ? handoff.Value : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@type", type);
                cmd.Parameters.AddWithValue("@details", string.IsNullOrWhiteSpace(details) ? (object)DBNull.Value : details);
                cmd.Parameters.AddWithValue("@now", now.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes into the execution session event table inside the caller's transaction, so the
        /// session's Consumed event commits or rolls back together with the handoff insert. Details
        /// are stored unchanged.
        /// </summary>
        private static void InsertSessionEvent(SqliteConnection c, SqliteTransaction tx, long store, long job, long profile, long session, string type, string details, DateTime now)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO prro_native_execution_session_events(store_id,fiscal_job_id,fiscal_profile_id,session_id,event_type,details,created_at) VALUES(@store,@job,@profile,@session,@type,@details,@now);";
                cmd.Parameters.AddWithValue("@store", store);
                cmd.Parameters.AddWithValue("@job", job);
                cmd.Parameters.AddWithValue("@profile", profile);
                cmd.Parameters.AddWithValue("@session", session);
                cmd.Parameters.AddWithValue("@type", type);
                cmd.Parameters.AddWithValue("@details", details);
                cmd.Parameters.AddWithValue("@now", now.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads by position in the SelectColumns order. Columns 16 and 17 may be NULL and become
        /// null timestamps, while 18 and 19 are never NULL thanks to COALESCE.
        /// </summary>
        private static PrroTransportHandoffRow ReadRow(SqliteDataReader r)
        {
            return new PrroTransportHandoffRow
            {
                Id = r.GetInt64(0), StoreId = r.GetInt64(1), FiscalJobId = r.GetInt64(2), FiscalProfileId = r.GetInt64(3),
                SessionId = r.GetInt64(4), SessionNonce = r.GetString(5), EvidenceSha256 = r.GetString(6), PlanSha256 = r.GetString(7),
                ContractFingerprint = r.GetString(8), PayloadSha256 = r.GetString(9), EnvelopeId = r.GetInt64(10), CheckLocalNumber = r.GetInt32(11),
                PreviousXmlSha256 = r.GetString(12), State = r.GetString(13), PreparedByUserId = r.GetInt64(14), PreparedAt = ReadDate(r.GetString(15)),
                TransportStartedAt = r.IsDBNull(16) ? (DateTime?)null : ReadDate(r.GetString(16)),
                CancelledAt = r.IsDBNull(17) ? (DateTime?)null : ReadDate(r.GetString(17)),
                RequestSha256 = r.GetString(18), Reason = r.GetString(19)
            };
        }

        /// <summary>
        /// RoundtripKind keeps the kind carried by the stored round-trip string, so a value ending
        /// in Z parses with Kind Utc. Null or unparseable text yields DateTime.MinValue instead of
        /// an exception.
        /// </summary>
        private static DateTime ReadDate(string value)
        {
            DateTime d;
            return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out d) ? d : DateTime.MinValue;
        }

        /// <summary>
        /// Keeps at most the first 12 characters and appends an ellipsis, so a 64-character hash
        /// shows as its first 12 characters plus "…". A 5-character value keeps all 5. A null or
        /// blank value shows as a dash.
        /// </summary>
        private static string Short(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
        }
    }
}
