/*
 * Keeps a durable local-number chain for each fiscal profile in two SQLite tables: one counter row
 * per profile, and one reservation row per fiscal job. Reserve validates the request, replays an
 * existing reservation for the same job, refuses while the policy sees an unresolved reservation,
 * then takes a generation and local number and advances the counter, all in one write transaction.
 * MarkPrepared, MarkNeedsReview, ConfirmAccepted and ConfirmNotAccepted each move a reservation's
 * state with a guarded UPDATE whose WHERE repeats the allowed source states. ConfirmAccepted also
 * moves the profile's accepted-hash anchor, and the next reservation records that anchor as its
 * expected predecessor. The private readers map rows through shared column orders and helpers that
 * turn blank strings to null and back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    /// <summary>
    /// Durable repository for the local native PRRO local-number chain.
    ///
    /// The repository does not allocate a MAX()+1 from receipts table. It keeps a
    /// single per-profile counter row, and every document reservation is tied to
    /// a FiscalJobId. Conflicts therefore block at document/outbox level instead
    /// of being discovered after a device or Fiscal Service restart.
    /// </summary>
    public sealed class PrroNativeChainRepository
    {
        /// <summary>
        /// Running EnsureSchema here lets every method assume the tables exist, at the cost of one
        /// connection per construction.
        /// </summary>
        public PrroNativeChainRepository()
        {
            EnsureSchema();
        }

        /// <summary>
        /// Safe to call repeatedly because every statement uses IF NOT EXISTS, but for the same
        /// reason it never alters a table or index that already exists.
        /// </summary>
        public void EnsureSchema()
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // The primary key on the state table allows one counter row per profile, and the
                // UNIQUE fiscal_job_id gives each job at most one reservation, which Reserve's
                // replay path relies on. The CHECK limits state to the five names that the string
                // comparisons below use. The profile/state/id index matches GetBlocking's filter
                // and ordering. Because fiscal_job_id is part of the unique index, distinct local
                // numbers within a generation come from the counter advance in Reserve.
                cmd.CommandText =
@"CREATE TABLE IF NOT EXISTS prro_native_chain_state(
 fiscal_profile_id INTEGER PRIMARY KEY,
 shift_generation INTEGER NOT NULL DEFAULT 0,
 next_local_number INTEGER NOT NULL DEFAULT 1,
 last_accepted_xml_sha256 TEXT NULL,
 last_accepted_local_number INTEGER NULL,
 last_accepted_reservation_id INTEGER NULL,
 updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS prro_native_chain_reservations(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 fiscal_profile_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL UNIQUE,
 shift_generation INTEGER NOT NULL,
 kind TEXT NOT NULL,
 local_number INTEGER NOT NULL,
 expected_previous_xml_sha256 TEXT NULL,
 prepared_xml_sha256 TEXT NULL,
 state TEXT NOT NULL,
 resolution_message TEXT NULL,
 reserved_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 CHECK(state IN ('Reserved','Prepared','Accepted','NotAccepted','NeedsReview'))
);
CREATE INDEX IF NOT EXISTS ix_prro_native_chain_res_profile_state
 ON prro_native_chain_reservations(fiscal_profile_id,state,id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_chain_res_generation_local_job
 ON prro_native_chain_reservations(fiscal_profile_id,shift_generation,local_number,fiscal_job_id);";
                // Microsoft.Data.Sqlite runs every statement in the CommandText, so this single
                // call creates both tables and both indexes.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Idempotent per fiscal job: a repeated call with the same job, profile and kind returns
        /// the stored row and consumes no number. Example of a new reservation: when the state row
        /// has generation 3, an opening request gets generation 4 with local number 0 and resets
        /// the counter to 1. A later non-opening request stays in generation 4 and takes its local
        /// number from the policy, which is given the stored counter.
        /// </summary>
        public PrroNativeChainReservation Reserve(
            PrroNativeChainReserveRequest request,
            DateTime utcNow)
        {
            // Validation runs before any connection or transaction is opened, so malformed
            // requests touch nothing.
            DemandReserveRequest(request);

            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                // The replay lookup comes before the blocking check, so a job whose own unresolved
                // reservation is the blocking row still gets that row back. Commit ends a
                // transaction that wrote nothing.
                PrroNativeChainReservation existing = GetByJob(c, tx, request.FiscalJobId);
                if (existing != null)
                {
                    // Only the profile and kind are compared; a job id reused with a different
                    // profile or kind throws instead of returning someone else's reservation.
                    DemandSameRequest(existing, request);
                    tx.Commit();
                    return existing;
                }

                // GetBlocking returns the oldest unresolved reservation for this profile, or null,
                // and the policy decides whether it stops a new reservation.
                PrroNativeChainReservation blocking = GetBlocking(c, tx, request.FiscalProfileId);
                if (!PrroNativeChainPolicy.CanReserve(blocking))
                    throw new InvalidOperationException(
                        "Native PRRO chain is blocked by unresolved fiscal job #" +
                        blocking.FiscalJobId.ToString() + " in state " + blocking.State +
                        ". Reconcile/finalize it before preparing another document.");

                // On a profile's first reservation this creates the counter row with generation 0
                // and next number 1 inside the same transaction.
                PrroNativeChainState state = GetOrCreateState(
                    c,
                    tx,
                    request.FiscalProfileId,
                    utcNow);

                long generation;
                int localNumber;

                // An opening document starts a new generation. The checked add throws
                // OverflowException instead of wrapping. Local number 0 belongs to the opening
                // document, and the counter is reset to 1 for the documents that follow.
                if (request.IsOpeningShift)
                {
                    generation = checked(state.ShiftGeneration + 1L);
                    localNumber = 0;
                    UpdateGenerationAndNextLocal(c, tx, request.FiscalProfileId, generation, 1, utcNow);
                }
                else
                {
                    // A freshly created state row has generation 0, so non-opening documents need
                    // at least one reserved opening for the profile first.
                    if (state.ShiftGeneration <= 0)
                        throw new InvalidOperationException(
                            "Native PRRO non-opening document cannot be reserved before an opening generation exists.");

                    generation = state.ShiftGeneration;
                    // The policy validates the stored counter and returns the number to use, and a
                    // separate policy call computes the value written back, so both rules live in
                    // PrroNativeChainPolicy.
                    localNumber = PrroNativeChainPolicy.DemandAndGetNextNonOpeningLocal(
                        state.NextLocalNumber);

                    int nextLocalNumber = PrroNativeChainPolicy.AdvanceNonOpeningCounter(
                        state.NextLocalNumber);
                    UpdateNextLocal(c, tx, request.FiscalProfileId, nextLocalNumber, utcNow);
                }

                // This captures the profile's last accepted hash at reservation time.
                // ConfirmAccepted later requires the state anchor to still equal it, so any
                // acceptance in between makes this reservation fail at confirmation.
                string expectedPrevious = PrroNativeChainPolicy.NormalizeAnchor(
                    state.LastAcceptedXmlSha256);

                // Timestamps are stored as round-trip "o" strings in UTC, which ReadDate parses
                // back with RoundtripKind. The same value fills reserved_at and updated_at.
                string now = utcNow.ToUniversalTime().ToString("o");

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"INSERT INTO prro_native_chain_reservations(
fiscal_profile_id,fiscal_job_id,shift_generation,kind,local_number,
expected_previous_xml_sha256,state,reserved_at,updated_at)
VALUES(@profile,@job,@generation,@kind,@local,@prev,'Reserved',@now,@now);";

                    cmd.Parameters.AddWithValue("@profile", request.FiscalProfileId);
                    cmd.Parameters.AddWithValue("@job", request.FiscalJobId);
                    cmd.Parameters.AddWithValue("@generation", generation);
                    // Kind is stored trimmed, and DemandSameRequest compares replays against the
                    // trimmed request kind.
                    cmd.Parameters.AddWithValue("@kind", request.Kind.Trim());
                    cmd.Parameters.AddWithValue("@local", localNumber);
                    // Db stores a null or blank anchor as NULL, so a profile's first document has
                    // no expected predecessor.
                    cmd.Parameters.AddWithValue("@prev", Db(expectedPrevious));
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.ExecuteNonQuery();
                }

                // Re-reading inside the transaction returns the row with its AUTOINCREMENT id and
                // stored values.
                PrroNativeChainReservation result = GetByJob(c, tx, request.FiscalJobId);
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// Records the hash of the exact XML that was prepared. The policy check runs first, and
        /// the UPDATE only matches a row still in Reserved. If the row is already Prepared or
        /// resolved, zero rows change, the method throws, and disposing the uncommitted transaction
        /// rolls it back.
        /// </summary>
        public PrroNativeChainReservation MarkPrepared(
            long fiscalJobId,
            string exactXmlSha256,
            DateTime utcNow)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                PrroNativeChainReservation r = GetByJob(c, tx, fiscalJobId)
                    ?? throw new InvalidOperationException("Native PRRO chain reservation was not found.");

                PrroNativeChainPolicy.DemandPreparedXml(r, exactXmlSha256);

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"UPDATE prro_native_chain_reservations
SET state='Prepared',
prepared_xml_sha256=@sha,
updated_at=@now
WHERE fiscal_job_id=@job
  AND state='Reserved';";

                    // Hashes are stored trimmed and lower-cased, so stored text is consistent even
                    // though the anchor comparison later ignores case.
                    cmd.Parameters.AddWithValue("@sha", exactXmlSha256.Trim().ToLowerInvariant());
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);

                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Reserved -> Prepared compare-and-set failed.");
                }

                PrroNativeChainReservation updated = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return updated;
            }
        }

        /// <summary>
        /// Moves a Prepared reservation to NeedsReview, or rewrites the message of one already
        /// there; the row stays unresolved and keeps blocking the profile.
        /// </summary>
        public PrroNativeChainReservation MarkNeedsReview(
            long fiscalJobId,
            string message,
            DateTime utcNow)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                PrroNativeChainReservation r = GetByJob(c, tx, fiscalJobId)
                    ?? throw new InvalidOperationException("Native PRRO chain reservation was not found.");

                // The pre-check gives a clear error for Reserved or resolved rows, and the WHERE
                // clause repeats the same condition.
                if (r.State != "Prepared" &&
                    r.State != "NeedsReview")
                    throw new InvalidOperationException(
                        "Only Prepared/NeedsReview reservation can enter NeedsReview.");

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"UPDATE prro_native_chain_reservations
SET state='NeedsReview',
resolution_message=@message,
updated_at=@now
WHERE fiscal_job_id=@job
  AND state IN ('Prepared','NeedsReview');";

                    // A null or blank message becomes NULL, so repeating the call without text
                    // clears an earlier message.
                    cmd.Parameters.AddWithValue("@message", Db(message));
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);
                    cmd.ExecuteNonQuery();
                }

                PrroNativeChainReservation updated = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return updated;
            }
        }

        /// <summary>
        /// Commits an acceptance. The policy checks the proof hash against the reservation, the
        /// anchor must be unchanged since reservation, the state anchor moves to the accepted hash,
        /// and the reservation becomes Accepted. Both updates share one transaction, so a failure
        /// in either leaves both unchanged. Example: reserved when the anchor was A, but another
        /// job was accepted first and set it to B, so this call throws.
        /// </summary>
        public PrroNativeChainReservation ConfirmAccepted(
            long fiscalJobId,
            string acceptedXmlSha256,
            string message,
            DateTime utcNow)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                PrroNativeChainReservation r = GetByJob(c, tx, fiscalJobId)
                    ?? throw new InvalidOperationException("Native PRRO chain reservation was not found.");

                PrroNativeChainPolicy.DemandAcceptedProof(r, acceptedXmlSha256);

                // The state row normally already exists from Reserve; GetOrCreateState is used
                // here so a missing row yields a created one instead of null.
                PrroNativeChainState state = GetOrCreateState(
                    c,
                    tx,
                    r.FiscalProfileId,
                    utcNow);

                // Both sides go through the same normalization before the case-insensitive
                // comparison.
                string currentAnchor = PrroNativeChainPolicy.NormalizeAnchor(
                    state.LastAcceptedXmlSha256);

                string expectedAnchor = PrroNativeChainPolicy.NormalizeAnchor(
                    r.ExpectedPreviousXmlSha256);

                if (!string.Equals(currentAnchor, expectedAnchor, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "Native PRRO chain anchor changed since this document was reserved.");

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The anchor moves first; if no state row matches, the throw happens before
                    // the reservation is touched.
                    cmd.CommandText =
@"UPDATE prro_native_chain_state
SET last_accepted_xml_sha256=@sha,
last_accepted_local_number=@local,
last_accepted_reservation_id=@reservation,
updated_at=@now
WHERE fiscal_profile_id=@profile;";

                    // The new anchor becomes the expected predecessor of reservations made after
                    // this commit. Reservations made earlier keep the anchor they captured.
                    cmd.Parameters.AddWithValue("@sha", acceptedXmlSha256.Trim().ToLowerInvariant());
                    cmd.Parameters.AddWithValue("@local", r.LocalNumber);
                    cmd.Parameters.AddWithValue("@reservation", r.Id);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@profile", r.FiscalProfileId);

                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Native PRRO accepted chain-anchor update failed.");
                }

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Only Prepared or NeedsReview rows match; a Reserved row changes nothing, and
                    // the throw rolls back the anchor update above.
                    cmd.CommandText =
@"UPDATE prro_native_chain_reservations
SET state='Accepted',
resolution_message=@message,
updated_at=@now
WHERE fiscal_job_id=@job
  AND state IN ('Prepared','NeedsReview');";

                    cmd.Parameters.AddWithValue("@message", Db(message));
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);

                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Native PRRO reservation Accepted compare-and-set failed.");
                }

                PrroNativeChainReservation updated = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return updated;
            }
        }

        /// <summary>
        /// Finalizes an unresolved reservation as NotAccepted. The state row is not touched, so the
        /// anchor stays put and the counter is not rewound; the local number stays used. Resolving
        /// the row removes it from GetBlocking's set, which can unblock the profile.
        /// </summary>
        public PrroNativeChainReservation ConfirmNotAccepted(
            long fiscalJobId,
            string message,
            DateTime utcNow)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                PrroNativeChainReservation r = GetByJob(c, tx, fiscalJobId)
                    ?? throw new InvalidOperationException("Native PRRO chain reservation was not found.");

                // Reserved is accepted here as well, so a reservation abandoned before preparation
                // can still be closed.
                if (r.State != "Prepared" &&
                    r.State != "NeedsReview" &&
                    r.State != "Reserved")
                    throw new InvalidOperationException(
                        "Only unresolved reservation can be finalized NotAccepted.");

                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"UPDATE prro_native_chain_reservations
SET state='NotAccepted',
resolution_message=@message,
updated_at=@now
WHERE fiscal_job_id=@job
  AND state IN ('Reserved','Prepared','NeedsReview');";

                    cmd.Parameters.AddWithValue("@message", Db(message));
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@job", fiscalJobId);

                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException(
                            "Native PRRO NotAccepted compare-and-set failed.");
                }

                PrroNativeChainReservation updated = GetByJob(c, tx, fiscalJobId);
                tx.Commit();
                return updated;
            }
        }

        /// <summary>
        /// Read-only reconciliation query for operator UI / support diagnostics.
        /// </summary>
        public List<PrroNativeChainReservation> ListUnresolved()
        {
            // Plain read with no transaction; an empty list means no profile has an unresolved
            // reservation.
            var list = new List<PrroNativeChainReservation>();

            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Rows are ordered by profile, then id, so the first row listed for each profile
                // is the one GetBlocking returns for it.
                cmd.CommandText =
@"SELECT id,fiscal_profile_id,fiscal_job_id,shift_generation,kind,local_number,
COALESCE(expected_previous_xml_sha256,''),COALESCE(prepared_xml_sha256,''),
state,COALESCE(resolution_message,''),reserved_at,updated_at
FROM prro_native_chain_reservations
WHERE state IN ('Reserved','Prepared','NeedsReview')
ORDER BY fiscal_profile_id,id;";

                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(ReadReservation(r));
            }

            return list;
        }

        /// <summary>
        /// Opens its own connection with no transaction and returns null when the profile has no
        /// state row; unlike GetOrCreateState, it never creates one.
        /// </summary>
        public PrroNativeChainState GetState(long fiscalProfileId)
        {
            using (SqliteConnection c = Database.OpenConnection())
                return GetState(c, null, fiscalProfileId);
        }

        /// <summary>
        /// Returns null when the job has no reservation.
        /// </summary>
        public PrroNativeChainReservation GetByJob(long fiscalJobId)
        {
            using (SqliteConnection c = Database.OpenConnection())
                return GetByJob(c, null, fiscalJobId);
        }

        // ---------- Internals ----------

        private static PrroNativeChainState GetOrCreateState(
            SqliteConnection c,
            SqliteTransaction tx,
            long profileId,
            DateTime utcNow)
        {
            // Runs inside the caller's transaction, so a created row commits or rolls back
            // together with the caller's later updates.
            PrroNativeChainState existing = GetState(c, tx, profileId);
            if (existing != null) return existing;

            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"INSERT INTO prro_native_chain_state(
fiscal_profile_id,shift_generation,next_local_number,updated_at)
VALUES(@profile,0,1,@now);";

                cmd.Parameters.AddWithValue("@profile", profileId);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.ExecuteNonQuery();
            }

            // The re-read returns the row with the defaults just inserted and the same mapping as
            // any other read.
            return GetState(c, tx, profileId);
        }

        private static PrroNativeChainState GetState(
            SqliteConnection c,
            SqliteTransaction tx,
            long profileId)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // COALESCE turns a NULL hash into an empty string, which EmptyToNull maps back to
                // null, so NULL and blank both read as null.
                cmd.CommandText =
@"SELECT fiscal_profile_id,shift_generation,next_local_number,
COALESCE(last_accepted_xml_sha256,''),
last_accepted_local_number,last_accepted_reservation_id,updated_at
FROM prro_native_chain_state
WHERE fiscal_profile_id=@profile
LIMIT 1;";

                cmd.Parameters.AddWithValue("@profile", profileId);

                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    // No row yields null; GetOrCreateState uses this to decide whether to insert.
                    if (!r.Read()) return null;

                    return new PrroNativeChainState
                    {
                        FiscalProfileId = r.GetInt64(0),
                        ShiftGeneration = r.GetInt64(1),
                        NextLocalNumber = r.GetInt32(2),
                        LastAcceptedXmlSha256 = EmptyToNull(r.GetString(3)),
                        LastAcceptedLocalNumber = r.IsDBNull(4) ? (int?)null : r.GetInt32(4),
                        LastAcceptedReservationId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
                        UpdatedAtUtc = ReadDate(r.GetString(6))
                    };
                }
            }
        }

        /// <summary>
        /// Picks the oldest unresolved reservation by id; LIMIT 1 returns a single row even when
        /// several are unresolved.
        /// </summary>
        private static PrroNativeChainReservation GetBlocking(
            SqliteConnection c,
            SqliteTransaction tx,
            long profileId)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"SELECT id,fiscal_profile_id,fiscal_job_id,shift_generation,kind,local_number,
COALESCE(expected_previous_xml_sha256,''),COALESCE(prepared_xml_sha256,''),
state,COALESCE(resolution_message,''),reserved_at,updated_at
FROM prro_native_chain_reservations
WHERE fiscal_profile_id=@profile
  AND state IN ('Reserved','Prepared','NeedsReview')
ORDER BY id
LIMIT 1;";

                cmd.Parameters.AddWithValue("@profile", profileId);

                using (SqliteDataReader r = cmd.ExecuteReader())
                    return r.Read() ? ReadReservation(r) : null;
            }
        }

        private static PrroNativeChainReservation GetByJob(
            SqliteConnection c,
            SqliteTransaction tx,
            long fiscalJobId)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"SELECT id,fiscal_profile_id,fiscal_job_id,shift_generation,kind,local_number,
COALESCE(expected_previous_xml_sha256,''),COALESCE(prepared_xml_sha256,''),
state,COALESCE(resolution_message,''),reserved_at,updated_at
FROM prro_native_chain_reservations
WHERE fiscal_job_id=@job
LIMIT 1;";

                // fiscal_job_id is UNIQUE in the schema, so at most one row can match.
                cmd.Parameters.AddWithValue("@job", fiscalJobId);

                using (SqliteDataReader r = cmd.ExecuteReader())
                    return r.Read() ? ReadReservation(r) : null;
            }
        }

        /// <summary>
        /// The ordinals must follow the SELECT column order shared by GetBlocking, GetByJob and
        /// ListUnresolved; changing one of those lists means changing all of them and this mapping.
        /// </summary>
        private static PrroNativeChainReservation ReadReservation(SqliteDataReader r)
        {
            return new PrroNativeChainReservation
            {
                Id = r.GetInt64(0),
                FiscalProfileId = r.GetInt64(1),
                FiscalJobId = r.GetInt64(2),
                ShiftGeneration = r.GetInt64(3),
                Kind = r.GetString(4),
                LocalNumber = r.GetInt32(5),
                ExpectedPreviousXmlSha256 = EmptyToNull(r.GetString(6)),
                PreparedXmlSha256 = EmptyToNull(r.GetString(7)),
                State = r.GetString(8),
                ResolutionMessage = EmptyToNull(r.GetString(9)),
                ReservedAtUtc = ReadDate(r.GetString(10)),
                UpdatedAtUtc = ReadDate(r.GetString(11))
            };
        }

        /// <summary>
        /// Used only for opening reservations. Any row count other than one throws, which rolls
        /// back the whole Reserve transaction.
        /// </summary>
        private static void UpdateGenerationAndNextLocal(
            SqliteConnection c,
            SqliteTransaction tx,
            long profileId,
            long generation,
            int nextLocal,
            DateTime utcNow)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"UPDATE prro_native_chain_state
SET shift_generation=@generation,
next_local_number=@next,
updated_at=@now
WHERE fiscal_profile_id=@profile;";

                cmd.Parameters.AddWithValue("@generation", generation);
                cmd.Parameters.AddWithValue("@next", nextLocal);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@profile", profileId);

                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Native PRRO shift-generation reservation update failed.");
            }
        }

        /// <summary>
        /// Used for non-opening reservations; as above, any row count other than one aborts the
        /// reservation.
        /// </summary>
        private static void UpdateNextLocal(
            SqliteConnection c,
            SqliteTransaction tx,
            long profileId,
            int nextLocal,
            DateTime utcNow)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
@"UPDATE prro_native_chain_state
SET next_local_number=@next,
updated_at=@now
WHERE fiscal_profile_id=@profile;";

                cmd.Parameters.AddWithValue("@next", nextLocal);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@profile", profileId);

                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Native PRRO next-local reservation update failed.");
            }
        }

        /// <summary>
        /// Profile and job ids must be positive, and kind must be non-blank and at most 32
        /// characters after trimming. The opening flag and the kind OpenShift must appear together.
        /// </summary>
        private static void DemandReserveRequest(PrroNativeChainReserveRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.FiscalProfileId <= 0) throw new InvalidOperationException("FiscalProfileId is invalid.");
            if (request.FiscalJobId <= 0) throw new InvalidOperationException("FiscalJobId is invalid.");
            if (string.IsNullOrWhiteSpace(request.Kind) || request.Kind.Trim().Length > 32)
                throw new InvalidOperationException("Chain reservation kind is invalid.");

            // This comparison uses the untrimmed kind and is ordinal, so OpenShift must match
            // exactly, including case, with no surrounding spaces.
            if (request.IsOpeningShift && !string.Equals(request.Kind, "OpenShift", StringComparison.Ordinal))
                throw new InvalidOperationException("Opening reservation must use kind OpenShift.");

            if (!request.IsOpeningShift && string.Equals(request.Kind, "OpenShift", StringComparison.Ordinal))
                throw new InvalidOperationException("OpenShift kind requires IsOpeningShift=true.");
        }

        /// <summary>
        /// The opening flag is not compared separately; DemandReserveRequest has already tied it to
        /// Kind.
        /// </summary>
        private static void DemandSameRequest(
            PrroNativeChainReservation existing,
            PrroNativeChainReserveRequest request)
        {
            if (existing.FiscalProfileId != request.FiscalProfileId ||
                !string.Equals(existing.Kind, request.Kind.Trim(), StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Fiscal job already owns a different Native PRRO chain reservation.");
        }

        /// <summary>
        /// Null or whitespace becomes DBNull so the column stores NULL; any other value is stored
        /// trimmed.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? (object)DBNull.Value
                : value.Trim();
        }

        /// <summary>
        /// Reverses the COALESCE(...,'') used in the SELECTs, so an empty string in a result means
        /// NULL.
        /// </summary>
        private static string EmptyToNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// RoundtripKind keeps the UTC marker of the "o" strings written above, and the result is
        /// then converted to UTC. Text that does not parse throws instead of producing a default
        /// date.
        /// </summary>
        private static DateTime ReadDate(string value)
        {
            DateTime result;
            if (!DateTime.TryParse(
                value,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out result))
                throw new InvalidOperationException("Invalid Native PRRO chain timestamp.");

            return result.ToUniversalTime();
        }
    }
}
