/*
 * Opens reconciliation cases for fiscal transport results that need review, and lists those cases
 * and their events for one store. EnsureSchema creates the case and event tables. EnsureOpenCases
 * looks for results where the result, its handoff and its fiscal job are all marked NeedsReview
 * and no case exists yet. For each one it inserts an Open case plus an 'Opened' event, all in one
 * write transaction. GetCases and GetEvents return store-scoped lists. The other public methods
 * each call EnsureSchema first, so the tables exist before any query runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class PrroTransportReconciliationRepository
    {
        public void EnsureSchema()
        {
            // Runs the transport execution repository's schema setup before the reconciliation
            // tables are created here.
            new PrroTestTransportExecutionRepository().EnsureSchema();
            using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand())
            {
                // UNIQUE on source_result_id and on handoff_id allows at most one case per result
                // and per handoff. The CHECKs limit state to three values and hashes to 64
                // characters, the length of hex SHA-256. They also keep expected_local_number
                // between 1 and 2147483646. IF NOT EXISTS makes repeated calls harmless.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_reconciliation_cases(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 source_result_id INTEGER NOT NULL UNIQUE,
 handoff_id INTEGER NOT NULL UNIQUE,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 state TEXT NOT NULL DEFAULT 'Open',
 source_dps_status_code INTEGER NULL,
 source_request_sha256 TEXT NOT NULL,
 expected_local_number INTEGER NOT NULL,
 source_message TEXT NULL,
 opened_at TEXT NOT NULL,
 resolved_at TEXT NULL,
 resolved_by_user_id INTEGER NULL,
 resolution_kind TEXT NULL,
 resolution_message TEXT NULL,
 resolution_evidence_sha256 TEXT NULL,
 CHECK(state IN ('Open','ResolvedAccepted','ResolvedNotSaved')),
 CHECK(length(source_request_sha256)=64),
 CHECK(expected_local_number>0 AND expected_local_number<2147483647),
 CHECK(resolution_evidence_sha256 IS NULL OR length(resolution_evidence_sha256)=64)
);
CREATE INDEX IF NOT EXISTS ix_prro_native_reconciliation_store
 ON prro_native_reconciliation_cases(store_id,state,fiscal_profile_id,fiscal_job_id,id);
CREATE TABLE IF NOT EXISTS prro_native_reconciliation_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 case_id INTEGER NOT NULL,
 event_type TEXT NOT NULL,
 actor_user_id INTEGER NULL,
 proof_kind TEXT NULL,
 evidence_sha256 TEXT NULL,
 details TEXT NULL,
 created_at TEXT NOT NULL,
 CHECK(evidence_sha256 IS NULL OR length(evidence_sha256)=64)
);
CREATE INDEX IF NOT EXISTS ix_prro_native_reconciliation_events_case
 ON prro_native_reconciliation_events(case_id,id);
";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Holds one selected row so the reader can be closed before the inserts run on the same
        /// connection and transaction.
        /// </summary>
        private sealed class Candidate
        {
            public long ResultId, HandoffId, StoreId, JobId, ProfileId;
            public int? Status;
            public string RequestSha, Message;
            public int LocalNumber;
        }

        /// <summary>
        /// Returns how many cases were created, which is 0 when nothing new qualifies, and throws
        /// for a storeId of zero or below. Commit runs only after every candidate's case and event
        /// have been inserted. An exception, such as a UNIQUE clash on handoff_id, skips the
        /// commit.
        /// </summary>
        public int EnsureOpenCases(long storeId, DateTime utcNow)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            EnsureSchema();
            // One round-trip ("o") timestamp string is shared by every case and event from this
            // call, so opened_at and created_at match exactly.
            var iso = utcNow.ToString("o");
            var created = 0;
            using (var c = Database.OpenConnection())
            using (var t = Database.BeginWriteTransaction(c))
            {
                var candidates = new List<Candidate>();
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = t;
                    // A result qualifies only when all three NeedsReview states agree. NOT EXISTS
                    // skips results that already have a case, so a second run over the same data
                    // creates nothing. The message is coalesced to '' so GetString(8) never meets
                    // NULL.
                    cmd.CommandText = @"SELECT r.id,r.handoff_id,r.store_id,r.fiscal_job_id,r.fiscal_profile_id,r.dps_status_code,r.request_sha256,
       h.check_local_number,COALESCE(r.message,'')
FROM prro_native_transport_results r
JOIN prro_native_transport_handoffs h ON h.id=r.handoff_id
JOIN prro_fiscal_jobs j ON j.id=r.fiscal_job_id
WHERE r.store_id=@store AND r.classification='NeedsReview' AND h.state='NeedsReview' AND j.status='NeedsReview'
  AND NOT EXISTS(SELECT 1 FROM prro_native_reconciliation_cases c WHERE c.source_result_id=r.id)
ORDER BY r.id;";
                    cmd.Parameters.AddWithValue("@store", storeId);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) candidates.Add(new Candidate
                        {
                            ResultId = r.GetInt64(0), HandoffId = r.GetInt64(1), StoreId = r.GetInt64(2),
                            JobId = r.GetInt64(3), ProfileId = r.GetInt64(4), Status = r.IsDBNull(5) ? (int?)null : Convert.ToInt32(r.GetInt64(5), CultureInfo.InvariantCulture),
                            RequestSha = r.GetString(6), LocalNumber = r.GetInt32(7), Message = r.GetString(8)
                        });
                }

                foreach (var candidate in candidates)
                {
                    long caseId;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = t;
                        // last_insert_rowid() in the same command text returns the new case id,
                        // which the event row below needs.
                        cmd.CommandText = @"INSERT INTO prro_native_reconciliation_cases(source_result_id,handoff_id,store_id,fiscal_job_id,fiscal_profile_id,state,source_dps_status_code,source_request_sha256,expected_local_number,source_message,opened_at)
VALUES(@result,@handoff,@store,@job,@profile,'Open',@status,@sha,@local,@message,@now);
SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@result", candidate.ResultId);
                        cmd.Parameters.AddWithValue("@handoff", candidate.HandoffId);
                        cmd.Parameters.AddWithValue("@store", candidate.StoreId);
                        cmd.Parameters.AddWithValue("@job", candidate.JobId);
                        cmd.Parameters.AddWithValue("@profile", candidate.ProfileId);
                        cmd.Parameters.AddWithValue("@status", candidate.Status.HasValue ? (object)candidate.Status.Value : DBNull.Value);
                        // The hash is stored lower-cased, so hashes differing only in letter case
                        // are saved identically.
                        cmd.Parameters.AddWithValue("@sha", candidate.RequestSha.ToLowerInvariant());
                        cmd.Parameters.AddWithValue("@local", candidate.LocalNumber);
                        // Db turns the '' produced by COALESCE, or any blank message, back into
                        // NULL.
                        cmd.Parameters.AddWithValue("@message", Db(candidate.Message));
                        cmd.Parameters.AddWithValue("@now", iso);
                        caseId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = t;
                        // The opening event records no actor, proof kind or evidence hash; those
                        // columns stay NULL.
                        cmd.CommandText = @"INSERT INTO prro_native_reconciliation_events(case_id,event_type,details,created_at) VALUES(@case,'Opened',@details,@now);";
                        cmd.Parameters.AddWithValue("@case", caseId);
                        cmd.Parameters.AddWithValue("@details", "Created from immutable v0.26 NeedsReview transport result. No retry or resolution performed.");
                        cmd.Parameters.AddWithValue("@now", iso);
                        cmd.ExecuteNonQuery();
                    }
                    created++;
                }
                t.Commit();
            }
            return created;
        }

        /// <summary>
        /// Sorts Open cases before resolved ones, each group newest id first. The limit is clamped
        /// to 1..1000, so 0 becomes 1 and 5000 becomes 1000. Nullable text columns come back as '',
        /// while a missing resolved_at stays null.
        /// </summary>
        public List<PrroReconciliationCaseRow> GetCases(long storeId, int limit = 300)
        {
            EnsureSchema();
            var rows = new List<PrroReconciliationCaseRow>();
            using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT id,source_result_id,handoff_id,store_id,fiscal_job_id,fiscal_profile_id,state,source_dps_status_code,source_request_sha256,expected_local_number,COALESCE(source_message,''),opened_at,resolved_at,COALESCE(resolution_kind,''),COALESCE(resolution_message,'')
FROM prro_native_reconciliation_cases WHERE store_id=@store ORDER BY CASE state WHEN 'Open' THEN 0 ELSE 1 END,id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@store", storeId); cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(1000, limit)));
                using (var r = cmd.ExecuteReader()) while (r.Read()) rows.Add(new PrroReconciliationCaseRow
                {
                    Id = r.GetInt64(0), SourceResultId = r.GetInt64(1), HandoffId = r.GetInt64(2), StoreId = r.GetInt64(3), FiscalJobId = r.GetInt64(4), FiscalProfileId = r.GetInt64(5), State = r.GetString(6), SourceDpsStatusCode = r.IsDBNull(7) ? (int?)null : Convert.ToInt32(r.GetInt64(7), CultureInfo.InvariantCulture), SourceRequestSha256 = r.GetString(8), ExpectedLocalNumber = r.GetInt32(9), SourceMessage = r.GetString(10), OpenedAt = ReadDate(r.GetString(11)), ResolvedAt = r.IsDBNull(12) ? (DateTime?)null : ReadDate(r.GetString(12)), ResolutionKind = r.GetString(13), ResolutionMessage = r.GetString(14)
                });
            }
            return rows;
        }

        /// <summary>
        /// Events are tied to the store only through their case, hence the join. The list is newest
        /// first, with the limit clamped to 1..2000, for example 0 becomes 1.
        /// </summary>
        public List<PrroReconciliationEventRow> GetEvents(long storeId, int limit = 500)
        {
            EnsureSchema();
            var rows = new List<PrroReconciliationEventRow>();
            using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT e.id,e.case_id,e.event_type,e.actor_user_id,COALESCE(e.proof_kind,''),COALESCE(e.evidence_sha256,''),COALESCE(e.details,''),e.created_at
FROM prro_native_reconciliation_events e JOIN prro_native_reconciliation_cases c ON c.id=e.case_id WHERE c.store_id=@store ORDER BY e.id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@store", storeId); cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(2000, limit)));
                using (var r = cmd.ExecuteReader()) while (r.Read()) rows.Add(new PrroReconciliationEventRow
                {
                    Id = r.GetInt64(0), CaseId = r.GetInt64(1), EventType = r.GetString(2), ActorUserId = r.IsDBNull(3) ? (long?)null : r.GetInt64(3), ProofKind = r.GetString(4), EvidenceSha256 = r.GetString(5), Details = r.GetString(6), CreatedAt = ReadDate(r.GetString(7))
                });
            }
            return rows;
        }

        /// <summary>
        /// Blank or whitespace-only text becomes DBNull; other text is trimmed before storage.
        /// </summary>
        private static object Db(string value) { return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim(); }
        /// <summary>
        /// Parses with RoundtripKind so the timestamps written with "o" keep their UTC kind;
        /// unparsable text yields DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime ReadDate(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result : DateTime.MinValue;
        }
    }
}
