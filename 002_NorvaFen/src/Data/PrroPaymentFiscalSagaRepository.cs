/*
 * Stores and tracks sagas in SQLite, each of which ties one sale or return document to the
 * acquiring (card payment) jobs and fiscal jobs that carry it out. CreateOrGet opens a saga for a
 * source document, the Link methods attach existing jobs to it under a role, and Transition moves
 * its status while writing an event row for each real change. GetSnapshot reads the current status
 * of every linked job and tallies them per role, and GetSagas and RecoverInterruptedSagas build on
 * those tallies. Almost every public method calls EnsureSchema first, so the tables exist before
 * any query runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class PrroPaymentFiscalSagaRepository
    {
        public void EnsureSchema()
        {
            // The acquiring job tables are set up first because ReadLinkedStatus and
            // SetAcquiringGateForRole query acquiring jobs. Every statement below uses IF NOT
            // EXISTS, so running it again changes nothing.
            new PrroAcquiringJobRepository().EnsureSchema();
            using var c = Database.OpenConnection();
            using var cmd = c.CreateCommand();
            // UNIQUE(operation_type,source_document_id) allows one saga per document.
            // UNIQUE(job_kind,job_id) lets a job be linked to only one saga and one role. Deleting
            // a saga cascades to its links and events.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_payment_fiscal_sagas(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 operation_type TEXT NOT NULL,
 source_document_id INTEGER NOT NULL,
 status TEXT NOT NULL,
 has_card INTEGER NOT NULL DEFAULT 0,
 last_error TEXT NULL,
 last_transition_note TEXT NULL,
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 completed_at TEXT NULL,
 CHECK(operation_type IN ('Sale','Return')),
 UNIQUE(operation_type,source_document_id)
);
CREATE TABLE IF NOT EXISTS prro_payment_fiscal_saga_jobs(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 saga_id INTEGER NOT NULL,
 job_kind TEXT NOT NULL,
 job_id INTEGER NOT NULL,
 role TEXT NOT NULL,
 created_at TEXT NOT NULL,
 FOREIGN KEY(saga_id) REFERENCES prro_payment_fiscal_sagas(id) ON DELETE CASCADE,
 CHECK(job_kind IN ('Acquiring','Fiscal')),
 UNIQUE(job_kind,job_id)
);
CREATE TABLE IF NOT EXISTS prro_payment_fiscal_saga_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 saga_id INTEGER NOT NULL,
 from_status TEXT NULL,
 to_status TEXT NOT NULL,
 note TEXT NULL,
 created_at TEXT NOT NULL,
 FOREIGN KEY(saga_id) REFERENCES prro_payment_fiscal_sagas(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_prro_sagas_store_status ON prro_payment_fiscal_sagas(store_id,status,updated_at,id);
CREATE INDEX IF NOT EXISTS ix_prro_saga_jobs_saga ON prro_payment_fiscal_saga_jobs(saga_id,job_kind,role,job_id);
";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Idempotent per source document: when a saga already exists for operationType and
        /// sourceDocumentId, it is returned as stored, and storeId, hasCard and initialStatus are
        /// ignored.
        /// </summary>
        public PrroPaymentFiscalSagaRecord CreateOrGet(long storeId, string operationType, long sourceDocumentId, bool hasCard, string initialStatus)
        {
            // The lookup and the insert share one write transaction, so two callers for the same
            // document cannot both take the insert path.
            EnsureSchema(); using var c=Database.OpenConnection(); using var tx=Database.BeginWriteTransaction(c);
            var existing=Find(c,tx,operationType,sourceDocumentId); if(existing!=null){tx.Commit();return existing;}
            var now=DateTime.UtcNow.ToString("o");
            using var cmd=c.CreateCommand(); cmd.Transaction=tx;
            cmd.CommandText="INSERT INTO prro_payment_fiscal_sagas(store_id,operation_type,source_document_id,status,has_card,created_at,updated_at)\r\nVALUES(@store,@op,@source,@status,@card,@now,@now); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@store",storeId); cmd.Parameters.AddWithValue("@op",operationType); cmd.Parameters.AddWithValue("@source",sourceDocumentId); cmd.Parameters.AddWithValue("@status",initialStatus); cmd.Parameters.AddWithValue("@card",hasCard?1:0); cmd.Parameters.AddWithValue("@now",now);
            // The creation event has a null from_status, which marks the first entry in the saga's
            // history. The record is re-read on a new connection after commit.
            var id=Convert.ToInt64(cmd.ExecuteScalar(),CultureInfo.InvariantCulture); AddEvent(c,tx,id,null,initialStatus,"Saga created"); tx.Commit(); return Get(id);
        }

        /// <summary>
        /// Runs the same query as Find, but on its own connection with no transaction. It returns
        /// null when no saga exists.
        /// </summary>
        public PrroPaymentFiscalSagaRecord? GetBySource(string operationType,long sourceDocumentId)
        { EnsureSchema(); using var c=Database.OpenConnection(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,store_id,operation_type,source_document_id,status,has_card,COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,completed_at FROM prro_payment_fiscal_sagas WHERE operation_type=@op AND source_document_id=@source LIMIT 1;"; cmd.Parameters.AddWithValue("@op",operationType); cmd.Parameters.AddWithValue("@source",sourceDocumentId); using var r=cmd.ExecuteReader(); return r.Read()?ReadSaga(r):null; }
        public PrroPaymentFiscalSagaRecord? Get(long sagaId)
        { EnsureSchema(); using var c=Database.OpenConnection(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,store_id,operation_type,source_document_id,status,has_card,COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,completed_at FROM prro_payment_fiscal_sagas WHERE id=@id;"; cmd.Parameters.AddWithValue("@id",sagaId); using var r=cmd.ExecuteReader(); return r.Read()?ReadSaga(r):null; }
        /// <summary>
        /// limit is clamped to at least 1, so 0 or -5 returns one row. Newest sagas come first.
        /// Each row then gets a full GetSnapshot, which costs one query for the links plus one
        /// status lookup per linked job.
        /// </summary>
        public List<PrroPaymentFiscalSagaRecord> GetSagas(long storeId,int limit=250)
        { EnsureSchema(); var l=new List<PrroPaymentFiscalSagaRecord>(); using var c=Database.OpenConnection(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,store_id,operation_type,source_document_id,status,has_card,COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,completed_at FROM prro_payment_fiscal_sagas WHERE store_id=@store ORDER BY id DESC LIMIT @limit;"; cmd.Parameters.AddWithValue("@store",storeId); cmd.Parameters.AddWithValue("@limit",Math.Max(1,limit)); using var r=cmd.ExecuteReader(); while(r.Read())l.Add(ReadSaga(r)); foreach(var s in l){ApplyCounts(s,GetSnapshot(s.Id));} return l; }

        /// <summary>
        /// A null jobs sequence links nothing but still commits. Jobs that are already linked
        /// anywhere are skipped by Link.
        /// </summary>
        public void LinkAcquiring(long sagaId,IEnumerable<PrroAcquiringJobRecord> jobs,string role)
        { EnsureSchema(); using var c=Database.OpenConnection(); using var tx=Database.BeginWriteTransaction(c); foreach(var j in jobs??Enumerable.Empty<PrroAcquiringJobRecord>())Link(c,tx,sagaId,"Acquiring",j.Id,role); tx.Commit(); }
        /// <summary>
        /// Any operationType other than "Sale" takes the return query. All ids are read and the
        /// reader is closed before Link issues inserts on the same connection and transaction.
        /// </summary>
        public void LinkFiscalJobsForSource(long sagaId,string operationType,long sourceDocumentId,string role)
        { EnsureSchema(); using var c=Database.OpenConnection(); using var tx=Database.BeginWriteTransaction(c); using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=string.Equals(operationType,"Sale",StringComparison.Ordinal)?"SELECT pfj.id FROM prro_fiscal_jobs pfj JOIN fiscal_sale_legs l ON l.id=pfj.sale_leg_id WHERE l.sale_id=@source AND pfj.operation_type='Sale' ORDER BY pfj.id;":"SELECT pfj.id FROM prro_fiscal_jobs pfj JOIN fiscal_return_legs l ON l.id=pfj.return_leg_id WHERE l.return_id=@source AND pfj.operation_type='Return' ORDER BY pfj.id;"; cmd.Parameters.AddWithValue("@source",sourceDocumentId); var ids=new List<long>(); using(var r=cmd.ExecuteReader())while(r.Read())ids.Add(r.GetInt64(0)); foreach(var id in ids)Link(c,tx,sagaId,"Fiscal",id,role); tx.Commit(); }

        /// <summary>
        /// Throws when the saga does not exist. Each link is bucketed by role before kind:
        /// "Compensation" first, then "RefundPayment", then fiscal jobs, and every other acquiring
        /// link counts as primary. For example, a fiscal job linked with role "Compensation" lands
        /// in Compensation, not Fiscal. The counts are also copied onto the saga record.
        /// </summary>
        public PrroPaymentFiscalSagaSnapshot GetSnapshot(long sagaId)
        { var saga=Get(sagaId)??throw new InvalidOperationException("Saga не знайдено."); var snap=new PrroPaymentFiscalSagaSnapshot{Saga=saga}; using var c=Database.OpenConnection(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,saga_id,job_kind,job_id,role,created_at FROM prro_payment_fiscal_saga_jobs WHERE saga_id=@saga ORDER BY id;"; cmd.Parameters.AddWithValue("@saga",sagaId); using(var r=cmd.ExecuteReader())while(r.Read())snap.Links.Add(new PrroPaymentFiscalSagaJobLink{Id=r.GetInt64(0),SagaId=r.GetInt64(1),JobKind=r.GetString(2),JobId=r.GetInt64(3),Role=r.GetString(4),CreatedAt=Parse(r.GetString(5))}); foreach(var l in snap.Links){var status=ReadLinkedStatus(l);AddStatus(l.Role=="Compensation"?snap.Compensation:l.Role=="RefundPayment"?snap.Refund:l.JobKind=="Fiscal"?snap.Fiscal:snap.PrimaryAcquiring,status);} ApplyCounts(saga,snap); return snap; }

        /// <summary>
        /// Reads the previous status inside the same transaction as the update, so the event's
        /// from_status matches the row it replaces.
        /// </summary>
        public void Transition(long sagaId,string status,string note,string? error=null)
        { EnsureSchema(); using var c=Database.OpenConnection(); using var tx=Database.BeginWriteTransaction(c); string old; using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT status FROM prro_payment_fiscal_sagas WHERE id=@id;";cmd.Parameters.AddWithValue("@id",sagaId);old=Convert.ToString(cmd.ExecuteScalar(),CultureInfo.InvariantCulture);}
            // A blank error is stored as NULL, which clears any earlier error. completed_at is
            // stamped only for Completed or Compensated and is reset to NULL for every other
            // status.
            var now=DateTime.UtcNow.ToString("o"); using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE prro_payment_fiscal_sagas SET status=@status,last_transition_note=@note,last_error=@error,updated_at=@now,completed_at=@done WHERE id=@id;";cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@note",note??string.Empty);cmd.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(error)?DBNull.Value:(object)error);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@done",status=="Completed"||status=="Compensated"?(object)now:DBNull.Value);cmd.Parameters.AddWithValue("@id",sagaId);cmd.ExecuteNonQuery();}
            // Repeating the current status refreshes the note, error and updated_at but writes no
            // event.
            if(!string.Equals(old,status,StringComparison.Ordinal))AddEvent(c,tx,sagaId,old,status,note); tx.Commit(); }

        /// <summary>
        /// Applies a gate to the acquiring jobs linked under one role. The ids are read first, then
        /// each job is updated through the acquiring repository outside any saga transaction.
        /// </summary>
        public void SetAcquiringGateForRole(long sagaId, string role, string gate)
        {
            var ids = new List<long>();
            EnsureSchema();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT job_id FROM prro_payment_fiscal_saga_jobs WHERE saga_id=@saga AND job_kind='Acquiring' AND role=@role;";
                cmd.Parameters.AddWithValue("@saga", sagaId);
                cmd.Parameters.AddWithValue("@role", role);
                using var r = cmd.ExecuteReader();
                while (r.Read()) ids.Add(r.GetInt64(0));
            }
            var jobs = new PrroAcquiringJobRepository();
            foreach (var id in ids)
            {
                var job = jobs.GetJob(id);
                // Only jobs that are still Pending and not already at this gate are changed.
                // Missing jobs and jobs that are in flight or finished are left alone, and
                // repeated calls make no duplicate gate changes.
                if (job != null && string.Equals(job.Status,"Pending",StringComparison.Ordinal) && !string.Equals(job.ExecutionGate,gate,StringComparison.Ordinal))
                    jobs.SetExecutionGate(id, gate, "Saga gate -> " + gate);
            }
        }

        /// <summary>
        /// Moves an open saga to NeedsReview when its fiscal bucket reports HasUncertain and it is
        /// not already in NeedsReview. It returns how many sagas it moved, so a second run right
        /// after returns 0 for those same sagas.
        /// </summary>
        public int RecoverInterruptedSagas()
        { EnsureSchema(); int n=0; foreach(var s in GetOpenSagas()){var snap=GetSnapshot(s.Id); if(snap.Fiscal.HasUncertain && !string.Equals(s.Status,"NeedsReview",StringComparison.Ordinal)){Transition(s.Id,"NeedsReview","Startup recovery detected uncertain fiscal handoff.");n++;}} return n; }
        /// <summary>
        /// Open means any status other than Completed, Compensated or Cancelled, returned in
        /// creation order.
        /// </summary>
        public List<PrroPaymentFiscalSagaRecord> GetOpenSagas(){EnsureSchema();var l=new List<PrroPaymentFiscalSagaRecord>();using var c=Database.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,store_id,operation_type,source_document_id,status,has_card,COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,completed_at FROM prro_payment_fiscal_sagas WHERE status NOT IN ('Completed','Compensated','Cancelled') ORDER BY id;";using var r=cmd.ExecuteReader();while(r.Read())l.Add(ReadSaga(r));return l;}

        /// <summary>
        /// INSERT OR IGNORE with the UNIQUE(job_kind,job_id) constraint means that relinking a job,
        /// even under another saga or role, is a silent no-op.
        /// </summary>
        private static void Link(SqliteConnection c,SqliteTransaction tx,long saga,string kind,long job,string role)
        { using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT OR IGNORE INTO prro_payment_fiscal_saga_jobs(saga_id,job_kind,job_id,role,created_at) VALUES(@s,@k,@j,@r,@n);";cmd.Parameters.AddWithValue("@s",saga);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@j",job);cmd.Parameters.AddWithValue("@r",role);cmd.Parameters.AddWithValue("@n",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery(); }
        /// <summary>
        /// Returns an empty string when the job row is missing, and AddStatus then counts nothing
        /// for it.
        /// </summary>
        private string ReadLinkedStatus(PrroPaymentFiscalSagaJobLink l){using var c=Database.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText=l.JobKind=="Acquiring"?"SELECT status FROM prro_acquiring_jobs WHERE id=@id;":"SELECT status FROM prro_fiscal_jobs WHERE id=@id;";cmd.Parameters.AddWithValue("@id",l.JobId);return Convert.ToString(cmd.ExecuteScalar(),CultureInfo.InvariantCulture)??string.Empty;}
        /// <summary>
        /// Statuses outside the eight listed are not counted in any bucket.
        /// </summary>
        private static void AddStatus(PrroSagaStatusCounts c,string s){if(s=="Pending")c.Pending++;else if(s=="Preparing")c.Preparing++;else if(s=="Sending")c.Sending++;else if(s=="Done")c.Done++;else if(s=="Declined")c.Declined++;else if(s=="Error")c.Error++;else if(s=="NeedsReview")c.NeedsReview++;else if(s=="Cancelled")c.Cancelled++;}
        /// <summary>
        /// Only the primary acquiring, fiscal and compensation buckets are copied to the record.
        /// Refund counts stay on the snapshot.
        /// </summary>
        private static void ApplyCounts(PrroPaymentFiscalSagaRecord s,PrroPaymentFiscalSagaSnapshot x){s.AcquiringPending=x.PrimaryAcquiring.InProgress;s.AcquiringDone=x.PrimaryAcquiring.Done;s.AcquiringAttention=x.PrimaryAcquiring.Attention;s.FiscalPending=x.Fiscal.InProgress;s.FiscalDone=x.Fiscal.Done;s.FiscalAttention=x.Fiscal.Attention;s.CompensationPending=x.Compensation.InProgress;s.CompensationDone=x.Compensation.Done;s.CompensationAttention=x.Compensation.Attention;}
        /// <summary>
        /// Column positions must match the SELECT list shared by Get, GetBySource, GetSagas,
        /// GetOpenSagas and Find. The COALESCE calls there keep GetString from hitting NULL for the
        /// error and note columns.
        /// </summary>
        private static PrroPaymentFiscalSagaRecord ReadSaga(SqliteDataReader r){var s=new PrroPaymentFiscalSagaRecord{Id=r.GetInt64(0),StoreId=r.GetInt64(1),OperationType=r.GetString(2),SourceDocumentId=r.GetInt64(3),Status=r.GetString(4),HasCard=r.GetInt64(5)!=0,LastError=r.GetString(6),LastTransitionNote=r.GetString(7),CreatedAt=Parse(r.GetString(8)),UpdatedAt=Parse(r.GetString(9)),CompletedAt=r.IsDBNull(10)?(DateTime?)null:Parse(r.GetString(10))};return s;}
        /// <summary>
        /// RoundtripKind keeps the UTC kind of the "o" timestamps written here. Unparseable or null
        /// text becomes DateTime.MinValue rather than throwing.
        /// </summary>
        private static DateTime Parse(string? v){return DateTime.TryParse(v,CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out var d)?d:DateTime.MinValue;}
        /// <summary>
        /// Runs inside the caller's transaction so that CreateOrGet sees a consistent view before
        /// it inserts.
        /// </summary>
        private static PrroPaymentFiscalSagaRecord? Find(SqliteConnection c,SqliteTransaction tx,string op,long source){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT id,store_id,operation_type,source_document_id,status,has_card,COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,completed_at FROM prro_payment_fiscal_sagas WHERE operation_type=@op AND source_document_id=@source;";cmd.Parameters.AddWithValue("@op",op);cmd.Parameters.AddWithValue("@source",source);using var r=cmd.ExecuteReader();return r.Read()?ReadSaga(r):null;}
        /// <summary>
        /// Blank from/note values are stored as NULL, not as empty strings.
        /// </summary>
        private static void AddEvent(SqliteConnection c,SqliteTransaction tx,long saga,string? from,string to,string? note){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO prro_payment_fiscal_saga_events(saga_id,from_status,to_status,note,created_at) VALUES(@s,@f,@t,@n,@now);";cmd.Parameters.AddWithValue("@s",saga);cmd.Parameters.AddWithValue("@f",string.IsNullOrWhiteSpace(from)?DBNull.Value:(object)from);cmd.Parameters.AddWithValue("@t",to);cmd.Parameters.AddWithValue("@n",string.IsNullOrWhiteSpace(note)?DBNull.Value:(object)note);cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery();}
    }
}
