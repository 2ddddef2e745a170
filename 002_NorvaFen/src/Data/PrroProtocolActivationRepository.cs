/*
 * Keeps an activation state for each NorvaFenPRRO fiscal profile and logs every change to it in an
 * event table. Each reading or writing method calls EnsureSchema first, so the tables exist before
 * any query runs. GetProfiles builds one row per profile from profile, legal entity, shift, chain
 * and activation data, plus job and envelope counts. SaveProjection writes a row's state back and,
 * in the same write transaction, appends an event when something changed. GetRecentEvents reads
 * that log back for a store.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Has no fields. Each call opens and disposes its own connection from Database, so no state is
    /// carried between calls.
    /// </summary>
    public sealed class PrroProtocolActivationRepository
    {
        /// <summary>
        /// Calls the fiscal chain repository's EnsureSchema before creating this class's own
        /// tables. The state table has one row per profile, its state is limited by the CHECK to
        /// five values, and it defaults to 'Blocked'. The event table is only inserted into and
        /// read by this class. Because of IF NOT EXISTS, repeating this on every call is harmless
        /// once the tables exist.
        /// </summary>
        public void EnsureSchema() { new PrroFiscalChainRepository().EnsureSchema(); using (var c=Database.OpenConnection()) using (var k=c.CreateCommand()) { k.CommandText=@"
CREATE TABLE IF NOT EXISTS prro_native_activation_state(
 fiscal_profile_id INTEGER PRIMARY KEY,
 store_id INTEGER NOT NULL,
 state TEXT NOT NULL DEFAULT 'Blocked',
 contract_fingerprint TEXT NOT NULL,
 block_reason TEXT NULL,
 updated_at TEXT NOT NULL,
 CHECK(state IN ('Blocked','DiagnosticsReady','ActivationReady','ExecutionReady','NeedsReview'))
);
CREATE INDEX IF NOT EXISTS ix_prro_native_activation_store ON prro_native_activation_state(store_id,state,fiscal_profile_id);

CREATE TABLE IF NOT EXISTS prro_native_activation_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 previous_state TEXT NULL,
 new_state TEXT NOT NULL,
 contract_fingerprint TEXT NOT NULL,
 details TEXT NULL,
 created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_activation_events_profile ON prro_native_activation_events(fiscal_profile_id,id);
"; k.ExecuteNonQuery(); } }
        /// <summary>
        /// Returns one row per NorvaFenPRRO profile of the store, ordered by name without case and
        /// then id. A profile with no activation row reads as 'Blocked' with empty reason and
        /// fingerprint, and its profile timestamp stands in for updated_at. A missing shift reads
        /// as 'Closed' and a missing chain as 'Unknown'. Profiles whose legal entity row is missing
        /// are left out by the inner join.
        /// </summary>
        public List<PrroProtocolActivationProfileRow> GetProfiles(long storeId) { EnsureSchema(); var rows=new List<PrroProtocolActivationProfileRow>();
 // The four subqueries are counted per profile. For example, 3 Pending NorvaFenPRRO jobs, 2 of
 // which have a Ready envelope, give pending_jobs 3 and unready_pending 1. ready_envelopes counts
 // envelopes rather than jobs, so a job with several Ready envelopes adds more than one.
 // Convert.ToInt32 throws if a count exceeds the int range. An updated_at that is missing or
 // unparseable becomes DateTime.MinValue.
 using (var c=Database.OpenConnection()) using (var k=c.CreateCommand()) { k.CommandText=@"
SELECT fp.id,fp.name,le.id,le.name,COALESCE(fp.fiscal_number,''),fp.is_enabled,le.is_active,
       COALESCE(sh.status,'Closed'),COALESCE(ch.trust_state,'Unknown'),
       (SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id AND j.provider_type='NorvaFenPRRO' AND j.status='Pending') AS pending_jobs,
       (SELECT COUNT(*) FROM prro_native_check_envelopes e JOIN prro_fiscal_jobs j ON j.id=e.fiscal_job_id
        WHERE e.fiscal_profile_id=fp.id AND j.status='Pending' AND e.state='Ready') AS ready_envelopes,
       (SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id AND j.provider_type='NorvaFenPRRO' AND j.status='Pending'
          AND NOT EXISTS(SELECT 1 FROM prro_native_check_envelopes e WHERE e.fiscal_job_id=j.id AND e.state='Ready')) AS unready_pending,
       (SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=fp.id AND j.provider_type='NorvaFenPRRO' AND j.status IN ('Sending','Error','NeedsReview')) AS attention_jobs,
       COALESCE(a.state,'Blocked'),COALESCE(a.block_reason,''),COALESCE(a.contract_fingerprint,''),COALESCE(a.updated_at,fp.updated_at)
FROM fiscal_profiles fp
JOIN legal_entities le ON le.id=fp.legal_entity_id
LEFT JOIN prro_native_shift_state sh ON sh.fiscal_profile_id=fp.id
LEFT JOIN prro_native_chain_state ch ON ch.fiscal_profile_id=fp.id
LEFT JOIN prro_native_activation_state a ON a.fiscal_profile_id=fp.id
WHERE fp.store_id=@store AND fp.provider_type='NorvaFenPRRO'
ORDER BY fp.name COLLATE NOCASE,fp.id;"; k.Parameters.AddWithValue("@store",storeId); using(var r=k.ExecuteReader()) while(r.Read()) rows.Add(new PrroProtocolActivationProfileRow{StoreId=storeId,FiscalProfileId=r.GetInt64(0),FiscalProfileName=r.GetString(1),LegalEntityId=r.GetInt64(2),LegalEntityName=r.GetString(3),FiscalNumber=r.GetString(4),ProfileEnabled=r.GetInt64(5)!=0,LegalEntityActive=r.GetInt64(6)!=0,ShiftStatus=r.GetString(7),ChainTrustState=r.GetString(8),PendingFiscalJobs=Convert.ToInt32(r.GetInt64(9)),ReadyEnvelopes=Convert.ToInt32(r.GetInt64(10)),UnreadyPendingEnvelopes=Convert.ToInt32(r.GetInt64(11)),AttentionFiscalJobs=Convert.ToInt32(r.GetInt64(12)),State=r.GetString(13),BlockReason=r.GetString(14),ContractFingerprint=r.GetString(15),UpdatedAt=ReadDate(r,16) ?? DateTime.MinValue}); } return rows; }
        /// <summary>
        /// Reads the current state, fingerprint and reason inside the write transaction. This makes
        /// the change check below compare against the same row the upsert replaces. If previous
        /// stays null, the profile had no activation row yet.
        /// </summary>
        public void SaveProjection(PrroProtocolActivationProfileRow row,string contractFingerprint) { if(row==null) throw new ArgumentNullException("row"); EnsureSchema(); var now=DateTime.UtcNow.ToString("o"); using(var c=Database.OpenConnection()) using(var t=Database.BeginWriteTransaction(c)) { string previous=null,oldFingerprint=null,oldReason=null; using(var r=c.CreateCommand()) { r.Transaction=t; r.CommandText="SELECT state,contract_fingerprint,COALESCE(block_reason,'') FROM prro_native_activation_state WHERE fiscal_profile_id=@id;"; r.Parameters.AddWithValue("@id",row.FiscalProfileId); using(var x=r.ExecuteReader()) if(x.Read()) { previous=x.GetString(0); oldFingerprint=x.GetString(1); oldReason=x.GetString(2); } }
 // Upserts keyed on fiscal_profile_id. A null State is stored as 'Blocked' and a null fingerprint
 // as an empty string. A blank or whitespace reason is stored as NULL. A State outside the CHECK
 // list makes this insert throw before Commit.
 using(var k=c.CreateCommand()) { k.Transaction=t; k.CommandText=@"INSERT INTO prro_native_activation_state(fiscal_profile_id,store_id,state,contract_fingerprint,block_reason,updated_at)
VALUES(@id,@store,@state,@fingerprint,@reason,@now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,state=excluded.state,contract_fingerprint=excluded.contract_fingerprint,block_reason=excluded.block_reason,updated_at=excluded.updated_at;"; k.Parameters.AddWithValue("@id",row.FiscalProfileId); k.Parameters.AddWithValue("@store",row.StoreId); k.Parameters.AddWithValue("@state",row.State ?? "Blocked"); k.Parameters.AddWithValue("@fingerprint",contractFingerprint ?? string.Empty); k.Parameters.AddWithValue("@reason",(object)(string.IsNullOrWhiteSpace(row.BlockReason)?(object)DBNull.Value:row.BlockReason)); k.Parameters.AddWithValue("@now",now); k.ExecuteNonQuery(); }
 // Logs an event only when there was no prior row, or when state, fingerprint or reason differs by
 // ordinal comparison. For example, going from 'Blocked' to 'DiagnosticsReady' with the same
 // fingerprint writes one event whose previous_state is 'Blocked'. Saving identical values again
 // only refreshes updated_at and writes no event.
 if(previous==null || !string.Equals(previous,row.State,StringComparison.Ordinal) || !string.Equals(oldFingerprint,contractFingerprint,StringComparison.Ordinal) || !string.Equals(oldReason,row.BlockReason??string.Empty,StringComparison.Ordinal)) using(var k=c.CreateCommand()) { k.Transaction=t; k.CommandText=@"INSERT INTO prro_native_activation_events(store_id,fiscal_profile_id,previous_state,new_state,contract_fingerprint,details,created_at)
VALUES(@store,@profile,@previous,@next,@fingerprint,@details,@now);"; k.Parameters.AddWithValue("@store",row.StoreId); k.Parameters.AddWithValue("@profile",row.FiscalProfileId); k.Parameters.AddWithValue("@previous",(object)(previous??(object)DBNull.Value)); k.Parameters.AddWithValue("@next",row.State ?? "Blocked"); k.Parameters.AddWithValue("@fingerprint",contractFingerprint ?? string.Empty); k.Parameters.AddWithValue("@details",(object)(string.IsNullOrWhiteSpace(row.BlockReason)?(object)DBNull.Value:row.BlockReason)); k.Parameters.AddWithValue("@now",now); k.ExecuteNonQuery(); }
 // The caller's row is updated only after Commit succeeds, so a failed save leaves the row
 // unchanged.
 t.Commit(); } row.ContractFingerprint=contractFingerprint ?? string.Empty; row.UpdatedAt=DateTime.UtcNow; }
        /// <summary>
        /// Returns the newest events first, by id. A limit of 0 or below is raised to 1. A null
        /// previous_state or details value is read as an empty string.
        /// </summary>
        public List<PrroProtocolActivationEvent> GetRecentEvents(long storeId,int limit=50) { EnsureSchema(); var rows=new List<PrroProtocolActivationEvent>(); using(var c=Database.OpenConnection()) using(var k=c.CreateCommand()) { k.CommandText=@"SELECT id,store_id,fiscal_profile_id,COALESCE(previous_state,''),new_state,contract_fingerprint,COALESCE(details,''),created_at
FROM prro_native_activation_events WHERE store_id=@store ORDER BY id DESC LIMIT @limit;"; k.Parameters.AddWithValue("@store",storeId); k.Parameters.AddWithValue("@limit",limit<1?1:limit); using(var r=k.ExecuteReader()) while(r.Read()) rows.Add(new PrroProtocolActivationEvent{Id=r.GetInt64(0),StoreId=r.GetInt64(1),FiscalProfileId=r.GetInt64(2),PreviousState=r.GetString(3),NewState=r.GetString(4),ContractFingerprint=r.GetString(5),Details=r.GetString(6),CreatedAt=ReadDate(r,7) ?? DateTime.MinValue}); } return rows; }
        /// <summary>
        /// Returns null for NULL or unparseable text, and callers turn that into DateTime.MinValue.
        /// RoundtripKind keeps the kind written by the "o" format, so a UTC value ending in 'Z'
        /// parses back with Kind Utc.
        /// </summary>
        private static DateTime? ReadDate(DbDataReader r,int i) { if(r.IsDBNull(i)) return null; DateTime d; return DateTime.TryParse(r.GetString(i),null,System.Globalization.DateTimeStyles.RoundtripKind,out d)?new DateTime?(d):null; }
    }
}
