/*
 * Data for a saga that takes payment and then fiscalization. The saga record holds its status and
 * per-phase job counters for acquiring, fiscal and compensation work, and job links tie it to
 * individual jobs by kind and role. The snapshot pairs the record with status counts per phase.
 * Decision and recovery-result types carry what a saga step chose to do and what a recovery pass
 * changed. Display properties turn status codes and counters into Ukrainian labels and progress
 * text.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class PrroPaymentFiscalSagaRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public string Status { get; set; }
        public bool HasCard { get; set; }
        public string? LastError { get; set; }
        public string? LastTransitionNote { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }

        public int AcquiringPending { get; set; }
        public int AcquiringDone { get; set; }
        public int AcquiringAttention { get; set; }
        public int FiscalPending { get; set; }
        public int FiscalDone { get; set; }
        public int FiscalAttention { get; set; }
        public int CompensationPending { get; set; }
        public int CompensationDone { get; set; }
        public int CompensationAttention { get; set; }

        /// <summary>
        /// Only the exact "Return" is treated as a return; any other value, null included, displays
        /// as a sale.
        /// </summary>
        public string OperationDisplay => string.Equals(OperationType, "Return", StringComparison.Ordinal) ? "Повернення" : "Продаж";
        public string SourceDisplay => OperationDisplay + " #" + SourceDocumentId;
        /// <summary>
        /// Unknown status codes are shown as they are, and null shows "—".
        /// </summary>
        public string StatusDisplay => Status switch
        {
            "AwaitAcquiring" => "Очікує оплату",
            "AcquiringAttention" => "Оплата потребує уваги",
            "AwaitFiscal" => "Очікує фіскалізацію",
            "FiscalAttention" => "Фіскалізація потребує уваги",
            "NeedsReview" => "Невизначений фіскальний результат",
            "AwaitRefund" => "Очікує повернення коштів",
            "RefundAttention" => "Refund потребує уваги",
            "CompensationPending" => "Компенсація очікує",
            "CompensationAttention" => "Компенсація потребує уваги",
            "Completed" => "Завершено",
            "Compensated" => "Скасовано з поверненням коштів",
            "Cancelled" => "Скасовано",
            _ => Status ?? "—"
        };
        /// <summary>
        /// Each denominator is done + pending + attention. For example, acquiring 1 done and 1
        /// pending with fiscal 0/0/0 gives "Acq 1/2 · Fiscal 0/0". The reversal part appears only
        /// when some compensation counter is above zero.
        /// </summary>
        public string ProgressDisplay =>
            $"Acq {AcquiringDone}/{AcquiringDone + AcquiringPending + AcquiringAttention} · " +
            $"Fiscal {FiscalDone}/{FiscalDone + FiscalPending + FiscalAttention}" +
            (CompensationDone + CompensationPending + CompensationAttention > 0
                ? $" · Reversal {CompensationDone}/{CompensationDone + CompensationPending + CompensationAttention}"
                : string.Empty);
    }

    public sealed class PrroPaymentFiscalSagaJobLink
    {
        public long Id { get; set; }
        public long SagaId { get; set; }
        public string JobKind { get; set; }
        public long JobId { get; set; }
        public string Role { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class PrroSagaStatusCounts
    {
        public int Pending { get; set; }
        public int Preparing { get; set; }
        public int Sending { get; set; }
        public int Done { get; set; }
        public int Declined { get; set; }
        public int Error { get; set; }
        public int NeedsReview { get; set; }
        public int Cancelled { get; set; }

        /// <summary>
        /// Total sums all eight buckets. InProgress and Attention split off subsets, so Done and
        /// Cancelled fall in neither.
        /// </summary>
        public int Total => Pending + Preparing + Sending + Done + Declined + Error + NeedsReview + Cancelled;
        public int InProgress => Pending + Preparing + Sending;
        public int Attention => Declined + Error + NeedsReview;
        /// <summary>
        /// An empty phase (Total 0) is not AllDone. Cancelled jobs count in Total, so one done plus
        /// one cancelled gives false.
        /// </summary>
        public bool AllDone => Total > 0 && Done == Total;
        public bool HasUncertain => NeedsReview > 0;
    }

    public sealed class PrroPaymentFiscalSagaSnapshot
    {
        public PrroPaymentFiscalSagaRecord Saga { get; set; }
        /// <summary>
        /// Each phase starts as a zero-count instance, so readers need no null checks unless a
        /// caller assigns null.
        /// </summary>
        public PrroSagaStatusCounts PrimaryAcquiring { get; set; } = new PrroSagaStatusCounts();
        public PrroSagaStatusCounts Fiscal { get; set; } = new PrroSagaStatusCounts();
        public PrroSagaStatusCounts Refund { get; set; } = new PrroSagaStatusCounts();
        public PrroSagaStatusCounts Compensation { get; set; } = new PrroSagaStatusCounts();
        public List<PrroPaymentFiscalSagaJobLink> Links { get; set; } = new List<PrroPaymentFiscalSagaJobLink>();
    }

    public sealed class PrroPaymentFiscalSagaDecision
    {
        public string Status { get; set; }
        public bool EnqueueFiscal { get; set; }
        public bool ReleaseRefundGate { get; set; }
        public bool Completed { get; set; }
        public string Note { get; set; }
    }

    public sealed class PrroPaymentFiscalSagaRecoveryResult
    {
        public int Refreshed { get; set; }
        public int MovedToNeedsReview { get; set; }
        public int FiscalPreparingReturnedToPending { get; set; }
        public int FiscalSendingMovedToNeedsReview { get; set; }
        public int Failed { get; set; }
    }
}
