/*
 * Records the outcome of a TEST transport run for a handoff and moves the linked fiscal job, sale
 * or return leg, check envelope and chain state to match, all in one write transaction.
 * GetPreparedContext reads a handoff that is still Prepared and whose job has not started sending.
 * ApplyResult expects the handoff to have since moved to TransportStarted and the job to Sending.
 * The result table holds at most one row per handoff, so repeating ApplyResult returns the stored
 * row instead of writing again. The normalized classification selects one of three branches:
 * Accepted, RejectedNoSave, or NeedsReview for anything else.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
namespace NorvaFen.Data
{
public sealed class PrroTestTransportExecutionRepository
{
    /// <summary>
    /// Column order must match the ordinals in ReadRow. COALESCE turns nullable text columns into
    /// empty strings so ReadRow can call GetString on them. dps_status_code stays nullable and is
    /// checked with IsDBNull instead.
    /// </summary>
    private const string SelectColumns="SELECT id,handoff_id,store_id,fiscal_job_id,fiscal_profile_id,executed_by_user_id,classification,dps_status_code,COALESCE(external_request_id,''),COALESCE(fiscal_code,''),COALESCE(fiscal_receipt_number,''),request_sha256,COALESCE(response_sha256,''),COALESCE(accepted_xml_sha256,''),COALESCE(dps_id,''),chain_proof_verified,remote_save_definitively_false,COALESCE(message,''),created_at";
    /// <summary>
    /// Builds the handoff schema before this table. The UNIQUE handoff_id gives one result per
    /// handoff, and ApplyResult relies on that to return an existing row. The CHECKs allow only the
    /// three classifications and require any stored hash to be 64 characters. The index starts with
    /// store_id, which serves GetRecent.
    /// </summary>
    public void EnsureSchema(){ new PrroTransportHandoffRepository().EnsureSchema(); using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=@"
CREATE TABLE IF NOT EXISTS prro_native_transport_results(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 handoff_id INTEGER NOT NULL UNIQUE,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 executed_by_user_id INTEGER NOT NULL,
 classification TEXT NOT NULL,
 dps_status_code INTEGER NULL,
 external_request_id TEXT NULL,
 fiscal_code TEXT NULL,
 fiscal_receipt_number TEXT NULL,
 request_sha256 TEXT NOT NULL,
 response_sha256 TEXT NULL,
 accepted_xml_sha256 TEXT NULL,
 dps_id TEXT NULL,
 chain_proof_verified INTEGER NOT NULL DEFAULT 0,
 remote_save_definitively_false INTEGER NOT NULL DEFAULT 0,
 message TEXT NULL,
 created_at TEXT NOT NULL,
 CHECK(classification IN ('Accepted','RejectedNoSave','NeedsReview')),
 CHECK(length(request_sha256)=64),
 CHECK(response_sha256 IS NULL OR length(response_sha256)=64),
 CHECK(accepted_xml_sha256 IS NULL OR length(accepted_xml_sha256)=64)
);
CREATE INDEX IF NOT EXISTS ix_prro_native_transport_results_store
 ON prro_native_transport_results(store_id,fiscal_profile_id,fiscal_job_id,id);
"; cmd.ExecuteNonQuery();} }
    /// <summary>
    /// Returns null unless every precondition for starting transport still holds: handoff Prepared
    /// with no transport_started_at, and job Preparing with no send_started_at and no external
    /// request id. Once sending has begun, this method returns null for that handoff.
    /// </summary>
    public PrroTestTransportExecutionContext GetPreparedContext(long handoffId){ EnsureSchema(); using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=@"SELECT h.id,h.store_id,h.fiscal_job_id,h.fiscal_profile_id,j.operation_type,COALESCE(j.fiscal_number,''),h.session_id,
       h.evidence_sha256,h.plan_sha256,h.contract_fingerprint,h.payload_sha256,h.envelope_id,h.check_local_number,h.previous_xml_sha256
FROM prro_native_transport_handoffs h
JOIN prro_fiscal_jobs j ON j.id=h.fiscal_job_id
WHERE h.id=@id AND h.state='Prepared' AND h.transport_started_at IS NULL
  AND j.status='Preparing' AND j.send_started_at IS NULL AND COALESCE(j.external_request_id,'')=''
LIMIT 1;"; cmd.Parameters.AddWithValue("@id",handoffId); using(var r=cmd.ExecuteReader()){ if(!r.Read())return null;
 return new PrroTestTransportExecutionContext{HandoffId=r.GetInt64(0),StoreId=r.GetInt64(1),FiscalJobId=r.GetInt64(2),FiscalProfileId=r.GetInt64(3),OperationType=r.GetString(4),FiscalNumber=r.GetString(5),SessionId=r.GetInt64(6),EvidenceSha256=r.GetString(7),PlanSha256=r.GetString(8),ContractFingerprint=r.GetString(9),PayloadSha256=r.GetString(10),EnvelopeId=r.GetInt64(11),CheckLocalNumber=r.GetInt32(12),PreviousXmlSha256=r.GetString(13)};}} }
    /// <summary>
    /// Validates the inputs, returns any result already stored for the handoff, checks the handoff
    /// and job states, inserts the result row, and runs the branch for its classification. All of
    /// this happens in one write transaction, so a throw at any step rolls back the inserted row as
    /// well.
    /// </summary>
    public PrroTestTransportExecutionRecord ApplyResult(long handoffId,long executedByUserId,string requestSha256,PrroTestTransportResult rawResult,DateTime utcNow)
    {
        // The executing user id must be positive. Zero or a negative value throws before any
        // database work.
        if(executedByUserId<=0)throw new ArgumentOutOfRangeException(nameof(executedByUserId));
        // The request hash is checked before the schema step or the connection, so a malformed
        // hash never opens a transaction.
        PrroTransportHandoffPolicy.DemandRequestHash(requestSha256); EnsureSchema();
        using(var c=Database.OpenConnection()) using(var tx=Database.BeginWriteTransaction(c))
        {
            // Makes repeated calls idempotent. If a row exists, it is returned unchanged even when
            // this call carries a different result, and the commit just ends the read-only
            // transaction.
            var existing=ReadByHandoff(c,tx,handoffId); if(existing!=null){tx.Commit();return existing;}
            // These defaults mean an unknown handoff leaves job at 0, which the state check below
            // rejects.
            long store=0,job=0,profile=0,envelope=0;int local=0;string state=null,jobStatus=null,hash=null;
            // Read inside the write transaction, so the states checked below are the ones the
            // later updates act on.
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT h.store_id,h.fiscal_job_id,h.fiscal_profile_id,h.envelope_id,h.check_local_number,h.state,j.status,COALESCE(h.request_sha256,'') FROM prro_native_transport_handoffs h JOIN prro_fiscal_jobs j ON j.id=h.fiscal_job_id WHERE h.id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",handoffId);using(var r=cmd.ExecuteReader()){if(r.Read()){store=r.GetInt64(0);job=r.GetInt64(1);profile=r.GetInt64(2);envelope=r.GetInt64(3);local=r.GetInt32(4);state=r.GetString(5);jobStatus=r.GetString(6);hash=r.GetString(7);}}}
            // Rejects an unknown handoff, a handoff outside TransportStarted, or a job outside
            // Sending. The uncommitted transaction is discarded when disposed.
            if(job<=0||!string.Equals(state,"TransportStarted",StringComparison.Ordinal)||!string.Equals(jobStatus,"Sending",StringComparison.Ordinal))throw new InvalidOperationException("TEST transport result можна зафіксувати лише для handoff TransportStarted + fiscal job Sending.");
            // The comparison ignores case because callers may pass upper-case hex. The stored copy
            // is lower-cased on insert.
            if(!string.Equals(hash,requestSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("TEST transport result request SHA не відповідає durable handoff request_sha256.");
            // The classification always comes from Normalize. A null rawResult is replaced by a
            // NeedsReview object so there is still a message to store. Overwriting
            // result.Classification keeps the stored fields consistent with the chosen branch.
            var classification=PrroTestTransportResultPolicy.Normalize(rawResult); var result=rawResult??new PrroTestTransportResult{Classification="NeedsReview",Message="Transport executor returned no result."}; result.Classification=classification;
            // Optional hashes become null when blank, and otherwise must pass the request-hash
            // check and are lower-cased. The single round-trip timestamp is shared by every row
            // written in this transaction.
            var responseSha=NormalizeOptionalSha(result.ResponseSha256); var acceptedSha=NormalizeOptionalSha(result.AcceptedXmlSha256); var now=utcNow.ToString("o"); long id;
            // Db stores blank strings as NULL and trims the rest. A missing status code becomes
            // NULL, and the flags are stored as 1 or 0. last_insert_rowid in the same command
            // returns the new id.
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO prro_native_transport_results(handoff_id,store_id,fiscal_job_id,fiscal_profile_id,executed_by_user_id,classification,dps_status_code,external_request_id,fiscal_code,fiscal_receipt_number,request_sha256,response_sha256,accepted_xml_sha256,dps_id,chain_proof_verified,remote_save_definitively_false,message,created_at)\nVALUES(@handoff,@store,@job,@profile,@user,@classification,@status,@requestId,@fiscal,@receipt,@requestSha,@responseSha,@acceptedSha,@dps,@chain,@noSave,@message,@now);\nSELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@handoff",handoffId);cmd.Parameters.AddWithValue("@store",store);cmd.Parameters.AddWithValue("@job",job);cmd.Parameters.AddWithValue("@profile",profile);cmd.Parameters.AddWithValue("@user",executedByUserId);cmd.Parameters.AddWithValue("@classification",classification);cmd.Parameters.AddWithValue("@status",result.DpsStatusCode.HasValue?(object)result.DpsStatusCode.Value:DBNull.Value);cmd.Parameters.AddWithValue("@requestId",Db(result.ExternalRequestId));cmd.Parameters.AddWithValue("@fiscal",Db(result.FiscalCode));cmd.Parameters.AddWithValue("@receipt",Db(result.FiscalReceiptNumber));cmd.Parameters.AddWithValue("@requestSha",requestSha256.ToLowerInvariant());cmd.Parameters.AddWithValue("@responseSha",Db(responseSha));cmd.Parameters.AddWithValue("@acceptedSha",Db(acceptedSha));cmd.Parameters.AddWithValue("@dps",Db(result.DpsId));cmd.Parameters.AddWithValue("@chain",result.ChainProofVerified?1:0);cmd.Parameters.AddWithValue("@noSave",result.RemoteSaveDefinitivelyFalse?1:0);cmd.Parameters.AddWithValue("@message",Db(result.Message));cmd.Parameters.AddWithValue("@now",now);id=Convert.ToInt64(cmd.ExecuteScalar(),CultureInfo.InvariantCulture);}
            // Comparisons are ordinal and exact, so any classification other than these two
            // strings falls through to the NeedsReview branch.
            if(string.Equals(classification,"Accepted",StringComparison.Ordinal))ApplyAccepted(c,tx,handoffId,store,job,profile,envelope,local,result,acceptedSha,now);
            else if(string.Equals(classification,"RejectedNoSave",StringComparison.Ordinal))ApplyRejectedNoSave(c,tx,handoffId,job,envelope,result,now);
            else ApplyNeedsReview(c,tx,handoffId,store,job,profile,envelope,result,now);
            // Commits first because GetById opens its own connection, and it must see the
            // committed row.
            tx.Commit(); return GetById(id);
        }
    }
    /// <summary>
    /// Turns an exception raised after transport started into a NeedsReview result, using "unknown"
    /// for a null error. It passes through the same checks and idempotent return as ApplyResult.
    /// </summary>
    public PrroTestTransportExecutionRecord RecordUncertainException(long handoffId,long executedByUserId,string requestSha256,Exception error,DateTime utcNow)
        => ApplyResult(handoffId,executedByUserId,requestSha256,new PrroTestTransportResult{Classification="NeedsReview",Message="Transport exception after TransportStarted: "+(error==null?"unknown":error.Message)},utcNow);
    public PrroTestTransportExecutionRecord GetById(long id){ EnsureSchema(); using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=SelectColumns+" FROM prro_native_transport_results WHERE id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",id);using(var r=cmd.ExecuteReader())return r.Read()?ReadRow(r):null;} }
    public PrroTestTransportExecutionRecord GetByHandoff(long handoffId){ EnsureSchema(); using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=SelectColumns+" FROM prro_native_transport_results WHERE handoff_id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",handoffId);using(var r=cmd.ExecuteReader())return r.Read()?ReadRow(r):null;} }
    /// <summary>
    /// The limit is clamped to the range 1 to 1000, so 0 becomes 1 and 5000 becomes 1000. Rows are
    /// returned newest first by id.
    /// </summary>
    public List<PrroTestTransportExecutionRecord> GetRecent(long storeId,int limit=300){ EnsureSchema(); var list=new List<PrroTestTransportExecutionRecord>(); using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=SelectColumns+" FROM prro_native_transport_results WHERE store_id=@store ORDER BY id DESC LIMIT @limit;";cmd.Parameters.AddWithValue("@store",storeId);cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(1000,limit)));using(var r=cmd.ExecuteReader())while(r.Read())list.Add(ReadRow(r));} return list; }
    private static void ApplyAccepted(SqliteConnection c,SqliteTransaction tx,long handoffId,long store,long job,long profile,long envelope,int local,PrroTestTransportResult result,string acceptedSha,string now)
    {
        // Accepted is only committed with a valid accepted-XML hash and a verified chain proof.
        // Otherwise it throws, and the result row inserted earlier is rolled back with the rest of
        // the transaction.
        if(!PrroTransportHandoffPolicy.IsSha256(acceptedSha)||!result.ChainProofVerified)throw new InvalidOperationException("Accepted TEST result without verified accepted XML chain proof must not be committed as Done.");
        // The job moves to Done only if it is still Sending. Any affected count other than one
        // throws, which rolls back the transaction.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_fiscal_jobs SET status='Done',external_request_id=@request,fiscal_code=@fiscal,fiscal_receipt_number=@receipt,last_error=NULL,last_transition_note=@note,updated_at=@now,completed_at=@now\nWHERE id=@job AND status='Sending';";cmd.Parameters.AddWithValue("@request",Db(result.ExternalRequestId));cmd.Parameters.AddWithValue("@fiscal",Db(result.FiscalCode));cmd.Parameters.AddWithValue("@receipt",Db(result.FiscalReceiptNumber));cmd.Parameters.AddWithValue("@note","v0.26 DPS TEST accepted; verified chain anchor advanced.");cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@job",job);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Fiscal job змінився під час accepted result commit.");}
        // The sale or return leg follows the job status.
        UpdateLegStatus(c,tx,job,"Done",now);
        // Marks the handoff's own envelope Consumed. The affected count is not checked here.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_native_check_envelopes SET state='Consumed',block_reason=NULL,updated_at=@now WHERE id=@id AND fiscal_job_id=@job;";cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@id",envelope);cmd.Parameters.AddWithValue("@job",job);cmd.ExecuteNonQuery();}
        // Upserts on fiscal_profile_id. The accepted XML hash becomes previous_xml_sha256, and the
        // handoff's check_local_number becomes confirmed_local_number, so the next check in this
        // profile chains from this one.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO prro_native_chain_state(fiscal_profile_id,store_id,trust_state,anchor_source,confirmed_local_number,previous_xml_sha256,dps_id,last_observed_at,last_error,updated_at)\nVALUES(@profile,@store,'Trusted','AcceptedResponse',@local,@hash,@dps,@now,NULL,@now)\nON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,trust_state='Trusted',anchor_source='AcceptedResponse',confirmed_local_number=excluded.confirmed_local_number,previous_xml_sha256=excluded.previous_xml_sha256,dps_id=excluded.dps_id,last_observed_at=excluded.last_observed_at,last_error=NULL,updated_at=excluded.updated_at;";cmd.Parameters.AddWithValue("@profile",profile);cmd.Parameters.AddWithValue("@store",store);cmd.Parameters.AddWithValue("@local",local);cmd.Parameters.AddWithValue("@hash",acceptedSha.ToLowerInvariant());cmd.Parameters.AddWithValue("@dps",Db(result.DpsId));cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();}
        // Every other envelope of the profile that is not Consumed or NeedsReview has its number
        // cleared, takes the new anchor hash, and is Blocked. Those envelopes must be rebuilt
        // before sending.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_native_check_envelopes SET check_local_number=NULL,previous_xml_sha256=@hash,state='Blocked',block_reason='Chain anchor advanced after accepted DPS TEST response; rebuild with verified numbering rule.',updated_at=@now\nWHERE fiscal_profile_id=@profile AND fiscal_job_id<>@job AND state NOT IN ('Consumed','NeedsReview');";cmd.Parameters.AddWithValue("@hash",acceptedSha.ToLowerInvariant());cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@profile",profile);cmd.Parameters.AddWithValue("@job",job);cmd.ExecuteNonQuery();}
        // The handoff state stays TransportStarted, and only its reason is updated.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_native_transport_handoffs SET reason='DPS TEST accepted; durable result recorded and trusted chain advanced.' WHERE id=@id AND state='TransportStarted';";cmd.Parameters.AddWithValue("@id",handoffId);cmd.ExecuteNonQuery();}
    }
    private static void ApplyRejectedNoSave(SqliteConnection c,SqliteTransaction tx,long handoffId,long job,long envelope,PrroTestTransportResult result,string now)
    {
        // Uses the message when it is present, otherwise the status. For example, a null message
        // and status 400 give "...: status 400. Automatic retry forbidden..."; with no status the
        // text reads "status ?".
        var reason="DPS TEST definitive rejection/no-save: "+(result.Message??("status "+(result.DpsStatusCode.HasValue?result.DpsStatusCode.Value.ToString():"?")))+". Automatic retry forbidden after transport start.";
        // The job moves to Error only from Sending. Any affected count other than one throws and
        // rolls back the transaction.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_fiscal_jobs SET status='Error',last_error=@error,last_transition_note=@error,updated_at=@now WHERE id=@job AND status='Sending';";cmd.Parameters.AddWithValue("@error",reason);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@job",job);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Fiscal job змінився під час rejected result commit.");}
        UpdateLegStatus(c,tx,job,"Error",now);
        // The envelope is blocked with the same reason. Chain state is not touched in this branch.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_native_check_envelopes SET state='Blocked',block_reason=@reason,updated_at=@now WHERE id=@id AND fiscal_job_id=@job;";cmd.Parameters.AddWithValue("@reason",reason);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@id",envelope);cmd.Parameters.AddWithValue("@job",job);cmd.ExecuteNonQuery();}
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_native_transport_handoffs SET reason=@reason WHERE id=@id AND state='TransportStarted';";cmd.Parameters.AddWithValue("@reason",reason);cmd.Parameters.AddWithValue("@id",handoffId);cmd.ExecuteNonQuery();}
    }
    private static void ApplyNeedsReview(SqliteConnection c,SqliteTransaction tx,long handoffId,long store,long job,long profile,long envelope,PrroTestTransportResult result,string now)
    {
        // Built the same way as the rejection reason, with "status ?" used when neither a message
        // nor a status code is present.
        var reason="DPS TEST result uncertain: "+(result.Message??("status "+(result.DpsStatusCode.HasValue?result.DpsStatusCode.Value.ToString():"?")))+". Blind retry forbidden; reconcile with lastChk/statusRro.";
        // This is the only branch that changes the handoff state itself.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_native_transport_handoffs SET state='NeedsReview',reason=@reason WHERE id=@id AND state='TransportStarted';";cmd.Parameters.AddWithValue("@reason",reason);cmd.Parameters.AddWithValue("@id",handoffId);cmd.ExecuteNonQuery();}
        // Unlike the other branches, this job update does not check its affected count.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_fiscal_jobs SET status='NeedsReview',last_error=@error,last_transition_note=@error,updated_at=@now WHERE id=@job AND status='Sending';";cmd.Parameters.AddWithValue("@error",reason);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@job",job);cmd.ExecuteNonQuery();}
        UpdateLegStatus(c,tx,job,"NeedsReview",now);
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_native_check_envelopes SET state='NeedsReview',block_reason=@reason,updated_at=@now WHERE id=@id AND fiscal_job_id=@job;";cmd.Parameters.AddWithValue("@reason",reason);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@id",envelope);cmd.Parameters.AddWithValue("@job",job);cmd.ExecuteNonQuery();}
        // On conflict, only trust_state, last_error, store_id and updated_at change, so the
        // existing anchor number and hash are kept. A new row starts with anchor_source None.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO prro_native_chain_state(fiscal_profile_id,store_id,trust_state,anchor_source,last_error,updated_at)\nVALUES(@profile,@store,'NeedsReview','None',@error,@now)\nON CONFLICT(fiscal_profile_id) DO UPDATE SET store_id=excluded.store_id,trust_state='NeedsReview',last_error=excluded.last_error,updated_at=excluded.updated_at;";cmd.Parameters.AddWithValue("@profile",profile);cmd.Parameters.AddWithValue("@store",store);cmd.Parameters.AddWithValue("@error",reason);cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();}
    }
    /// <summary>
    /// Two statements run in one command. Each looks up the leg id through the job, and a NULL leg
    /// id matches no row, so at most one of the two leg tables changes.
    /// </summary>
    private static void UpdateLegStatus(SqliteConnection c,SqliteTransaction tx,long job,string status,string now)
    { using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE fiscal_sale_legs SET status=@status,updated_at=@now WHERE id=(SELECT sale_leg_id FROM prro_fiscal_jobs WHERE id=@job) AND (SELECT sale_leg_id FROM prro_fiscal_jobs WHERE id=@job) IS NOT NULL;\nUPDATE fiscal_return_legs SET status=@status,updated_at=@now WHERE id=(SELECT return_leg_id FROM prro_fiscal_jobs WHERE id=@job) AND (SELECT return_leg_id FROM prro_fiscal_jobs WHERE id=@job) IS NOT NULL;";cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@job",job);cmd.ExecuteNonQuery();} }
    /// <summary>
    /// Same query as GetByHandoff but inside the caller's transaction, so the duplicate check sees
    /// rows written in that transaction.
    /// </summary>
    private static PrroTestTransportExecutionRecord ReadByHandoff(SqliteConnection c,SqliteTransaction tx,long handoffId){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=SelectColumns+" FROM prro_native_transport_results WHERE handoff_id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",handoffId);using(var r=cmd.ExecuteReader())return r.Read()?ReadRow(r):null;}}
    /// <summary>
    /// dps_status_code is read as a 64-bit value and then narrowed to int. Any nonzero flag value
    /// reads as true.
    /// </summary>
    private static PrroTestTransportExecutionRecord ReadRow(SqliteDataReader r)=>new PrroTestTransportExecutionRecord{Id=r.GetInt64(0),HandoffId=r.GetInt64(1),StoreId=r.GetInt64(2),FiscalJobId=r.GetInt64(3),FiscalProfileId=r.GetInt64(4),ExecutedByUserId=r.GetInt64(5),Classification=r.GetString(6),DpsStatusCode=r.IsDBNull(7)?null:(int?)Convert.ToInt32(r.GetInt64(7),CultureInfo.InvariantCulture),ExternalRequestId=r.GetString(8),FiscalCode=r.GetString(9),FiscalReceiptNumber=r.GetString(10),RequestSha256=r.GetString(11),ResponseSha256=r.GetString(12),AcceptedXmlSha256=r.GetString(13),DpsId=r.GetString(14),ChainProofVerified=r.GetInt64(15)!=0,RemoteSaveDefinitivelyFalse=r.GetInt64(16)!=0,Message=r.GetString(17),CreatedAt=ReadDate(r.GetString(18))};
    /// <summary>
    /// Blank input returns null. A non-blank value must pass the same check as the request hash, or
    /// the call throws.
    /// </summary>
    private static string NormalizeOptionalSha(string value){ if(string.IsNullOrWhiteSpace(value))return null; PrroTransportHandoffPolicy.DemandRequestHash(value); return value.ToLowerInvariant();}
    /// <summary>
    /// Null or whitespace becomes DBNull, and any other value is trimmed before it is stored.
    /// </summary>
    private static object Db(string value)=>string.IsNullOrWhiteSpace(value)?(object)DBNull.Value:value.Trim();
    /// <summary>
    /// RoundtripKind keeps the UTC kind written by the "o" format. A value that cannot be parsed
    /// becomes DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime ReadDate(string value){ DateTime d; return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out d)?d:DateTime.MinValue;}
}
}
