/*
 * Keeps a database-backed queue of NorvaFen ПРРО fiscal jobs for sale and return legs and moves
 * each job through its statuses. EnqueueSaleJobs and EnqueueReturnJobs turn eligible legs into
 * Pending jobs. A worker then calls GetNextPending, claims the job with TryAcquireForPreparation,
 * turns it into a request with BuildRequest, and reports the outcome through the Mark, Reset and
 * Reconcile methods. Each of these goes through Transition, which changes the job only from the
 * expected status and copies the new status to the linked leg in the same transaction.
 * RecoverInterrupted runs at startup and settles jobs left in Preparing or Sending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Native NorvaFen ПРРО queue.
    /// Statuses are authoritative here: Pending, Preparing, Sending, NeedsReview, Done, Error.
    /// </summary>
    public sealed class PrroFiscalJobRepository
    {
        /// <summary>
        /// Creates one Sale job for each NorvaFen ПРРО leg of the sale that is still Planned or
        /// Pending, and returns how many job rows were actually inserted. All reads and writes
        /// share one write transaction, so either every job and leg change is stored or none is.
        /// </summary>
        public int EnqueueSaleJobs(long saleId)
        {
            // Ids of zero or below are rejected before any connection is opened.
            if (saleId <= 0) throw new ArgumentOutOfRangeException("saleId");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                int inserted = 0;
                var queue = new List<QueueSourceRow>();
                using (var select = connection.CreateCommand())
                {
                    select.Transaction = tx;
                    // Values frozen on the leg take priority over the profile's current values.
                    // Config key and fiscal number fall back to an empty string so GetString never
                    // meets NULL. The provider filter uses the same COALESCE, so a leg whose
                    // snapshot says another provider is skipped even if its profile now says
                    // NorvaFen. Rows come out by ordinal, then id, which sets the order in which
                    // jobs are inserted.
                    select.CommandText = @"
SELECT fsl.id,fp.id,
       COALESCE(fsl.legal_entity_id_snapshot,fp.legal_entity_id),
       COALESCE(fsl.provider_type_snapshot,fp.provider_type),
       COALESCE(fsl.provider_config_key_snapshot,fp.provider_config_key,''),
       COALESCE(fsl.fiscal_number_snapshot,fp.fiscal_number,'')
FROM fiscal_sale_legs fsl
JOIN fiscal_profiles fp ON fp.id=fsl.fiscal_profile_id
WHERE fsl.sale_id=@sale AND fsl.status IN ('Planned','Pending') AND COALESCE(fsl.provider_type_snapshot,fp.provider_type)='NorvaFenPRRO'
ORDER BY fsl.ordinal,fsl.id;";
                    select.Parameters.AddWithValue("@sale", saleId);
                    using (var reader = select.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // All rows are buffered in the list, so the reader is closed before
                            // any insert or update command runs on the same connection and
                            // transaction.
                            queue.Add(new QueueSourceRow
                            {
                                LegId = reader.GetInt64(0),
                                FiscalProfileId = reader.GetInt64(1),
                                LegalEntityId = reader.GetInt64(2),
                                ProviderType = reader.GetString(3),
                                ProviderConfigKey = reader.GetString(4),
                                FiscalNumber = reader.GetString(5)
                            });
                        }
                    }
                }

                foreach (var item in queue)
                {
                    // The key is derived from the leg id alone. A given leg therefore always
                    // yields the same key, however many times the sale is enqueued.
                    string key = PrroExecutionPolicy.SaleIdempotencyKey(item.LegId);
                    using (var insert = connection.CreateCommand())
                    {
                        insert.Transaction = tx;
                        // INSERT OR IGNORE skips the row without an error when it would break a
                        // constraint on prro_fiscal_jobs. ExecuteNonQuery then returns 0, so a
                        // repeat call for an already queued leg adds nothing to the count.
                        insert.CommandText = @"
INSERT OR IGNORE INTO prro_fiscal_jobs(
 operation_type,fiscal_profile_id,legal_entity_id,provider_type,provider_config_key,fiscal_number,
 sale_leg_id,return_leg_id,idempotency_key,status,attempt_count,created_at,updated_at)
VALUES('Sale',@profile,@entity,@provider,@config,@fiscal,@leg,NULL,@key,'Pending',0,@now,@now);";
                        insert.Parameters.AddWithValue("@profile", item.FiscalProfileId);
                        insert.Parameters.AddWithValue("@entity", item.LegalEntityId);
                        insert.Parameters.AddWithValue("@provider", item.ProviderType);
                        // Empty or whitespace values read as '' by the COALESCE above are stored
                        // as NULL again, not as empty strings.
                        insert.Parameters.AddWithValue("@config", string.IsNullOrWhiteSpace(item.ProviderConfigKey) ? (object)DBNull.Value : item.ProviderConfigKey);
                        insert.Parameters.AddWithValue("@fiscal", string.IsNullOrWhiteSpace(item.FiscalNumber) ? (object)DBNull.Value : item.FiscalNumber);
                        insert.Parameters.AddWithValue("@leg", item.LegId);
                        insert.Parameters.AddWithValue("@key", key);
                        insert.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        // Sums 1 for a new job and 0 for an ignored one. For example, three legs
                        // of which one was already queued returns 2.
                        inserted += insert.ExecuteNonQuery();
                    }
                    using (var legUpdate = connection.CreateCommand())
                    {
                        legUpdate.Transaction = tx;
                        // Only Planned legs move to Pending. A leg that is already Pending, or
                        // that has reached any later status, keeps it. The update still runs when
                        // the insert was ignored.
                        legUpdate.CommandText = "UPDATE fiscal_sale_legs SET status='Pending',updated_at=@now WHERE id=@id AND status='Planned';";
                        legUpdate.Parameters.AddWithValue("@id", item.LegId);
                        legUpdate.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        legUpdate.ExecuteNonQuery();
                    }
                }
                // If any command above throws, Commit is never reached, and disposing the
                // transaction discards the inserts and leg updates together.
                tx.Commit();
                return inserted;
            }
        }

        /// <summary>
        /// Native NorvaFen ПРРО return job is created only when its own return leg is
        /// bound to an existing native NorvaFen ПРРО leg and an original Done sale job.
        /// No cross-provider fallback is allowed here.
        /// </summary>
        public int EnqueueReturnJobs(long returnId)
        {
            if (returnId <= 0) throw new ArgumentOutOfRangeException("returnId");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                int inserted = 0;
                var queue = new List<QueueSourceRow>();
                using (var select = connection.CreateCommand())
                {
                    select.Transaction = tx;
                    // The return leg's own provider snapshot, or its profile, decides whether it
                    // belongs to NorvaFen. Profile, legal entity, provider, config key and fiscal
                    // number for the new job are all copied from the Done sale job of the original
                    // leg. The LEFT JOIN keeps a return leg in the result even when no such job
                    // exists, so the check below can detect that case.
                    select.CommandText = @"
SELECT frl.id,osj.fiscal_profile_id,osj.legal_entity_id,osj.provider_type,
       COALESCE(osj.provider_config_key,''),COALESCE(osj.fiscal_number,'')
FROM fiscal_return_legs frl
JOIN fiscal_profiles fp ON fp.id=frl.fiscal_profile_id
LEFT JOIN prro_fiscal_jobs osj ON osj.sale_leg_id=frl.original_sale_leg_id
                               AND osj.operation_type='Sale' AND osj.status='Done'
WHERE frl.return_id=@return AND frl.status IN ('Planned','Pending') AND COALESCE(frl.provider_type_snapshot,fp.provider_type)='NorvaFenPRRO'
ORDER BY frl.ordinal,frl.id;";
                    select.Parameters.AddWithValue("@return", returnId);
                    using (var reader = select.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL job id means the original sale leg has no Done NorvaFen sale
                            // job. The whole call then fails before any insert, and the
                            // transaction is rolled back, so no other return leg of the same
                            // return is queued either.
                            if (reader.IsDBNull(1))
                                throw new InvalidOperationException("Повернення прив'язане до native NorvaFen ПРРО, але початковий fiscal leg не має підтвердженого Done job. Автоматично вибирати інший ПРРО заборонено.");
                            queue.Add(new QueueSourceRow
                            {
                                LegId = reader.GetInt64(0),
                                FiscalProfileId = reader.GetInt64(1),
                                LegalEntityId = reader.GetInt64(2),
                                ProviderType = reader.GetString(3),
                                ProviderConfigKey = reader.GetString(4),
                                FiscalNumber = reader.GetString(5)
                            });
                        }
                    }
                }
                foreach (var item in queue)
                {
                    // Return keys come from a separate policy method, so a return leg and a sale
                    // leg with the same numeric id are still told apart by their keys.
                    string key = PrroExecutionPolicy.ReturnIdempotencyKey(item.LegId);
                    using (var insert = connection.CreateCommand())
                    {
                        insert.Transaction = tx;
                        insert.CommandText = @"
INSERT OR IGNORE INTO prro_fiscal_jobs(
 operation_type,fiscal_profile_id,legal_entity_id,provider_type,provider_config_key,fiscal_number,
 sale_leg_id,return_leg_id,idempotency_key,status,attempt_count,created_at,updated_at)
VALUES('Return',@profile,@entity,@provider,@config,@fiscal,NULL,@leg,@key,'Pending',0,@now,@now);";
                        insert.Parameters.AddWithValue("@profile", item.FiscalProfileId);
                        insert.Parameters.AddWithValue("@entity", item.LegalEntityId);
                        insert.Parameters.AddWithValue("@provider", item.ProviderType);
                        insert.Parameters.AddWithValue("@config", string.IsNullOrWhiteSpace(item.ProviderConfigKey) ? (object)DBNull.Value : item.ProviderConfigKey);
                        insert.Parameters.AddWithValue("@fiscal", string.IsNullOrWhiteSpace(item.FiscalNumber) ? (object)DBNull.Value : item.FiscalNumber);
                        insert.Parameters.AddWithValue("@leg", item.LegId);
                        insert.Parameters.AddWithValue("@key", key);
                        insert.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        inserted += insert.ExecuteNonQuery();
                    }
                    using (var legUpdate = connection.CreateCommand())
                    {
                        legUpdate.Transaction = tx;
                        // Same Planned-to-Pending rule as for sale legs, applied to
                        // fiscal_return_legs.
                        legUpdate.CommandText = "UPDATE fiscal_return_legs SET status='Pending',updated_at=@now WHERE id=@id AND status='Planned';";
                        legUpdate.Parameters.AddWithValue("@id", item.LegId);
                        legUpdate.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        legUpdate.ExecuteNonQuery();
                    }
                }
                tx.Commit();
                return inserted;
            }
        }

        /// <summary>
        /// Returns the oldest Pending NorvaFen job that passes every execution gate, or null.
        /// Selecting a job does not claim it; the caller must still win TryAcquireForPreparation.
        /// </summary>
        public PrroFiscalJobRecord GetNextPending()
        {
            var contract = PrroProtocolContractRegistry.GetSnapshot();
            // When the contract snapshot gate rejects execution, no job is offered and the
            // database is not queried.
            if (!RemoteExecutionEnabled(contract)) return null;
            // Schema creation is not arming: without the Armed session row below,
            // the queue selector cannot return a Pending job.
            new PrroExecutionSessionRepository().EnsureSchema();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Execution gates are part of the selection predicate itself. A job without a
                // frozen payload, ready plan and evidence, trusted chain, ready check envelope
                // and non-expired armed session is never selected.
                command.CommandText = @"
SELECT id,operation_type,fiscal_profile_id,legal_entity_id,provider_type,COALESCE(provider_config_key,''),COALESCE(fiscal_number,''),
       sale_leg_id,return_leg_id,idempotency_key,status,attempt_count,COALESCE(external_request_id,''),COALESCE(fiscal_code,''),
       COALESCE(fiscal_receipt_number,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,
       preparing_at,send_started_at,completed_at
FROM prro_fiscal_jobs
WHERE status='Pending' AND provider_type='NorvaFenPRRO'
  AND EXISTS (
      SELECT 1 FROM prro_fiscal_payload_snapshots ps
      WHERE ps.fiscal_job_id=prro_fiscal_jobs.id AND ps.status='Frozen' AND COALESCE(ps.canonical_sha256,'')<>''
  )
  AND EXISTS (
      SELECT 1 FROM prro_native_execution_plans ep
      WHERE ep.fiscal_job_id=prro_fiscal_jobs.id AND ep.state='ExecutionReady' AND ep.contract_fingerprint=@contract
  )
  AND EXISTS (
      SELECT 1 FROM prro_native_execution_evidence ev
      JOIN prro_native_execution_plans eep ON eep.fiscal_job_id=ev.fiscal_job_id
      WHERE ev.fiscal_job_id=prro_fiscal_jobs.id AND ev.evidence_state='ExecutionReady'
        AND ev.contract_fingerprint=@contract AND ev.plan_sha256=eep.plan_sha256
        AND length(COALESCE(ev.evidence_sha256,''))=64
  )
  AND EXISTS (
      SELECT 1 FROM prro_native_execution_sessions es
      JOIN prro_native_execution_plans esp ON esp.fiscal_job_id=es.fiscal_job_id
      JOIN prro_native_execution_evidence ese ON ese.fiscal_job_id=es.fiscal_job_id AND lower(ese.evidence_sha256)=lower(es.evidence_sha256)
      WHERE es.fiscal_job_id=prro_fiscal_jobs.id AND es.state='Armed' AND es.expires_at>@now
        AND lower(es.contract_fingerprint)=lower(@contract)
        AND lower(es.plan_sha256)=lower(esp.plan_sha256) AND esp.state='ExecutionReady' AND lower(esp.contract_fingerprint)=lower(@contract)
        AND ese.evidence_state='ExecutionReady' AND lower(ese.plan_sha256)=lower(esp.plan_sha256) AND lower(ese.contract_fingerprint)=lower(@contract)
  )
  AND EXISTS (
      SELECT 1
      FROM prro_native_check_envelopes ce
      JOIN prro_native_chain_state cs ON cs.fiscal_profile_id=ce.fiscal_profile_id AND cs.trust_state='Trusted'
      JOIN prro_fiscal_payload_snapshots eps ON eps.fiscal_job_id=ce.fiscal_job_id AND eps.status='Frozen'
      WHERE ce.fiscal_job_id=prro_fiscal_jobs.id AND ce.state='Ready'
        AND ce.check_local_number>0 AND ce.check_local_number<2147483647
        AND length(COALESCE(ce.previous_xml_sha256,''))=64 AND lower(ce.previous_xml_sha256)=lower(cs.previous_xml_sha256)
        AND length(COALESCE(ce.payload_sha256,''))=64 AND lower(ce.payload_sha256)=lower(eps.canonical_sha256)
  )
ORDER BY created_at,id
LIMIT 1;";
                // A null fingerprint is passed as an empty string, so only rows that store an
                // empty fingerprint could then match.
                command.Parameters.AddWithValue("@contract", contract.ContractFingerprint ?? string.Empty);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                // Column positions here must stay in step with ReadJob.
                using (var reader = command.ExecuteReader()) return reader.Read() ? ReadJob(reader) : null;
            }
        }

        /// <summary>
        /// Reads one job by id whatever its status or provider, and returns null when no row
        /// exists.
        /// </summary>
        public PrroFiscalJobRecord GetJob(long jobId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Uses the same column list and order as GetNextPending, because both are read by
                // ReadJob.
                command.CommandText = @"
SELECT id,operation_type,fiscal_profile_id,legal_entity_id,provider_type,COALESCE(provider_config_key,''),COALESCE(fiscal_number,''),
       sale_leg_id,return_leg_id,idempotency_key,status,attempt_count,COALESCE(external_request_id,''),COALESCE(fiscal_code,''),
       COALESCE(fiscal_receipt_number,''),COALESCE(last_error,''),COALESCE(last_transition_note,''),created_at,updated_at,
       preparing_at,send_started_at,completed_at
FROM prro_fiscal_jobs WHERE id=@id;";
                command.Parameters.AddWithValue("@id", jobId);
                using (var reader = command.ExecuteReader()) return reader.Read() ? ReadJob(reader) : null;
            }
        }

        /// <summary>
        /// Claims a job by moving it from Pending to Preparing. The same statement counts the
        /// attempt, stamps preparing_at and clears last_error.
        /// </summary>
        public bool TryAcquireForPreparation(long jobId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                string now = DateTime.UtcNow.ToString("o");
                command.CommandText = @"
UPDATE prro_fiscal_jobs
SET status='Preparing',attempt_count=attempt_count+1,preparing_at=@now,updated_at=@now,last_error=NULL,last_transition_note='Acquired for preparation'
WHERE id=@id AND status='Pending' AND provider_type='NorvaFenPRRO';";
                command.Parameters.AddWithValue("@id", jobId);
                command.Parameters.AddWithValue("@now", now);
                // Returns true only when exactly one row changed. The leg is not updated here; it
                // already shows Pending, and JobToLegStatus maps Preparing to Pending anyway.
                return command.ExecuteNonQuery() == 1;
            }
        }

        public void MarkSending(long jobId, string externalRequestId)
        {
            // Stamps send_started_at. RecoverInterrupted uses that stamp to decide whether a
            // Sending job has gone stale.
            Transition(jobId, "Preparing", "Sending", "Transport handoff started", externalRequestId, null, null, null, true, false);
        }
        public void MarkDone(long jobId, string externalRequestId, string fiscalCode, string fiscalReceiptNumber)
        {
            // Stamps completed_at and stores the fiscal code and receipt number. A null or blank
            // argument keeps whatever value the row already has.
            Transition(jobId, "Sending", "Done", "Provider confirmed fiscal success", externalRequestId, fiscalCode, fiscalReceiptNumber, null, false, true);
        }
        public void MarkConfirmedNotAcceptedForRetry(long jobId, string error)
        {
            // Sends the job back to Pending with the error recorded. send_started_at and
            // external_request_id are not cleared, because Transition only overwrites them when
            // new values are given.
            Transition(jobId, "Sending", "Pending", "Provider confirmed request was not accepted; safe retry allowed", null, null, null, error, false, false);
        }
        public void MarkPermanentError(long jobId, string error)
        {
            // Error is final until ResetErrorForRetry moves the job back to Pending.
            Transition(jobId, "Sending", "Error", "Provider returned a permanent error", null, null, null, error, false, false);
        }
        public void MarkNeedsReview(long jobId, string error)
        {
            // NeedsReview leaves the job only through the Reconcile methods.
            Transition(jobId, "Sending", "NeedsReview", "Delivery result is uncertain; blind retry blocked", null, null, null, error, false, false);
        }

        public void MarkPreparationErrorSafe(long jobId, string error)
        {
            // Only legal before transport handoff: the request was never given to the device.
            Transition(jobId, "Preparing", "Error", "Preparation failed before transport; no fiscal request was sent", null, null, null, error, false, false);
        }

        /// <summary>
        /// Moves a job from Error back to Pending. A blank note is replaced by the default text,
        /// and last_error is cleared.
        /// </summary>
        public void ResetErrorForRetry(long jobId, string note)
        {
            // NeedsReview is never reset by this method.
            Transition(jobId, "Error", "Pending", string.IsNullOrWhiteSpace(note) ? "Manual retry of pre-transport/permanent error" : note, null, null, null, null, false, false);
        }

        /// <summary>
        /// Accepted only from NeedsReview; stamps completed_at like MarkDone.
        /// </summary>
        public void ReconcileFoundSuccess(long jobId, string externalRequestId, string fiscalCode, string fiscalReceiptNumber)
        {
            Transition(jobId, "NeedsReview", "Done", "Reconcile found fiscal success", externalRequestId, fiscalCode, fiscalReceiptNumber, null, false, true);
        }

        public void ReconcileConfirmedAbsent(long jobId, string note)
        {
            // Clears last_error and makes the job selectable again by GetNextPending, as long as
            // its gates still pass.
            Transition(jobId, "NeedsReview", "Pending", string.IsNullOrWhiteSpace(note) ? "Reconcile confirmed request absent; retry allowed" : note, null, null, null, null, false, false);
        }

        /// <summary>
        /// Records a new error without changing status. It touches only rows in NeedsReview and
        /// does nothing, without throwing, for any other status or an unknown id.
        /// </summary>
        public void ReconcileStillUnknown(long jobId, string error)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE prro_fiscal_jobs SET last_error=@error,last_transition_note='Reconcile still uncertain',updated_at=@now
WHERE id=@id AND status='NeedsReview';";
                command.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(error) ? (object)DBNull.Value : error);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", jobId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Crash safety. Anything left in Preparing was never handed to the transport,
        /// so it is returned to Pending for retry. Anything left in Sending may or may not
        /// have reached the device, so it is never blind-resent: it moves to NeedsReview.
        /// </summary>
        public PrroRecoverySummary RecoverInterrupted(TimeSpan preparingAge, TimeSpan sendingAge)
        {
            // Both thresholds are measured back from one captured UtcNow. For example, with
            // preparingAge of 5 minutes, a job whose preparing_at is 10 minutes old is reset and
            // one that is 2 minutes old is left alone. A zero TimeSpan affects every job stamped
            // before now.
            var summary = new PrroRecoverySummary();
            DateTime now = DateTime.UtcNow;
            string preparingBefore = now.Subtract(preparingAge).ToString("o");
            string sendingBefore = now.Subtract(sendingAge).ToString("o");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                using (var reset = connection.CreateCommand())
                {
                    reset.Transaction = tx;
                    reset.CommandText = @"
UPDATE prro_fiscal_jobs
SET status='Pending',last_error='Recovered stale Preparing state before transport',last_transition_note='Startup recovery: safe retry',updated_at=@now
WHERE provider_type='NorvaFenPRRO' AND status='Preparing' AND COALESCE(preparing_at,updated_at)<@before;";
                    reset.Parameters.AddWithValue("@now", now.ToString("o"));
                    reset.Parameters.AddWithValue("@before", preparingBefore);
                    summary.PreparingReturnedToPending = reset.ExecuteNonQuery();
                }
                using (var review = connection.CreateCommand())
                {
                    review.Transaction = tx;
                    review.CommandText = @"
UPDATE prro_fiscal_jobs
SET status='NeedsReview',last_error='Application stopped after transport handoff; delivery result is unknown',last_transition_note='Startup recovery: blind retry blocked',updated_at=@now
WHERE provider_type='NorvaFenPRRO' AND status='Sending' AND COALESCE(send_started_at,updated_at)<@before;";
                    review.Parameters.AddWithValue("@now", now.ToString("o"));
                    review.Parameters.AddWithValue("@before", sendingBefore);
                    summary.SendingMovedToNeedsReview = review.ExecuteNonQuery();
                }
                // Re-derives leg statuses for all jobs, so each leg ends up showing its job's
                // status after both updates. This runs inside the same transaction, so the counts
                // and the leg changes are stored together.
                SyncAllLegStatuses(connection, tx);
                tx.Commit();
            }
            return summary;
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive operation type; for example, "sale" in lower
        /// case throws.
        /// </summary>
        public PrroProviderRequest BuildRequest(PrroFiscalJobRecord job)
        {
            if (job == null) throw new ArgumentNullException("job");
            if (string.Equals(job.OperationType, "Sale", StringComparison.Ordinal)) return BuildSaleRequest(job);
            if (string.Equals(job.OperationType, "Return", StringComparison.Ordinal)) return BuildReturnRequest(job);
            throw new InvalidOperationException("Невідомий тип PRRO job: " + job.OperationType);
        }

        /// <summary>
        /// Reads the leg, its lines and its payments on one connection, without a transaction, and
        /// checks the totals only after the connection is closed.
        /// </summary>
        private PrroProviderRequest BuildSaleRequest(PrroFiscalJobRecord job)
        {
            if (!job.SaleLegId.HasValue) throw new InvalidOperationException("Sale job не має sale_leg_id.");
            var request = NewRequest(job);
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // Requiring the leg's profile to equal the job's profile makes a job whose leg
                    // has moved to another profile fail here.
                    command.CommandText = @"SELECT sale_id,id,amount FROM fiscal_sale_legs WHERE id=@id AND fiscal_profile_id=@profile;";
                    command.Parameters.AddWithValue("@id", job.SaleLegId.Value);
                    command.Parameters.AddWithValue("@profile", job.FiscalProfileId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Фіскальну частину продажу не знайдено.");
                        request.SourceDocumentId = reader.GetInt64(0);
                        request.SourceLegId = reader.GetInt64(1);
                        request.TotalAmount = ToDecimal(reader.GetValue(2));
                    }
                }
                using (var items = connection.CreateCommand())
                {
                    // The inner join drops any leg line that has no matching sale_items row. Such
                    // a drop would normally surface as a totals mismatch in ValidateRequestTotals.
                    // Ordering by id keeps line order stable between builds.
                    items.CommandText = @"
SELECT fsli.id,fsli.sale_item_id,fsli.product_id,si.product_name,si.unit_name,fsli.quantity,fsli.unit_price,fsli.discount_amount,fsli.line_total
FROM fiscal_sale_leg_items fsli JOIN sale_items si ON si.id=fsli.sale_item_id
WHERE fsli.leg_id=@leg ORDER BY fsli.id;";
                    items.Parameters.AddWithValue("@leg", job.SaleLegId.Value);
                    using (var reader = items.ExecuteReader())
                        while (reader.Read()) request.Items.Add(new PrroFiscalLine
                        {
                            SourceItemId = reader.GetInt64(0), SaleItemId = reader.GetInt64(1), ProductId = reader.GetInt64(2), ProductName = reader.GetString(3), UnitName = reader.GetString(4),
                            Quantity = ToDecimal(reader.GetValue(5)), UnitPrice = ToDecimal(reader.GetValue(6)), DiscountAmount = ToDecimal(reader.GetValue(7)), LineTotal = ToDecimal(reader.GetValue(8))
                        });
                }
                using (var payments = connection.CreateCommand())
                {
                    payments.CommandText = @"SELECT payment_type,amount FROM fiscal_sale_leg_payments WHERE leg_id=@leg ORDER BY id;";
                    payments.Parameters.AddWithValue("@leg", job.SaleLegId.Value);
                    using (var reader = payments.ExecuteReader())
                        while (reader.Read()) request.Payments.Add(new PrroFiscalPayment { PaymentType = reader.GetString(0), Amount = ToDecimal(reader.GetValue(1)) });
                }
            }
            // Throws unless both the line totals and the payments round to the leg amount.
            ValidateRequestTotals(request);
            return request;
        }

        /// <summary>
        /// Also loads the original sale's fiscal identifiers, so the return request can reference
        /// the receipt it reverses.
        /// </summary>
        private PrroProviderRequest BuildReturnRequest(PrroFiscalJobRecord job)
        {
            if (!job.ReturnLegId.HasValue) throw new InvalidOperationException("Return job не має return_leg_id.");
            var request = NewRequest(job);
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT return_id,id,original_sale_leg_id,amount FROM fiscal_return_legs WHERE id=@id AND fiscal_profile_id=@profile;";
                    command.Parameters.AddWithValue("@id", job.ReturnLegId.Value);
                    command.Parameters.AddWithValue("@profile", job.FiscalProfileId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Фіскальну частину повернення не знайдено.");
                        request.SourceDocumentId = reader.GetInt64(0);
                        request.SourceLegId = reader.GetInt64(1);
                        request.OriginalSaleLegId = reader.GetInt64(2);
                        request.TotalAmount = ToDecimal(reader.GetValue(3));
                    }
                }
                using (var original = connection.CreateCommand())
                {
                    // The Done sale job is looked up again at build time, not taken from enqueue
                    // time. If that job is no longer Done, building fails and no return request is
                    // made.
                    original.CommandText = @"
SELECT COALESCE(external_request_id,''),COALESCE(fiscal_code,''),COALESCE(fiscal_receipt_number,'')
FROM prro_fiscal_jobs
WHERE sale_leg_id=@leg AND operation_type='Sale' AND status='Done' AND provider_type='NorvaFenPRRO'
LIMIT 1;";
                    original.Parameters.AddWithValue("@leg", request.OriginalSaleLegId.Value);
                    using (var reader = original.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Для повернення не знайдено підтверджений початковий NorvaFen PRRO job. Blind return заборонено.");
                        request.OriginalExternalRequestId = reader.GetString(0);
                        request.OriginalFiscalCode = reader.GetString(1);
                        request.OriginalFiscalReceiptNumber = reader.GetString(2);
                    }
                }
                using (var items = connection.CreateCommand())
                {
                    // Product name and unit come from the return item row, while SaleItemId is
                    // taken from the leg line's sale_item_id column.
                    items.CommandText = @"
SELECT frli.id,frli.sale_item_id,frli.product_id,sri.product_name,sri.unit_name,frli.quantity,frli.unit_price,frli.discount_amount,frli.line_total
FROM fiscal_return_leg_items frli JOIN sale_return_items sri ON sri.id=frli.sale_return_item_id
WHERE frli.return_leg_id=@leg ORDER BY frli.id;";
                    items.Parameters.AddWithValue("@leg", job.ReturnLegId.Value);
                    using (var reader = items.ExecuteReader())
                        while (reader.Read()) request.Items.Add(new PrroFiscalLine
                        {
                            SourceItemId = reader.GetInt64(0), SaleItemId = reader.GetInt64(1), ProductId = reader.GetInt64(2), ProductName = reader.GetString(3), UnitName = reader.GetString(4),
                            Quantity = ToDecimal(reader.GetValue(5)), UnitPrice = ToDecimal(reader.GetValue(6)), DiscountAmount = ToDecimal(reader.GetValue(7)), LineTotal = ToDecimal(reader.GetValue(8))
                        });
                }
                using (var payments = connection.CreateCommand())
                {
                    payments.CommandText = @"SELECT payment_type,amount FROM fiscal_return_leg_payments WHERE return_leg_id=@leg ORDER BY id;";
                    payments.Parameters.AddWithValue("@leg", job.ReturnLegId.Value);
                    using (var reader = payments.ExecuteReader())
                        while (reader.Read()) request.Payments.Add(new PrroFiscalPayment { PaymentType = reader.GetString(0), Amount = ToDecimal(reader.GetValue(1)) });
                }
            }
            ValidateRequestTotals(request);
            return request;
        }

        /// <summary>
        /// Copies only the job's identity and routing fields. Source ids, amounts, lines and
        /// payments are filled in by the build method that calls it.
        /// </summary>
        private static PrroProviderRequest NewRequest(PrroFiscalJobRecord job)
        {
            return new PrroProviderRequest
            {
                JobId = job.Id, OperationType = job.OperationType, IdempotencyKey = job.IdempotencyKey,
                FiscalProfileId = job.FiscalProfileId, LegalEntityId = job.LegalEntityId,
                ProviderConfigKey = job.ProviderConfigKey, FiscalNumber = job.FiscalNumber
            };
        }

        /// <summary>
        /// Line totals and payments are summed, then rounded to cents. For example, lines of 60.00
        /// and 40.00 against a leg amount of 100.00 pass, but payments summing to 99.99 throw. An
        /// empty line list sums to 0, which only a zero leg amount accepts. The rounded total is
        /// written back into request.TotalAmount.
        /// </summary>
        private static void ValidateRequestTotals(PrroProviderRequest request)
        {
            decimal items = 0m;
            foreach (var item in request.Items) items += item.LineTotal;
            decimal payments = 0m;
            foreach (var payment in request.Payments) payments += payment.Amount;
            items = Money(items); payments = Money(payments); request.TotalAmount = Money(request.TotalAmount);
            if (items != request.TotalAmount) throw new InvalidOperationException("PRRO job snapshot invalid: сума позицій не збігається із сумою fiscal leg.");
            if (payments != request.TotalAmount) throw new InvalidOperationException("PRRO job snapshot invalid: сума оплат не збігається із сумою fiscal leg.");
        }

        /// <summary>
        /// Performs one compare-and-set status change. It throws when the job is missing, is not a
        /// NorvaFen job, or is not in the expected from-state, so callers cannot skip a step such
        /// as going from Pending straight to Done.
        /// </summary>
        private void Transition(long jobId, string from, string to, string note, string externalRequestId,
            string fiscalCode, string receiptNumber, string error, bool stampSend, bool stampComplete)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                string now = DateTime.UtcNow.ToString("o");
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // COALESCE keeps the stored request id, fiscal code and receipt number when no
                    // new value is given. last_error, however, is always overwritten, so passing
                    // no error clears it. The two stamp flags set send_started_at or completed_at
                    // to this call's time only when requested.
                    command.CommandText = @"
UPDATE prro_fiscal_jobs
SET status=@to,updated_at=@now,last_transition_note=@note,
    external_request_id=COALESCE(@request,external_request_id),fiscal_code=COALESCE(@code,fiscal_code),
    fiscal_receipt_number=COALESCE(@receipt,fiscal_receipt_number),last_error=@error,
    send_started_at=CASE WHEN @stampSend=1 THEN @now ELSE send_started_at END,
    completed_at=CASE WHEN @stampComplete=1 THEN @now ELSE completed_at END
WHERE id=@id AND status=@from AND provider_type='NorvaFenPRRO';";
                    command.Parameters.AddWithValue("@to", to);
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@note", note ?? string.Empty);
                    command.Parameters.AddWithValue("@request", string.IsNullOrWhiteSpace(externalRequestId) ? (object)DBNull.Value : externalRequestId);
                    command.Parameters.AddWithValue("@code", string.IsNullOrWhiteSpace(fiscalCode) ? (object)DBNull.Value : fiscalCode);
                    command.Parameters.AddWithValue("@receipt", string.IsNullOrWhiteSpace(receiptNumber) ? (object)DBNull.Value : receiptNumber);
                    command.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(error) ? (object)DBNull.Value : error);
                    command.Parameters.AddWithValue("@stampSend", stampSend ? 1 : 0);
                    command.Parameters.AddWithValue("@stampComplete", stampComplete ? 1 : 0);
                    command.Parameters.AddWithValue("@id", jobId);
                    command.Parameters.AddWithValue("@from", from);
                    // Throwing here leaves the transaction uncommitted, so a rejected transition
                    // also leaves the leg unchanged.
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("PRRO job state transition rejected: " + from + " -> " + to + ".");
                }
                // Runs in the same transaction and with the same timestamp, so job and leg never
                // disagree once the commit succeeds.
                SyncLegStatus(connection, tx, jobId, to, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Copies a job status onto the one sale leg or return leg the job references. Only one of
        /// the two statements finds a row, because the other leg id is NULL.
        /// </summary>
        private static void SyncLegStatus(SqliteConnection connection, SqliteTransaction tx, long jobId, string jobStatus, string now)
        {
            string legStatus = JobToLegStatus(jobStatus);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Both statements run from one CommandText. The IS NOT NULL guard makes the
                // statement for the missing leg kind update nothing.
                command.CommandText = @"
UPDATE fiscal_sale_legs SET status=@status,updated_at=@now
WHERE id=(SELECT sale_leg_id FROM prro_fiscal_jobs WHERE id=@job) AND (SELECT sale_leg_id FROM prro_fiscal_jobs WHERE id=@job) IS NOT NULL;
UPDATE fiscal_return_legs SET status=@status,updated_at=@now
WHERE id=(SELECT return_leg_id FROM prro_fiscal_jobs WHERE id=@job) AND (SELECT return_leg_id FROM prro_fiscal_jobs WHERE id=@job) IS NOT NULL;";
                command.Parameters.AddWithValue("@status", legStatus);
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@job", jobId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rewrites every leg that has a job so its status matches the job's, again mapping
        /// Preparing to Pending. updated_at is refreshed on each such leg, even when its status did
        /// not change.
        /// </summary>
        private static void SyncAllLegStatuses(SqliteConnection connection, SqliteTransaction tx)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
UPDATE fiscal_sale_legs SET status=(SELECT CASE status WHEN 'Preparing' THEN 'Pending' ELSE status END FROM prro_fiscal_jobs j WHERE j.sale_leg_id=fiscal_sale_legs.id),updated_at=@now
WHERE id IN (SELECT sale_leg_id FROM prro_fiscal_jobs WHERE sale_leg_id IS NOT NULL);
UPDATE fiscal_return_legs SET status=(SELECT CASE status WHEN 'Preparing' THEN 'Pending' ELSE status END FROM prro_fiscal_jobs j WHERE j.return_leg_id=fiscal_return_legs.id),updated_at=@now
WHERE id IN (SELECT return_leg_id FROM prro_fiscal_jobs WHERE return_leg_id IS NOT NULL);";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Preparing exists only on jobs; legs show it as Pending. Every other status passes
        /// through unchanged, so legs can also hold Sending, Done, Error and NeedsReview.
        /// </summary>
        private static string JobToLegStatus(string status)
        {
            return string.Equals(status, "Preparing", StringComparison.Ordinal) ? "Pending" : status;
        }

        private static bool RemoteExecutionEnabled(PrroProtocolContractSnapshot contract)
        {
            return contract != null && contract.RemoteSaleReturnExecutionWired && !contract.ProductionExecutionEnabled;
        }

        /// <summary>
        /// Reads the shared 22-column list by position. Text columns are COALESCEd in SQL, so only
        /// the leg ids and the three optional timestamps need NULL checks. attempt_count is
        /// converted with Convert.ToInt32, so whatever numeric type the provider returns is
        /// accepted.
        /// </summary>
        private static PrroFiscalJobRecord ReadJob(SqliteDataReader reader)
        {
            return new PrroFiscalJobRecord
            {
                Id = reader.GetInt64(0), OperationType = reader.GetString(1), FiscalProfileId = reader.GetInt64(2),
                LegalEntityId = reader.GetInt64(3), ProviderType = reader.GetString(4), ProviderConfigKey = reader.GetString(5), FiscalNumber = reader.GetString(6),
                SaleLegId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7), ReturnLegId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                IdempotencyKey = reader.GetString(9), Status = reader.GetString(10), AttemptCount = Convert.ToInt32(reader.GetValue(11), System.Globalization.CultureInfo.InvariantCulture),
                ExternalRequestId = reader.GetString(12), FiscalCode = reader.GetString(13), FiscalReceiptNumber = reader.GetString(14),
                LastError = reader.GetString(15), LastTransitionNote = reader.GetString(16), CreatedAt = ParseDate(reader.GetString(17)), UpdatedAt = ParseDate(reader.GetString(18)),
                PreparingAt = reader.IsDBNull(19) ? (DateTime?)null : ParseDate(reader.GetString(19)),
                SendStartedAt = reader.IsDBNull(20) ? (DateTime?)null : ParseDate(reader.GetString(20)),
                CompletedAt = reader.IsDBNull(21) ? (DateTime?)null : ParseDate(reader.GetString(21))
            };
        }

        /// <summary>
        /// RoundtripKind keeps the UTC kind of values written with "o". Text that cannot be parsed
        /// yields DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out result) ? result : DateTime.MinValue;
        }

        /// <summary>
        /// NULL and DBNull become 0. Other values are formatted and parsed with the invariant
        /// culture, for example a stored 12.5 becomes 12.5m; if that parse fails, Convert.ToDecimal
        /// is tried instead.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result)
                ? result : Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to two places with midpoints away from zero, so 10.005 becomes 10.01 and -10.005
        /// becomes -10.01.
        /// </summary>
        private static decimal Money(decimal value) { return decimal.Round(value, 2, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Holds one selected leg with its resolved profile and provider values between the select
        /// and the insert loop in both enqueue methods.
        /// </summary>
        private sealed class QueueSourceRow
        {
            public long LegId;
            public long FiscalProfileId;
            public long LegalEntityId;
            public string ProviderType;
            public string ProviderConfigKey;
            public string FiscalNumber;
        }
    }
}
