/*
 * Stores card acquiring jobs and their send attempts in SQLite and moves each job through a status
 * machine. A job is saved once per idempotency key as Pending and claimed by
 * TryAcquireForPreparation (Preparing). BeginSend records an attempt and sets Sending, and the job
 * then ends as Done, Declined, Error or NeedsReview, with reconcile, retry, cancel and startup
 * recovery methods for the later states. Nearly every write is a conditional UPDATE guarded by the
 * expected current status, so a caller that loses a race changes nothing and usually gets an
 * exception. Most public methods call EnsureSchema first and open their own connection.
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
    /// <summary>
    /// Repository over prro_acquiring_jobs and prro_acquiring_attempts; every job-shaped query here
    /// reads the same 36 columns in the same order, because ReadJob reads them by ordinal position.
    /// </summary>
    public sealed class PrroAcquiringJobRepository
    {
        /// <summary>
        /// The standard 36-column job projection, ordinals 0 to 35, that ReadJob expects; optional
        /// text columns are wrapped in COALESCE so the reader can call GetString on them without a
        /// null check.
        /// </summary>
        private const string SelectJobSql = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs";

        /// <summary>
        /// Creates the tables and indexes if they are missing and adds the execution_gate column to
        /// an existing jobs table that lacks it; every statement is idempotent, so repeated calls
        /// are harmless.
        /// </summary>
        public void EnsureSchema()
        {
            // The routing schema is ensured before the jobs table is created.
            new PrroAcquiringRoutingRepository().EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The table CHECKs fix the shape of each operation type: a Sale has a sale and
                // sale leg and no source or return, a Refund has a source job and a return leg,
                // and a Reversal has a source job and no return. The partial unique indexes allow
                // one Sale job per sale leg, one Refund per return leg and one Reversal per source
                // job.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_acquiring_jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    operation_type TEXT NOT NULL,
    source_job_id INTEGER NULL,
    sale_id INTEGER NULL,
    sale_leg_id INTEGER NULL,
    return_id INTEGER NULL,
    return_leg_id INTEGER NULL,
    fiscal_profile_id INTEGER NOT NULL,
    fiscal_profile_name_snapshot TEXT NOT NULL,
    legal_entity_id INTEGER NOT NULL,
    legal_entity_name_snapshot TEXT NOT NULL,
    merchant_profile_id INTEGER NOT NULL,
    merchant_profile_name_snapshot TEXT NOT NULL,
    provider_key TEXT NOT NULL,
    merchant_label TEXT NULL,
    terminal_label TEXT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    currency TEXT NOT NULL DEFAULT 'UAH',
    idempotency_key TEXT NOT NULL UNIQUE,
    request_fingerprint TEXT NOT NULL,
    execution_gate TEXT NOT NULL DEFAULT 'Ready',
    status TEXT NOT NULL DEFAULT 'Pending',
    attempt_count INTEGER NOT NULL DEFAULT 0,
    provider_operation_id TEXT NULL,
    approval_code TEXT NULL,
    receipt_reference TEXT NULL,
    provider_status TEXT NULL,
    last_error TEXT NULL,
    last_transition_note TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    preparing_at TEXT NULL,
    send_started_at TEXT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(source_job_id) REFERENCES prro_acquiring_jobs(id),
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(sale_leg_id) REFERENCES fiscal_sale_legs(id),
    FOREIGN KEY(return_id) REFERENCES sale_returns(id),
    FOREIGN KEY(return_leg_id) REFERENCES fiscal_return_legs(id),
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    FOREIGN KEY(legal_entity_id) REFERENCES legal_entities(id),
    FOREIGN KEY(merchant_profile_id) REFERENCES prro_merchant_profiles(id),
    CHECK(operation_type IN ('Sale','Refund','Reversal')),
    CHECK(execution_gate IN ('Ready','AwaitFiscal','Blocked')),
    CHECK(status IN ('Pending','Preparing','Sending','Done','Declined','Error','NeedsReview','Cancelled')),
    CHECK(payment_type='Card'),
    CHECK(amount>0),
    CHECK((operation_type='Sale' AND source_job_id IS NULL AND sale_id IS NOT NULL AND sale_leg_id IS NOT NULL AND return_id IS NULL AND return_leg_id IS NULL) OR
          (operation_type='Refund' AND source_job_id IS NOT NULL AND return_id IS NOT NULL AND return_leg_id IS NOT NULL) OR
          (operation_type='Reversal' AND source_job_id IS NOT NULL AND return_id IS NULL AND return_leg_id IS NULL))
);
CREATE TABLE IF NOT EXISTS prro_acquiring_attempts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    job_id INTEGER NOT NULL,
    attempt_number INTEGER NOT NULL,
    idempotency_key TEXT NOT NULL,
    request_fingerprint TEXT NOT NULL,
    delivery_state TEXT NOT NULL,
    provider_operation_id TEXT NULL,
    provider_status TEXT NULL,
    error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    response_at TEXT NULL,
    FOREIGN KEY(job_id) REFERENCES prro_acquiring_jobs(id) ON DELETE CASCADE,
    CHECK(attempt_number>=1),
    CHECK(delivery_state IN ('Sending','Response','Unknown')),
    UNIQUE(job_id,attempt_number)
);
CREATE INDEX IF NOT EXISTS ix_prro_acquiring_jobs_store_status ON prro_acquiring_jobs(store_id,status,updated_at,id);
CREATE INDEX IF NOT EXISTS ix_prro_acquiring_jobs_source ON prro_acquiring_jobs(source_job_id,status,id);
CREATE INDEX IF NOT EXISTS ix_prro_acquiring_jobs_sale ON prro_acquiring_jobs(sale_id,sale_leg_id,id);
CREATE INDEX IF NOT EXISTS ix_prro_acquiring_jobs_return ON prro_acquiring_jobs(return_id,return_leg_id,id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_acquiring_sale_leg ON prro_acquiring_jobs(sale_leg_id) WHERE operation_type='Sale' AND sale_leg_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_acquiring_refund_return_leg ON prro_acquiring_jobs(return_leg_id) WHERE operation_type='Refund' AND return_leg_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_acquiring_reversal_source ON prro_acquiring_jobs(source_job_id) WHERE operation_type='Reversal' AND source_job_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_prro_acquiring_attempts_job ON prro_acquiring_attempts(job_id,attempt_number DESC,id DESC);";
                command.ExecuteNonQuery();
                // Runs after the batch because CREATE TABLE IF NOT EXISTS leaves an existing table
                // unchanged, so a table without execution_gate only gets the column here.
                EnsureColumn(connection, "prro_acquiring_jobs", "execution_gate", "TEXT NOT NULL DEFAULT 'Ready'");
                // The gate index is created separately and after EnsureColumn, since indexing
                // execution_gate fails while the column does not yet exist.
                using (SqliteCommand gateIndex = connection.CreateCommand())
                {
                    gateIndex.CommandText = "CREATE INDEX IF NOT EXISTS ix_prro_acquiring_jobs_gate_status ON prro_acquiring_jobs(execution_gate,status,store_id,id);";
                    gateIndex.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Single-draft wrapper; the batch call returns one entry per input draft, so index 0 is
        /// this draft's stored job, whether newly inserted or already present.
        /// </summary>
        public PrroAcquiringJobRecord SavePreparedJob(PrroAcquiringJobRecord draft)
        {
            return SavePreparedJobs(new[] { draft })[0];
        }

        /// <summary>
        /// Saves drafts as Pending jobs inside one write transaction and returns the stored rows in
        /// input order. A draft whose idempotency key already exists is not inserted again; the
        /// existing job is returned after its frozen routing is checked. An exception anywhere
        /// leaves the transaction uncommitted, so no draft of the batch is kept.
        /// </summary>
        public List<PrroAcquiringJobRecord> SavePreparedJobs(IEnumerable<PrroAcquiringJobRecord> drafts)
        {
            if (drafts == null) throw new ArgumentNullException("drafts");
            // The input is copied into a list so it is enumerated only once, even though
            // validation and insertion both walk it.
            List<PrroAcquiringJobRecord> input = new List<PrroAcquiringJobRecord>(drafts);
            if (input.Count == 0) return new List<PrroAcquiringJobRecord>();
            // All drafts are validated before any connection is opened, so one bad draft rejects
            // the whole batch without a write.
            foreach (PrroAcquiringJobRecord draft in input)
                ValidateDraft(draft);

            EnsureSchema();
            List<PrroAcquiringJobRecord> saved = new List<PrroAcquiringJobRecord>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                foreach (PrroAcquiringJobRecord draft in input)
                {
                    // The lookup runs on the same transaction, so two drafts in one batch with the
                    // same key resolve to one row: the second finds the row the first inserted.
                    PrroAcquiringJobRecord existing = FindByIdempotencyKey(connection, tx, draft.IdempotencyKey);
                    if (existing != null)
                    {
                        // A repeated key with a different fingerprint, amount, provider or profile
                        // ids throws instead of returning the old job.
                        EnsureFrozenSnapshotMatches(existing, draft);
                        saved.Add(existing);
                        continue;
                    }

                    // Timestamps are round-trip ("o") UTC strings; with a fixed format they sort
                    // as text in time order, which the threshold comparison in RecoverInterrupted
                    // relies on.
                    string now = DateTime.UtcNow.ToString("o");
                    long id;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // payment_type, status and attempt_count are fixed literals here, so a new
                        // job always starts as a Card job in Pending with zero attempts;
                        // last_insert_rowid returns the new id in the same command.
                        command.CommandText = @"
INSERT INTO prro_acquiring_jobs(
 store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
 fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
 merchant_profile_id,merchant_profile_name_snapshot,provider_key,merchant_label,terminal_label,payment_type,amount,currency,
 idempotency_key,request_fingerprint,execution_gate,status,attempt_count,created_at,updated_at)
VALUES(@store,@op,@source,@sale,@saleLeg,@return,@returnLeg,@profile,@profileName,@entity,@entityName,
       @merchant,@merchantName,@provider,@merchantLabel,@terminalLabel,'Card',@amount,@currency,@key,@fingerprint,@gate,'Pending',0,@now,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@store", draft.StoreId);
                        command.Parameters.AddWithValue("@op", draft.OperationType);
                        // Db turns a missing id into DBNull, so the table CHECK decides whether
                        // the id combination fits the operation type.
                        command.Parameters.AddWithValue("@source", Db(draft.SourceJobId));
                        command.Parameters.AddWithValue("@sale", Db(draft.SaleId));
                        command.Parameters.AddWithValue("@saleLeg", Db(draft.SaleLegId));
                        command.Parameters.AddWithValue("@return", Db(draft.ReturnId));
                        command.Parameters.AddWithValue("@returnLeg", Db(draft.ReturnLegId));
                        command.Parameters.AddWithValue("@profile", draft.FiscalProfileId);
                        // Name snapshots are NOT NULL columns, so a missing name is stored as an
                        // empty string.
                        command.Parameters.AddWithValue("@profileName", draft.FiscalProfileName ?? string.Empty);
                        command.Parameters.AddWithValue("@entity", draft.LegalEntityId);
                        command.Parameters.AddWithValue("@entityName", draft.LegalEntityName ?? string.Empty);
                        command.Parameters.AddWithValue("@merchant", draft.MerchantProfileId);
                        command.Parameters.AddWithValue("@merchantName", draft.MerchantProfileName ?? string.Empty);
                        command.Parameters.AddWithValue("@provider", draft.ProviderKey ?? string.Empty);
                        // Blank labels are stored as NULL and read back as empty strings through
                        // the COALESCE in the select.
                        command.Parameters.AddWithValue("@merchantLabel", DbText(draft.MerchantLabel));
                        command.Parameters.AddWithValue("@terminalLabel", DbText(draft.TerminalLabel));
                        // The amount is written as invariant text with two decimals, for example
                        // 7m becomes "7.00" and 12.3m becomes "12.30".
                        command.Parameters.AddWithValue("@amount", ToDb(draft.Amount));
                        // A blank currency defaults to UAH; otherwise it is trimmed and
                        // upper-cased, so " usd " is stored as "USD".
                        command.Parameters.AddWithValue("@currency", string.IsNullOrWhiteSpace(draft.Currency) ? "UAH" : draft.Currency.Trim().ToUpperInvariant());
                        command.Parameters.AddWithValue("@key", draft.IdempotencyKey);
                        command.Parameters.AddWithValue("@fingerprint", draft.RequestFingerprint);
                        // The gate is canonicalised, so a null gate is stored as Ready and
                        // "awaitfiscal" as AwaitFiscal.
                        command.Parameters.AddWithValue("@gate", NormalizeGate(draft.ExecutionGate));
                        command.Parameters.AddWithValue("@now", now);
                        id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                    // The row is read back so the caller gets the stored form, including defaults
                    // and the normalised currency and gate.
                    saved.Add(FindById(connection, tx, id));
                }
                // Only after every draft is inserted or matched is the transaction committed.
                tx.Commit();
            }
            return saved;
        }

        /// <summary>
        /// Returns the job with this id, or null when no row matches.
        /// </summary>
        public PrroAcquiringJobRecord GetJob(long jobId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", jobId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    return reader.Read() ? ReadJob(reader) : null;
            }
        }

        /// <summary>
        /// Returns up to limit jobs of one store, newest id first; a limit below 1 is raised to 1.
        /// </summary>
        public List<PrroAcquiringJobRecord> GetJobs(long storeId, int limit = 250)
        {
            EnsureSchema();
            List<PrroAcquiringJobRecord> jobs = new List<PrroAcquiringJobRecord>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE store_id=@store ORDER BY id DESC LIMIT @limit;";
                command.Parameters.AddWithValue("@store", storeId);
                command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) jobs.Add(ReadJob(reader));
            }
            return jobs;
        }

        /// <summary>
        /// Counts jobs per status for one store; statuses with no jobs are not returned by GROUP
        /// BY, so their fields keep the value a new summary starts with.
        /// </summary>
        public PrroAcquiringQueueSummary GetQueueSummary(long storeId)
        {
            EnsureSchema();
            PrroAcquiringQueueSummary summary = new PrroAcquiringQueueSummary();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT status,COUNT(*) FROM prro_acquiring_jobs WHERE store_id=@store GROUP BY status;";
                command.Parameters.AddWithValue("@store", storeId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) SetCount(summary, reader.GetString(0), reader.GetInt32(1));
            }
            return summary;
        }

        /// <summary>
        /// Resolves the single fiscal sale leg for a sale and fiscal profile. LIMIT 2 is enough to
        /// tell no match, exactly one and more than one apart: none and more than one both throw
        /// InvalidOperationException.
        /// </summary>
        public long GetSaleLegId(long saleId, long fiscalProfileId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id FROM fiscal_sale_legs WHERE sale_id=@sale AND fiscal_profile_id=@profile LIMIT 2;";
                command.Parameters.AddWithValue("@sale", saleId);
                command.Parameters.AddWithValue("@profile", fiscalProfileId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Durable fiscal leg продажу не знайдено.");
                    long id = reader.GetInt64(0);
                    if (reader.Read()) throw new InvalidOperationException("Для продажу/ПРРО знайдено більше одного fiscal leg.");
                    return id;
                }
            }
        }

        /// <summary>
        /// Resolves the single fiscal return leg for a return and original sale leg, with the same
        /// rule: no row or a second row throws InvalidOperationException.
        /// </summary>
        public long GetReturnLegId(long returnId, long originalSaleLegId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id FROM fiscal_return_legs WHERE return_id=@return AND original_sale_leg_id=@original LIMIT 2;";
                command.Parameters.AddWithValue("@return", returnId);
                command.Parameters.AddWithValue("@original", originalSaleLegId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Durable fiscal return leg не знайдено.");
                    long id = reader.GetInt64(0);
                    if (reader.Read()) throw new InvalidOperationException("Для повернення/original leg знайдено більше одного fiscal return leg.");
                    return id;
                }
            }
        }

        /// <summary>
        /// Finds the Sale job for a sale leg, or returns null when there is none; a second row
        /// throws, as a guard alongside the unique partial index on sale_leg_id.
        /// </summary>
        public PrroAcquiringJobRecord FindOriginalSaleJob(long saleLegId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE operation_type='Sale' AND sale_leg_id=@leg LIMIT 2;";
                command.Parameters.AddWithValue("@leg", saleLegId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    PrroAcquiringJobRecord first = ReadJob(reader);
                    if (reader.Read()) throw new InvalidOperationException("Для fiscal sale leg знайдено більше одного acquiring sale job.");
                    return first;
                }
            }
        }

        /// <summary>
        /// Sums the amounts of Refund and Reversal jobs that point at a source job and are not
        /// Cancelled or Declined. Pending, in-flight, Error, NeedsReview and Done children all
        /// count. For example, children of 40.00 Done, 10.50 Error and 5.00 Declined give 50.5.
        /// </summary>
        public decimal GetReservedChildAmount(long sourceJobId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // amount is cast to REAL before summing, and COALESCE turns the NULL sum of no
                // rows into 0.
                command.CommandText = @"
SELECT COALESCE(SUM(CAST(amount AS REAL)),0)
FROM prro_acquiring_jobs
WHERE source_job_id=@source AND operation_type IN ('Refund','Reversal') AND status NOT IN ('Cancelled','Declined');";
                command.Parameters.AddWithValue("@source", sourceJobId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Reports whether any job of any operation type derived from this source is neither
        /// Cancelled nor Declined.
        /// </summary>
        public bool HasActiveDerivedJob(long sourceJobId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM prro_acquiring_jobs WHERE source_job_id=@source AND status NOT IN ('Cancelled','Declined');";
                command.Parameters.AddWithValue("@source", sourceJobId);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Lists the Sale jobs of one sale in id order, one per sale leg because of the unique
        /// sale-leg index.
        /// </summary>
        public List<PrroAcquiringJobRecord> GetSaleJobs(long saleId)
        {
            EnsureSchema();
            List<PrroAcquiringJobRecord> jobs = new List<PrroAcquiringJobRecord>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE operation_type='Sale' AND sale_id=@sale ORDER BY id;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) jobs.Add(ReadJob(reader));
            }
            return jobs;
        }

        /// <summary>
        /// Lists the Refund jobs of one return in id order.
        /// </summary>
        public List<PrroAcquiringJobRecord> GetRefundJobs(long returnId)
        {
            EnsureSchema();
            List<PrroAcquiringJobRecord> jobs = new List<PrroAcquiringJobRecord>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE operation_type='Refund' AND return_id=@return ORDER BY id;";
                command.Parameters.AddWithValue("@return", returnId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) jobs.Add(ReadJob(reader));
            }
            return jobs;
        }

        /// <summary>
        /// Looks a job up by its unique idempotency key outside a transaction; returns null when
        /// none exists.
        /// </summary>
        public PrroAcquiringJobRecord GetByIdempotencyKey(string key)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE idempotency_key=@key LIMIT 1;";
                command.Parameters.AddWithValue("@key", key);
                using (SqliteDataReader reader = command.ExecuteReader())
                    return reader.Read() ? ReadJob(reader) : null;
            }
        }

        /// <summary>
        /// Any status other than Done or Cancelled counts as unfinished here, so Declined and Error
        /// jobs also make this true.
        /// </summary>
        public bool HasUnfinishedJobsForMerchant(long merchantProfileId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM prro_acquiring_jobs WHERE merchant_profile_id=@id AND status NOT IN ('Done','Cancelled');";
                command.Parameters.AddWithValue("@id", merchantProfileId);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Same unfinished rule as the merchant check, applied to the fiscal profile.
        /// </summary>
        public bool HasUnfinishedJobsForFiscalProfile(long fiscalProfileId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM prro_acquiring_jobs WHERE fiscal_profile_id=@id AND status NOT IN ('Done','Cancelled');";
                command.Parameters.AddWithValue("@id", fiscalProfileId);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Same unfinished rule, applied to the legal entity.
        /// </summary>
        public bool HasUnfinishedJobsForLegalEntity(long legalEntityId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM prro_acquiring_jobs WHERE legal_entity_id=@id AND status NOT IN ('Done','Cancelled');";
                command.Parameters.AddWithValue("@id", legalEntityId);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Changes a job's execution gate, allowed only while the job is Pending, Declined or
        /// Error, before it has been claimed for sending. Any other status, or an unknown id,
        /// affects no row and throws InvalidOperationException.
        /// </summary>
        public void SetExecutionGate(long jobId, string gate, string note = null)
        {
            EnsureSchema();
            // Normalising before opening the connection makes an unknown gate name throw without
            // touching the database.
            string normalized = NormalizeGate(gate);
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE prro_acquiring_jobs
SET execution_gate=@gate,updated_at=@now,last_transition_note=COALESCE(@note,last_transition_note)
WHERE id=@id AND status IN ('Pending','Declined','Error');";
                command.Parameters.AddWithValue("@gate", normalized);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                // A blank note becomes NULL, and COALESCE then keeps the previous transition note
                // instead of clearing it.
                command.Parameters.AddWithValue("@note", string.IsNullOrWhiteSpace(note) ? (object)DBNull.Value : note);
                command.Parameters.AddWithValue("@id", jobId);
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Execution gate можна змінювати лише до active transport handoff.");
            }
        }

        /// <summary>
        /// Returns the oldest Pending job whose gate is Ready, optionally limited to one store, or
        /// null. It only reads; the caller still claims the job with TryAcquireForPreparation.
        /// </summary>
        public PrroAcquiringJobRecord GetNextPending(long? storeId = null)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The store filter and its parameter are added together, so the parameter exists
                // only when the SQL refers to it.
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE status='Pending' AND execution_gate='Ready'" + (storeId.HasValue ? " AND store_id=@store" : string.Empty) + " ORDER BY id LIMIT 1;";
                if (storeId.HasValue)
                    command.Parameters.AddWithValue("@store", storeId.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                    return reader.Read() ? ReadJob(reader) : null;
            }
        }

        /// <summary>
        /// Claims a job by moving it from Pending with a Ready gate to Preparing in one conditional
        /// UPDATE. Returns false when another caller claimed it first, or when its status or gate
        /// has changed since it was read.
        /// </summary>
        public bool TryAcquireForPreparation(long jobId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // last_error is cleared here, so an error left by RecoverInterrupted or an earlier
                // attempt does not stay on the claimed job.
                command.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='Preparing',preparing_at=@now,updated_at=@now,last_transition_note='Acquired for provider preparation',last_error=NULL
WHERE id=@id AND status='Pending' AND execution_gate='Ready';";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", jobId);
                return command.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Builds the provider request from the job's stored snapshot. For a Refund or Reversal,
        /// the source job must exist, be Done and have a provider operation id, whose approval code
        /// and receipt reference are copied into the request. The recomputed fingerprint must match
        /// the stored one, ignoring case, or the request is refused.
        /// </summary>
        public PrroAcquiringProviderRequest BuildRequest(PrroAcquiringJobRecord job)
        {
            if (job == null) throw new ArgumentNullException("job");
            PrroAcquiringJobRecord source = null;
            // Only derived jobs have a source, and the table CHECK requires one for Refund and
            // Reversal.
            if (job.SourceJobId.HasValue)
            {
                source = GetJob(job.SourceJobId.Value);
                if (source == null) throw new InvalidOperationException("Початковий acquiring job не знайдено.");
                if (!string.Equals(source.Status, "Done", StringComparison.Ordinal))
                    throw new InvalidOperationException("Початкова карткова операція не має підтвердженого стану Done.");
                if (string.IsNullOrWhiteSpace(source.ProviderOperationId))
                    throw new InvalidOperationException("Початкова карткова операція не має provider_operation_id для refund/reversal.");
            }

            PrroAcquiringProviderRequest request = new PrroAcquiringProviderRequest
            {
                JobId = job.Id,
                OperationType = job.OperationType,
                IdempotencyKey = job.IdempotencyKey,
                StoreId = job.StoreId,
                FiscalProfileId = job.FiscalProfileId,
                LegalEntityId = job.LegalEntityId,
                MerchantProfileId = job.MerchantProfileId,
                ProviderKey = job.ProviderKey,
                MerchantLabel = job.MerchantLabel,
                TerminalLabel = job.TerminalLabel,
                Amount = job.Amount,
                Currency = job.Currency,
                PaymentType = job.PaymentType,
                SourceProviderOperationId = source == null ? null : source.ProviderOperationId,
                SourceApprovalCode = source == null ? null : source.ApprovalCode,
                SourceReceiptReference = source == null ? null : source.ReceiptReference
            };
            // The fingerprint is computed from the request as built here, so any change in stored
            // fields or in the source job's provider data since saving makes it differ.
            request.RequestFingerprint = PrroAcquiringExecutionPolicy.BuildFingerprint(request);
            if (!string.Equals(request.RequestFingerprint, job.RequestFingerprint, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Acquiring job snapshot fingerprint не збігається. Автоматична відправка заблокована.");
            return request;
        }

        /// <summary>
        /// Moves a Preparing job to Sending and records a new attempt, all in one transaction, and
        /// returns the attempt id that MarkDone, MarkDeclined, MarkError and MarkNeedsReview take
        /// later. The fingerprint passed in must equal the stored one, ignoring case.
        /// </summary>
        public long BeginSend(long jobId, string requestFingerprint)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                int attempt;
                string key;
                string storedFingerprint;
                using (SqliteCommand read = connection.CreateCommand())
                {
                    read.Transaction = tx;
                    // Reading inside the write transaction ties the attempt number to the same
                    // status check as the UPDATE below.
                    read.CommandText = "SELECT attempt_count,idempotency_key,request_fingerprint FROM prro_acquiring_jobs WHERE id=@id AND status='Preparing';";
                    read.Parameters.AddWithValue("@id", jobId);
                    using (SqliteDataReader reader = read.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Acquiring job не перебуває у стані Preparing.");
                        // The attempt number is the stored count plus one: a job with
                        // attempt_count 2 gets attempt 3, and UNIQUE(job_id,attempt_number)
                        // rejects a second attempt 3.
                        attempt = reader.GetInt32(0) + 1;
                        key = reader.GetString(1);
                        storedFingerprint = reader.GetString(2);
                    }
                }
                // This second fingerprint check, against the database row, catches a stored
                // fingerprint that changed after BuildRequest ran.
                if (!string.Equals(storedFingerprint, requestFingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Request fingerprint змінився перед transport handoff.");

                string now = DateTime.UtcNow.ToString("o");
                long attemptId;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Each attempt is stored with delivery_state Sending and the job's idempotency
                    // key, so every attempt of one job carries the same key.
                    command.CommandText = @"
INSERT INTO prro_acquiring_attempts(job_id,attempt_number,idempotency_key,request_fingerprint,delivery_state,created_at,updated_at)
VALUES(@job,@attempt,@key,@fingerprint,'Sending',@now,@now);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@job", jobId);
                    command.Parameters.AddWithValue("@attempt", attempt);
                    command.Parameters.AddWithValue("@key", key);
                    command.Parameters.AddWithValue("@fingerprint", requestFingerprint);
                    command.Parameters.AddWithValue("@now", now);
                    attemptId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                using (SqliteCommand update = connection.CreateCommand())
                {
                    update.Transaction = tx;
                    // The guard repeats status='Preparing'; fewer than one changed row throws, and
                    // the transaction, not yet committed, discards the attempt row.
                    update.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='Sending',attempt_count=@attempt,send_started_at=@now,updated_at=@now,last_transition_note='Transport handoff started',last_error=NULL
WHERE id=@id AND status='Preparing';";
                    update.Parameters.AddWithValue("@attempt", attempt);
                    update.Parameters.AddWithValue("@now", now);
                    update.Parameters.AddWithValue("@id", jobId);
                    if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("Не вдалося зафіксувати Sending атомарно.");
                }
                // The commit is the point after which the job counts as handed to transport;
                // RecoverInterrupted treats a stale Sending job as possibly sent.
                tx.Commit();
                return attemptId;
            }
        }

        /// <summary>
        /// Records a confirmed success for a Sending job and sets completed_at.
        /// </summary>
        public void MarkDone(long jobId, long attemptId, PrroAcquiringProviderSendResult result)
        {
            CompleteResponse(jobId, attemptId, "Done", result, "Provider confirmed success", true);
        }

        /// <summary>
        /// Records a confirmed decline; completed_at stays NULL and RetrySafe can later return the
        /// job to Pending.
        /// </summary>
        public void MarkDeclined(long jobId, long attemptId, PrroAcquiringProviderSendResult result)
        {
            CompleteResponse(jobId, attemptId, "Declined", result, "Provider confirmed no financial effect; manual retry is safe", false);
        }

        /// <summary>
        /// Moves a Preparing or Sending job to Error with a provider status and an error truncated
        /// to 1000 characters. When an attempt id is given, that attempt is marked Response with
        /// the same status and error, in the same transaction.
        /// </summary>
        public void MarkError(long jobId, long? attemptId, string error, string providerStatus = null)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='Error',provider_status=@providerStatus,last_error=@error,last_transition_note='Confirmed non-ambiguous error',updated_at=@now
WHERE id=@id AND status IN ('Preparing','Sending');";
                    command.Parameters.AddWithValue("@providerStatus", DbText(providerStatus));
                    command.Parameters.AddWithValue("@error", DbText(Safe(error)));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", jobId);
                    command.ExecuteNonQuery();
                }
                if (attemptId.HasValue) UpdateAttempt(connection, tx, attemptId.Value, "Response", null, providerStatus, error, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Moves a job to NeedsReview from Preparing, Sending or NeedsReview itself, so a repeated
        /// call only refreshes the error. The given attempt is marked Unknown, which leaves its
        /// response_at NULL.
        /// </summary>
        public void MarkNeedsReview(long jobId, long? attemptId, string error)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='NeedsReview',last_error=@error,last_transition_note='Delivery result is uncertain; blind retry blocked',updated_at=@now
WHERE id=@id AND status IN ('Preparing','Sending','NeedsReview');";
                    command.Parameters.AddWithValue("@error", DbText(Safe(error)));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", jobId);
                    command.ExecuteNonQuery();
                }
                if (attemptId.HasValue) UpdateAttempt(connection, tx, attemptId.Value, "Unknown", null, null, error, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Resolves a NeedsReview job as Done from a reconcile result. COALESCE keeps any stored
        /// provider id, approval code or receipt reference the result does not supply, while
        /// provider_status is overwritten even with NULL. A null result is allowed and changes the
        /// status only.
        /// </summary>
        public void ReconcileFoundSuccess(long jobId, PrroAcquiringProviderReconcileResult result)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='Done',provider_operation_id=COALESCE(@op,provider_operation_id),approval_code=COALESCE(@approval,approval_code),
    receipt_reference=COALESCE(@receipt,receipt_reference),provider_status=@providerStatus,last_error=NULL,
    last_transition_note='Reconciled: provider confirmed success',completed_at=@now,updated_at=@now
WHERE id=@id AND status='NeedsReview';";
                    command.Parameters.AddWithValue("@op", DbText(result == null ? null : result.ProviderOperationId));
                    command.Parameters.AddWithValue("@approval", DbText(result == null ? null : result.ApprovalCode));
                    command.Parameters.AddWithValue("@receipt", DbText(result == null ? null : result.ReceiptReference));
                    command.Parameters.AddWithValue("@providerStatus", DbText(result == null ? null : result.ProviderStatus));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", jobId);
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("NeedsReview acquiring job не знайдено.");
                }
                // Reconciliation carries no attempt id, so the result is written to the job's
                // highest-numbered attempt.
                UpdateLatestAttempt(connection, tx, jobId, "Response", result == null ? null : result.ProviderOperationId,
                    result == null ? null : result.ProviderStatus, result == null ? null : result.Error, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Resolves a NeedsReview job as Declined when the provider reports no such operation,
        /// which lets RetrySafe return it to Pending; the latest attempt gets provider status
        /// ConfirmedAbsent.
        /// </summary>
        public void ReconcileConfirmedAbsent(long jobId, string message)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='Declined',last_error=@message,last_transition_note='Reconciled: provider confirmed operation absent; manual retry allowed',updated_at=@now
WHERE id=@id AND status='NeedsReview';";
                    command.Parameters.AddWithValue("@message", DbText(Safe(message)));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", jobId);
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("NeedsReview acquiring job не знайдено.");
                }
                UpdateLatestAttempt(connection, tx, jobId, "Response", null, "ConfirmedAbsent", message, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Keeps a job in NeedsReview and only records the new message; a job in any other status
        /// makes this throw.
        /// </summary>
        public void ReconcileStillUnknown(long jobId, string message)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "UPDATE prro_acquiring_jobs SET last_error=@message,last_transition_note='Reconcile remains unknown',updated_at=@now WHERE id=@id AND status='NeedsReview';";
                    command.Parameters.AddWithValue("@message", DbText(Safe(message)));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", jobId);
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("NeedsReview acquiring job не знайдено.");
                }
                // The latest attempt stays Unknown, so its response_at is reset to NULL.
                UpdateLatestAttempt(connection, tx, jobId, "Unknown", null, null, message, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns a Declined or Error job to Pending and clears its stage timestamps and error.
        /// The gate is left unchanged, so a job with a gate other than Ready is not picked by
        /// GetNextPending until SetExecutionGate sets it to Ready.
        /// </summary>
        public void RetrySafe(long jobId)
        {
            EnsureSchema();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='Pending',preparing_at=NULL,send_started_at=NULL,completed_at=NULL,last_error=NULL,
    last_transition_note='Manual retry after confirmed non-ambiguous result',updated_at=@now
WHERE id=@id AND status IN ('Declined','Error');";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", jobId);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Повтор дозволений лише для Declined/Error acquiring job.");
            }
        }

        /// <summary>
        /// Cancels a job locally when the execution policy allows it for the job's status; the
        /// UPDATE then also requires Pending, Preparing, Declined or Error, and throws when the
        /// status changed after it was read.
        /// </summary>
        public void CancelSafe(long jobId)
        {
            PrroAcquiringJobRecord job = GetJob(jobId);
            if (job == null) throw new InvalidOperationException("Acquiring job не знайдено.");
            if (!PrroAcquiringExecutionPolicy.CanCancelWithoutProviderCall(job.Status))
                throw new InvalidOperationException("Цей acquiring job не можна скасувати локально: можливий фінансовий ефект або операція вже завершена.");
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE prro_acquiring_jobs SET status='Cancelled',last_transition_note='Cancelled locally before/after confirmed no financial effect',updated_at=@now
WHERE id=@id AND status IN ('Pending','Preparing','Declined','Error');";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", jobId);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Acquiring job вже змінив стан.");
            }
        }

        /// <summary>
        /// Startup recovery for jobs left mid-flight: Preparing jobs older than staleAge return to
        /// Pending, because no attempt was recorded for them, and Sending jobs older than staleAge
        /// go to NeedsReview, because the provider may have received them. Both updates commit
        /// together and the counts are returned.
        /// </summary>
        public PrroAcquiringRecoveryResult RecoverInterrupted(TimeSpan staleAge)
        {
            EnsureSchema();
            // The cutoff is now minus staleAge as an "o" string. With staleAge of 5 minutes at
            // 12:00 UTC it is 11:55, so a job that started preparing at 11:50 is recovered and one
            // from 11:58 is left alone. Comparing the strings works because every stored time uses
            // the same UTC format.
            string threshold = DateTime.UtcNow.Subtract(staleAge).ToString("o");
            PrroAcquiringRecoveryResult result = new PrroAcquiringRecoveryResult();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand returnPreparing = connection.CreateCommand())
                {
                    returnPreparing.Transaction = tx;
                    returnPreparing.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='Pending',preparing_at=NULL,last_error='Відновлено після перерваної підготовки до transport handoff.',
    last_transition_note='Startup recovery: Preparing -> Pending',updated_at=@now
WHERE status='Preparing' AND preparing_at IS NOT NULL AND preparing_at<=@threshold;";
                    returnPreparing.Parameters.AddWithValue("@now", now);
                    returnPreparing.Parameters.AddWithValue("@threshold", threshold);
                    result.PreparingReturnedToPending = returnPreparing.ExecuteNonQuery();
                }
                using (SqliteCommand movedToReview = connection.CreateCommand())
                {
                    movedToReview.Transaction = tx;
                    movedToReview.CommandText = @"
UPDATE prro_acquiring_jobs
SET status='NeedsReview',last_error='NorvaFen було перервано після початку acquiring transport handoff. Потрібна звірка з provider перед повтором.',
    last_transition_note='Startup recovery: Sending -> NeedsReview',updated_at=@now
WHERE status='Sending' AND send_started_at IS NOT NULL AND send_started_at<=@threshold;";
                    movedToReview.Parameters.AddWithValue("@now", now);
                    movedToReview.Parameters.AddWithValue("@threshold", threshold);
                    result.SendingMovedToNeedsReview = movedToReview.ExecuteNonQuery();
                }
                tx.Commit();
            }
            return result;
        }

        /// <summary>
        /// Shared finish for MarkDone and MarkDeclined. It only changes a Sending job and
        /// overwrites all provider fields with the result's values, blanks becoming NULL; it then
        /// marks the given attempt Response in the same transaction.
        /// </summary>
        private void CompleteResponse(long jobId, long attemptId, string finalStatus, PrroAcquiringProviderSendResult result, string note, bool completed)
        {
            EnsureSchema();
            // A null result is replaced by an empty one, so every provider field is written as
            // NULL instead of failing.
            if (result == null) result = new PrroAcquiringProviderSendResult();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE prro_acquiring_jobs
SET status=@status,provider_operation_id=@op,approval_code=@approval,receipt_reference=@receipt,provider_status=@providerStatus,
    last_error=@error,last_transition_note=@note,completed_at=@completed,updated_at=@now
WHERE id=@id AND status='Sending';";
                    command.Parameters.AddWithValue("@status", finalStatus);
                    command.Parameters.AddWithValue("@op", DbText(result.ProviderOperationId));
                    command.Parameters.AddWithValue("@approval", DbText(result.ApprovalCode));
                    command.Parameters.AddWithValue("@receipt", DbText(result.ReceiptReference));
                    command.Parameters.AddWithValue("@providerStatus", DbText(result.ProviderStatus));
                    command.Parameters.AddWithValue("@error", DbText(Safe(result.Error)));
                    command.Parameters.AddWithValue("@note", note);
                    // completed_at is stamped only when completed is true, which MarkDone passes
                    // and MarkDeclined does not.
                    command.Parameters.AddWithValue("@completed", completed ? (object)now : DBNull.Value);
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", jobId);
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Sending acquiring job не знайдено.");
                }
                UpdateAttempt(connection, tx, attemptId, "Response", result.ProviderOperationId, result.ProviderStatus, result.Error, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Finds the attempt with the highest attempt_number, with id as tiebreak, and updates it;
        /// a job without attempts is left without any attempt change.
        /// </summary>
        private static void UpdateLatestAttempt(SqliteConnection connection, SqliteTransaction tx, long jobId, string deliveryState, string providerOperationId, string providerStatus, string error, string now)
        {
            long? attemptId = null;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT id FROM prro_acquiring_attempts WHERE job_id=@job ORDER BY attempt_number DESC,id DESC LIMIT 1;";
                command.Parameters.AddWithValue("@job", jobId);
                object value = command.ExecuteScalar();
                if (value != null && value != DBNull.Value) attemptId = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (attemptId.HasValue) UpdateAttempt(connection, tx, attemptId.Value, deliveryState, providerOperationId, providerStatus, error, now);
        }

        /// <summary>
        /// Overwrites one attempt's delivery state and provider fields. response_at is set to now
        /// only for the Response state and cleared for any other state.
        /// </summary>
        private static void UpdateAttempt(SqliteConnection connection, SqliteTransaction tx, long attemptId, string deliveryState, string providerOperationId, string providerStatus, string error, string now)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
UPDATE prro_acquiring_attempts
SET delivery_state=@state,provider_operation_id=@op,provider_status=@providerStatus,error=@error,response_at=@response,updated_at=@now
WHERE id=@id;";
                command.Parameters.AddWithValue("@state", deliveryState);
                command.Parameters.AddWithValue("@op", DbText(providerOperationId));
                command.Parameters.AddWithValue("@providerStatus", DbText(providerStatus));
                command.Parameters.AddWithValue("@error", DbText(Safe(error)));
                command.Parameters.AddWithValue("@response", string.Equals(deliveryState, "Response", StringComparison.Ordinal) ? (object)now : DBNull.Value);
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@id", attemptId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads a job inside the caller's transaction, so rows inserted earlier in that
        /// transaction are visible.
        /// </summary>
        private static PrroAcquiringJobRecord FindById(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                    return reader.Read() ? ReadJob(reader) : null;
            }
        }

        /// <summary>
        /// Transaction-bound key lookup used by SavePreparedJobs, so duplicate detection sees rows
        /// the same batch has already inserted.
        /// </summary>
        private static PrroAcquiringJobRecord FindByIdempotencyKey(SqliteConnection connection, SqliteTransaction tx, string key)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT id,store_id,operation_type,source_job_id,sale_id,sale_leg_id,return_id,return_leg_id,
       fiscal_profile_id,fiscal_profile_name_snapshot,legal_entity_id,legal_entity_name_snapshot,
       merchant_profile_id,merchant_profile_name_snapshot,provider_key,COALESCE(merchant_label,''),COALESCE(terminal_label,''),payment_type,
       amount,currency,idempotency_key,request_fingerprint,execution_gate,status,attempt_count,COALESCE(provider_operation_id,''),COALESCE(approval_code,''),
       COALESCE(receipt_reference,''),COALESCE(provider_status,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),
       created_at,updated_at,preparing_at,send_started_at,completed_at
FROM prro_acquiring_jobs WHERE idempotency_key=@key LIMIT 1;";
                command.Parameters.AddWithValue("@key", key);
                using (SqliteDataReader reader = command.ExecuteReader())
                    return reader.Read() ? ReadJob(reader) : null;
            }
        }

        /// <summary>
        /// Throws unless an already stored job agrees with a new draft on fingerprint (ignoring
        /// case), merchant, fiscal profile, legal entity, amount and provider key (case-sensitive).
        /// Amounts compare as decimals, so a stored 12.30 equals a draft of 12.3.
        /// </summary>
        private static void EnsureFrozenSnapshotMatches(PrroAcquiringJobRecord existing, PrroAcquiringJobRecord draft)
        {
            if (!string.Equals(existing.RequestFingerprint, draft.RequestFingerprint, StringComparison.OrdinalIgnoreCase)
                || existing.MerchantProfileId != draft.MerchantProfileId
                || existing.FiscalProfileId != draft.FiscalProfileId
                || existing.LegalEntityId != draft.LegalEntityId
                || existing.Amount != draft.Amount
                || !string.Equals(existing.ProviderKey, draft.ProviderKey, StringComparison.Ordinal))
                throw new InvalidOperationException("Acquiring route вже зафіксований durable job і відрізняється від поточної конфігурації. Автоматична перебудова заборонена.");
        }

        /// <summary>
        /// Rejects a draft with a non-positive id, a non-positive amount, a blank provider key, a
        /// blank idempotency key or fingerprint, or a payment type other than Card in any letter
        /// case.
        /// </summary>
        private static void ValidateDraft(PrroAcquiringJobRecord draft)
        {
            if (draft.StoreId <= 0 || draft.FiscalProfileId <= 0 || draft.LegalEntityId <= 0 || draft.MerchantProfileId <= 0)
                throw new InvalidOperationException("Acquiring job draft має неповні ідентифікатори.");
            if (draft.Amount <= 0m) throw new InvalidOperationException("Acquiring amount має бути > 0.");
            if (string.IsNullOrWhiteSpace(draft.ProviderKey)) throw new InvalidOperationException("Acquiring provider_key порожній.");
            if (string.IsNullOrWhiteSpace(draft.IdempotencyKey) || string.IsNullOrWhiteSpace(draft.RequestFingerprint))
                throw new InvalidOperationException("Acquiring idempotency/fingerprint порожній.");
            if (!string.Equals(draft.PaymentType, "Card", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Durable acquiring queue приймає тільки Card allocation.");
            // Called only for its exception: an unknown gate fails validation here, before any
            // write.
            NormalizeGate(draft.ExecutionGate);
        }

        /// <summary>
        /// Maps a status name to its summary field by exact, case-sensitive comparison; any other
        /// name changes nothing.
        /// </summary>
        private static void SetCount(PrroAcquiringQueueSummary summary, string status, int count)
        {
            if (status == "Pending") summary.Pending = count;
            else if (status == "Preparing") summary.Preparing = count;
            else if (status == "Sending") summary.Sending = count;
            else if (status == "Done") summary.Done = count;
            else if (status == "Declined") summary.Declined = count;
            else if (status == "Error") summary.Error = count;
            else if (status == "NeedsReview") summary.NeedsReview = count;
            else if (status == "Cancelled") summary.Cancelled = count;
        }

        /// <summary>
        /// Maps one row of the 36-column projection by ordinal; the column order in every job
        /// SELECT must match these positions. Nullable ids and dates are tested for NULL, while
        /// optional text arrives as empty strings from the COALESCE in the query.
        /// </summary>
        private static PrroAcquiringJobRecord ReadJob(SqliteDataReader reader)
        {
            return new PrroAcquiringJobRecord
            {
                Id = reader.GetInt64(0),
                StoreId = reader.GetInt64(1),
                OperationType = reader.GetString(2),
                SourceJobId = NullableInt64(reader, 3),
                SaleId = NullableInt64(reader, 4),
                SaleLegId = NullableInt64(reader, 5),
                ReturnId = NullableInt64(reader, 6),
                ReturnLegId = NullableInt64(reader, 7),
                FiscalProfileId = reader.GetInt64(8),
                FiscalProfileName = reader.GetString(9),
                LegalEntityId = reader.GetInt64(10),
                LegalEntityName = reader.GetString(11),
                MerchantProfileId = reader.GetInt64(12),
                MerchantProfileName = reader.GetString(13),
                ProviderKey = reader.GetString(14),
                MerchantLabel = reader.GetString(15),
                TerminalLabel = reader.GetString(16),
                PaymentType = reader.GetString(17),
                Amount = ToDecimal(reader.GetValue(18)),
                Currency = reader.GetString(19),
                IdempotencyKey = reader.GetString(20),
                RequestFingerprint = reader.GetString(21),
                ExecutionGate = reader.GetString(22),
                Status = reader.GetString(23),
                AttemptCount = reader.GetInt32(24),
                ProviderOperationId = reader.GetString(25),
                ApprovalCode = reader.GetString(26),
                ReceiptReference = reader.GetString(27),
                ProviderStatus = reader.GetString(28),
                LastError = reader.GetString(29),
                LastTransitionNote = reader.GetString(30),
                CreatedAt = ParseDate(reader.GetString(31)),
                UpdatedAt = ParseDate(reader.GetString(32)),
                PreparingAt = NullableDate(reader, 33),
                SendStartedAt = NullableDate(reader, 34),
                CompletedAt = NullableDate(reader, 35)
            };
        }

        private static void EnsureColumn(SqliteConnection connection, string table, string column, string definition)
        {
            using (SqliteCommand info = connection.CreateCommand())
            {
                info.CommandText = "PRAGMA table_info(" + table + ");";
                using (SqliteDataReader reader = info.ExecuteReader())
                    while (reader.Read())
                        if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
            }
            using (SqliteCommand alter = connection.CreateCommand())
            {
                alter.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition + ";";
                alter.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps null, blank and Ready in any case to Ready, and AwaitFiscal and Blocked in any case
        /// to their canonical spelling, matching the table's CHECK values; any other value throws
        /// InvalidOperationException.
        /// </summary>
        private static string NormalizeGate(string gate)
        {
            if (string.IsNullOrWhiteSpace(gate) || string.Equals(gate, "Ready", StringComparison.OrdinalIgnoreCase)) return "Ready";
            if (string.Equals(gate, "AwaitFiscal", StringComparison.OrdinalIgnoreCase)) return "AwaitFiscal";
            if (string.Equals(gate, "Blocked", StringComparison.OrdinalIgnoreCase)) return "Blocked";
            throw new InvalidOperationException("Невідомий acquiring execution gate: " + gate);
        }

        private static long? NullableInt64(SqliteDataReader reader, int ordinal) { return reader.IsDBNull(ordinal) ? (long?)null : reader.GetInt64(ordinal); }
        private static DateTime? NullableDate(SqliteDataReader reader, int ordinal) { return reader.IsDBNull(ordinal) ? (DateTime?)null : ParseDate(reader.GetString(ordinal)); }
        /// <summary>
        /// Parses round-trip timestamps with their kind kept; text that does not parse gives
        /// DateTime.MinValue instead of an exception.
        /// </summary>
        private static DateTime ParseDate(string value) { DateTime parsed; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed : DateTime.MinValue; }
        private static object Db(long? value) { return value.HasValue ? (object)value.Value : DBNull.Value; }
        /// <summary>
        /// Blank or whitespace text becomes NULL, so empty provider fields are stored as NULL.
        /// </summary>
        private static object DbText(string value) { return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value; }
        /// <summary>
        /// Formats with exactly two decimals in invariant culture, so the decimal separator is
        /// always a dot.
        /// </summary>
        private static string ToDb(decimal value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
        private static decimal ToDecimal(object value) { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Whitespace becomes null and longer text is cut to its first 1000 characters, so an error
        /// of 1500 characters is stored as 1000.
        /// </summary>
        private static string Safe(string value) { if (string.IsNullOrWhiteSpace(value)) return null; return value.Length <= 1000 ? value : value.Substring(0, 1000); }
    }
}
