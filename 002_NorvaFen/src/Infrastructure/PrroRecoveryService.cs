/*
 * Carries out the recovery actions that PrroRecoveryPolicy allows for an item, and reads recovery
 * snapshots for a store. ExecuteSafeAction rejects null, non-mutable and uncertain items, then
 * dispatches on the SafeAction string. Each branch runs local preparation, requeue or saga work
 * through the repository and saga services. Requeue branches do not call RecordAction here, while
 * the preparation, saga and normalization branches do.
 */
using System;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure;

public sealed class PrroRecoveryService
{
    private readonly PrroRecoveryRepository _repository = new();
    private readonly PrroPaymentFiscalSagaService _sagas = new();

    public PrroRecoverySnapshot GetSnapshot(long storeId)
        => _repository.GetSnapshot(storeId, 500);

    public PrroRecoveryActionResult ExecuteSafeAction(long storeId, PrroRecoveryItem item, long? userId)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        // The guards run in this order, so an item is rejected before any repository or saga call
        // is made.
        if (!item.CanMutate) throw new InvalidOperationException("Для цього стану автоматична recovery-дія заборонена.");
        if (item.IsUncertain) throw new InvalidOperationException("NeedsReview/невизначений transport не можна повторювати автоматично.");
        // Cases must match the policy's strings exactly; any other value throws.
        switch (item.SafeAction)
        {
            case "PreparePayload":
                if (!item.SagaId.HasValue) throw new InvalidOperationException("Payload recovery не має saga_id.");
                var prep = new PrroFiscalPostCommitPreparationService().PrepareSaga(item.SagaId.Value);
                // The saga is advanced only when preparation needs no attention. Advance failures
                // are swallowed so the preparation outcome is still recorded and returned.
                if (!prep.RequiresAttention) { try { _sagas.Advance(item.SagaId.Value); } catch { } }
                // The new status falls back to the item's status when preparation returned no run.
                _repository.RecordAction(storeId, item.ItemKind, item.ItemId, item.SafeAction, item.Status, prep.Run == null ? item.Status : prep.Run.Status, prep.Message, userId);
                return new PrroRecoveryActionResult { Changed = true, Message = prep.Message + " Зовнішніх викликів не виконувалось." };
            case "RequeueFiscalPreSend":
                // The saga is advanced only if the repository reports a linked saga id, and
                // failures there are swallowed.
                var sagaId = _repository.RequeueFiscalPreSend(storeId, item.ItemId, userId);
                if (sagaId.HasValue) { try { _sagas.Advance(sagaId.Value); } catch { } }
                return new PrroRecoveryActionResult { Changed = true, Message = "Fiscal job #" + item.ItemId + " безпечно повернуто Error → Pending. Frozen payload не змінювався." };
            case "RequeueServicePreSend":
                _repository.RequeueServicePreSend(storeId, item.ItemId, userId);
                return new PrroRecoveryActionResult { Changed = true, Message = "Service job #" + item.ItemId + " безпечно повернуто Error → Pending до transport handoff." };
            case "NormalizeLocalStates":
                return NormalizeLocalStates(storeId, userId);
            case "AdvanceSaga":
                if (!item.SagaId.HasValue) throw new InvalidOperationException("Saga recovery не має saga_id.");
                // The "before" status comes from the passed item, not from a fresh read.
                var before = item.Status; var snapshot = _sagas.Advance(item.SagaId.Value);
                // Recorded under kind "Saga" with the saga id, not the item id.
                _repository.RecordAction(storeId, "Saga", item.SagaId.Value, item.SafeAction, before, snapshot.Saga.Status, snapshot.Saga.LastTransitionNote, userId);
                return new PrroRecoveryActionResult { Changed = true, Message = "Saga #" + item.SagaId.Value + " локально перерахована → " + snapshot.Saga.StatusDisplay + "." };
            default: throw new InvalidOperationException("Невідома recovery-дія: " + item.SafeAction);
        }
    }

    /// <summary>
    /// Runs both store-independent recovery passes regardless of which item triggered it, then
    /// builds one message from their counters, e.g. "Fiscal Preparing→Pending 2, …".
    /// </summary>
    public PrroRecoveryActionResult NormalizeLocalStates(long storeId, long? userId)
    {
        var fiscal = _sagas.Recover();
        var native = new PrroExecutionReadinessRepository().Recover();
        var message = "Fiscal Preparing→Pending " + fiscal.FiscalPreparingReturnedToPending
            + ", Fiscal Sending→NeedsReview " + fiscal.FiscalSendingMovedToNeedsReview
            + ", Saga refreshed " + fiscal.Refreshed
            + ", Service Preparing→Pending " + native.ServicePreparingReturnedToPending
            + ", Service Sending→NeedsReview " + native.ServiceSendingMovedToNeedsReview
            + ", Shift→NeedsReview " + native.ShiftTransitionsMovedToNeedsReview + ".";
        // Uses item id 0 and null statuses, because this action is not tied to a single item.
        _repository.RecordAction(storeId, "Recovery", 0, "NormalizeLocalStates", null, null, message, userId);
        return new PrroRecoveryActionResult { Changed = true, Message = message + " Жодного зовнішнього виклику не виконано." };
    }
}
