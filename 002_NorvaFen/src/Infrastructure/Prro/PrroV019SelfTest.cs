/*
 * Checks how PrroRecoveryPolicy classifies stuck fiscal jobs, service jobs, payload preparations
 * and sagas into a safe action and an uncertainty flag. A SafeAction of "None" together with
 * IsUncertain marks a case that must be reconciled by hand. The other actions expected here are
 * local rebuilds, pre-send requeues or saga advances.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV019SelfTest
    {
        public static void Run()
        {
            // ClassifyFiscal takes the status, frozen-payload presence, send start, external
            // request id presence and a job id, in the order the messages describe. Without a
            // frozen payload, a pending job may only prepare its payload.
            Require(PrroRecoveryPolicy.ClassifyFiscal("Pending", false, false, false, 7L).SafeAction == "PreparePayload", "Pending без Frozen payload має дозволяти лише local preparation.");
            PrroRecoveryItem preSendError = PrroRecoveryPolicy.ClassifyFiscal("Error", true, false, false, 7L);
            // An Error with a frozen payload, no send start and no request id is requeued. Setting
            // either of the last two makes it uncertain, with no action.
            Require(preSendError.SafeAction == "RequeueFiscalPreSend", "Confirmed pre-send fiscal Error + Frozen payload має бути safe requeue.");
            Require(!preSendError.IsUncertain, "Pre-send Error не повинен позначатися transport uncertainty.");

            PrroRecoveryItem postSendError = PrroRecoveryPolicy.ClassifyFiscal("Error", true, true, false, 7L);
            Require(postSendError.IsUncertain && postSendError.SafeAction == "None", "Fiscal Error після send_started_at не можна retry автоматично.");

            PrroRecoveryItem requestIdError = PrroRecoveryPolicy.ClassifyFiscal("Error", true, false, true, 7L);
            Require(requestIdError.IsUncertain && requestIdError.SafeAction == "None", "Fiscal Error з external request id не можна retry автоматично.");

            // Sending, here with every flag set, is expected to be uncertain with no action.
            PrroRecoveryItem sending = PrroRecoveryPolicy.ClassifyFiscal("Sending", true, true, true, 7L);
            Require(sending.IsUncertain && sending.SafeAction == "None", "Sending завжди має бути manual reconcile only.");

            PrroRecoveryItem needsReview = PrroRecoveryPolicy.ClassifyFiscal("NeedsReview", true, false, false, 7L);
            Require(needsReview.IsUncertain && needsReview.SafeAction == "None", "NeedsReview не може мати blind retry.");

            // A service Error with false allows requeue of the same job. A service Sending with
            // true is uncertain, with no action.
            Require(PrroRecoveryPolicy.ClassifyService("Error", false).SafeAction == "RequeueServicePreSend", "Service pre-send Error має дозволяти same-job requeue.");
            PrroRecoveryItem serviceSending = PrroRecoveryPolicy.ClassifyService("Sending", true);
            Require(serviceSending.IsUncertain && serviceSending.SafeAction == "None", "Service Sending має бути manual reconcile only.");

            // A Blocked preparation with false may be rebuilt locally. A NeedsReview preparation
            // is uncertain and gets no action.
            Require(PrroRecoveryPolicy.ClassifyPreparation("Blocked", false).SafeAction == "PreparePayload", "Blocked payload без uncertainty можна перебудувати локально.");
            PrroRecoveryItem uncertainPreparation = PrroRecoveryPolicy.ClassifyPreparation("NeedsReview", false);
            Require(uncertainPreparation.IsUncertain && uncertainPreparation.SafeAction == "None", "Preparation NeedsReview не можна перебудовувати автоматично.");

            // A saga in FiscalAttention without linked uncertainty can be advanced locally. A saga
            // in NeedsReview with linked uncertainty stays read-only.
            Require(PrroRecoveryPolicy.ClassifySaga("FiscalAttention", false).SafeAction == "AdvanceSaga", "Saga attention без linked uncertainty можна локально перерахувати.");
            PrroRecoveryItem uncertainSaga = PrroRecoveryPolicy.ClassifySaga("NeedsReview", true);
            Require(uncertainSaga.IsUncertain && uncertainSaga.SafeAction == "None", "Saga NeedsReview повинна бути read-only до reconcile.");
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("PRRO v0.19 self-test: " + message);
        }
    }
}
