/*
 * Runs one fiscal job at a time through the provider and records the outcome on the job.
 * ProcessNextAsync picks the next pending job, claims it and builds the request, and it calls the
 * provider only after marking the job Sending; ApplySendResult maps the answer onto a job status.
 * A failure before Sending is a preparation error, while a failure after it leaves the job in
 * NeedsReview, because the provider may already hold the document. ReconcileNeedsReviewAsync later
 * asks the provider what became of such a job.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Native NorvaFen service worker: claim -> Frozen request -> Provider.
    /// Each processed job performs at most one provider handoff.
    /// </summary>
    public sealed class PrroFiscalExecutionService
    {
        private readonly PrroFiscalJobRepository _jobs;
        private readonly INorvaFenPrroProvider _provider;

        public PrroFiscalExecutionService(INorvaFenPrroProvider provider)
            : this(new PrroFiscalJobRepository(), provider)
        {
        }

        /// <summary>
        /// Rejects any provider whose type is not exactly "NorvaFenPRRO", so a wrong provider fails
        /// at construction rather than during sending.
        /// </summary>
        internal PrroFiscalExecutionService(PrroFiscalJobRepository jobs, INorvaFenPrroProvider provider)
        {
            _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            if (!string.Equals(_provider.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal))
                throw new InvalidOperationException("PrroFiscalExecutionService приймає тільки native NorvaFenPRRO provider.");
        }

        /// <summary>
        /// Returns false when no job is pending or another worker wins the claim, and true whenever
        /// this call dealt with a job, even if it only recorded an error.
        /// </summary>
        public async Task<bool> ProcessNextAsync(CancellationToken cancellationToken)
        {
            var pending = _jobs.GetNextPending();
            if (pending == null)
                return false;

            // Claim before reading/building Frozen request. This prevents duplicate workers
            // from deriving provider external_request_id for the same logical document.
            if (!_jobs.TryAcquireForPreparation(pending.Id))
                return false;

            var job = _jobs.GetJob(pending.Id);
            PrroProviderRequest request;
            try
            {
                // If building the request throws, the job gets a preparation error and true is
                // returned, since nothing was sent.
                request = _jobs.BuildRequest(job);
            }
            catch (Exception ex)
            {
                _jobs.MarkPreparationErrorSafe(job.Id, SafeError(ex));
                return true;
            }

            if (!_provider.IsConfigured(request))
            {
                _jobs.MarkPreparationErrorSafe(job.Id, "NorvaFen ПРРО provider не налаштований. Мережевий запит не виконувався.");
                return true;
            }

            // Sending is stored before the network call so a failure from here on cannot look like
            // a job that was never sent; PrroFiscalChainPolicy treats this status as NeedsReview.
            _jobs.MarkSending(job.Id, null);
            try
            {
                var result = await _provider.SendAsync(request, cancellationToken).ConfigureAwait(false);
                ApplySendResult(job.Id, result);
            }
            catch (OperationCanceledException)
            {
                _jobs.MarkNeedsReview(job.Id, "Операцію перервано після початку transport handoff. Потрібна звірка перед повтором.");
                throw;
            }
            catch (Exception ex)
            {
                _jobs.MarkNeedsReview(job.Id, "Помилка після початку transport handoff: " + SafeError(ex));
            }
            return true;
        }

        public async Task ReconcileNeedsReviewAsync(long jobId, CancellationToken cancellationToken)
        {
            var job = _jobs.GetJob(jobId);
            if (job == null)
                throw new InvalidOperationException("PRRO job не знайдено.");
            if (!string.Equals(job.Status, "NeedsReview", StringComparison.Ordinal))
                throw new InvalidOperationException("Звірка дозволена лише для NeedsReview.");

            var request = _jobs.BuildRequest(job);
            if (!_provider.IsConfigured(request))
            {
                _jobs.ReconcileStillUnknown(job.Id, "NorvaFen ПРРО provider не налаштований; звірку не виконано.");
                return;
            }

            PrroProviderReconcileResult result;
            try
            {
                result = await _provider.ReconcileAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _jobs.ReconcileStillUnknown(job.Id, "Помилка звірки: " + SafeError(ex));
                return;
            }

            if (result == null)
            {
                _jobs.ReconcileStillUnknown(job.Id, "Provider повернув порожній результат звірки.");
                return;
            }

            // Only the exact kinds "FoundSuccess" and "ConfirmedAbsent" resolve the job; any other
            // kind, null included, keeps it unresolved with the provider's error text.
            switch (result.ResultKind)
            {
                case "FoundSuccess":
                    _jobs.ReconcileFoundSuccess(
                        job.Id,
                        result.ExternalRequestId,
                        result.FiscalCode,
                        result.FiscalReceiptNumber);
                    break;
                case "ConfirmedAbsent":
                    _jobs.ReconcileConfirmedAbsent(job.Id,
                        "Provider підтвердив відсутність фіскальної операції; повтор дозволений.");
                    break;
                default:
                    _jobs.ReconcileStillUnknown(job.Id, result.Error);
                    break;
            }
        }

        private void ApplySendResult(long jobId, PrroProviderSendResult result)
        {
            if (result == null)
            {
                _jobs.MarkNeedsReview(jobId, "Provider повернув порожній результат після transport handoff.");
                return;
            }

            // Only Success, ConfirmedNotAccepted and PermanentError settle the job; Uncertain,
            // NotConfigured and unknown kinds go to NeedsReview, with a default message when Error
            // is null.
            switch (result.ResultKind)
            {
                case "Success":
                    _jobs.MarkDone(jobId, result.ExternalRequestId, result.FiscalCode, result.FiscalReceiptNumber);
                    break;
                case "ConfirmedNotAccepted":
                    _jobs.MarkConfirmedNotAcceptedForRetry(jobId, result.Error);
                    break;
                case "PermanentError":
                    _jobs.MarkPermanentError(jobId, result.Error);
                    break;
                case "Uncertain":
                case "NotConfigured":
                default:
                    _jobs.MarkNeedsReview(jobId,
                        result.Error ?? "Provider не підтвердив результат фіскальної операції.");
                    break;
            }
        }

        /// <summary>
        /// Uses the exception message, or the type name when the message is null, cut to its first
        /// 1000 characters.
        /// </summary>
        private static string SafeError(Exception ex)
        {
            if (ex == null) return "невідома помилка";
            string value = ex.Message ?? ex.GetType().Name;
            return value.Length <= 1000 ? value : value.Substring(0, 1000);
        }
    }
}
