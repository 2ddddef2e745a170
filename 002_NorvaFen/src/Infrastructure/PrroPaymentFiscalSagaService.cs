/*
 * Drives a payment-and-fiscal saga for a sale or a return, keeping card acquiring jobs and fiscal
 * jobs in a fixed order. PrepareSale and PrepareReturn create or reuse one saga per source
 * document, link its acquiring jobs and call Advance. Advance reads a snapshot, asks
 * PrroPaymentFiscalSagaPolicy for a decision, performs the side effect the decision requests and
 * records the resulting status. Sales settle acquiring before fiscal jobs, and returns hold refund
 * jobs behind a gate until the fiscal return is done. Recover re-runs Advance over open sagas, and
 * PrepareSaleCompensation links reversal jobs on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroPaymentFiscalSagaService
    {
        /// <summary>
        /// Each service instance builds its own repositories and services; none are passed in.
        /// </summary>
        private readonly PrroPaymentFiscalSagaRepository _sagas = new PrroPaymentFiscalSagaRepository();
        private readonly PrroAcquiringOrchestrationService _acquiring = new PrroAcquiringOrchestrationService();
        private readonly PrroFiscalJobRepository _fiscalJobs = new PrroFiscalJobRepository();
        private readonly FiscalRoutingRepository _fiscalRouting = new FiscalRoutingRepository();
        private readonly FiscalReturnRoutingRepository _returnRouting = new FiscalReturnRoutingRepository();

        public List<PrroPaymentFiscalSagaRecord> GetSagas(long storeId, int limit = 250) { return _sagas.GetSagas(storeId, limit); }
        public PrroPaymentFiscalSagaSnapshot GetSnapshot(long sagaId) { return _sagas.GetSnapshot(sagaId); }

        public PrroPaymentFiscalSagaSnapshot PrepareSale(long storeId, long saleId)
        {
            // There is one saga per sale: a repeated call only advances the existing saga, after
            // checking that it belongs to the same store.
            var existing = _sagas.GetBySource("Sale", saleId);
            if (existing != null)
            {
                if (existing.StoreId != storeId) throw new InvalidOperationException("Saga продажу належить іншому магазину.");
                return Advance(existing.Id);
            }

            var acquiring = _acquiring.PrepareSale(storeId, saleId);
            bool needsAcquiring = acquiring.Jobs.Count > 0;
            // When the sale has no card part, the fiscal plan is validated and stored here, and an
            // invalid plan throws before any saga is created.
            if (!needsAcquiring)
            {
                var plan = new FiscalRoutingService().BuildSalePlan(saleId);
                if (!plan.IsValid) throw new InvalidOperationException("Фіскальний план продажу невалідний: " + string.Join(" ", plan.Errors));
                _fiscalRouting.SavePlannedSale(plan);
            }
            // The initial status follows the need for acquiring: AwaitAcquiring when card jobs
            // exist, otherwise AwaitFiscal.
            var saga = _sagas.CreateOrGet(storeId, "Sale", saleId, needsAcquiring,
                needsAcquiring ? "AwaitAcquiring" : "AwaitFiscal");
            _sagas.LinkAcquiring(saga.Id, acquiring.Jobs, "SalePayment");
            return Advance(saga.Id);
        }

        public PrroPaymentFiscalSagaSnapshot PrepareReturn(long storeId, long returnId)
        {
            var existing = _sagas.GetBySource("Return", returnId);
            if (existing != null)
            {
                if (existing.StoreId != storeId) throw new InvalidOperationException("Saga повернення належить іншому магазину.");
                return Advance(existing.Id);
            }

            // Refund jobs are prepared behind an AwaitFiscal gate, so no refund runs before the
            // fiscal return is confirmed.
            var refund = _acquiring.PrepareRefund(storeId, returnId, "AwaitFiscal");
            bool needsRefund = refund.Jobs.Count > 0;
            if (!needsRefund)
            {
                var plan = new FiscalReturnRoutingService().BuildReturnPlan(returnId);
                if (!plan.IsValid) throw new InvalidOperationException("Фіскальний план повернення невалідний: " + string.Join(" ", plan.Errors));
                _returnRouting.SavePlan(plan);
            }
            var saga = _sagas.CreateOrGet(storeId, "Return", returnId, needsRefund, "AwaitFiscal");
            _sagas.LinkAcquiring(saga.Id, refund.Jobs, "RefundPayment");
            // Applies the AwaitFiscal gate to the RefundPayment role; Advance lifts it to Ready
            // once the policy allows.
            if (needsRefund) _sagas.SetAcquiringGateForRole(saga.Id, "RefundPayment", "AwaitFiscal");
            // Unlike sales, returns enqueue fiscal jobs at once, because the fiscal step comes
            // before the money step.
            EnsureFiscalJobs(saga);
            return Advance(saga.Id);
        }

        public PrroPaymentFiscalSagaSnapshot Advance(long sagaId)
        {
            var snapshot = _sagas.GetSnapshot(sagaId);
            PrroPaymentFiscalSagaDecision decision;
            if (string.Equals(snapshot.Saga.OperationType, "Sale", StringComparison.Ordinal))
            {
                decision = PrroPaymentFiscalSagaPolicy.EvaluateSale(snapshot);
                // After each side effect, a fresh snapshot and a new policy call follow, so the
                // stored status reflects the jobs just created or the gate just opened.
                if (decision.EnqueueFiscal)
                {
                    EnsureFiscalJobs(snapshot.Saga);
                    snapshot = _sagas.GetSnapshot(sagaId);
                    decision = PrroPaymentFiscalSagaPolicy.EvaluateSale(snapshot);
                }
            }
            else
            {
                decision = PrroPaymentFiscalSagaPolicy.EvaluateReturn(snapshot);
                if (decision.EnqueueFiscal)
                {
                    EnsureFiscalJobs(snapshot.Saga);
                    snapshot = _sagas.GetSnapshot(sagaId);
                    decision = PrroPaymentFiscalSagaPolicy.EvaluateReturn(snapshot);
                }
                // Opening the gate to Ready releases the refund jobs; this repeats on every
                // Advance while the decision keeps ReleaseRefundGate true.
                if (decision.ReleaseRefundGate)
                {
                    _sagas.SetAcquiringGateForRole(sagaId, "RefundPayment", "Ready");
                    snapshot = _sagas.GetSnapshot(sagaId);
                    decision = PrroPaymentFiscalSagaPolicy.EvaluateReturn(snapshot);
                }
            }
            snapshot = _sagas.GetSnapshot(sagaId);
            // While any fiscal job is not done, payload preparation runs on every Advance. If
            // preparation needs attention, FiscalAttention is stored and the policy decision is
            // discarded.
            if (!snapshot.Fiscal.AllDone)
            {
                var prep = new PrroFiscalPostCommitPreparationService().PrepareSaga(sagaId);
                if (prep.RequiresAttention)
                {
                    _sagas.Transition(sagaId, "FiscalAttention", "Fiscal payload preparation заблокована до ручного виправлення: " + prep.Message, prep.Run == null ? null : prep.Run.LastError);
                    return _sagas.GetSnapshot(sagaId);
                }
            }
            _sagas.Transition(sagaId, decision.Status, decision.Note, null);
            return _sagas.GetSnapshot(sagaId);
        }

        public PrroPaymentFiscalSagaSnapshot PrepareSaleCompensation(long sagaId)
        {
            var snapshot = _sagas.GetSnapshot(sagaId);
            // Throws unless CanPrepareSaleCompensation holds, so no reversal is prepared once a
            // fiscal job is Done, Sending, NeedsReview or Preparing.
            if (!PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(snapshot))
                throw new InvalidOperationException("Компенсаційний reversal зараз небезпечний. Спочатку виключіть Done/Sending/NeedsReview fiscal result і підтвердьте, що фіскального ефекту немає.");
            var original = GetLinkedAcquiring(snapshot, "SalePayment");
            var recovery = new List<PrroAcquiringJobRecord>();
            // Prepares one full reversal per original SalePayment job; links whose job can no
            // longer be loaded are skipped by GetLinkedAcquiring.
            foreach (var job in original) recovery.Add(_acquiring.PrepareFullReversal(job.Id));
            _sagas.LinkAcquiring(sagaId, recovery, "Compensation");
            // Only prepares and links the reversals and sets CompensationPending; no provider call
            // is made here.
            _sagas.Transition(sagaId, "CompensationPending", "Оператор явно підготував reversal після підтвердження відсутності безпечного фіскального завершення. Provider calls ще не виконувались.", null);
            return _sagas.GetSnapshot(sagaId);
        }

        public PrroPaymentFiscalSagaRecoveryResult Recover()
        {
            var fiscalRecovery = new PrroStartupRecoveryService().Recover(TimeSpan.Zero);
            var result = new PrroPaymentFiscalSagaRecoveryResult
            {
                FiscalPreparingReturnedToPending = fiscalRecovery.PreparingReturnedToPending,
                FiscalSendingMovedToNeedsReview = fiscalRecovery.SendingMovedToNeedsReview
            };
            // Interrupted sagas are counted first, and then every open saga is advanced one by
            // one.
            result.MovedToNeedsReview += _sagas.RecoverInterruptedSagas();
            foreach (var saga in _sagas.GetOpenSagas())
            {
                // Each saga is advanced inside its own try, so one failure does not stop the rest.
                // A failed saga is forced to NeedsReview and counted both as Failed and as moved.
                try
                {
                    string before = saga.Status;
                    var snapshot = Advance(saga.Id);
                    result.Refreshed++;
                    // Counts only sagas that entered NeedsReview during this run, not those that
                    // were already there.
                    if (!string.Equals(before, "NeedsReview", StringComparison.Ordinal) && string.Equals(snapshot.Saga.Status, "NeedsReview", StringComparison.Ordinal)) result.MovedToNeedsReview++;
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    _sagas.Transition(saga.Id, "NeedsReview", "Startup saga recovery не зміг безпечно продовжити стан: " + Safe(ex), null);
                    result.MovedToNeedsReview++;
                }
            }
            return result;
        }

        /// <summary>
        /// Falls back to the type name when Message is null and to "unknown" for a null exception,
        /// then caps the text at 500 characters for the saga note.
        /// </summary>
        private static string Safe(Exception ex)
        {
            string raw = ex == null ? null : ex.Message;
            if (raw == null) raw = ex == null ? "unknown" : ex.GetType().Name;
            return raw.Length > 500 ? raw.Substring(0, 500) : raw;
        }

        /// <summary>
        /// Enqueues fiscal jobs for the source document and links them under SaleFiscal or
        /// ReturnFiscal; any operation type other than Sale is treated as a return.
        /// </summary>
        private void EnsureFiscalJobs(PrroPaymentFiscalSagaRecord saga)
        {
            if (string.Equals(saga.OperationType, "Sale", StringComparison.Ordinal))
            {
                _fiscalJobs.EnqueueSaleJobs(saga.SourceDocumentId);
                _sagas.LinkFiscalJobsForSource(saga.Id, saga.OperationType, saga.SourceDocumentId, "SaleFiscal");
            }
            else
            {
                _fiscalJobs.EnqueueReturnJobs(saga.SourceDocumentId);
                _sagas.LinkFiscalJobsForSource(saga.Id, saga.OperationType, saga.SourceDocumentId, "ReturnFiscal");
            }
        }

        /// <summary>
        /// Picks the snapshot's acquiring links with the given role and loads each job; a link
        /// whose job is not found is left out, so the list can be shorter than the links.
        /// </summary>
        private List<PrroAcquiringJobRecord> GetLinkedAcquiring(PrroPaymentFiscalSagaSnapshot snapshot, string role)
        {
            var result = new List<PrroAcquiringJobRecord>();
            foreach (var link in snapshot.Links.Where(x => x.JobKind == "Acquiring" && x.Role == role))
            {
                var job = _acquiring.GetJob(link.JobId);
                if (job != null) result.Add(job);
            }
            return result;
        }
    }
}
