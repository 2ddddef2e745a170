/*
 * Describes the records of an acquiring job queue and the values exchanged with a provider. A job
 * record ties an amount to a store, fiscal profile, legal entity and merchant profile, and to a
 * sale or return and its optional leg. Each job carries an idempotency key, a request fingerprint
 * and a status string, with attempt records kept per job. Provider calls use a request object and
 * return send or reconcile results, whose NotConfigured factories build an error-only result.
 * Summary, preparation and recovery types report counts and totals over jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class PrroAcquiringJobRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string OperationType { get; set; }
        public long? SourceJobId { get; set; }
        public long? SaleId { get; set; }
        public long? SaleLegId { get; set; }
        public long? ReturnId { get; set; }
        public long? ReturnLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public long MerchantProfileId { get; set; }
        public string MerchantProfileName { get; set; }
        public string ProviderKey { get; set; }
        public string MerchantLabel { get; set; }
        public string TerminalLabel { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// The key and fingerprint are also stored on every attempt record, so each try can be
        /// matched to the job's request.
        /// </summary>
        public string IdempotencyKey { get; set; }
        public string RequestFingerprint { get; set; }
        public string Status { get; set; }
        public int AttemptCount { get; set; }
        public string ProviderOperationId { get; set; }
        public string ApprovalCode { get; set; }
        public string ReceiptReference { get; set; }
        public string ProviderStatus { get; set; }
        public string LastError { get; set; }
        public string LastTransitionNote { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? PreparingAt { get; set; }
        public DateTime? SendStartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// The comparison is exact and case-sensitive. Any other operation type, including null or
        /// a different casing, is shown as a payment.
        /// </summary>
        public string OperationDisplay =>
            string.Equals(
                OperationType,
                "Refund",
                StringComparison.Ordinal)
                ? "Повернення"
                : string.Equals(
                    OperationType,
                    "Reversal",
                    StringComparison.Ordinal)
                    ? "Reversal"
                    : "Оплата";

        /// <summary>
        /// A null currency is labelled UAH. N2 formats with the current culture.
        /// </summary>
        public string AmountDisplay =>
            Amount.ToString("N2") + " " + (Currency ?? "UAH");

        /// <summary>
        /// True only for an exact, case-sensitive NeedsReview status.
        /// </summary>
        public bool RequiresReview =>
            string.Equals(
                Status,
                "NeedsReview",
                StringComparison.Ordinal);

        /// <summary>
        /// Defaults to Ready on every new instance. It is settable and is not derived from Status.
        /// </summary>
        public string ExecutionGate { get; set; } =
            "Ready";
    }

    public sealed class PrroAcquiringAttemptRecord
    {
        public long Id { get; set; }
        public long JobId { get; set; }
        /// <summary>
        /// Numbers the tries of one job, identified by JobId.
        /// </summary>
        public int AttemptNumber { get; set; }
        public string IdempotencyKey { get; set; }
        public string RequestFingerprint { get; set; }
        public string DeliveryState { get; set; }
        public string ProviderOperationId { get; set; }
        public string ProviderStatus { get; set; }
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ResponseAt { get; set; }
    }

    public sealed class PrroAcquiringProviderRequest
    {
        public long JobId { get; set; }
        public string OperationType { get; set; }
        public string IdempotencyKey { get; set; }
        public string RequestFingerprint { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public long MerchantProfileId { get; set; }
        public string ProviderKey { get; set; }
        public string MerchantLabel { get; set; }
        public string TerminalLabel { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string PaymentType { get; set; }
        /// <summary>
        /// These hold the provider identifiers of an earlier operation, kept separate from this
        /// request's own JobId and keys.
        /// </summary>
        public string SourceProviderOperationId { get; set; }
        public string SourceApprovalCode { get; set; }
        public string SourceReceiptReference { get; set; }
    }

    public sealed class PrroAcquiringProviderSendResult
    {
        public string ResultKind { get; set; }
        public string ProviderOperationId { get; set; }
        public string ApprovalCode { get; set; }
        public string ReceiptReference { get; set; }
        public string ProviderStatus { get; set; }
        public string Error { get; set; }

        public static PrroAcquiringProviderSendResult NotConfigured(
            string message)
        {
            // Only the kind and message are set. Every provider identifier and status stays null.
            return new PrroAcquiringProviderSendResult
            {
                ResultKind = "NotConfigured",
                Error = message
            };
        }
    }

    public sealed class PrroAcquiringProviderReconcileResult
    {
        public string ResultKind { get; set; }
        public string ProviderOperationId { get; set; }
        public string ApprovalCode { get; set; }
        public string ReceiptReference { get; set; }
        public string ProviderStatus { get; set; }
        public string Error { get; set; }

        public static PrroAcquiringProviderReconcileResult NotConfigured(
            string message)
        {
            return new PrroAcquiringProviderReconcileResult
            {
                ResultKind = "NotConfigured",
                Error = message
            };
        }
    }

    public sealed class PrroAcquiringQueueSummary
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
        /// Counts every state except Done, Declined and Cancelled. With Pending 2, Sending 1, Error
        /// 1 and the rest 0, Blocking is 4 and Attention is 2.
        /// </summary>
        public int Blocking =>
            Pending + Preparing + Sending + Error + NeedsReview;
        public int Attention =>
            Sending + Error + NeedsReview;

        /// <summary>
        /// Preparing, Declined and Cancelled counts are not shown in this text.
        /// </summary>
        public string Display =>
            "Очікує: " + Pending +
            " · Sending: " + Sending +
            " · NeedsReview: " + NeedsReview +
            " · Error: " + Error +
            " · Done: " + Done;
    }

    public sealed class PrroAcquiringPreparationResult
    {
        public long StoreId { get; set; }
        public long? SaleId { get; set; }
        public long? ReturnId { get; set; }
        public List<PrroAcquiringJobRecord> Jobs { get; set; } =
            new List<PrroAcquiringJobRecord>();
        public List<string> Warnings { get; set; } =
            new List<string>();

        /// <summary>
        /// Recomputed on each read. An empty job list totals 0.
        /// </summary>
        public decimal Total =>
            Jobs.Sum(x => x.Amount);

        /// <summary>
        /// The total is always labelled in hryvnia, whatever each job's Currency says.
        /// </summary>
        public string Summary =>
            "Acquiring jobs: " + Jobs.Count +
            " · сума: " + Total.ToString("N2") + " грн";
    }

    public sealed class PrroAcquiringRecoveryResult
    {
        /// <summary>
        /// Two counters filled by whatever performs the recovery pass.
        /// </summary>
        public int PreparingReturnedToPending { get; set; }
        public int SendingMovedToNeedsReview { get; set; }
    }

    public sealed class PrroMerchantProfileRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string Name { get; set; }
        public string ProviderKey { get; set; }
        public string MerchantLabel { get; set; }
        public string TerminalLabel { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public string Display =>
            (Name ?? "—") + " · " + (LegalEntityName ?? "—");

        /// <summary>
        /// Blank labels are shown as placeholders, so the text always has both merchant and
        /// terminal parts.
        /// </summary>
        public string DetailsDisplay =>
            (string.IsNullOrWhiteSpace(MerchantLabel)
                ? "merchant —"
                : MerchantLabel) +
            " · " +
            (string.IsNullOrWhiteSpace(TerminalLabel)
                ? "terminal —"
                : TerminalLabel);
    }
}
