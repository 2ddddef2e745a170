/*
 * Builds a per-store list of PRRO work that is stuck or uncertain, and offers narrow "requeue
 * before send" actions with an audit trail. GetSnapshot runs six loaders, each on its own
 * connection and outside any shared transaction. Each loader turns rows into PrroRecoveryItem
 * objects, mostly through PrroRecoveryPolicy. GetSnapshot then sorts the items by severity,
 * recency and id, and trims the list to a limit. The requeue methods re-read and check state
 * inside one write transaction, update with guarded WHERE clauses, and write an event row before
 * committing. Every public method first calls EnsureSchema, which also ensures the schemas of five
 * other repositories.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class PrroRecoveryRepository
    {
        /// <summary>
        /// Ensures the five related repositories' schemas first, then the event table and its two
        /// indexes. Every statement uses IF NOT EXISTS, so repeated calls on each public method are
        /// harmless.
        /// </summary>
        public void EnsureSchema()
        {
            new PrroFiscalDataRepository().EnsureSchema();
            new PrroFiscalPostCommitRepository().EnsureSchema();
            new PrroPaymentFiscalSagaRepository().EnsureSchema();
            new PrroExecutionReadinessRepository().EnsureSchema();
            new PrroAcquiringJobRepository().EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand k = c.CreateCommand())
            {
                // The store index matches newest-first listing per store (created_at, then id,
                // descending). The item index serves the history of one item of one kind.
                k.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_recovery_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 item_kind TEXT NOT NULL,
 item_id INTEGER NOT NULL,
 action TEXT NOT NULL,
 before_status TEXT NULL,
 after_status TEXT NULL,
 note TEXT NULL,
 user_id INTEGER NULL,
 created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_recovery_events_store ON prro_native_recovery_events(store_id,created_at DESC,id DESC);
CREATE INDEX IF NOT EXISTS ix_prro_native_recovery_events_item ON prro_native_recovery_events(item_kind,item_id,id DESC);";
                k.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A limit below 1 is treated as 1, so limit=0 with 7 items keeps only the top item.
        /// Sorting happens before trimming, so the kept items are the most severe and, within a
        /// severity, the newest.
        /// </summary>
        public PrroRecoverySnapshot GetSnapshot(long storeId, int limit = 500)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            EnsureSchema();
            PrroRecoverySnapshot s = new PrroRecoverySnapshot { StoreId = storeId };
            // The six reads run on separate connections, so a row that changes between two loaders
            // can be seen in mixed states across item kinds.
            LoadFiscal(s, storeId); LoadPreparation(s, storeId); LoadService(s, storeId); LoadAcquiring(s, storeId); LoadSagas(s, storeId); LoadShiftAttention(s, storeId);
            s.Items.Sort(CompareItems);
            // Example: limit 500 with 620 items calls RemoveRange(500, 120), dropping the 120
            // lowest-ranked items.
            if (s.Items.Count > Math.Max(1, limit)) s.Items.RemoveRange(Math.Max(1, limit), s.Items.Count - Math.Max(1, limit));
            return s;
        }

        /// <summary>
        /// Returns the saga linked to the job, or null when none is linked. Every refusal throws
        /// InvalidOperationException before Commit, so the transaction rolls back on dispose and
        /// nothing is written.
        /// </summary>
        public long? RequeueFiscalPreSend(long storeId, long jobId, long? userId)
        {
            EnsureSchema();
            string status, transport; bool sending; long? saga;
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The join through fiscal_profiles and the provider filter mean a job from
                    // another store or another provider reads as "not found". A null
                    // external_request_id is read as ''. Column 3 is 1 only when a Frozen payload
                    // snapshot with a non-empty hash exists.
                    cmd.CommandText = @"
SELECT j.status,j.send_started_at,COALESCE(j.external_request_id,''),
       EXISTS(SELECT 1 FROM prro_fiscal_payload_snapshots ps WHERE ps.fiscal_job_id=j.id AND ps.status='Frozen' AND COALESCE(ps.canonical_sha256,'')<>''),
       (SELECT l.saga_id FROM prro_payment_fiscal_saga_jobs l WHERE l.job_kind='Fiscal' AND l.job_id=j.id LIMIT 1)
FROM prro_fiscal_jobs j
JOIN fiscal_profiles fp ON fp.id=j.fiscal_profile_id
WHERE j.id=@job AND fp.store_id=@store AND j.provider_type='NorvaFenPRRO';";
                    cmd.Parameters.AddWithValue("@job", jobId); cmd.Parameters.AddWithValue("@store", storeId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) throw new InvalidOperationException("Native fiscal job не знайдено у цьому магазині.");
                        // sending is true whenever send_started_at is non-null, whatever value it
                        // holds.
                        status = r.GetString(0); sending = !r.IsDBNull(1); transport = r.GetString(2); bool hasSnapshot = r.GetInt64(3) != 0; saga = r.IsDBNull(4) ? (long?)null : r.GetInt64(4);
                        if (!string.Equals(status, "Error", StringComparison.Ordinal)) throw new InvalidOperationException("Безпечний requeue дозволено лише для fiscal Error.");
                        // Either a send start time or an external request id means the request may
                        // already have reached the provider, so a retry could repeat a fiscal
                        // operation.
                        if (sending || !string.IsNullOrWhiteSpace(transport)) throw new InvalidOperationException("Transport handoff уже міг початися. Blind retry заблокований.");
                        // Requeue keeps the existing Frozen payload, so one with a SHA-256 must
                        // already exist.
                        if (!hasSnapshot) throw new InvalidOperationException("Fiscal Error не має Frozen payload із SHA-256. Спочатку відновіть preparation.");
                    }
                }
                // One round-trip ("o") UTC string is used both for updated_at and for the event's
                // created_at, so the state change and its audit row carry the same time.
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The job UPDATE repeats the Error, no-send-start and empty-external-id checks
                    // in its WHERE, so it changes nothing if another writer moved the row after
                    // the read. The two leg updates reset whichever of the sale leg or the return
                    // leg the job points to.
                    cmd.CommandText = @"
UPDATE prro_fiscal_jobs SET status='Pending',last_error=NULL,last_transition_note='Recovery Center: confirmed pre-send Error -> Pending',preparing_at=NULL,send_started_at=NULL,updated_at=@now
WHERE id=@job AND status='Error' AND send_started_at IS NULL AND COALESCE(external_request_id,'')='';
UPDATE fiscal_sale_legs SET status='Pending',updated_at=@now WHERE id=(SELECT sale_leg_id FROM prro_fiscal_jobs WHERE id=@job) AND (SELECT sale_leg_id FROM prro_fiscal_jobs WHERE id=@job) IS NOT NULL;
UPDATE fiscal_return_legs SET status='Pending',updated_at=@now WHERE id=(SELECT return_leg_id FROM prro_fiscal_jobs WHERE id=@job) AND (SELECT return_leg_id FROM prro_fiscal_jobs WHERE id=@job) IS NOT NULL;";
                    cmd.Parameters.AddWithValue("@job", jobId); cmd.Parameters.AddWithValue("@now", now);
                    // The row count covers the whole batch. Throwing here leaves the using block
                    // without Commit, so every update in the batch is discarded.
                    if (cmd.ExecuteNonQuery() < 1) throw new InvalidOperationException("Fiscal job не вдалося безпечно повернути у Pending.");
                }
                // The event is written in the same transaction, so the status change and its audit
                // row commit or roll back together. The before value is always "Error" at this
                // point.
                InsertEvent(c, tx, storeId, "FiscalJob", jobId, "RequeueFiscalPreSend", status, "Pending", "Confirmed pre-send Error; Frozen payload preserved.", userId, now);
                tx.Commit();
                return saga;
            }
        }

        /// <summary>
        /// Same pattern as the fiscal requeue, for service jobs. The store filter is on the job row
        /// itself, and only send_started_at is checked, because service jobs carry no external
        /// request id here.
        /// </summary>
        public void RequeueServicePreSend(long storeId, long jobId, long? userId)
        {
            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                string status; bool sending;
                // The read runs inside the write transaction, so the checks and the update below
                // see the same state.
                using (SqliteCommand cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT status,send_started_at FROM prro_native_service_jobs WHERE id=@id AND store_id=@store;"; cmd.Parameters.AddWithValue("@id", jobId); cmd.Parameters.AddWithValue("@store", storeId); using (SqliteDataReader r = cmd.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Native service job не знайдено."); status = r.GetString(0); sending = !r.IsDBNull(1); } }
                if (!string.Equals(status, "Error", StringComparison.Ordinal)) throw new InvalidOperationException("Безпечний service requeue дозволено лише для Error.");
                if (sending) throw new InvalidOperationException("Service transport уже міг початися. Blind retry заблокований.");
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE prro_native_service_jobs
SET status='Pending',last_error=NULL,last_transition_note='Recovery Center: confirmed pre-send Error -> Pending',preparing_at=NULL,send_started_at=NULL,updated_at=@now
WHERE id=@id AND store_id=@store AND status='Error' AND send_started_at IS NULL;";
                    cmd.Parameters.AddWithValue("@id", jobId); cmd.Parameters.AddWithValue("@store", storeId); cmd.Parameters.AddWithValue("@now", now);
                    // Because the update filters on the primary key, the only valid counts are 0
                    // and 1. A count of 0 means the job left Error, or gained a send start, after
                    // the read.
                    if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Service job не вдалося безпечно повернути у Pending.");
                }
                InsertEvent(c, tx, storeId, "ServiceJob", jobId, "RequeueServicePreSend", status, "Pending", "Confirmed pre-send service Error.", userId, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Records an action taken elsewhere in its own short transaction. The storage rules come
        /// from InsertEvent: blank statuses and notes become NULL.
        /// </summary>
        public void RecordAction(long storeId, string itemKind, long itemId, string action, string beforeStatus, string afterStatus, string note, long? userId)
        {
            EnsureSchema();
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            { InsertEvent(c, tx, storeId, itemKind, itemId, action, beforeStatus, afterStatus, note, userId, DateTime.UtcNow.ToString("o")); tx.Commit(); }
        }

        /// <summary>
        /// Lists native PRRO fiscal jobs in Preparing, Sending, Error or NeedsReview. It also lists
        /// Pending jobs that have no Frozen hashed payload, because such a job cannot be sent as it
        /// stands. The source document is the sale id or the return id, depending on which leg is
        /// joined.
        /// </summary>
        private static void LoadFiscal(PrroRecoverySnapshot t, long storeId)
        {
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand k = c.CreateCommand())
            {
                k.CommandText = @"
SELECT j.id,j.fiscal_profile_id,fp.name,le.name,j.operation_type,
       COALESCE(sl.sale_id,rl.return_id),j.status,j.send_started_at,COALESCE(j.external_request_id,''),COALESCE(j.last_error,''),j.updated_at,
       EXISTS(SELECT 1 FROM prro_fiscal_payload_snapshots ps WHERE ps.fiscal_job_id=j.id AND ps.status='Frozen' AND COALESCE(ps.canonical_sha256,'')<>''),
       (SELECT l.saga_id FROM prro_payment_fiscal_saga_jobs l WHERE l.job_kind='Fiscal' AND l.job_id=j.id LIMIT 1)
FROM prro_fiscal_jobs j
JOIN fiscal_profiles fp ON fp.id=j.fiscal_profile_id
JOIN legal_entities le ON le.id=j.legal_entity_id
LEFT JOIN fiscal_sale_legs sl ON sl.id=j.sale_leg_id
LEFT JOIN fiscal_return_legs rl ON rl.id=j.return_leg_id
WHERE fp.store_id=@store AND j.provider_type='NorvaFenPRRO'
  AND (j.status IN ('Preparing','Sending','Error','NeedsReview') OR
       (j.status='Pending' AND NOT EXISTS(SELECT 1 FROM prro_fiscal_payload_snapshots ps2 WHERE ps2.fiscal_job_id=j.id AND ps2.status='Frozen' AND COALESCE(ps2.canonical_sha256,'')<>'')))
ORDER BY j.updated_at DESC,j.id DESC;";
                k.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = k.ExecuteReader()) while (r.Read())
                {
                    // Column 11 is the EXISTS result, read as 0 or 1.
                    bool tr = r.GetInt64(11) != 0;
                    long? saga = r.IsDBNull(12) ? (long?)null : r.GetInt64(12);
                    // The classifier receives the status, whether a Frozen payload exists, whether
                    // sending started, whether an external request id is present, and the saga id.
                    // The identity fields are filled in afterwards.
                    PrroRecoveryItem i = PrroRecoveryPolicy.ClassifyFiscal(r.GetString(6), tr, !r.IsDBNull(7), !string.IsNullOrWhiteSpace(r.GetString(8)), saga);
                    // An updated_at that does not parse becomes DateTime.MinValue, so the item
                    // sorts last within its severity.
                    i.ItemId = r.GetInt64(0); i.StoreId = storeId; i.FiscalProfileId = r.GetInt64(1); i.FiscalProfileName = r.GetString(2); i.LegalEntityName = r.GetString(3); i.OperationType = r.GetString(4); i.SourceDocumentId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5); i.SagaId = saga; i.LastError = r.GetString(9); i.UpdatedAt = Parse(r.GetString(10));
                    t.Items.Add(i);
                }
            }
        }

        /// <summary>
        /// Lists preparation runs that have not reached Prepared. The flag marks a run whose saga
        /// has a linked fiscal job in Sending or NeedsReview.
        /// </summary>
        private static void LoadPreparation(PrroRecoverySnapshot t, long storeId)
        {
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand k = c.CreateCommand())
            {
                k.CommandText = @"
SELECT r.saga_id,r.operation_type,r.source_document_id,r.status,COALESCE(r.last_error,''),r.updated_at,
       EXISTS(SELECT 1 FROM prro_payment_fiscal_saga_jobs l JOIN prro_fiscal_jobs j ON j.id=l.job_id WHERE l.saga_id=r.saga_id AND l.job_kind='Fiscal' AND j.status IN ('Sending','NeedsReview'))
FROM prro_fiscal_preparation_runs r
WHERE r.store_id=@store AND r.status<>'Prepared'
ORDER BY r.updated_at DESC,r.saga_id DESC;";
                k.Parameters.AddWithValue("@store", storeId);
                // A run is keyed by its saga id, so ItemId and SagaId hold the same value.
                using (SqliteDataReader r = k.ExecuteReader()) while (r.Read())
                { PrroRecoveryItem i = PrroRecoveryPolicy.ClassifyPreparation(r.GetString(3), r.GetInt64(6) != 0); i.ItemId = r.GetInt64(0); i.StoreId = storeId; i.SagaId = r.GetInt64(0); i.OperationType = r.GetString(1); i.SourceDocumentId = r.GetInt64(2); i.LastError = r.GetString(4); i.UpdatedAt = Parse(r.GetString(5)); t.Items.Add(i); }
            }
        }

        /// <summary>
        /// Lists service jobs in the four attention statuses. The legal entity comes through the
        /// fiscal profile, and only the status and the send-started flag reach the classifier.
        /// </summary>
        private static void LoadService(PrroRecoverySnapshot t, long storeId)
        {
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand k = c.CreateCommand())
            {
                k.CommandText = @"
SELECT j.id,j.fiscal_profile_id,fp.name,le.name,j.operation_type,j.status,j.send_started_at,COALESCE(j.last_error,''),j.updated_at
FROM prro_native_service_jobs j
JOIN fiscal_profiles fp ON fp.id=j.fiscal_profile_id
JOIN legal_entities le ON le.id=fp.legal_entity_id
WHERE j.store_id=@store AND j.status IN ('Preparing','Sending','Error','NeedsReview')
ORDER BY j.updated_at DESC,j.id DESC;";
                k.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = k.ExecuteReader()) while (r.Read())
                { PrroRecoveryItem i = PrroRecoveryPolicy.ClassifyService(r.GetString(5), !r.IsDBNull(6)); i.ItemId = r.GetInt64(0); i.StoreId = storeId; i.FiscalProfileId = r.GetInt64(1); i.FiscalProfileName = r.GetString(2); i.LegalEntityName = r.GetString(3); i.OperationType = r.GetString(4); i.LastError = r.GetString(7); i.UpdatedAt = Parse(r.GetString(8)); t.Items.Add(i); }
            }
        }

        /// <summary>
        /// Acquiring jobs are classified inline rather than by PrroRecoveryPolicy, and Declined is
        /// included. SafeAction is always "None", so this repository never offers an acquiring
        /// retry.
        /// </summary>
        private static void LoadAcquiring(PrroRecoverySnapshot t, long storeId)
        {
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand k = c.CreateCommand())
            {
                k.CommandText = @"
SELECT a.id,a.fiscal_profile_id,a.fiscal_profile_name_snapshot,a.legal_entity_name_snapshot,a.operation_type,
       COALESCE(a.sale_id,a.return_id),a.status,a.send_started_at,COALESCE(a.provider_operation_id,''),COALESCE(a.last_error,''),a.updated_at,
       (SELECT l.saga_id FROM prro_payment_fiscal_saga_jobs l WHERE l.job_kind='Acquiring' AND l.job_id=a.id LIMIT 1)
FROM prro_acquiring_jobs a
WHERE a.store_id=@store AND a.status IN ('Sending','Error','NeedsReview','Declined')
ORDER BY a.updated_at DESC,a.id DESC;";
                k.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = k.ExecuteReader()) while (r.Read())
                {
                    // Transport counts as started when a send time exists or a provider operation
                    // id is non-blank.
                    bool transport = !r.IsDBNull(7) || !string.IsNullOrWhiteSpace(r.GetString(8));
                    // Example: an Error job with no send time and no provider id becomes
                    // Attention. A Declined job with a provider operation id becomes Uncertain,
                    // because transport started.
                    bool uncertain = transport || string.Equals(r.GetString(6), "NeedsReview", StringComparison.Ordinal) || string.Equals(r.GetString(6), "Sending", StringComparison.Ordinal);
                    PrroRecoveryItem i = new PrroRecoveryItem { ItemKind = "AcquiringJob", ItemId = r.GetInt64(0), StoreId = storeId, FiscalProfileId = r.GetInt64(1), FiscalProfileName = r.GetString(2), LegalEntityName = r.GetString(3), OperationType = r.GetString(4), SourceDocumentId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5), Status = r.GetString(6), TransportStarted = transport, LastError = r.GetString(9), UpdatedAt = Parse(r.GetString(10)), SagaId = r.IsDBNull(11) ? (long?)null : r.GetInt64(11), Severity = uncertain ? "Uncertain" : "Attention", SafeAction = "None", Message = uncertain ? "Acquiring result може мати provider-side effect. Використовуйте спеціальну reconcile-логіку acquiring; цей Recovery Center не робить blind retry." : "Acquiring має підтверджений локальний стан, але provider retry керується окремим acquiring recovery, не цим центром." };
                    t.Items.Add(i);
                }
            }
        }

        /// <summary>
        /// Lists sagas in the five attention statuses. Each LEFT JOIN is conditioned on job_kind,
        /// so a Fiscal link matches only fiscal jobs and an Acquiring link only acquiring jobs. The
        /// unmatched side yields NULL, which fails the IN test, so the flag is 1 only when a linked
        /// job of the right kind is Sending or NeedsReview.
        /// </summary>
        private static void LoadSagas(PrroRecoverySnapshot t, long storeId)
        {
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand k = c.CreateCommand())
            {
                k.CommandText = @"
SELECT s.id,s.operation_type,s.source_document_id,s.status,COALESCE(s.last_error,''),s.updated_at,
       EXISTS(SELECT 1 FROM prro_payment_fiscal_saga_jobs l LEFT JOIN prro_fiscal_jobs f ON l.job_kind='Fiscal' AND f.id=l.job_id LEFT JOIN prro_acquiring_jobs a ON l.job_kind='Acquiring' AND a.id=l.job_id
              WHERE l.saga_id=s.id AND (f.status IN ('Sending','NeedsReview') OR a.status IN ('Sending','NeedsReview')))
FROM prro_payment_fiscal_sagas s
WHERE s.store_id=@store AND s.status IN ('AcquiringAttention','FiscalAttention','NeedsReview','RefundAttention','CompensationAttention')
ORDER BY s.updated_at DESC,s.id DESC;";
                k.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = k.ExecuteReader()) while (r.Read())
                { PrroRecoveryItem i = PrroRecoveryPolicy.ClassifySaga(r.GetString(3), r.GetInt64(6) != 0); i.ItemId = r.GetInt64(0); i.StoreId = storeId; i.SagaId = i.ItemId; i.OperationType = r.GetString(1); i.SourceDocumentId = r.GetInt64(2); i.LastError = r.GetString(4); i.UpdatedAt = Parse(r.GetString(5)); t.Items.Add(i); }
            }
        }

        /// <summary>
        /// Adds one Uncertain item per shift state in NeedsReview. The fiscal profile id serves as
        /// ItemId, so it can equal the ItemId of an item of another kind.
        /// </summary>
        private static void LoadShiftAttention(PrroRecoverySnapshot t, long storeId)
        {
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand k = c.CreateCommand())
            {
                k.CommandText = @"
SELECT ss.fiscal_profile_id,fp.name,le.name,COALESCE(ss.last_error,''),ss.updated_at
FROM prro_native_shift_state ss JOIN fiscal_profiles fp ON fp.id=ss.fiscal_profile_id JOIN legal_entities le ON le.id=fp.legal_entity_id
WHERE ss.store_id=@store AND ss.status='NeedsReview' ORDER BY ss.updated_at DESC,ss.fiscal_profile_id;";
                k.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader r = k.ExecuteReader()) while (r.Read()) t.Items.Add(new PrroRecoveryItem { ItemKind = "Shift", ItemId = r.GetInt64(0), StoreId = storeId, FiscalProfileId = r.GetInt64(0), FiscalProfileName = r.GetString(1), LegalEntityName = r.GetString(2), Status = "NeedsReview", Severity = "Uncertain", SafeAction = "None", Message = "Стан зміни невизначений. Потрібна звірка statusRro/infoRro на DPS TEST перед будь-яким автоматичним переходом.", LastError = r.GetString(3), UpdatedAt = Parse(r.GetString(4)) });
            }
        }

        /// <summary>
        /// Writes on the caller's connection and transaction, so the event commits or rolls back
        /// with the caller's own changes. A null kind or action is stored as an empty string to
        /// satisfy NOT NULL. Whitespace-only statuses or notes are stored as NULL.
        /// </summary>
        private static void InsertEvent(SqliteConnection c, SqliteTransaction tx, long storeId, string kind, long itemId, string action, string before, string after, string note, long? userId, string now)
        {
            using (SqliteCommand k = c.CreateCommand()) { k.Transaction = tx; k.CommandText = @"INSERT INTO prro_native_recovery_events(store_id,item_kind,item_id,action,before_status,after_status,note,user_id,created_at)
VALUES(@store,@kind,@item,@action,@before,@after,@note,@user,@now);"; k.Parameters.AddWithValue("@store", storeId); k.Parameters.AddWithValue("@kind", kind ?? string.Empty); k.Parameters.AddWithValue("@item", itemId); k.Parameters.AddWithValue("@action", action ?? string.Empty); k.Parameters.AddWithValue("@before", string.IsNullOrWhiteSpace(before) ? (object)DBNull.Value : before); k.Parameters.AddWithValue("@after", string.IsNullOrWhiteSpace(after) ? (object)DBNull.Value : after); k.Parameters.AddWithValue("@note", string.IsNullOrWhiteSpace(note) ? (object)DBNull.Value : note); k.Parameters.AddWithValue("@user", (object)userId ?? DBNull.Value); k.Parameters.AddWithValue("@now", now); k.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Orders items by higher severity rank first, then newer UpdatedAt, then larger ItemId.
        /// Comparing b to a gives descending order: an Uncertain a against an Attention b yields
        /// 2.CompareTo(3) = -1, so a comes first.
        /// </summary>
        private static int CompareItems(PrroRecoveryItem a, PrroRecoveryItem b)
        {
            int d = Rank(b.Severity).CompareTo(Rank(a.Severity)); if (d != 0) return d;
            d = b.UpdatedAt.CompareTo(a.UpdatedAt); if (d != 0) return d;
            return b.ItemId.CompareTo(a.ItemId);
        }
        /// <summary>
        /// Uncertain ranks 3 and Attention ranks 2. Any other value, including null, ranks 1.
        /// </summary>
        private static int Rank(string severity) { return string.Equals(severity, "Uncertain", StringComparison.Ordinal) ? 3 : (string.Equals(severity, "Attention", StringComparison.Ordinal) ? 2 : 1); }
        /// <summary>
        /// RoundtripKind keeps the Kind stated by the string, so an "o" value ending in Z parses as
        /// Utc. Any string that does not parse yields DateTime.MinValue.
        /// </summary>
        private static DateTime Parse(string value) { DateTime p; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out p) ? p : DateTime.MinValue; }
    }
}
