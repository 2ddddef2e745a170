/*
 * Maps a saga snapshot of job counters to a decision. The decision holds a status name, whether
 * fiscal jobs should be enqueued, whether the refund gate may open, whether the saga is complete,
 * and a note. Sales are judged in the order compensation, then primary acquiring, then fiscal
 * jobs. Returns check fiscal jobs first and only then the card refund. The methods only read the
 * snapshot and return new values.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Чиста state-policy без DB/network side effects. Провальний acquiring НЕ створює
    /// фіскальний dependency; завершений acquiring відкриває безпечний fiscal phase.
    /// </summary>
    public static class PrroPaymentFiscalSagaPolicy
    {
        /// <summary>
        /// The first matching rule wins, and the rules run from the most urgent states down to
        /// plain waiting.
        /// </summary>
        public static PrroPaymentFiscalSagaDecision EvaluateSale(PrroPaymentFiscalSagaSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Saga == null) throw new ArgumentNullException("snapshot");
            // Once any compensation job exists, it alone decides the outcome, so a sale under
            // reversal never reaches the fiscal checks.
            if (snapshot.Compensation.Total > 0)
            {
                if (snapshot.Compensation.HasUncertain || snapshot.Compensation.Error > 0 || snapshot.Compensation.Declined > 0)
                    return Decision("CompensationAttention", false, false, false, "Reversal/compensation не має підтвердженого фінального результату.");
                if (snapshot.Compensation.AllDone) return Decision("Compensated", false, false, true, "Усі компенсаційні reversal підтверджені provider'ом.");
                return Decision("CompensationPending", false, false, false, "Компенсаційні reversal очікують виконання.");
            }
            // A sale with no acquiring jobs skips this block and goes straight to the fiscal
            // checks.
            if (snapshot.PrimaryAcquiring.Total > 0)
            {
                if (snapshot.PrimaryAcquiring.HasUncertain || snapshot.PrimaryAcquiring.Error > 0 || snapshot.PrimaryAcquiring.Declined > 0)
                    return Decision("AcquiringAttention", false, false, false, "Карткова оплата ще не має повністю підтвердженого результату.");
                if (!snapshot.PrimaryAcquiring.AllDone)
                    return Decision("AwaitAcquiring", false, false, false, "Спочатку потрібно завершити всі карткові частини продажу.");
            }
            // This is the only sale branch that asks for fiscal jobs, so they are requested only
            // after acquiring is settled and while none exist yet.
            if (snapshot.Fiscal.Total == 0) return Decision("AwaitFiscal", true, false, false, "Acquiring підтверджено; можна створити native PRRO fiscal jobs.");
            // An uncertain fiscal result outranks errors, so a mix of one uncertain job and failed
            // jobs is reported as NeedsReview.
            if (snapshot.Fiscal.HasUncertain) return Decision("NeedsReview", false, false, false, "Фіскальний результат невизначений. Автоматичний reversal заборонений до звірки з ДПС.");
            if (snapshot.Fiscal.Error > 0) return Decision("FiscalAttention", false, false, false, "Є фіскальні jobs у Error; потрібне безпечне рішення/повтор.");
            if (snapshot.Fiscal.Declined > 0 || snapshot.Fiscal.Cancelled > 0) return Decision("FiscalAttention", false, false, false, "Частина фіскальних jobs відхилена або скасована; saga потребує ручного рішення.");
            if (snapshot.Fiscal.AllDone) return Decision("Completed", false, false, true, "Оплата та всі native PRRO fiscal jobs підтверджені.");
            // Reached when fiscal jobs exist with no uncertain, error, declined or cancelled ones,
            // but AllDone is still false.
            return Decision("AwaitFiscal", false, false, false, "Native PRRO fiscal jobs очікують завершення.");
        }

        /// <summary>
        /// A return must be confirmed fiscally before any refund, so ReleaseRefundGate stays false
        /// until every fiscal return job is done.
        /// </summary>
        public static PrroPaymentFiscalSagaDecision EvaluateReturn(PrroPaymentFiscalSagaSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Saga == null) throw new ArgumentNullException("snapshot");
            if (snapshot.Fiscal.Total == 0) return Decision("AwaitFiscal", true, false, false, "Спочатку потрібно створити fiscal return jobs.");
            if (snapshot.Fiscal.HasUncertain) return Decision("NeedsReview", false, false, false, "Фіскальне повернення має невизначений результат. Refund коштів лишається заблокованим.");
            if (snapshot.Fiscal.Error > 0 || snapshot.Fiscal.Declined > 0 || snapshot.Fiscal.Cancelled > 0)
                return Decision("FiscalAttention", false, false, false, "Фіскальне повернення не завершено; картковий refund запускати не можна.");
            if (!snapshot.Fiscal.AllDone) return Decision("AwaitFiscal", false, false, false, "Очікується підтвердження всіх fiscal return jobs.");
            // A return with no card refund completes right after fiscal confirmation.
            if (snapshot.Refund.Total == 0) return Decision("Completed", false, false, true, "Фіскальне повернення завершене; карткового refund немає.");
            // From here on the gate flag is true, even when a refund needs attention, because the
            // fiscal condition for releasing refunds already holds.
            if (snapshot.Refund.HasUncertain || snapshot.Refund.Error > 0 || snapshot.Refund.Declined > 0)
                return Decision("RefundAttention", false, true, false, "Fiscal return підтверджено, але картковий refund потребує уваги.");
            if (snapshot.Refund.AllDone) return Decision("Completed", false, true, true, "Фіскальне повернення та повернення коштів підтверджені.");
            return Decision("AwaitRefund", false, true, false, "Fiscal return підтверджено; можна виконувати frozen refund jobs.");
        }

        /// <summary>
        /// Allows a sale reversal only when the saga is a Sale, its card payments all finished, and
        /// no compensation is linked yet. No fiscal job may be Done, Sending, NeedsReview or
        /// Preparing, while fiscal counters not checked here do not block it. A null snapshot or
        /// saga yields false instead of throwing.
        /// </summary>
        public static bool CanPrepareSaleCompensation(PrroPaymentFiscalSagaSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Saga == null) return false;
            if (!string.Equals(snapshot.Saga.OperationType, "Sale", StringComparison.Ordinal)) return false;
            if (snapshot.PrimaryAcquiring.Total == 0 || !snapshot.PrimaryAcquiring.AllDone) return false;
            if (snapshot.Compensation.Total > 0) return false;
            if (snapshot.Fiscal.Done > 0 || snapshot.Fiscal.Sending > 0 || snapshot.Fiscal.NeedsReview > 0 || snapshot.Fiscal.Preparing > 0) return false;
            return true;
        }

        /// <summary>
        /// The arguments map in order to Status, EnqueueFiscal, ReleaseRefundGate, Completed and
        /// Note.
        /// </summary>
        private static PrroPaymentFiscalSagaDecision Decision(string status, bool enqueueFiscal, bool releaseRefund, bool completed, string note)
        {
            return new PrroPaymentFiscalSagaDecision { Status = status, EnqueueFiscal = enqueueFiscal, ReleaseRefundGate = releaseRefund, Completed = completed, Note = note };
        }
    }
}
