/*
 * Records how a saga prepares its fiscal jobs, using two SQLite tables: one run row per saga and
 * one state row per saga and fiscal job. EnsureSchema creates the tables and indexes if they are
 * missing, and every public method calls it first. Begin upserts the run row and RecordJob upserts
 * each job's outcome. Finish recounts the job rows, derives the run status, stores it and returns
 * the run through GetRun. Each method opens its own connection, so only Finish's recount and
 * update share a transaction.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using NorvaFen.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace NorvaFen.Data{public sealed class PrroFiscalPostCommitRepository{public void EnsureSchema(){using(var c=Database.OpenConnection()){using(var cmd=c.CreateCommand()){cmd.CommandText=@"
CREATE TABLE IF NOT EXISTS prro_fiscal_preparation_runs(
 saga_id INTEGER PRIMARY KEY,store_id INTEGER NOT NULL,operation_type TEXT NOT NULL,
 source_document_id INTEGER NOT NULL,status TEXT NOT NULL,total_jobs INTEGER NOT NULL DEFAULT 0,
 frozen_jobs INTEGER NOT NULL DEFAULT 0,blocked_jobs INTEGER NOT NULL DEFAULT 0,
 needs_review_jobs INTEGER NOT NULL DEFAULT 0,last_error TEXT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,
 CHECK(operation_type IN ('Sale','Return')),
 CHECK(status IN ('WaitingForFiscalJobs','Preparing','Prepared','Blocked','NeedsReview'))
);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_preparation_source ON prro_fiscal_preparation_runs(operation_type,source_document_id);
CREATE TABLE IF NOT EXISTS prro_fiscal_preparation_job_state(
 saga_id INTEGER NOT NULL,fiscal_job_id INTEGER NOT NULL,payload_snapshot_id INTEGER NULL,
 payload_sha256 TEXT NULL,status TEXT NOT NULL,last_error TEXT NULL,updated_at TEXT NOT NULL,
 PRIMARY KEY(saga_id,fiscal_job_id),
 CHECK(status IN ('Frozen','Blocked','NeedsReview'))
);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_preparation_job ON prro_fiscal_preparation_job_state(fiscal_job_id,status);
";cmd.ExecuteNonQuery();}}}
/// <summary>
/// Calling Begin again for an existing saga overwrites its store, operation, source and total. It
/// also zeroes the counters and last_error, but keeps created_at because the DO UPDATE clause never
/// sets it. The operation must be 'Sale' or 'Return', or the CHECK constraint makes ExecuteNonQuery
/// throw.
/// </summary>
public void Begin(long sagaId,long storeId,string operation,long sourceId,int totalJobs){EnsureSchema();
 // Stored as a round-trip ISO 8601 UTC string so that Parse can read it back with
 // DateTimeStyles.RoundtripKind.
 var now=DateTime.UtcNow.ToString("o");
 using(var c=Database.OpenConnection()){using(var cmd=c.CreateCommand()){
 cmd.CommandText=@"INSERT INTO prro_fiscal_preparation_runs(saga_id,store_id,operation_type,source_document_id,status,total_jobs,frozen_jobs,blocked_jobs,needs_review_jobs,last_error,created_at,updated_at)
VALUES(@saga,@store,@op,@source,@status,@total,0,0,0,NULL,@now,@now)
ON CONFLICT(saga_id) DO UPDATE SET store_id=excluded.store_id,operation_type=excluded.operation_type,source_document_id=excluded.source_document_id,status=excluded.status,total_jobs=excluded.total_jobs,frozen_jobs=0,blocked_jobs=0,needs_review_jobs=0,last_error=NULL,updated_at=excluded.updated_at;";
 cmd.Parameters.AddWithValue("@saga",sagaId);cmd.Parameters.AddWithValue("@store",storeId);cmd.Parameters.AddWithValue("@op",operation);
 // A run expecting zero jobs starts as WaitingForFiscalJobs; any other total starts as Preparing.
 cmd.Parameters.AddWithValue("@source",sourceId);cmd.Parameters.AddWithValue("@status",totalJobs==0?"WaitingForFiscalJobs":"Preparing");
 cmd.Parameters.AddWithValue("@total",totalJobs);cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();}}}
/// <summary>
/// Status must be Frozen, Blocked or NeedsReview because of the table's CHECK constraint. This
/// method never touches the run counters, so they stay stale until Finish recounts them. The schema
/// does not require a run row to exist for the saga.
/// </summary>
public void RecordJob(long sagaId,long fiscalJobId,long? snapshotId,string hash,string status,string error){EnsureSchema();
 using(var c=Database.OpenConnection()){using(var cmd=c.CreateCommand()){
 cmd.CommandText=@"INSERT INTO prro_fiscal_preparation_job_state(saga_id,fiscal_job_id,payload_snapshot_id,payload_sha256,status,last_error,updated_at)
VALUES(@saga,@job,@snapshot,@hash,@status,@error,@now)
ON CONFLICT(saga_id,fiscal_job_id) DO UPDATE SET payload_snapshot_id=excluded.payload_snapshot_id,payload_sha256=excluded.payload_sha256,status=excluded.status,last_error=excluded.last_error,updated_at=excluded.updated_at;";
 cmd.Parameters.AddWithValue("@saga",sagaId);cmd.Parameters.AddWithValue("@job",fiscalJobId);
 cmd.Parameters.AddWithValue("@snapshot",snapshotId.HasValue?(object)snapshotId.Value:DBNull.Value);
 // A blank or whitespace-only hash or error is stored as NULL, the same as a missing snapshot id.
 cmd.Parameters.AddWithValue("@hash",string.IsNullOrWhiteSpace(hash)?(object)DBNull.Value:hash);
 cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(error)?(object)DBNull.Value:error);
 cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery();}}}
/// <summary>
/// Reading the job rows and updating the run share one write transaction, so the counts written
/// match the rows that were read.
/// </summary>
public PrroFiscalPreparationRunRecord Finish(long sagaId){EnsureSchema();
 using(var c=Database.OpenConnection()){using(var t=Database.BeginWriteTransaction(c)){
 int frozen=0,blocked=0,review=0,total=0;string error=string.Empty;
 using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT status,COALESCE(last_error,'') FROM prro_fiscal_preparation_job_state WHERE saga_id=@saga ORDER BY fiscal_job_id;";
 // Any status other than Frozen or Blocked is counted as review. The run keeps the first non-blank
 // error in fiscal_job_id order. For example, jobs 5 (no error) and 9 (error "x") give error "x".
 q.Parameters.AddWithValue("@saga",sagaId);using(var r=q.ExecuteReader()){while(r.Read()){total++;var st=r.GetString(0);if(st=="Frozen")frozen++;else if(st=="Blocked")blocked++;else review++;if(error.Length==0&&!string.IsNullOrWhiteSpace(r.GetString(1)))error=r.GetString(1);}}}
 // NeedsReview outranks Blocked, which outranks Prepared. With three jobs, two Frozen and one
 // Blocked, the run becomes Blocked. With no job rows at all it becomes Preparing, not
 // WaitingForFiscalJobs. The total is always the actual row count, replacing the value Begin
 // stored.
 var status=review>0?"NeedsReview":(blocked>0?"Blocked":(total>0&&frozen==total?"Prepared":"Preparing"));
 // If no run row exists for the saga, this update changes nothing, and the GetRun call afterwards
 // returns null.
 using(var cmd=c.CreateCommand()){cmd.Transaction=t;cmd.CommandText="UPDATE prro_fiscal_preparation_runs SET status=@status,total_jobs=@total,frozen_jobs=@frozen,blocked_jobs=@blocked,needs_review_jobs=@review,last_error=@error,updated_at=@now WHERE saga_id=@saga;";
 cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@total",total);cmd.Parameters.AddWithValue("@frozen",frozen);
 cmd.Parameters.AddWithValue("@blocked",blocked);cmd.Parameters.AddWithValue("@review",review);cmd.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(error)?(object)DBNull.Value:error);
 cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.Parameters.AddWithValue("@saga",sagaId);cmd.ExecuteNonQuery();}
 t.Commit();}}
 return GetRun(sagaId);}
public PrroFiscalPreparationRunRecord GetRun(long sagaId){EnsureSchema();
 using(var c=Database.OpenConnection()){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT saga_id,store_id,operation_type,source_document_id,status,total_jobs,frozen_jobs,blocked_jobs,needs_review_jobs,COALESCE(last_error,''),updated_at FROM prro_fiscal_preparation_runs WHERE saga_id=@saga;";cmd.Parameters.AddWithValue("@saga",sagaId);
 // Returns null for an unknown saga. A NULL last_error comes back as an empty string. Counters are
 // read as Int64, and Convert.ToInt32 throws if a value exceeds the int range.
 using(var r=cmd.ExecuteReader()){if(!r.Read())return null;return new PrroFiscalPreparationRunRecord{SagaId=r.GetInt64(0),StoreId=r.GetInt64(1),OperationType=r.GetString(2),SourceDocumentId=r.GetInt64(3),Status=r.GetString(4),TotalJobs=Convert.ToInt32(r.GetInt64(5),CultureInfo.InvariantCulture),FrozenJobs=Convert.ToInt32(r.GetInt64(6),CultureInfo.InvariantCulture),BlockedJobs=Convert.ToInt32(r.GetInt64(7),CultureInfo.InvariantCulture),NeedsReviewJobs=Convert.ToInt32(r.GetInt64(8),CultureInfo.InvariantCulture),LastError=r.GetString(9),UpdatedAt=Parse(r.GetString(10))};}}}}
public List<PrroFiscalPreparationJobRecord> GetJobs(long sagaId){EnsureSchema();var list=new List<PrroFiscalPreparationJobRecord>();
 // Rows come back in fiscal_job_id order, and an unknown saga gives an empty list. The snapshot id
 // stays nullable, but a NULL hash or error becomes an empty string.
 using(var c=Database.OpenConnection()){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT saga_id,fiscal_job_id,payload_snapshot_id,COALESCE(payload_sha256,''),status,COALESCE(last_error,''),updated_at FROM prro_fiscal_preparation_job_state WHERE saga_id=@saga ORDER BY fiscal_job_id;";cmd.Parameters.AddWithValue("@saga",sagaId);using(var r=cmd.ExecuteReader()){while(r.Read())list.Add(new PrroFiscalPreparationJobRecord{SagaId=r.GetInt64(0),FiscalJobId=r.GetInt64(1),PayloadSnapshotId=r.IsDBNull(2)?(long?)null:r.GetInt64(2),PayloadSha256=r.GetString(3),Status=r.GetString(4),LastError=r.GetString(5),UpdatedAt=Parse(r.GetString(6))});}}}
return list;}
public bool HasFrozenPayload(long fiscalJobId){EnsureSchema();
 // Counts rows in the payload-snapshot table. The result is true only when exactly one row for the
 // job is Frozen with a non-blank hash; zero matching rows, or two or more, give false.
 using(var c=Database.OpenConnection()){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT COUNT(*) FROM prro_fiscal_payload_snapshots WHERE fiscal_job_id=@job AND status='Frozen' AND COALESCE(canonical_sha256,'')<>'';";cmd.Parameters.AddWithValue("@job",fiscalJobId);return Convert.ToInt64(cmd.ExecuteScalar(),CultureInfo.InvariantCulture)==1;}}}
/// <summary>
/// Text that cannot be parsed yields DateTime.MinValue instead of throwing, so a malformed
/// timestamp never makes a read fail.
/// </summary>
static DateTime Parse(string value){DateTime x;return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out x)?x:DateTime.MinValue;}
}}
