/*
 * Turns the stored status and transport flags of a recovery item (a fiscal job, a service job, a
 * payload preparation or a saga) into a severity, an allowed action and a user message. Each
 * Classify method starts from the defaults set by Base and overrides them in a fixed order.
 * Possible transport handoff or NeedsReview is checked first, so it outranks every other status.
 * Status matching is ordinal and case-sensitive, and unmatched statuses keep the defaults. The
 * SafeAction strings produced here are the ones PrroRecoveryService dispatches on.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure;

public static class PrroRecoveryPolicy
{
    public static PrroRecoveryItem ClassifyFiscal(string status, bool hasFrozenPayload, bool transportStarted, bool hasExternalRequestId, long? sagaId)
    {
        var item = Base("FiscalJob", status);
        item.HasFrozenPayload = hasFrozenPayload;
        // A known external request id counts as a started transport even if the flag is false, so
        // an "Error" job with a request id is classified as Uncertain, not requeued.
        item.TransportStarted = transportStarted || hasExternalRequestId;
        // This check comes first because once handoff may have happened, no retry or requeue
        // branch below may be reached.
        if (string.Equals(status, "Sending", StringComparison.Ordinal)
            || string.Equals(status, "NeedsReview", StringComparison.Ordinal)
            || item.TransportStarted)
        {
            item.Severity = "Uncertain";
            item.SafeAction = "None";
            item.Message = "Transport handoff міг відбутися. Blind retry/cancel заборонений; потрібна звірка.";
            return item;
        }

        if (string.Equals(status, "Preparing", StringComparison.Ordinal))
        {
            item.Severity = "Warning";
            item.SafeAction = "NormalizeLocalStates";
            item.Message = "Локальний Preparing можна безпечно нормалізувати через startup recovery.";
            return item;
        }

        // A Pending job that already has a frozen payload skips this branch and ends at the
        // fallback, with Base's Warning severity and no action.
        if (string.Equals(status, "Pending", StringComparison.Ordinal) && !hasFrozenPayload)
        {
            item.Severity = "Attention";
            // PreparePayload is only offered with a saga id, because the service's PreparePayload
            // path throws without one.
            item.SafeAction = sagaId.HasValue ? "PreparePayload" : "None";
            item.Message = sagaId.HasValue
                ? "Pending job не має Frozen payload; можна повторити лише локальну preparation."
                : "Pending job не має Frozen payload і не прив'язаний до saga. Потрібна ручна перевірка ownership.";
            return item;
        }

        if (string.Equals(status, "Error", StringComparison.Ordinal))
        {
            item.Severity = "Attention";
            // Frozen payload wins and allows a requeue. Without it, preparation is offered only if
            // a saga is linked; otherwise no action.
            item.SafeAction = hasFrozenPayload ? "RequeueFiscalPreSend" : sagaId.HasValue ? "PreparePayload" : "None";
            item.Message = hasFrozenPayload
                ? "Error стався до transport handoff; Frozen payload дозволяє безпечне повернення job у Pending."
                : "Pre-send Error без Frozen payload: спочатку відновіть локальну preparation.";
            return item;
        }

        // Any other status, including Pending with a payload, keeps Warning severity from Base.
        item.SafeAction = "None";
        item.Message = "Автоматична recovery-дія для цього стану не визначена.";
        return item;
    }

    /// <summary>
    /// Service jobs have no frozen-payload or saga checks, so every Error is requeueable. Unmatched
    /// statuses such as Pending keep Base's defaults, including an empty message.
    /// </summary>
    public static PrroRecoveryItem ClassifyService(string status, bool transportStarted)
    {
        var item = Base("ServiceJob", status);
        item.TransportStarted = transportStarted;
        if ((string.Equals(status, "Sending", StringComparison.Ordinal)
                || string.Equals(status, "NeedsReview", StringComparison.Ordinal))
            || transportStarted)
        {
            item.Severity = "Uncertain";
            item.SafeAction = "None";
            item.Message = "Service transport міг бути прийнятий. Автоматичний повтор або cancel заборонено.";
        }
        else if (string.Equals(status, "Preparing", StringComparison.Ordinal))
        {
            item.Severity = "Warning";
            item.SafeAction = "NormalizeLocalStates";
            item.Message = "Перерваний локальний Preparing безпечно повертається в Pending через recovery.";
        }
        else if (string.Equals(status, "Error", StringComparison.Ordinal))
        {
            item.Severity = "Attention";
            item.SafeAction = "RequeueServicePreSend";
            item.Message = "Service Error підтверджено до transport handoff; можна безпечно повернути той самий durable job у Pending.";
        }
        return item;
    }

    public static PrroRecoveryItem ClassifyPreparation(string status, bool linkedUncertainty)
    {
        var item = Base("PayloadPreparation", status);
        if (linkedUncertainty || string.Equals(status, "NeedsReview", StringComparison.Ordinal))
        {
            item.Severity = "Uncertain";
            item.SafeAction = "None";
            item.Message = "Preparation пов'язана з невизначеним fiscal handoff; rebuild заблокований.";
        }
        else
        {
            // Every non-uncertain preparation gets PreparePayload; only "Blocked" raises the
            // severity to Attention.
            item.Severity = string.Equals(status, "Blocked", StringComparison.Ordinal) ? "Attention" : "Warning";
            item.SafeAction = "PreparePayload";
            item.Message = "Можна повторити transport-neutral payload preparation; XML/КЕП/DPS не викликаються.";
        }
        return item;
    }

    public static PrroRecoveryItem ClassifySaga(string status, bool linkedUncertainty)
    {
        var item = Base("Saga", status);
        // Uses the same gate as preparation: linked uncertainty or NeedsReview blocks the action.
        // Every other status may be advanced locally.
        if (linkedUncertainty || string.Equals(status, "NeedsReview", StringComparison.Ordinal))
        {
            item.Severity = "Uncertain";
            item.SafeAction = "None";
            item.Message = "Saga містить невизначений provider/fiscal результат. Лише ручна звірка.";
        }
        else
        {
            item.Severity = "Attention";
            item.SafeAction = "AdvanceSaga";
            item.Message = "Saga можна локально перерахувати з поточних durable job states; зовнішніх викликів немає.";
        }
        return item;
    }

    /// <summary>
    /// Status is stored as an empty string when null. The Classify methods compare the raw
    /// argument, and a null never matches any branch.
    /// </summary>
    private static PrroRecoveryItem Base(string kind, string status)
    {
        return new PrroRecoveryItem
        {
            ItemKind = kind,
            Status = status ?? string.Empty,
            Severity = "Warning",
            SafeAction = "None",
            Message = string.Empty
        };
    }
}
