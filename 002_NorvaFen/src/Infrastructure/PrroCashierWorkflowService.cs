/*
 * Decides, after a sale or return has been committed locally, whether to prepare a native
 * payment/fiscal saga, and prepares it. For a sale, the steps are: legacy channel ownership, the
 * store's native provider, the sale plan, saga preparation, payload preparation and an execution
 * readiness gate. The first step that fails ends the flow with a LegacyFiscalChannel,
 * NotApplicable or Attention result. A return takes its store from the original sale's saga, so a
 * return saga is created only when the policy accepts the sale's saga. DemandCanPostReturn
 * advances the original sale's saga and throws if it is not ready.
 */
using System;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Бібліотечна, детерміновано перевірювана UI-independent логіка касового
    /// моста. Вона не читає Firebird напряму, не відкриває ПРРО, не обʼєднує
    /// транзакції обох БД і не торкається legacy CheckBox/MINI-T400ME каналів.
    /// </summary>
    public sealed class PrroCashierWorkflowService
    {
        private readonly FiscalRoutingRepository _routing = new FiscalRoutingRepository();
        private readonly PrroPaymentFiscalSagaRepository _sagaRepository = new PrroPaymentFiscalSagaRepository();
        private readonly PrroPaymentFiscalSagaService _sagas = new PrroPaymentFiscalSagaService();

        public PrroCashierWorkflowResult AfterSaleCommitted(Sale sale, bool legacyCheckBoxQueued, bool miniT400Queued)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            // An id of zero or below means the sale was never persisted. Saga source lookups key
            // on this id.
            if (sale.Id <= 0) throw new InvalidOperationException("Cashier bridge отримав продаж без durable sale_id.");
            // A queued legacy channel owns the sale. The result carries no store id and no saga
            // id.
            if (legacyCheckBoxQueued || miniT400Queued)
                return Result("LegacyFiscalChannel", "Sale", sale.Id, null, null,
                    "Продаж уже належить існуючому CheckBox/MINI-T400ME каналу. Native auto-saga не втручається.");

            // The store is resolved from the sale's cash register and is then used for the
            // provider lookup and for saga preparation.
            long storeId = _routing.GetStoreIdForCashRegister(sale.CashRegisterId);
            // Only an operational profile with provider type exactly "NorvaFenPRRO" (ordinal,
            // case-sensitive) counts as a native provider.
            bool hasNativeProvider = _routing.GetFiscalProfiles(storeId, false)
                .Any(x => x.IsOperational && string.Equals(x.ProviderType, "NorvaFenPRRO", StringComparison.Ordinal));
            // The first two arguments are false because both legacy flags were already handled
            // above.
            if (!PrroCashierWorkflowPolicy.CanAttemptNative(false, false, hasNativeProvider))
                return Result("NotApplicable", "Sale", sale.Id, storeId, null,
                    "Для магазину немає активного native ПРРО. Локальний продаж залишається без native saga.");

            // A non-blank plan error stops the flow before PrepareSale runs, so a rejected plan
            // leaves no saga.
            string planError = PrroCashierWorkflowPolicy.ValidateSalePlan(new FiscalRoutingService().BuildSalePlan(sale.Id));
            if (!string.IsNullOrWhiteSpace(planError))
                return Result("Attention", "Sale", sale.Id, storeId, null, planError);

            // From this point a saga exists, and every result below carries its id and status
            // through prepared.
            var prepared = _sagas.PrepareSale(storeId, sale.Id);
            var payload = new PrroFiscalPostCommitPreparationService().Get(prepared.Saga.Id);
            if (payload.RequiresAttention)
                return Result("Attention", "Sale", sale.Id, storeId, prepared,
                    "Локальний продаж збережено, але fiscal payload preparation потребує уваги: " + payload.Message);

            var gate = new PrroExecutionReadinessService().EvaluateSaga(prepared.Saga.Id);
            // A gate that is not applicable does not block. Only an applicable gate that disallows
            // execution turns the result into Attention.
            if (gate.Applicable && !gate.Allowed)
                return Result("Attention", "Sale", sale.Id, storeId, prepared,
                    "Native saga підготовлена, але execution preflight заблокований: " + gate.Message);

            // Prepared means local preparation only. The message combines the payload and gate
            // messages and states that no external calls were made.
            return Result("Prepared", "Sale", sale.Id, storeId, prepared,
                "Native payment/fiscal saga автоматично підготовлена після локального commit. " +
                payload.Message + " " + gate.Message + " Зовнішніх викликів не виконувалось.");
        }

        public void DemandCanPostReturn(long originalSaleId, bool legacyCheckBoxQueued, bool miniT400Queued)
        {
            // The id is checked before the legacy flags, so a bad id throws even for legacy-owned
            // returns.
            if (originalSaleId <= 0) throw new ArgumentOutOfRangeException(nameof(originalSaleId));
            // Legacy-owned sales, and sales without a native saga, pass with no further checks.
            if (legacyCheckBoxQueued || miniT400Queued) return;
            var saga = _sagaRepository.GetBySource("Sale", originalSaleId);
            if (saga == null) return;
            // The readiness check uses the snapshot returned by Advance, not the saga row read
            // just before it.
            var snapshot = _sagas.Advance(saga.Id);
            if (!PrroCashierWorkflowPolicy.OriginalSaleIsReadyForReturn(snapshot.Saga))
                throw new InvalidOperationException("Початковий native ПРРО продаж ще не завершений (" + snapshot.Saga.StatusDisplay +
                    "). Повернення заблоковано до підтверджених acquiring + fiscal Done, щоб не змінити склад/касу до визначення фінансового та фіскального результату.");
        }

        public PrroCashierWorkflowResult AfterReturnCommitted(SaleReturn saleReturn, bool legacyCheckBoxQueued, bool miniT400Queued)
        {
            if (saleReturn == null) throw new ArgumentNullException(nameof(saleReturn));
            if (saleReturn.Id <= 0) throw new InvalidOperationException("Cashier bridge отримав повернення без durable return_id.");
            if (legacyCheckBoxQueued || miniT400Queued)
                return Result("LegacyFiscalChannel", "Return", saleReturn.Id, null, null,
                    "Повернення вже належить існуючому CheckBox/MINI-T400ME каналу. Native auto-saga не втручається.");

            // The policy decides whether this saga, which may be null, can own the return.
            // original.StoreId is read only after the policy accepts it.
            var original = _sagaRepository.GetBySource("Sale", saleReturn.SaleId);
            if (!PrroCashierWorkflowPolicy.OriginalSaleCanOwnNativeReturn(original))
                return Result("NotApplicable", "Return", saleReturn.Id, null, null,
                    "Початковий продаж не керувався native payment/fiscal saga. Auto-return saga не створюється.");

            long storeId = original.StoreId;
            // The same payload and gate steps as the sale path, applied to the return saga.
            var prepared = _sagas.PrepareReturn(storeId, saleReturn.Id);
            var payload = new PrroFiscalPostCommitPreparationService().Get(prepared.Saga.Id);
            if (payload.RequiresAttention)
                return Result("Attention", "Return", saleReturn.Id, storeId, prepared,
                    "Локальне повернення збережено, але fiscal payload preparation потребує уваги: " + payload.Message);

            var gate = new PrroExecutionReadinessService().EvaluateSaga(prepared.Saga.Id);
            if (gate.Applicable && !gate.Allowed)
                return Result("Attention", "Return", saleReturn.Id, storeId, prepared,
                    "Native return saga підготовлена, але execution preflight заблокований: " + gate.Message);

            return Result("Prepared", "Return", saleReturn.Id, storeId, prepared,
                "Native return saga автоматично підготовлена з frozen ownership початкового продажу. " +
                payload.Message + " " + gate.Message + " Refund gate лишається fail-closed до fiscal Done.");
        }

        /// <summary>
        /// A null message becomes an empty string. Saga id and status stay null when no snapshot is
        /// passed, as in LegacyFiscalChannel and NotApplicable results.
        /// </summary>
        private static PrroCashierWorkflowResult Result(string kind, string operation, long sourceId, long? storeId,
            PrroPaymentFiscalSagaSnapshot snapshot, string message)
            => new PrroCashierWorkflowResult
            {
                ResultKind = kind,
                OperationType = operation,
                SourceDocumentId = sourceId,
                StoreId = storeId,
                SagaId = snapshot?.Saga?.Id,
                SagaStatus = snapshot?.Saga?.Status,
                Message = message ?? string.Empty
            };
    }
}
