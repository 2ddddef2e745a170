/*
 * Keeps the lifecycle of natively submitted fiscal documents in a SQLite table with one row per
 * fiscal job, moving each row from Prepared to Signed to Sending and then to an outcome state.
 * Most state-changing methods open their own connection and write transaction, read the current
 * row with the private GetByJob, check the transition, run an UPDATE guarded by the expected prior
 * state, and re-read the row before committing, so the returned snapshot is what was committed.
 * Exact XML bytes and signed container bytes are hashed with SHA-256 when stored and again when
 * loaded, and any mismatch aborts the call. The state guards set the order: Prepare,
 * LoadPreparedXmlLease for signing, MarkSigned, BeginSending, then RecordTransportOutcome.
 * QuarantineInterruptedSending and ResolveUncertainWithEvidence handle sends that were interrupted
 * or whose outcome is uncertain.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    /// <summary>
    /// Holds no fields apart from the column list constant, and every public method opens and
    /// disposes its own connection, so no connection or transaction survives between calls.
    /// </summary>
    public sealed class PrroNativeSubmissionRepository
    {
        /// <summary>
        /// Shared by GetByJob and ListByStoreStates, and its column order must match the ordinals
        /// used in Read. Nullable text columns are wrapped in COALESCE so Read can call GetString
        /// on them; for example, a NULL previous_xml_sha256 comes back as an empty string, not
        /// null. Nullable numbers and timestamps are not wrapped, and Read checks them with
        /// IsDBNull instead. The blob columns are left out, so snapshots never carry document
        /// bytes.
        /// </summary>
        private const string SelectColumns =
@"SELECT id,fiscal_job_id,store_id,fiscal_profile_id,
source_kind,source_id,document_uid,local_number,document_type_code,fiscal_number,xml_sha256,
COALESCE(previous_xml_sha256,''),COALESCE(signed_container_sha256,''),state,send_attempt_count,
handoff_id,transport_result_id,dps_status_code,COALESCE(dps_id,''),COALESCE(resolution_kind,''),
COALESCE(last_error,''),prepared_at,signed_at,sending_started_at,terminal_at,updated_at";

        /// <summary>
        /// Creating a repository runs the schema statements each time, and IF NOT EXISTS makes them
        /// no-ops once the table and indexes exist.
        /// </summary>
        public PrroNativeSubmissionRepository()
        {
            EnsureSchema();
        }

        public void EnsureSchema()
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // The UNIQUE fiscal_job_id gives one row per job, which Prepare's idempotent
                // re-entry and every lookup by job rely on. The CHECK limits state to seven names,
                // so an UPDATE that writes any other name fails. The unique index on profile,
                // local number and XML hash rejects a second job inserting the same prepared
                // document under the same profile. The state index follows the filter and ordering
                // used by ListByStoreStates.
                cmd.CommandText =
@"CREATE TABLE IF NOT EXISTS prro_native_submission_documents(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 fiscal_job_id INTEGER NOT NULL UNIQUE,
 store_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 source_kind TEXT NOT NULL,
 source_id INTEGER NOT NULL,
 document_uid TEXT NOT NULL,
 local_number INTEGER NOT NULL,
 document_type_code INTEGER NOT NULL,
 fiscal_number TEXT NOT NULL,
 xml_sha256 TEXT NOT NULL,
 previous_xml_sha256 TEXT NULL,
 xml_bytes BLOB NOT NULL,
 signed_container_sha256 TEXT NULL,
 signed_container BLOB NULL,
 state TEXT NOT NULL,
 send_attempt_count INTEGER NOT NULL DEFAULT 0,
 handoff_id INTEGER NULL,
 transport_result_id INTEGER NULL,
 dps_status_code INTEGER NULL,
 dps_id TEXT NULL,
 resolution_kind TEXT NULL,
 last_error TEXT NULL,
 prepared_at TEXT NOT NULL,
 signed_at TEXT NULL,
 sending_started_at TEXT NULL,
 terminal_at TEXT NULL,
 updated_at TEXT NOT NULL,
 CHECK(state IN ('Prepared','Signed','Sending','Accepted','Rejected','TransportUnknown','NeedsReview'))
);
CREATE INDEX IF NOT EXISTS ix_prro_native_submission_state
 ON prro_native_submission_documents(store_id,state,fiscal_profile_id,id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_submission_profile_local_sha
 ON prro_native_submission_documents(fiscal_profile_id,local_number,xml_sha256);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Atomically consumes an already bounded/validated Core XML artifact and makes it durable.
        /// Caller must pass the exact prepared XML SHA.
        /// </summary>
        public PrroNativeSubmissionSnapshot Prepare(
            long fiscalJobId,
            long storeId,
            long fiscalProfileId,
            string sourceKind,
            long sourceId,
            PrroFiscalXmlCoreArtifact artifact,
            DateTime utcNow)
        {
            // Identifiers must be positive, and zero or negative values throw before any database
            // work is done.
            if (fiscalJobId <= 0) throw new ArgumentOutOfRangeException("fiscalJobId");
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException("fiscalProfileId");
            if (sourceId <= 0) throw new ArgumentOutOfRangeException("sourceId");
            if (artifact == null) throw new ArgumentNullException("artifact");
            if (artifact.XmlBytes == null || artifact.XmlBytes.Length == 0)
                throw new InvalidOperationException("Prepared fiscal XML bytes are empty.");

            // The source kind is trimmed and must be 1 to 32 characters long, so a null or
            // whitespace-only kind throws.
            string kind = DemandText(sourceKind, "sourceKind", 32);
            // The hash is recomputed from the bytes and compared case-insensitively with the
            // artifact's own hash, so bytes changed after hashing are refused. An uppercase hex
            // form of the same digest still passes and is stored lowercased below.
            string sha = Sha256Hex(artifact.XmlBytes);
            if (!PrroTransportHandoffPolicy.IsSha256(artifact.XmlSha256) ||
                !string.Equals(sha, artifact.XmlSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Prepared fiscal XML SHA does not match exact bytes.");
            // Negative local numbers are refused, and Int32.MaxValue is held back as reserved.
            if (artifact.LocalNumber < 0 || artifact.LocalNumber == Int32.MaxValue)
                throw new InvalidOperationException("Prepared local number is invalid/reserved.");

            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                // A repeated call for the same job returns the existing row in whatever state it
                // has reached, provided every identity field matches. Otherwise it throws. The
                // transaction is committed even though nothing was written.
                PrroNativeSubmissionSnapshot existing = GetByJob(c, tx, fiscalJobId);
                if (existing != null)
                {
                    DemandSamePreparedIdentity(existing, storeId, fiscalProfileId, kind, sourceId, artifact);
                    tx.Commit();
                    return existing;
                }

                // Timestamps are stored as round-trip "o" strings in UTC, which ReadDate parses
                // back. A utcNow of Unspecified kind is treated as local time by ToUniversalTime.
                string now = utcNow.ToUniversalTime().ToString("o");
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"INSERT INTO prro_native_submission_documents(
fiscal_job_id,store_id,fiscal_profile_id,source_kind,source_id,document_uid,local_number,
document_type_code,fiscal_number,xml_sha256,previous_xml_sha256,xml_bytes,state,
send_attempt_count,prepared_at,updated_at)
VALUES(@job,@store,@profile,@kind,@source,@uid,@local,@type,@fn,@xmlSha,@prev,@xml,'Prepared',0,@now,@now);";
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);
                    cmd.Parameters.AddWithValue("@store", storeId);
                    cmd.Parameters.AddWithValue("@profile", fiscalProfileId);
                    cmd.Parameters.AddWithValue("@kind", kind);
                    cmd.Parameters.AddWithValue("@source", sourceId);
                    cmd.Parameters.AddWithValue("@uid", artifact.DocumentUid);
                    cmd.Parameters.AddWithValue("@local", artifact.LocalNumber);
                    cmd.Parameters.AddWithValue("@type", artifact.DocumentTypeCode);
                    cmd.Parameters.AddWithValue("@fn", artifact.FiscalNumber);
                    // The hash is stored lowercased, and a blank previous hash is stored as NULL
                    // through NormalizeSha and Db.
                    cmd.Parameters.AddWithValue("@xmlSha", artifact.XmlSha256.ToLowerInvariant());
                    cmd.Parameters.AddWithValue("@prev", Db(NormalizeSha(artifact.PreviousXmlSha256)));
                    // Binds a copy of the array rather than the caller's own array.
                    cmd.Parameters.AddWithValue("@xml", (byte[])artifact.XmlBytes.Clone());
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.ExecuteNonQuery();
                }

                // Reads the row back inside the same transaction to return the database-assigned
                // id and the values as stored.
                PrroNativeSubmissionSnapshot r = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return r;
            }
        }

        public PrroNativeSubmissionSnapshot MarkSigned(
            long fiscalJobId,
            string expectedXmlSha256,
            PrroFiscalDocumentDryRunResult signed,
            DateTime utcNow)
        {
            // Only a dry-run result that passed both the validation gate and the signature round
            // trip, and was not authorized for transport, can be stored. Its container must be at
            // least 32 bytes long.
            if (signed == null) throw new ArgumentNullException("signed");
            if (!signed.ValidationGatePassed || !signed.SignatureRoundTripPassed || signed.TransportAuthorized)
                throw new InvalidOperationException("Only a successful local v0.40 dry-run artifact can become durable Signed.");
            if (signed.SignedContainer == null || signed.SignedContainer.Length < 32)
                throw new InvalidOperationException("Signed container is missing.");
            // As in Prepare, the container hash is recomputed from the bytes and must match the
            // result's declared hash. The recomputed lowercase value is what gets stored.
            string containerSha = Sha256Hex(signed.SignedContainer);
            if (!PrroTransportHandoffPolicy.IsSha256(signed.SignedContainerSha256) ||
                !string.Equals(containerSha, signed.SignedContainerSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Signed-container SHA mismatch.");

            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                PrroNativeSubmissionSnapshot cur = GetByJob(c, tx, fiscalJobId);
                if (cur == null) throw new InvalidOperationException("Prepared submission was not found.");
                // The policy gate runs before the hash checks, so a row that is not in a state
                // that may become Signed fails here regardless of the hashes.
                PrroNativeSubmissionPolicy.DemandAutomaticTransition(cur.State, "Signed");
                // The stored XML hash must equal both the caller's expected hash and the hash
                // carried by the signed result. NormalizeSha turns a blank expected value into
                // null, which never equals the stored NOT NULL hash, so a blank value always
                // throws.
                if (!String.Equals(cur.XmlSha256, NormalizeSha(expectedXmlSha256), StringComparison.OrdinalIgnoreCase) ||
                    !String.Equals(cur.XmlSha256, signed.XmlSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Signed XML SHA does not match Prepared submission.");

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The state='Prepared' condition acts as a compare-and-set. If another writer
                    // has already moved the row, zero rows change, the throw below fires, and the
                    // transaction is disposed without a commit. Any previous last_error is
                    // cleared.
                    cmd.CommandText =
@"UPDATE prro_native_submission_documents
SET state='Signed',signed_container_sha256=@sha,signed_container=@blob,
signed_at=@now,updated_at=@now,last_error=NULL
WHERE fiscal_job_id=@job AND state='Prepared';";
                    cmd.Parameters.AddWithValue("@sha", containerSha);
                    cmd.Parameters.AddWithValue("@blob", (byte[])signed.SignedContainer.Clone());
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Prepared -> Signed compare-and-set failed.");
                }
                PrroNativeSubmissionSnapshot r = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return r;
            }
        }

        /// <summary>
        /// Atomic Signed -> Sending. The leased signed container is reloaded and re-hashed
        /// inside the same SQLite write transaction as the state/attempt update.
        /// </summary>
        public PrroNativeSubmissionSendLease BeginSending(long fiscalJobId, DateTime utcNow)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                // The snapshot comes from the private GetByJob with the transaction attached, so
                // this read and the updates below see the same committed state.
                PrroNativeSubmissionSnapshot cur = GetByJob(c, tx, fiscalJobId)
                    ?? throw new InvalidOperationException("Submission was not found.");
                // A first gate on the current state. DemandAutomaticTransition below is also
                // consulted before the write.
                if (!PrroNativeSubmissionPolicy.MayBeginTransport(cur.State))
                    throw new InvalidOperationException(
                        "Only Signed submission may begin transport; current state=" + cur.State + ".");

                byte[] sc;
                using (SqliteCommand load = c.CreateCommand())
                {
                    load.Transaction = tx;
                    // The container blob is not part of SelectColumns, so it is loaded here by a
                    // separate query. That query is also guarded by state='Signed' inside the same
                    // transaction.
                    load.CommandText =
                        @"SELECT signed_container,signed_container_sha256
FROM prro_native_submission_documents
WHERE fiscal_job_id=@job AND state='Signed' LIMIT 1;";
                    load.Parameters.AddWithValue("@job", fiscalJobId);
                    using (SqliteDataReader r = load.ExecuteReader())
                    {
                        // A missing row or a NULL blob both throw before any hash is computed.
                        if (!r.Read() || r.IsDBNull(0))
                            throw new InvalidOperationException("Durable signed container is missing.");
                        sc = (byte[])r.GetValue(0);
                        string expected = r.IsDBNull(1) ? null : r.GetString(1);
                        string actual = Sha256Hex(sc);
                        // A malformed stored hash or a mismatch throws, and the loaded buffer is
                        // first passed to PrroTestCheckRequestMaterial.Zero, as in the failed
                        // compare-and-set below. The lease is built only from bytes that passed
                        // this check.
                        if (!PrroTransportHandoffPolicy.IsSha256(expected) ||
                            !String.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                        {
                            PrroTestCheckRequestMaterial.Zero(sc);
                            throw new InvalidOperationException("Durable signed-container SHA mismatch.");
                        }
                    }
                }

                PrroNativeSubmissionPolicy.DemandAutomaticTransition(
                    cur.State, "Sending");
                string now = utcNow.ToUniversalTime().ToString("o");
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Each successful call adds one to send_attempt_count, so the first send of a
                    // row moves the count from 0 to 1. The row then stays in Sending until
                    // RecordTransportOutcome or QuarantineInterruptedSending moves it.
                    cmd.CommandText =
@"UPDATE prro_native_submission_documents
SET state='Sending',send_attempt_count=send_attempt_count+1,
sending_started_at=@now,updated_at=@now,last_error=NULL
WHERE fiscal_job_id=@job AND state='Signed';";
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        PrroTestCheckRequestMaterial.Zero(sc);
                        throw new InvalidOperationException("Signed -> Sending compare-and-set failed.");
                    }
                }

                // Re-read after the update, so AttemptNumber is the incremented count.
                // SignedContainer is the verified buffer loaded above, handed to the caller.
                PrroNativeSubmissionSnapshot s = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return new PrroNativeSubmissionSendLease
                {
                    SubmissionId = s.Id,
                    FiscalJobId = s.FiscalJobId,
                    FiscalProfileId = s.FiscalProfileId,
                    LocalNumber = s.LocalNumber,
                    FiscalNumber = s.FiscalNumber,
                    XmlSha256 = s.XmlSha256,
                    SignedContainerSha256 = s.SignedContainerSha256,
                    SignedContainer = sc,
                    AttemptNumber = s.SendAttemptCount
                };
            }
        }

        /// <summary>
        /// Crash/startup recovery: every durable Sending is immediately quarantined as
        /// TransportUnknown. Sending is never automatically replayed after restart.
        /// </summary>
        public int QuarantineInterruptedSending(long storeId, DateTime utcNow)
        {
            // One bulk UPDATE for the store with no policy call and no per-row read. It returns
            // the number of rows moved, for example 3 Sending rows give 3 and none give 0.
            // terminal_at is left untouched. Rows moved here can later go through
            // ResolveUncertainWithEvidence, which accepts TransportUnknown.
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"UPDATE prro_native_submission_documents
SET state='TransportUnknown',
last_error='Process/startup recovery found durable Sending. Automatic retry is forbidden; reconcile first.',
updated_at=@now
WHERE store_id=@store AND state='Sending';";
                cmd.Parameters.AddWithValue("@store", storeId);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                int n = cmd.ExecuteNonQuery();
                tx.Commit();
                return n;
            }
        }

        public PrroNativeSubmissionSnapshot RecordTransportOutcome(
            long fiscalJobId,
            string classification,
            int? dpsStatusCode,
            string dpsId,
            long? handoffId,
            long? transportResultId,
            string message,
            DateTime utcNow)
        {
            // The classification is mapped before any connection is opened, so an unknown value
            // throws without touching the database.
            string target = ClassificationToState(classification);
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                PrroNativeSubmissionSnapshot cur = GetByJob(c, tx, fiscalJobId)
                    ?? throw new InvalidOperationException("Submission was not found.");
                PrroNativeSubmissionPolicy.DemandAutomaticTransition(cur.State, target);
                // terminal_at gets the current time only when the target counts as terminal.
                // Otherwise NULL is written explicitly into the column.
                string terminal = PrroNativeSubmissionStates.IsTerminal(target)
                    ? utcNow.ToUniversalTime().ToString("o") : null;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Only a Sending row is updated. The DPS status and id, the handoff and result
                    // ids, and last_error are all overwritten, and blank texts and absent numbers
                    // become NULL.
                    cmd.CommandText =
@"UPDATE prro_native_submission_documents
SET state=@state,dps_status_code=@status,dps_id=@dps,
handoff_id=@handoff,transport_result_id=@result,last_error=@message,
terminal_at=@terminal,updated_at=@now
WHERE fiscal_job_id=@job AND state='Sending';";
                    cmd.Parameters.AddWithValue("@state", target);
                    cmd.Parameters.AddWithValue("@status", dpsStatusCode.HasValue ? (object)dpsStatusCode.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@dps", Db(dpsId));
                    cmd.Parameters.AddWithValue("@handoff", handoffId.HasValue ? (object)handoffId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@result", transportResultId.HasValue ? (object)transportResultId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@message", Db(message));
                    cmd.Parameters.AddWithValue("@terminal", terminal != null ? (object)terminal : DBNull.Value);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Sending -> outcome compare-and-set failed.");
                }
                PrroNativeSubmissionSnapshot r = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return r;
            }
        }

        public PrroNativeSubmissionSnapshot ResolveUncertainWithEvidence(
            long fiscalJobId,
            NorvaFen.Models.PrroReconciliationEvidence evidence,
            DateTime utcNow)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                PrroNativeSubmissionSnapshot cur = GetByJob(c, tx, fiscalJobId)
                    ?? throw new InvalidOperationException("Submission was not found.");
                // Only a row whose state the policy allows for evidence resolution gets this far,
                // and the error text names TransportUnknown and NeedsReview.
                if (!PrroNativeSubmissionPolicy.MayResolveByEvidence(cur.State))
                    throw new InvalidOperationException("Evidence resolution is only allowed for TransportUnknown/NeedsReview.");

                // The policy chooses the target from the stored local number, the stored XML hash
                // and the evidence. The code below also handles a null evidence object.
                string target = PrroNativeSubmissionPolicy.ResolveUncertain(cur.LocalNumber, cur.XmlSha256, evidence);
                // NeedsReview keeps the row open: it sets no terminal_at and changes no DPS id,
                // and it records the evidence message, or "Evidence absent." when there is no
                // evidence.
                if (target == "NeedsReview")
                {
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
@"UPDATE prro_native_submission_documents
SET state='NeedsReview',resolution_kind='NeedsReview',
last_error=@message,updated_at=@now
WHERE fiscal_job_id=@job AND state IN ('TransportUnknown','NeedsReview');";
                        cmd.Parameters.AddWithValue("@message", Db(evidence == null ? "Evidence absent." : evidence.Message));
                        cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        cmd.Parameters.AddWithValue("@job", fiscalJobId);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Any target other than NeedsReview is treated as a confirmed result: Accepted
                    // maps to ConfirmedAccepted and every other value to ConfirmedNotSaved. The
                    // target is written straight into state, so a name outside the CHECK list
                    // makes the UPDATE fail.
                    string resolution = target == "Accepted"
                        ? "ConfirmedAccepted" : "ConfirmedNotSaved";
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
@"UPDATE prro_native_submission_documents
SET state=@state,resolution_kind=@resolution,
dps_id=COALESCE(@dps,dps_id),last_error=@message,
terminal_at=@now,updated_at=@now
WHERE fiscal_job_id=@job AND state IN ('TransportUnknown','NeedsReview');";
                        cmd.Parameters.AddWithValue("@state", target);
                        cmd.Parameters.AddWithValue("@resolution", resolution);
                        cmd.Parameters.AddWithValue("@dps", Db(evidence == null ? null : evidence.DpsId));
                        cmd.Parameters.AddWithValue("@message", Db(evidence == null ? null : evidence.Message));
                        cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        cmd.Parameters.AddWithValue("@job", fiscalJobId);
                        // The state IN guard makes this a compare-and-set, so a row that changed
                        // state during the call fails here and nothing is committed.
                        if (cmd.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Proof-gated uncertain resolution compare-and-set failed.");
                    }
                }
                PrroNativeSubmissionSnapshot r = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return r;
            }
        }

        public List<PrroNativeSubmissionSnapshot> ListByStoreStates(long storeId, params string[] states)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            // The states are deduplicated with ordinal comparison, and a null or empty list
            // throws. Each name must be known, so names differing only in case are rejected.
            HashSet<string> set = new HashSet<string>(states ?? new string[0], StringComparer.Ordinal);
            if (set.Count == 0) throw new InvalidOperationException("At least one Native PRRO submission state is required.");
            foreach (string st in set)
            {
                if (!PrroNativeSubmissionStates.IsKnown(st))
                    throw new InvalidOperationException("Unknown Native PRRO submission state: " + st + ".");
            }

            List<PrroNativeSubmissionSnapshot> rows = new List<PrroNativeSubmissionSnapshot>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Builds one generated parameter per state, so only placeholder names enter the
                // SQL text. For example, Sending and TransportUnknown produce "state IN
                // (@s0,@s1)".
                List<string> p = new List<string>();
                int i = 0;
                foreach (string s in set)
                {
                    string name = "@s" + i++;
                    p.Add(name);
                    cmd.Parameters.AddWithValue(name, s);
                }
                cmd.CommandText = SelectColumns +
                    " FROM prro_native_submission_documents WHERE store_id=@store AND state IN (" +
                    string.Join(",", p.ToArray()) + ") ORDER BY fiscal_profile_id,id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(Read(r));
            }
            return rows;
        }

        public PrroNativeSubmissionSnapshot GetByJob(long fiscalJobId)
        {
            // A read without a transaction; it returns null when no row exists for the job.
            using (SqliteConnection c = Database.OpenConnection())
                return GetByJob(c, null, fiscalJobId);
        }

        /// <summary>
        /// Loads exact XML bytes from the durable Prepared baseline for dry-run signing.
        /// The lease is rejected unless the row is Prepared, no attempt has started, and
        /// the prepared SHA-256 is reproduced.
        /// </summary>
        public PrroNativePreparedXmlLease LoadPreparedXmlLease(long fiscalJobId)
        {
            // Uses its own column list that includes xml_bytes, so the ordinals below follow this
            // query, not SelectColumns.
            if (fiscalJobId <= 0) throw new ArgumentOutOfRangeException("fiscalJobId");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"SELECT fiscal_job_id,store_id,fiscal_profile_id,source_kind,source_id,
document_uid,local_number,document_type_code,fiscal_number,xml_sha256,
COALESCE(previous_xml_sha256,''),xml_bytes,state,send_attempt_count
FROM prro_native_submission_documents
WHERE fiscal_job_id=@job
LIMIT 1;";
                cmd.Parameters.AddWithValue("@job", fiscalJobId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("Prepared Native PRRO submission was not found.");
                    string state = r.GetString(12);
                    // Leasing requires state Prepared and an attempt count of zero; either
                    // condition failing throws before the bytes are read.
                    if (!String.Equals(state, "Prepared", StringComparison.Ordinal))
                        throw new InvalidOperationException("Exact XML can be leased for signing only from Prepared state; current=" + state + ".");
                    if (r.GetInt32(13) != 0)
                        throw new InvalidOperationException("Prepared submission unexpectedly has prior send attempts.");
                    byte[] xml = (byte[])r.GetValue(11);
                    if (xml == null || xml.Length == 0)
                        throw new InvalidOperationException("Durable Prepared XML bytes are missing.");
                    string sha = r.GetString(9);
                    string actual = Sha256Hex(xml);
                    // The stored hash must be well formed and match the recomputed hash. On a
                    // mismatch the buffer goes to PrroTestCheckRequestMaterial.Zero before the
                    // throw.
                    if (!PrroTransportHandoffPolicy.IsSha256(sha) || !String.Equals(sha, actual, StringComparison.OrdinalIgnoreCase))
                    {
                        PrroTestCheckRequestMaterial.Zero(xml);
                        throw new InvalidOperationException("Durable Prepared XML SHA-256 mismatch.");
                    }
                    // The caller receives the verified buffer itself. A previous hash that
                    // COALESCE turned into an empty string becomes null again, the reverse of
                    // Prepare storing a blank value as NULL.
                    return new PrroNativePreparedXmlLease
                    {
                        FiscalJobId = r.GetInt64(0),
                        StoreId = r.GetInt64(1),
                        FiscalProfileId = r.GetInt64(2),
                        SourceKind = r.GetString(3),
                        SourceId = r.GetInt64(4),
                        DocumentUid = r.GetString(5),
                        LocalNumber = r.GetInt32(6),
                        DocumentTypeCode = r.GetInt32(7),
                        FiscalNumber = r.GetString(8),
                        XmlSha256 = sha,
                        PreviousXmlSha256 = r.IsDBNull(10) || String.IsNullOrWhiteSpace(r.GetString(10)) ? null : r.GetString(10),
                        XmlBytes = xml
                    };
                }
            }
        }

        /// <summary>
        /// The transaction is null for the plain public read and set inside write methods.
        /// Microsoft.Data.Sqlite requires commands on a connection with an open transaction to name
        /// that transaction. LIMIT 1 relies on the UNIQUE fiscal_job_id.
        /// </summary>
        private static PrroNativeSubmissionSnapshot GetByJob(SqliteConnection c, SqliteTransaction tx, long fiscalJobId)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = SelectColumns +
                    " FROM prro_native_submission_documents WHERE fiscal_job_id=@job LIMIT 1;";
                cmd.Parameters.AddWithValue("@job", fiscalJobId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    return r.Read() ? Read(r) : null;
            }
        }

        /// <summary>
        /// Maps a row in SelectColumns order. The coalesced texts (previous hash, container hash,
        /// DPS id, resolution kind, last error) arrive as empty strings rather than null, while
        /// nullable ids, the status code and the timestamps become null.
        /// </summary>
        private static PrroNativeSubmissionSnapshot Read(SqliteDataReader r)
        {
            PrroNativeSubmissionSnapshot s = new PrroNativeSubmissionSnapshot
            {
                Id = r.GetInt64(0),
                FiscalJobId = r.GetInt64(1),
                StoreId = r.GetInt64(2),
                FiscalProfileId = r.GetInt64(3),
                SourceKind = r.GetString(4),
                SourceId = r.GetInt64(5),
                DocumentUid = r.GetString(6),
                LocalNumber = r.GetInt32(7),
                DocumentTypeCode = r.GetInt32(8),
                FiscalNumber = r.GetString(9),
                XmlSha256 = r.GetString(10),
                PreviousXmlSha256 = r.GetString(11),
                SignedContainerSha256 = r.GetString(12),
                State = r.GetString(13),
                SendAttemptCount = r.GetInt32(14),
                HandoffId = r.IsDBNull(15) ? null : (long?)r.GetInt64(15),
                TransportResultId = r.IsDBNull(16) ? null : (long?)r.GetInt64(16),
                DpsStatusCode = r.IsDBNull(17) ? null : (int?)r.GetInt32(17),
                DpsId = r.GetString(18),
                ResolutionKind = r.GetString(19),
                LastError = r.GetString(20),
                PreparedAtUtc = ReadDate(r.GetString(21)),
                SignedAtUtc = r.IsDBNull(22) ? null : (DateTime?)ReadDate(r.GetString(22)),
                SendingStartedAtUtc = r.IsDBNull(23) ? null : (DateTime?)ReadDate(r.GetString(23)),
                TerminalAtUtc = r.IsDBNull(24) ? null : (DateTime?)ReadDate(r.GetString(24)),
                UpdatedAtUtc = ReadDate(r.GetString(25))
            };
            return s;
        }

        /// <summary>
        /// Every identity field must match. DocumentUid and the XML hash are compared
        /// case-insensitively and the others exactly. The XML bytes are not compared: Prepare has
        /// already checked that the incoming bytes hash to artifact.XmlSha256, so an equal hash
        /// stands for equal bytes. The previous hash is not compared.
        /// </summary>
        private static void DemandSamePreparedIdentity(
            PrroNativeSubmissionSnapshot existing,
            long storeId,
            long fiscalProfileId,
            string sourceKind,
            long sourceId,
            PrroFiscalXmlCoreArtifact artifact)
        {
            if (existing.StoreId != storeId
                || existing.FiscalProfileId != fiscalProfileId
                || existing.SourceId != sourceId
                || !String.Equals(existing.SourceKind, sourceKind, StringComparison.Ordinal)
                || !String.Equals(existing.DocumentUid, artifact.DocumentUid, StringComparison.OrdinalIgnoreCase)
                || existing.LocalNumber != artifact.LocalNumber
                || existing.DocumentTypeCode != artifact.DocumentTypeCode
                || !String.Equals(existing.FiscalNumber, artifact.FiscalNumber, StringComparison.Ordinal)
                || !String.Equals(existing.XmlSha256, artifact.XmlSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Fiscal job already has a different immutable Native PRRO prepared document.");
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "accepted" throws.
        /// </summary>
        private static string ClassificationToState(string classification)
        {
            if (classification == "Accepted") return "Accepted";
            if (classification == "Rejected") return "Rejected";
            if (classification == "TransportUnknown") return "TransportUnknown";
            if (classification == "NeedsReview") return "NeedsReview";
            throw new InvalidOperationException("Unknown transport classification.");
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, two per digest byte, so the byte 0x0A becomes
        /// "0a". The digest array is passed to PrroTestCheckRequestMaterial.Zero in finally,
        /// whether formatting succeeds or not.
        /// </summary>
        private static string Sha256Hex(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(value);
                try
                {
                    StringBuilder sb = new StringBuilder(h.Length * 2);
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
                finally { PrroTestCheckRequestMaterial.Zero(h); }
            }
        }

        /// <summary>
        /// A blank value becomes null, and anything else is trimmed and lowercased, so " AB12 "
        /// becomes "ab12".
        /// </summary>
        private static string NormalizeSha(string value)
        {
            return String.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Optional text parameters go through here, so blank strings are stored as NULL and other
        /// values are stored trimmed.
        /// </summary>
        private static object Db(string value)
        {
            return String.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Null counts as empty, and the length limit applies after trimming, so "  Sale  " is
        /// returned as "Sale".
        /// </summary>
        private static string DemandText(string value, string name, int max)
        {
            string s = (value ?? String.Empty).Trim();
            if (s.Length == 0 || s.Length > max) throw new InvalidOperationException(name + " is invalid.");
            return s;
        }

        /// <summary>
        /// RoundtripKind keeps the UTC or offset marker written by the "o" format, and the result
        /// is converted to UTC. A stored value with no marker parses as Unspecified, and
        /// ToUniversalTime treats it as local time.
        /// </summary>
        private static DateTime ReadDate(string value)
        {
            DateTime d;
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out d))
                throw new InvalidOperationException("Invalid Native PRRO submission timestamp.");
            return d.ToUniversalTime();
        }
    }
}
