/*
 * Stores a per-profile fiscal chain anchor and per-job check envelopes in SQLite, and answers
 * whether a job's envelope may be used. SaveTrustedAnchor records a trusted previous-XML SHA-256.
 * In the same transaction it blocks every open envelope of that profile and clears its local
 * number. UpsertEnvelope writes envelopes back, and HasReadyEnvelope accepts one only when its
 * state, number and both hashes agree with the trusted anchor and the frozen payload snapshot.
 * Every public method other than EnsureSchema runs EnsureSchema and opens its own connection
 * before querying, so the calls need no set order.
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
    /// Database layer for the native NorvaFen fiscal-chain state machine.
    /// </summary>
    public sealed class PrroFiscalChainRepository
    {
        /// <summary>
        /// Creates both tables and their indexes only when they are absent, so it can run on every
        /// access and repeated calls change nothing. The CHECK constraints are the stored
        /// invariants: one chain row per fiscal profile and one envelope per fiscal job (primary
        /// keys), and fixed sets of trust, anchor and envelope states. A confirmed number runs from
        /// 0 to 2147483646, and an envelope number from 1 to 2147483646. A write that breaks them
        /// fails in SQLite instead of being stored.
        /// </summary>
        public void EnsureSchema()
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_chain_state(
 fiscal_profile_id INTEGER PRIMARY KEY,
 store_id INTEGER NOT NULL,
 trust_state TEXT NOT NULL DEFAULT 'Unknown',
 anchor_source TEXT NOT NULL DEFAULT 'None',
 confirmed_local_number INTEGER NULL,
 previous_xml_sha256 TEXT NULL,
 dps_id TEXT NULL,
 last_observed_at TEXT NULL,
 last_error TEXT NULL,
 updated_at TEXT NOT NULL,
 CHECK(trust_state IN ('Unknown','Trusted','NeedsReview')),
 CHECK(anchor_source IN ('None','LastChkValidated','AcceptedResponse')),
 CHECK(confirmed_local_number IS NULL OR (confirmed_local_number>=0 AND confirmed_local_number<2147483647))
);
CREATE INDEX IF NOT EXISTS ix_prro_native_chain_store ON prro_native_chain_state(store_id,fiscal_profile_id);

CREATE TABLE IF NOT EXISTS prro_native_check_envelopes(
 fiscal_job_id INTEGER PRIMARY KEY,
 store_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 operation_type TEXT NOT NULL,
 payload_snapshot_id INTEGER NULL,
 payload_sha256 TEXT NULL,
 check_local_number INTEGER NULL,
 previous_xml_sha256 TEXT NULL,
 state TEXT NOT NULL DEFAULT 'Draft',
 block_reason TEXT NULL,
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 CHECK(operation_type IN ('Sale','Return')),
 CHECK(state IN ('Draft','Blocked','Ready','Consumed','NeedsReview')),
 CHECK(check_local_number IS NULL OR (check_local_number>0 AND check_local_number<2147483647))
);
CREATE INDEX IF NOT EXISTS ix_prro_native_envelope_profile ON prro_native_check_envelopes(fiscal_profile_id,state,fiscal_job_id);
";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists each NorvaFenPRRO profile of the store with its chain state. The LEFT JOIN keeps
        /// profiles that have no chain row yet; they come back as Unknown and None, with a null
        /// number, empty strings and UpdatedAt taken from the profile's own updated_at. Rows are
        /// sorted by name ignoring case, then by id, so equal names keep a stable order.
        /// </summary>
        public List<PrroChainAnchorRecord> GetProfiles(long storeId)
        {
            EnsureSchema();
            var rows = new List<PrroChainAnchorRecord>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"
SELECT fp.id,fp.name,le.name,COALESCE(fp.fiscal_number,''),
       COALESCE(cs.trust_state,'Unknown'),COALESCE(cs.anchor_source,'None'),cs.confirmed_local_number,
       COALESCE(cs.previous_xml_sha256,''),COALESCE(cs.dps_id,''),cs.last_observed_at,COALESCE(cs.last_error,''),COALESCE(cs.updated_at,fp.updated_at)
FROM fiscal_profiles fp
JOIN legal_entities le ON le.id=fp.legal_entity_id
LEFT JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=fp.id
WHERE fp.store_id=@store AND fp.provider_type='NorvaFenPRRO'
ORDER BY fp.name COLLATE NOCASE,fp.id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        rows.Add(new PrroChainAnchorRecord
                        {
                            StoreId = storeId,
                            FiscalProfileId = r.GetInt64(0),
                            FiscalProfileName = r.GetString(1),
                            LegalEntityName = r.GetString(2),
                            FiscalNumber = r.GetString(3),
                            TrustState = r.GetString(4),
                            AnchorSource = r.GetString(5),
                            ConfirmedLocalNumber = ReadInt(r, 6),
                            PreviousXmlSha256 = r.GetString(7),
                            DpsId = r.GetString(8),
                            LastObservedAt = ReadDate(r, 9),
                            LastError = r.GetString(10),
                            UpdatedAt = ReadDate(r, 11) ?? DateTime.MinValue
                        });
            }
            return rows;
        }

        /// <summary>
        /// Visibility only.  This deliberately does not create persistent
        /// Draft/Ready envelopes.
        /// </summary>
        public List<PrroCheckEnvelopeRecord> GetFiscalJobProjection(long storeId)
        {
            EnsureSchema();
            var rows = new List<PrroCheckEnvelopeRecord>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Takes every job of the store that is not Done or Cancelled and projects it as an
                // envelope, whether or not an envelope row exists. A missing envelope reads as
                // state Draft with a null number, and UpdatedAt falls back to the job's. The
                // source document id comes from the sale leg or, when that is absent, the return
                // leg. PayloadSha256 here is the frozen snapshot's canonical hash, not the
                // envelope's stored one.
                cmd.CommandText = @"
SELECT j.id,j.fiscal_profile_id,fp.name,le.name,j.operation_type,
       COALESCE(sl.sale_id,rl.return_id),j.status,
       ps.id,COALESCE(ps.canonical_sha256,''),
       e.check_local_number,COALESCE(e.previous_xml_sha256,''),COALESCE(e.state,'Draft'),COALESCE(e.block_reason,''),
       COALESCE(e.updated_at,j.updated_at),
       COALESCE(cs.trust_state,'Unknown'),COALESCE(cs.previous_xml_sha256,'')
FROM prro_fiscal_jobs j
JOIN fiscal_profiles fp ON fp.id=j.fiscal_profile_id
JOIN legal_entities le ON le.id=j.legal_entity_id
LEFT JOIN fiscal_sale_legs sl ON sl.id=j.sale_leg_id
LEFT JOIN fiscal_return_legs rl ON rl.id=j.return_leg_id
LEFT JOIN prro_fiscal_payload_snapshots ps ON ps.fiscal_job_id=j.id AND ps.status='Frozen'
LEFT JOIN prro_native_check_envelopes e ON e.fiscal_job_id=j.id
LEFT JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=j.fiscal_profile_id
WHERE fp.store_id=@store AND j.provider_type='NorvaFenPRRO' AND j.status NOT IN ('Done','Cancelled')
ORDER BY j.created_at,j.id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new PrroCheckEnvelopeRecord
                        {
                            FiscalJobId = r.GetInt64(0),
                            StoreId = storeId,
                            FiscalProfileId = r.GetInt64(1),
                            FiscalProfileName = r.GetString(2),
                            LegalEntityName = r.GetString(3),
                            OperationType = r.GetString(4),
                            SourceDocumentId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
                            JobStatus = r.GetString(6),
                            PayloadSnapshotId = r.IsDBNull(7) ? (long?)null : r.GetInt64(7),
                            PayloadSha256 = r.GetString(8),
                            CheckLocalNumber = ReadInt(r, 9),
                            PreviousXmlSha256 = r.GetString(10),
                            State = r.GetString(11),
                            BlockReason = r.GetString(12),
                            UpdatedAt = ReadDate(r, 13) ?? DateTime.MinValue
                        };
                        // BlockReason is returned as three fields joined by the U+001F unit
                        // separator: the envelope's block reason, the profile's trust state and
                        // the chain's previous-XML hash. For an envelope with no reason on a
                        // Trusted profile with hash h, the value is the separator, "Trusted", the
                        // separator, then h. The reason alone is therefore the text before the
                        // first separator.
                        row.BlockReason = row.BlockReason + "\u001F" + r.GetString(14) + "\u001F" + r.GetString(15);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        /// <summary>
        /// Inserts or updates the envelope keyed by fiscal job id. Blank hashes and a blank reason
        /// become NULL and a null state becomes Draft. A null operation type becomes an empty
        /// string, which the Sale/Return CHECK rejects with an exception.
        /// </summary>
        public void UpsertEnvelope(PrroCheckEnvelopeRecord row)
        {
            if (row == null) throw new ArgumentNullException("row");
            EnsureSchema();
            string now = DateTime.UtcNow.ToString("o");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Once an envelope is Consumed or NeedsReview, its state, block reason, local
                // number and previous hash are kept and only the payload fields and updated_at
                // follow the caller; an open envelope takes the caller's number, so one cleared
                // by a new anchor can be numbered again. created_at keeps its first value.
                cmd.CommandText = @"INSERT INTO prro_native_check_envelopes(fiscal_job_id,store_id,fiscal_profile_id,operation_type,payload_snapshot_id,payload_sha256,check_local_number,previous_xml_sha256,state,block_reason,created_at,updated_at)
VALUES(@job,@store,@profile,@op,@snapshot,@payload,@local,@previous,@state,@reason,@now,@now)
ON CONFLICT(fiscal_job_id) DO UPDATE SET store_id=excluded.store_id,fiscal_profile_id=excluded.fiscal_profile_id,operation_type=excluded.operation_type,
 payload_snapshot_id=excluded.payload_snapshot_id,payload_sha256=excluded.payload_sha256,
 check_local_number=CASE WHEN prro_native_check_envelopes.state IN ('Consumed','NeedsReview') THEN prro_native_check_envelopes.check_local_number ELSE excluded.check_local_number END,
 previous_xml_sha256=CASE WHEN prro_native_check_envelopes.state IN ('Consumed','NeedsReview') THEN prro_native_check_envelopes.previous_xml_sha256 ELSE excluded.previous_xml_sha256 END,
 state=CASE WHEN prro_native_check_envelopes.state IN ('Consumed','NeedsReview') THEN prro_native_check_envelopes.state ELSE excluded.state END,
 block_reason=CASE WHEN prro_native_check_envelopes.state IN ('Consumed','NeedsReview') THEN prro_native_check_envelopes.block_reason ELSE excluded.block_reason END,
 updated_at=excluded.updated_at;";
                cmd.Parameters.AddWithValue("@job", row.FiscalJobId);
                cmd.Parameters.AddWithValue("@store", row.StoreId);
                cmd.Parameters.AddWithValue("@profile", row.FiscalProfileId);
                cmd.Parameters.AddWithValue("@op", row.OperationType ?? string.Empty);
                cmd.Parameters.AddWithValue("@snapshot", row.PayloadSnapshotId.HasValue ? (object)row.PayloadSnapshotId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@payload", string.IsNullOrWhiteSpace(row.PayloadSha256) ? (object)DBNull.Value : row.PayloadSha256);
                // The number is written as given; for a non-null value the table CHECK refuses 0,
                // negatives and 2147483647.
                cmd.Parameters.AddWithValue("@local", row.CheckLocalNumber.HasValue ? (object)row.CheckLocalNumber.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@previous", string.IsNullOrWhiteSpace(row.PreviousXmlSha256) ? (object)DBNull.Value : row.PreviousXmlSha256);
                cmd.Parameters.AddWithValue("@state", row.State ?? "Draft");
                cmd.Parameters.AddWithValue("@reason", string.IsNullOrWhiteSpace(row.BlockReason) ? (object)DBNull.Value : row.BlockReason);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the store's stored envelopes, ordered by profile and then by job. Inner joins to
        /// the job, profile and legal entity leave out any envelope whose job or profile row is
        /// missing. Unlike the projection, PayloadSha256 and State are the envelope's own stored
        /// values.
        /// </summary>
        public List<PrroCheckEnvelopeRecord> GetEnvelopes(long storeId)
        {
            EnsureSchema();
            var rows = new List<PrroCheckEnvelopeRecord>();
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT e.fiscal_job_id,e.fiscal_profile_id,fp.name,le.name,e.operation_type,COALESCE(sl.sale_id,rl.return_id),j.status,e.payload_snapshot_id,COALESCE(e.payload_sha256,''),e.check_local_number,COALESCE(e.previous_xml_sha256,''),e.state,COALESCE(e.block_reason,''),e.updated_at
FROM prro_native_check_envelopes e JOIN prro_fiscal_jobs j ON j.id=e.fiscal_job_id JOIN fiscal_profiles fp ON fp.id=e.fiscal_profile_id JOIN legal_entities le ON le.id=j.legal_entity_id
LEFT JOIN fiscal_sale_legs sl ON sl.id=j.sale_leg_id LEFT JOIN fiscal_return_legs rl ON rl.id=j.return_leg_id
WHERE e.store_id=@store ORDER BY e.fiscal_profile_id,e.fiscal_job_id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = cmd.ExecuteReader()) while (r.Read()) rows.Add(new PrroCheckEnvelopeRecord
                {
                    FiscalJobId = r.GetInt64(0), StoreId = storeId, FiscalProfileId = r.GetInt64(1), FiscalProfileName = r.GetString(2), LegalEntityName = r.GetString(3), OperationType = r.GetString(4),
                    SourceDocumentId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5), JobStatus = r.GetString(6), PayloadSnapshotId = r.IsDBNull(7) ? (long?)null : r.GetInt64(7), PayloadSha256 = r.GetString(8),
                    CheckLocalNumber = ReadInt(r, 9), PreviousXmlSha256 = r.GetString(10), State = r.GetString(11), BlockReason = r.GetString(12), UpdatedAt = ReadDate(r, 13) ?? DateTime.MinValue
                });
            }
            return rows;
        }

        /// <summary>
        /// Accepts only a ready envelope with a frozen payload, a regular local
        /// number and a matching trusted previous-XML anchor.
        /// </summary>
        public bool HasReadyEnvelope(long fiscalJobId)
        {
            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand cmd = c.CreateCommand())
            {
                // The inner join keeps only chain rows in Trusted state, and lower() makes the
                // hash comparisons ignore case; the length checks demand a full 64-character hash
                // on the envelope side. Example: a Ready envelope numbered 5 passes when its
                // previous hash equals the anchor's in any letter case and its payload hash equals
                // the Frozen snapshot's canonical hash. After SaveTrustedAnchor the same envelope
                // is Blocked with a null number, so it fails.
                cmd.CommandText = @"SELECT COUNT(*)
FROM prro_native_check_envelopes e
JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=e.fiscal_profile_id AND cs.trust_state='Trusted'
JOIN prro_fiscal_payload_snapshots ps ON ps.fiscal_job_id=e.fiscal_job_id AND ps.status='Frozen'
WHERE e.fiscal_job_id=@job AND e.state='Ready' AND e.check_local_number>0 AND e.check_local_number<2147483647
  AND length(COALESCE(e.previous_xml_sha256,''))=64 AND lower(e.previous_xml_sha256)=lower(cs.previous_xml_sha256)
  AND length(COALESCE(e.payload_sha256,''))=64 AND lower(e.payload_sha256)=lower(ps.canonical_sha256);";
                cmd.Parameters.AddWithValue("@job", fiscalJobId);
                // Exactly one row is required. Job and profile ids are primary keys, so only
                // several matching Frozen snapshots for one job could raise the count above one,
                // and that also yields false.
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            }
        }

        public void SaveTrustedAnchor(long storeId, long fiscalProfileId, string source, int? confirmedLocalNumber, string previousXmlSha256, string dpsId, DateTime observedAt)
        {
            // Only the two trusted sources are accepted; None comes only from the table default or
            // MarkAnchorNeedsReview.
            if (source != "LastChkValidated" && source != "AcceptedResponse") throw new InvalidOperationException("Довірений chain anchor можна створити лише після validated lastChk або accepted DPS response.");
            // The hash check and the range check below run before any database work, so a rejected
            // call writes nothing.
            if (!PrroFiscalChainPolicy.IsSha256(previousXmlSha256)) throw new InvalidOperationException("Chain anchor потребує SHA-256 попереднього XML.");
            // Mirrors the table CHECK: null and 0 are accepted, while -1 and 2147483647
            // (int.MaxValue) throw.
            if (confirmedLocalNumber.HasValue && (confirmedLocalNumber.Value < 0 || confirmedLocalNumber.Value >= int.MaxValue)) throw new InvalidOperationException("Некоректний підтверджений Check.local_number.");
            EnsureSchema();
            // Both writes share one transaction, so the anchor change and the blocking of
            // envelopes are committed together or not at all.
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction t = Database.BeginWriteTransaction(c))
            {
                // Confirms the profile belongs to this store and is a NorvaFenPRRO profile. When
                // the count is not 1, the exception skips Commit, and disposing the uncommitted
                // transaction rolls it back.
                using (SqliteCommand check = c.CreateCommand()) { check.Transaction=t; check.CommandText="SELECT COUNT(*) FROM fiscal_profiles WHERE id=@profile AND store_id=@store AND provider_type='NorvaFenPRRO';"; check.Parameters.AddWithValue("@profile",fiscalProfileId); check.Parameters.AddWithValue("@store",storeId); if (Convert.ToInt64(check.ExecuteScalar(),CultureInfo.InvariantCulture)!=1) throw new InvalidOperationException("Native ПРРО profile не знайдено."); }
                string now=DateTime.UtcNow.ToString("o");
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = t;
                    // On conflict every anchor column is replaced and last_error is cleared, which
                    // turns a NeedsReview or Unknown row back into Trusted.
                    cmd.CommandText = @"INSERT INTO prro_native_chain_state(fiscal_profile_id,store_id,trust_state,anchor_source,confirmed_local_number,previous_xml_sha256,dps_id,last_observed_at,last_error,updated_at)
VALUES(@profile,@store,'Trusted',@source,@local,@hash,@dps,@observed,NULL,@now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,trust_state='Trusted',anchor_source=excluded.anchor_source,confirmed_local_number=excluded.confirmed_local_number,previous_xml_sha256=excluded.previous_xml_sha256,dps_id=excluded.dps_id,last_observed_at=excluded.last_observed_at,last_error=NULL,updated_at=excluded.updated_at;";
                    cmd.Parameters.AddWithValue("@profile", fiscalProfileId); cmd.Parameters.AddWithValue("@store", storeId); cmd.Parameters.AddWithValue("@source", source);
                    cmd.Parameters.AddWithValue("@local", confirmedLocalNumber.HasValue ? (object)confirmedLocalNumber.Value : DBNull.Value);
                    // The hash is stored lower-case, and the envelope update below copies the same
                    // value, so the envelopes and the anchor hold identical text.
                    cmd.Parameters.AddWithValue("@hash", previousXmlSha256.ToLowerInvariant()); cmd.Parameters.AddWithValue("@dps", string.IsNullOrWhiteSpace(dpsId) ? (object)DBNull.Value : dpsId);
                    // observedAt is converted to UTC and written as a round-trip string, which
                    // ReadDate parses back with its kind kept.
                    cmd.Parameters.AddWithValue("@observed", observedAt.ToUniversalTime().ToString("o")); cmd.Parameters.AddWithValue("@now", now); cmd.ExecuteNonQuery();
                }
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = t;
                    // Every envelope of the profile except Consumed and NeedsReview ones is set to
                    // Blocked, its number is cleared and the new anchor hash is copied in. None of
                    // them passes HasReadyEnvelope until UpsertEnvelope gives it a number and
                    // Ready again. Consumed and NeedsReview envelopes keep the chain they
                    // recorded.
                    cmd.CommandText = @"UPDATE prro_native_check_envelopes
SET check_local_number=NULL,previous_xml_sha256=@hash,state='Blocked',block_reason='Chain anchor changed; regular Check.local_number must be re-established by verified protocol logic.',updated_at=@now
WHERE fiscal_profile_id=@profile AND state NOT IN ('Consumed','NeedsReview');";
                    cmd.Parameters.AddWithValue("@hash", previousXmlSha256.ToLowerInvariant()); cmd.Parameters.AddWithValue("@now", now); cmd.Parameters.AddWithValue("@profile", fiscalProfileId); cmd.ExecuteNonQuery();
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Marks a profile's chain as needing review. A first insert has source None and no hash.
        /// On conflict only the trust state, error and time change, so the earlier anchor source,
        /// number, hash and DPS id stay stored. Envelopes are left as they are, yet
        /// HasReadyEnvelope rejects them all, because it joins only Trusted chain rows.
        /// </summary>
        public void MarkAnchorNeedsReview(long storeId, long fiscalProfileId, string error)
        {
            EnsureSchema();
            string now=DateTime.UtcNow.ToString("o");
            using (SqliteConnection c=Database.OpenConnection()) using (SqliteCommand cmd=c.CreateCommand())
            {
                cmd.CommandText=@"INSERT INTO prro_native_chain_state(fiscal_profile_id,store_id,trust_state,anchor_source,last_error,updated_at) VALUES(@profile,@store,'NeedsReview','None',@error,@now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,trust_state='NeedsReview',last_error=excluded.last_error,updated_at=excluded.updated_at;";
                // A null error is replaced by a default text, since last_error is overwritten on
                // every call.
                cmd.Parameters.AddWithValue("@profile",fiscalProfileId); cmd.Parameters.AddWithValue("@store",storeId); cmd.Parameters.AddWithValue("@error",error ?? "Chain state requires manual verification.");
                cmd.Parameters.AddWithValue("@now",now);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Reads the column as Int64 and narrows it to int. Convert.ToInt32 throws
        /// OverflowException outside the int range; the table CHECK constraints keep stored numbers
        /// inside it, for example 2147483646 at most.
        /// </summary>
        private static int? ReadInt(SqliteDataReader r,int i){ return r.IsDBNull(i)?(int?)null:Convert.ToInt32(r.GetInt64(i),CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses with RoundtripKind, so the "o" strings written by this class come back with UTC
        /// kind. Unparseable text yields null, which callers turn into DateTime.MinValue for
        /// UpdatedAt.
        /// </summary>
        private static DateTime? ReadDate(SqliteDataReader r,int i){ if(r.IsDBNull(i)) return null; DateTime v; return DateTime.TryParse(r.GetString(i),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out v)?(DateTime?)v:null; }
    }
}
