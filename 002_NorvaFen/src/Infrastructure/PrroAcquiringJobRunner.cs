/*
 * Card acquiring jobs move from a frozen plan to a recorded provider outcome here. The
 * orchestration service turns a sale's or return's fiscal plan into stored job records, each with
 * a fixed idempotency key and a SHA-256 fingerprint of its request fields. The execution service
 * later takes one pending job, rebuilds its request from the repository, hands it to a provider
 * looked up by key, and records the outcome through the repository. The static policy class
 * supplies the keys, the fingerprint and the status rules. Once BeginSend has succeeded, every
 * exception leads to NeedsReview, and ReconcileNeedsReviewAsync settles such jobs by asking the
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Holds no state; every status test is an exact, case-sensitive comparison, so null or
    /// "pending" in lower case matches nothing.
    /// </summary>
    public static class PrroAcquiringExecutionPolicy
    {
        public static string SaleIdempotencyKey(long saleLegId)
        {
            // A zero or negative id throws, so no key is ever built around an id of 0 or below.
            if (saleLegId <= 0) throw new ArgumentOutOfRangeException("saleLegId");
            // Example: leg 42 gives "norvafen:acq:sale:leg:42:card:v1". Invariant culture keeps
            // digits stable across locales.
            return "norvafen:acq:sale:leg:" + saleLegId.ToString(CultureInfo.InvariantCulture) + ":card:v1";
        }

        /// <summary>
        /// The key depends only on the return leg id, so preparing a refund for the same return leg
        /// again yields the same key.
        /// </summary>
        public static string RefundIdempotencyKey(long returnLegId)
        {
            if (returnLegId <= 0) throw new ArgumentOutOfRangeException("returnLegId");
            return "norvafen:acq:refund:return-leg:" + returnLegId.ToString(CultureInfo.InvariantCulture) + ":card:v1";
        }

        /// <summary>
        /// The key depends only on the source job id, so a source job has exactly one possible
        /// reversal key; PrepareFullReversal looks it up to find an existing reversal.
        /// </summary>
        public static string ReversalIdempotencyKey(long sourceJobId)
        {
            if (sourceJobId <= 0) throw new ArgumentOutOfRangeException("sourceJobId");
            return "norvafen:acq:reversal:source-job:" + sourceJobId.ToString(CultureInfo.InvariantCulture) + ":v1";
        }

        /// <summary>
        /// True only for "Pending" and "Preparing"; "Sending" is deliberately absent.
        /// </summary>
        public static bool IsAutomaticRetrySafe(string status)
        {
            return string.Equals(status, "Pending", StringComparison.Ordinal)
                || string.Equals(status, "Preparing", StringComparison.Ordinal);
        }

        /// <summary>
        /// "Sending" is the one status here that neither automatic retry nor
        /// cancel-without-provider-call accepts.
        /// </summary>
        public static bool RequiresManualReconciliationAfterCrash(string status)
        {
            return string.Equals(status, "Sending", StringComparison.Ordinal);
        }

        /// <summary>
        /// Declined is set from a ConfirmedNotAccepted result, and Error either before BeginSend or
        /// from a PermanentError result; NeedsReview, Sending and Done are excluded.
        /// </summary>
        public static bool CanManualRetry(string status)
        {
            return string.Equals(status, "Declined", StringComparison.Ordinal)
                || string.Equals(status, "Error", StringComparison.Ordinal);
        }

        /// <summary>
        /// This set is exactly the union of the automatic-retry set and the manual-retry set.
        /// </summary>
        public static bool CanCancelWithoutProviderCall(string status)
        {
            return string.Equals(status, "Pending", StringComparison.Ordinal)
                || string.Equals(status, "Preparing", StringComparison.Ordinal)
                || string.Equals(status, "Declined", StringComparison.Ordinal)
                || string.Equals(status, "Error", StringComparison.Ordinal);
        }

        /// <summary>
        /// Each part is written as length, colon, value, bar, and the whole text is hashed into 64
        /// lowercase hex characters. The length prefix keeps neighbouring fields from blurring
        /// together: "ab" then "c" gives "2:ab|1:c|", while "a" then "bc" gives "1:a|2:bc|". The
        /// leading tag and the field order are part of the hash, so adding or reordering parts
        /// changes every fingerprint.
        /// </summary>
        public static string BuildFingerprint(PrroAcquiringProviderRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            var builder = new StringBuilder();
            AppendPart(builder, "norvafen-acq-v1");
            AppendPart(builder, request.OperationType);
            AppendPart(builder, request.IdempotencyKey);
            // Ids are written in invariant culture so the same job hashes the same way on any
            // machine locale.
            AppendPart(builder, request.StoreId.ToString(CultureInfo.InvariantCulture));
            AppendPart(builder, request.FiscalProfileId.ToString(CultureInfo.InvariantCulture));
            AppendPart(builder, request.LegalEntityId.ToString(CultureInfo.InvariantCulture));
            AppendPart(builder, request.MerchantProfileId.ToString(CultureInfo.InvariantCulture));
            AppendPart(builder, request.ProviderKey);
            AppendPart(builder, request.MerchantLabel);
            AppendPart(builder, request.TerminalLabel);
            // Fixed two-decimal invariant text, so 12.5m and 12.50m both become "12.50" and hash
            // identically.
            AppendPart(builder, request.Amount.ToString("0.00", CultureInfo.InvariantCulture));
            AppendPart(builder, request.Currency);
            AppendPart(builder, request.PaymentType);
            AppendPart(builder, request.SourceProviderOperationId);
            AppendPart(builder, request.SourceApprovalCode);
            AppendPart(builder, request.SourceReceiptReference);

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
                var output = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes) output.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return output.ToString();
            }
        }

        /// <summary>
        /// Null and empty both become "0:|", so the fingerprint does not distinguish a missing
        /// value from an empty one.
        /// </summary>
        private static void AppendPart(StringBuilder builder, string value)
        {
            var normalized = value ?? string.Empty;
            builder.Append(normalized.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append(':');
            builder.Append(normalized);
            builder.Append('|');
        }
    }

    /// <summary>
    /// Forward-looking acquiring execution service. It intentionally does not
    /// read legacy Sales.Card / SalePayments.Card and does not perform any
    /// fiscal transport. A provider result can become Done only through an
    /// explicit Success result from a configured provider adapter.
    /// </summary>
    public sealed class PrroAcquiringExecutionService
    {
        private readonly PrroAcquiringJobRepository _jobs;
        private readonly IPrroAcquiringProviderRegistry _providers;

        /// <summary>
        /// Builds its own repository; only the provider registry comes from the caller.
        /// </summary>
        public PrroAcquiringExecutionService(IPrroAcquiringProviderRegistry providers)
            : this(new PrroAcquiringJobRepository(), providers)
        {
        }

        /// <summary>
        /// A null repository throws, but a null registry is replaced by
        /// UnconfiguredPrroAcquiringProviderRegistry, so the service can exist before any provider
        /// is set up.
        /// </summary>
        internal PrroAcquiringExecutionService(PrroAcquiringJobRepository jobs, IPrroAcquiringProviderRegistry providers)
        {
            _jobs = jobs ?? throw new ArgumentNullException("jobs");
            _providers = providers ?? new UnconfiguredPrroAcquiringProviderRegistry();
        }

        /// <summary>
        /// Returns false only when GetNextPending finds nothing or TryAcquireForPreparation refuses
        /// the job; true means one job was taken and given some outcome. Failures before BeginSend
        /// mark Error with no attempt id, and failures after it mark NeedsReview against the
        /// attempt.
        /// </summary>
        public async Task<bool> ProcessNextAsync(long? storeId, CancellationToken cancellationToken)
        {
            var pending = _jobs.GetNextPending(storeId);
            if (pending == null) return false;
            if (!_jobs.TryAcquireForPreparation(pending.Id)) return false;
            // Reloads the job by id after the acquire succeeded; the rest of the method works from
            // this record, not from the pending one.
            var job = _jobs.GetJob(pending.Id);

            PrroAcquiringProviderRequest frozen;
            // A request that cannot be rebuilt marks Error with no attempt and returns true; the
            // provider is never contacted.
            try { frozen = _jobs.BuildRequest(job); }
            catch (Exception ex) { _jobs.MarkError(job.Id, null, "Preparation failed before transport handoff: " + SafeError(ex)); return true; }
            // A key the registry cannot resolve falls back to UnconfiguredPrroAcquiringProvider,
            // so provider is never null below.
            var provider = _providers.Resolve(frozen.ProviderKey) ?? new UnconfiguredPrroAcquiringProvider();
            if (!provider.IsConfigured(frozen))
            {
                // Error rather than NeedsReview, because BeginSend has not run yet and no attempt
                // exists.
                _jobs.MarkError(job.Id, null, "Acquiring provider не налаштований для key \"" + (frozen.ProviderKey ?? "—") + "\". Transport handoff не починався.");
                return true;
            }

            long attemptId;
            // BeginSend stores the frozen fingerprint and returns the attempt id that every later
            // status change for this send refers to.
            try { attemptId = _jobs.BeginSend(job.Id, frozen.RequestFingerprint); }
            catch (Exception ex) { _jobs.MarkError(job.Id, null, "Не вдалося атомарно почати acquiring send: " + SafeError(ex)); return true; }

            try
            {
                var result = await provider.SendAsync(frozen, cancellationToken).ConfigureAwait(false);
                // ApplyResult sits inside the try, so an exception while recording the result also
                // leads to NeedsReview.
                ApplyResult(job.Id, attemptId, result);
            }
            catch (OperationCanceledException)
            {
                // The job is parked in NeedsReview and the cancellation is rethrown, so the caller
                // still sees the cancellation.
                _jobs.MarkNeedsReview(job.Id, attemptId, "Операцію перервано після початку acquiring transport handoff. Потрібна звірка перед повтором.");
                throw;
            }
            catch (Exception ex)
            {
                // Swallowed after marking; the method still returns true so the caller can move on
                // to the next job.
                _jobs.MarkNeedsReview(job.Id, attemptId, "Помилка після початку acquiring transport handoff: " + SafeError(ex));
            }
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException for a missing job or any status other than NeedsReview.
        /// Each path that does not get a definite answer from the provider calls
        /// ReconcileStillUnknown with a reason instead of throwing.
        /// </summary>
        public async Task ReconcileNeedsReviewAsync(long jobId, CancellationToken cancellationToken = default(CancellationToken))
        {
            var job = _jobs.GetJob(jobId);
            if (job == null) throw new InvalidOperationException("Acquiring job не знайдено.");
            if (!string.Equals(job.Status, "NeedsReview", StringComparison.Ordinal))
                throw new InvalidOperationException("Звірка дозволена лише для NeedsReview acquiring job.");

            PrroAcquiringProviderRequest frozen;
            try { frozen = _jobs.BuildRequest(job); }
            catch (Exception ex) { _jobs.ReconcileStillUnknown(job.Id, "Не вдалося відновити frozen request для звірки: " + SafeError(ex)); return; }
            var provider = _providers.Resolve(frozen.ProviderKey) ?? new UnconfiguredPrroAcquiringProvider();
            if (!provider.IsConfigured(frozen))
            {
                _jobs.ReconcileStillUnknown(job.Id, "Provider не налаштований; acquiring reconcile не виконано.");
                return;
            }

            PrroAcquiringProviderReconcileResult result;
            // The filter lets OperationCanceledException pass through without recording anything;
            // any other exception is recorded as still unknown.
            try { result = await provider.ReconcileAsync(frozen, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { _jobs.ReconcileStillUnknown(job.Id, "Помилка acquiring reconcile: " + SafeError(ex)); return; }
            if (result == null) { _jobs.ReconcileStillUnknown(job.Id, "Provider повернув порожній acquiring reconcile result."); return; }

            // Exact string match; a null or unrecognised kind falls to default and is treated as
            // still unknown.
            switch (result.ResultKind)
            {
                case "FoundSuccess":
                    _jobs.ReconcileFoundSuccess(job.Id, result);
                    break;
                case "ConfirmedAbsent":
                    _jobs.ReconcileConfirmedAbsent(job.Id, result.Error ?? "Provider підтвердив відсутність фінансової операції; ручний повтор дозволено.");
                    break;
                case "PermanentError":
                    // A permanent error is recorded the same way as a confirmed absence; only the
                    // fallback message differs.
                    _jobs.ReconcileConfirmedAbsent(job.Id, result.Error ?? "Provider підтвердив неуспішний результат без фінансового ефекту.");
                    break;
                default:
                    _jobs.ReconcileStillUnknown(job.Id, result.Error ?? "Provider не підтвердив результат acquiring operation.");
                    break;
            }
        }

        /// <summary>
        /// Maps a provider result to a final or review status for one attempt. A null result goes
        /// to NeedsReview because transport had already begun.
        /// </summary>
        private void ApplyResult(long jobId, long attemptId, PrroAcquiringProviderSendResult result)
        {
            if (result == null)
            {
                _jobs.MarkNeedsReview(jobId, attemptId, "Provider повернув порожній результат після acquiring transport handoff.");
                return;
            }
            switch (result.ResultKind)
            {
                case "Success":
                    _jobs.MarkDone(jobId, attemptId, result);
                    break;
                case "ConfirmedNotAccepted":
                    _jobs.MarkDeclined(jobId, attemptId, result);
                    break;
                case "PermanentError":
                    // The provider status is passed along only in this branch.
                    _jobs.MarkError(jobId, attemptId, result.Error ?? "Provider confirmed permanent error.", result.ProviderStatus);
                    break;
                // These two labels are listed for clarity but share the default branch with any
                // unknown kind, including null.
                case "Uncertain":
                case "NotConfigured":
                default:
                    _jobs.MarkNeedsReview(jobId, attemptId, result.Error ?? "Provider не підтвердив фінальний результат acquiring operation.");
                    break;
            }
        }

        /// <summary>
        /// Uses the message, or the exception type name if the message is null, or "unknown" for a
        /// null exception, and keeps at most 1000 characters: a 1500-character message keeps its
        /// first 1000.
        /// </summary>
        private static string SafeError(Exception ex)
        {
            var text = ex == null ? null : ex.Message;
            if (text == null) text = ex == null ? "unknown" : ex.GetType().Name;
            return text.Length > 1000 ? text.Substring(0, 1000) : text;
        }
    }

    /// <summary>
    /// Durable pre-fiscal orchestration. It freezes route/fiscal/merchant
    /// ownership into PrroAcquiringJobs before any transport adapter can be run.
    /// No transport call and no demo approval occurs in this service.
    /// </summary>
    public sealed class PrroAcquiringOrchestrationService
    {
        /// <summary>
        /// Each orchestration instance creates its own repositories and routing services.
        /// </summary>
        private readonly PrroAcquiringJobRepository _jobs = new PrroAcquiringJobRepository();
        private readonly PrroAcquiringRoutingService _routing = new PrroAcquiringRoutingService();
        private readonly FiscalRoutingRepository _fiscalRouting = new FiscalRoutingRepository();
        private readonly FiscalReturnRoutingRepository _fiscalReturns = new FiscalReturnRoutingRepository();

        public PrroAcquiringQueueSummary GetQueueSummary(long storeId) => _jobs.GetQueueSummary(storeId);
        public List<PrroAcquiringJobRecord> GetJobs(long storeId, int limit = 250) => _jobs.GetJobs(storeId, limit);
        public PrroAcquiringJobRecord GetJob(long jobId) => _jobs.GetJob(jobId);

        /// <summary>
        /// Repeat calls for one sale are idempotent: any existing jobs are returned unchanged,
        /// provided all belong to the given store. Otherwise the fiscal plan is built, checked
        /// against the store and run through route preflight; nothing is written until card
        /// allocations are known to exist.
        /// </summary>
        public PrroAcquiringPreparationResult PrepareSale(long storeId, long saleId)
        {
            if (storeId <= 0 || saleId <= 0) throw new ArgumentOutOfRangeException();
            var existing = _jobs.GetSaleJobs(saleId);
            if (existing.Count > 0)
            {
                if (existing.Any(x => x.StoreId != storeId)) throw new InvalidOperationException("Acquiring jobs продажу належать іншому магазину.");
                return new PrroAcquiringPreparationResult
                {
                    StoreId = storeId,
                    SaleId = saleId,
                    Jobs = existing,
                    Warnings = new List<string> { "Acquiring plan already frozen. Поточні merchant-routes не перебудовують існуючі jobs." }
                };
            }

            // The store check runs on the freshly built plan, before any write.
            var fiscalPlan = new FiscalRoutingService().BuildSalePlan(saleId);
            if (fiscalPlan.StoreId != storeId) throw new InvalidOperationException("Продаж належить іншому магазину.");
            var preview = PrroAcquiringRoutingService.EvaluatePlan(storeId, saleId, fiscalPlan.Legs, _routing.GetPaymentRoutes(storeId));
            if (!preview.IsReady) throw new InvalidOperationException("Acquiring preflight не пройдено: " + string.Join(" ", preview.Errors));
            // Keeps only allocations whose payment type needs a merchant and whose amount is above
            // zero.
            var cardAllocations = preview.Allocations.Where(x => PrroAcquiringRoutingService.RequiresMerchant(x.PaymentType) && x.Amount > 0m).ToList();
            var result = new PrroAcquiringPreparationResult { StoreId = storeId, SaleId = saleId };
            // Returns before SavePlannedSale, so a sale without a card part persists neither
            // fiscal legs nor jobs.
            if (cardAllocations.Count == 0)
            {
                result.Warnings.Add("Продаж не містить карткової частини. Fiscal legs/acquiring jobs не створювалися.");
                return result;
            }

            // Saved after the no-card return and before the loop, where GetSaleLegId reads the leg
            // id for the sale and fiscal profile.
            _fiscalRouting.SavePlannedSale(fiscalPlan);
            // Merchant profiles are read again after preflight; ToDictionary throws if two
            // profiles share an id.
            var merchants = _routing.GetMerchantProfiles(storeId).ToDictionary(x => x.Id, x => x);
            var drafts = new List<PrroAcquiringJobRecord>();
            foreach (var allocation in cardAllocations)
            {
                // These three checks repeat the preflight guarantees at freeze time: a merchant is
                // assigned, still exists and belongs to the allocation's legal entity.
                if (!allocation.MerchantProfileId.HasValue) throw new InvalidOperationException("Card allocation не має merchant profile після успішного preflight.");
                if (!merchants.TryGetValue(allocation.MerchantProfileId.Value, out var merchant)) throw new InvalidOperationException("Merchant profile зник після acquiring preflight.");
                if (merchant.LegalEntityId != allocation.LegalEntityId) throw new InvalidOperationException("Cross-entity acquiring route виявлено під час durable freeze.");
                var fiscalLegId = _jobs.GetSaleLegId(saleId, allocation.FiscalProfileId);
                var draft = new PrroAcquiringJobRecord
                {
                    StoreId = storeId,
                    OperationType = "Sale",
                    SaleId = saleId,
                    SaleLegId = fiscalLegId,
                    FiscalProfileId = allocation.FiscalProfileId,
                    FiscalProfileName = allocation.FiscalProfileName ?? string.Empty,
                    LegalEntityId = allocation.LegalEntityId,
                    LegalEntityName = allocation.LegalEntityName ?? string.Empty,
                    MerchantProfileId = merchant.Id,
                    MerchantProfileName = merchant.Name ?? string.Empty,
                    ProviderKey = merchant.ProviderKey,
                    MerchantLabel = merchant.MerchantLabel,
                    TerminalLabel = merchant.TerminalLabel,
                    PaymentType = "Card",
                    Amount = Money(allocation.Amount),
                    Currency = "UAH",
                    IdempotencyKey = PrroAcquiringExecutionPolicy.SaleIdempotencyKey(fiscalLegId)
                };
                // No source job for a sale, so the three source fields hash as empty parts.
                draft.RequestFingerprint = BuildDraftFingerprint(draft, null);
                drafts.Add(draft);
            }
            result.Jobs = _jobs.SavePreparedJobs(drafts);
            result.Warnings.AddRange(preview.Warnings);
            return result;
        }

        /// <summary>
        /// Uses "Ready" as the execution gate.
        /// </summary>
        public PrroAcquiringPreparationResult PrepareRefund(long storeId, long returnId)
        {
            return PrepareRefund(storeId, returnId, "Ready");
        }

        /// <summary>
        /// Repeat calls for one return return existing refund jobs unchanged. Otherwise each return
        /// leg with a card payout becomes a refund job tied to the Done sale job of its original
        /// leg, copying that job's merchant and routing instead of reading current routes.
        /// </summary>
        public PrroAcquiringPreparationResult PrepareRefund(long storeId, long returnId, string executionGate)
        {
            if (storeId <= 0 || returnId <= 0) throw new ArgumentOutOfRangeException();
            var existing = _jobs.GetRefundJobs(returnId);
            if (existing.Count > 0)
            {
                if (existing.Any(x => x.StoreId != storeId)) throw new InvalidOperationException("Acquiring refund jobs належать іншому магазину.");
                return new PrroAcquiringPreparationResult
                {
                    StoreId = storeId,
                    ReturnId = returnId,
                    Jobs = existing,
                    Warnings = new List<string> { "Refund acquiring plan already frozen. Поточні merchant-routes не використовуються." }
                };
            }

            var returnPlan = new FiscalReturnRoutingService().BuildReturnPlan(returnId);
            if (!returnPlan.IsValid) throw new InvalidOperationException("Фіскальний план повернення невалідний: " + string.Join(" ", returnPlan.Errors));
            // Payment types are normalised before the merchant test and null payments are skipped.
            // Example: card 30.00 and 20.00 plus cash 10.00 across the legs gives 50.00.
            var cardReturnTotal = Money(returnPlan.Legs.Sum(leg => leg.Payments
                .Where(x => x != null && PrroAcquiringRoutingService.RequiresMerchant(PrroAcquiringRoutingService.NormalizePaymentType(x.PaymentType)))
                .Sum(x => x.Amount)));
            var result = new PrroAcquiringPreparationResult { StoreId = storeId, ReturnId = returnId };
            // A zero or negative card total returns before SavePlan, so nothing is persisted.
            if (cardReturnTotal <= 0m)
            {
                result.Warnings.Add("Повернення не містить карткового payout. Fiscal return legs/acquiring refund jobs не створювалися.");
                return result;
            }

            _fiscalReturns.SavePlan(returnPlan);
            var drafts = new List<PrroAcquiringJobRecord>();
            foreach (var leg in returnPlan.Legs)
            {
                var amount = Money(leg.Payments
                    .Where(x => x != null && PrroAcquiringRoutingService.RequiresMerchant(PrroAcquiringRoutingService.NormalizePaymentType(x.PaymentType)))
                    .Sum(x => x.Amount));
                // Legs paid entirely without a card produce no job.
                if (amount <= 0m) continue;
                var source = _jobs.FindOriginalSaleJob(leg.OriginalSaleLegId);
                if (source == null) throw new InvalidOperationException("Для original fiscal leg #" + leg.OriginalSaleLegId + " немає durable acquiring sale job.");
                if (source.StoreId != storeId) throw new InvalidOperationException("Початкова acquiring operation належить іншому магазину.");
                // A refund is only planned against a sale job confirmed as Done.
                if (!string.Equals(source.Status, "Done", StringComparison.Ordinal))
                    throw new InvalidOperationException("Карткова оплата original fiscal leg #" + leg.OriginalSaleLegId + " ще не має підтвердженого Done. Refund створювати небезпечно.");
                if (source.FiscalProfileId != leg.FiscalProfileId || source.LegalEntityId != leg.LegalEntityId)
                    throw new InvalidOperationException("Return fiscal leg не збігається з frozen acquiring ownership початкової оплати.");
                // Already reserved child amounts plus this refund must not exceed the original
                // payment. Example: source 100.00, reserved 70.00, new 40.00 gives 110.00 and
                // throws; a new 30.00 reaches exactly 100.00 and passes.
                if (Money(Money(_jobs.GetReservedChildAmount(source.Id)) + amount) > Money(source.Amount))
                    throw new InvalidOperationException("Сума refund/reversal для acquiring job #" + source.Id + " перевищила початкову карткову оплату.");
                // The return leg id feeds the refund idempotency key below.
                var returnLegId = _jobs.GetReturnLegId(returnId, leg.OriginalSaleLegId);
                var draft = new PrroAcquiringJobRecord
                {
                    StoreId = source.StoreId,
                    OperationType = "Refund",
                    SourceJobId = source.Id,
                    SaleId = source.SaleId,
                    SaleLegId = source.SaleLegId,
                    ReturnId = returnId,
                    ReturnLegId = returnLegId,
                    FiscalProfileId = source.FiscalProfileId,
                    FiscalProfileName = source.FiscalProfileName,
                    LegalEntityId = source.LegalEntityId,
                    LegalEntityName = source.LegalEntityName,
                    MerchantProfileId = source.MerchantProfileId,
                    MerchantProfileName = source.MerchantProfileName,
                    ProviderKey = source.ProviderKey,
                    MerchantLabel = source.MerchantLabel,
                    TerminalLabel = source.TerminalLabel,
                    PaymentType = "Card",
                    Amount = amount,
                    Currency = source.Currency,
                    ExecutionGate = executionGate,
                    IdempotencyKey = PrroAcquiringExecutionPolicy.RefundIdempotencyKey(returnLegId)
                };
                // Unlike a sale, the fingerprint includes the source's provider operation id,
                // approval code and receipt reference.
                draft.RequestFingerprint = BuildDraftFingerprint(draft, source);
                drafts.Add(draft);
            }
            result.Jobs = _jobs.SavePreparedJobs(drafts);
            result.Warnings.AddRange(returnPlan.Warnings);
            return result;
        }

        /// <summary>
        /// Only a Done sale job that has a provider operation id can be reversed, and it is
        /// reversed for its full amount.
        /// </summary>
        public PrroAcquiringJobRecord PrepareFullReversal(long sourceSaleJobId)
        {
            var source = _jobs.GetJob(sourceSaleJobId);
            if (source == null) throw new InvalidOperationException("Початковий acquiring job не знайдено.");
            if (!string.Equals(source.OperationType, "Sale", StringComparison.Ordinal))
                throw new InvalidOperationException("Reversal можна створити тільки для початкової Sale acquiring operation.");
            if (!string.Equals(source.Status, "Done", StringComparison.Ordinal))
                throw new InvalidOperationException("Reversal дозволений лише після підтвердженого Done початкової оплати.");
            if (string.IsNullOrWhiteSpace(source.ProviderOperationId))
                throw new InvalidOperationException("Початкова операція не має provider_operation_id.");
            var idempotencyKey = PrroAcquiringExecutionPolicy.ReversalIdempotencyKey(source.Id);
            // The lookup by key comes before the derived-job check, so a second call returns the
            // first reversal instead of being blocked by that reversal as an active derived job.
            var existing = _jobs.GetByIdempotencyKey(idempotencyKey);
            if (existing != null) return existing;
            // Any active refund or reversal on this payment blocks a full reversal.
            if (_jobs.HasActiveDerivedJob(source.Id))
                throw new InvalidOperationException("Для цієї оплати вже є refund/reversal job. Повний reversal заблоковано, щоб не повернути кошти двічі.");

            var reversal = new PrroAcquiringJobRecord
            {
                StoreId = source.StoreId,
                OperationType = "Reversal",
                SourceJobId = source.Id,
                SaleId = source.SaleId,
                SaleLegId = source.SaleLegId,
                FiscalProfileId = source.FiscalProfileId,
                FiscalProfileName = source.FiscalProfileName,
                LegalEntityId = source.LegalEntityId,
                LegalEntityName = source.LegalEntityName,
                MerchantProfileId = source.MerchantProfileId,
                MerchantProfileName = source.MerchantProfileName,
                ProviderKey = source.ProviderKey,
                MerchantLabel = source.MerchantLabel,
                TerminalLabel = source.TerminalLabel,
                PaymentType = "Card",
                Amount = source.Amount,
                Currency = source.Currency,
                IdempotencyKey = idempotencyKey
            };
            reversal.RequestFingerprint = BuildDraftFingerprint(reversal, source);
            return _jobs.SavePreparedJob(reversal);
        }

        public void RetrySafe(long jobId) => _jobs.RetrySafe(jobId);
        public void CancelSafe(long jobId) => _jobs.CancelSafe(jobId);

        /// <summary>
        /// Maps a draft into the request shape and hashes it with
        /// PrroAcquiringExecutionPolicy.BuildFingerprint, so prepared jobs are fingerprinted over
        /// the same field set; source is null for sales.
        /// </summary>
        private static string BuildDraftFingerprint(PrroAcquiringJobRecord draft, PrroAcquiringJobRecord source)
        {
            return PrroAcquiringExecutionPolicy.BuildFingerprint(new PrroAcquiringProviderRequest
            {
                OperationType = draft.OperationType,
                IdempotencyKey = draft.IdempotencyKey,
                StoreId = draft.StoreId,
                FiscalProfileId = draft.FiscalProfileId,
                LegalEntityId = draft.LegalEntityId,
                MerchantProfileId = draft.MerchantProfileId,
                ProviderKey = draft.ProviderKey,
                MerchantLabel = draft.MerchantLabel,
                TerminalLabel = draft.TerminalLabel,
                Amount = draft.Amount,
                Currency = draft.Currency,
                PaymentType = draft.PaymentType,
                SourceProviderOperationId = source == null ? null : source.ProviderOperationId,
                SourceApprovalCode = source == null ? null : source.ApprovalCode,
                SourceReceiptReference = source == null ? null : source.ReceiptReference
            });
        }

        /// <summary>
        /// Rounds to cents with midpoint away from zero: 10.005 becomes 10.01 and -10.005 becomes
        /// -10.01, where banker's rounding would give 10.00.
        /// </summary>
        private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
