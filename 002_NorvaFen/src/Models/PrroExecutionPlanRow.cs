/*
 * Flattens one PRRO job's execution plan into an operator-visible row that joins job, payload,
 * envelope, chain, shift and activation data. The State string feeds three exact-match flags,
 * which choose the label, and every hash goes through one shortener.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class PrroExecutionPlanRow
    {
        public long StoreId { get; set; }

        public long FiscalJobId { get; set; }

        public long FiscalProfileId { get; set; }

        public string FiscalProfileName { get; set; } = null!;

        public string LegalEntityName { get; set; } = null!;

        public string? FiscalNumber { get; set; }

        public string OperationType { get; set; } = null!;

        public long? SourceDocumentId { get; set; }

        public string JobStatus { get; set; } = null!;

        public string? IdempotencyKey { get; set; }

        public string? ExternalRequestId { get; set; }

        public DateTime? SendStartedAt { get; set; }

        public long? PayloadSnapshotId { get; set; }

        public string? PayloadStatus { get; set; }

        public string? PayloadSha256 { get; set; }

        public string? PayloadProtocolRevision { get; set; }

        public string? XmlSchemaStatus { get; set; }

        public string? EnvelopeState { get; set; }

        public int? CheckLocalNumber { get; set; }

        public string? EnvelopePayloadSha256 { get; set; }

        public string? EnvelopePreviousXmlSha256 { get; set; }

        public string? ChainTrustState { get; set; }

        public string? CurrentPreviousXmlSha256 { get; set; }

        public string? ShiftStatus { get; set; }

        public string? ActivationState { get; set; }

        public string State { get; set; } = null!;

        public string BlockReason { get; set; } = null!;

        public string ContractFingerprint { get; set; } = null!;

        public string PlanSha256 { get; set; } = null!;

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Ordinal comparison: only the exact spellings DryRunReady, ExecutionReady and NeedsReview
        /// set a flag.
        /// </summary>
        public bool IsDryRunReady => string.Equals(State, "DryRunReady", StringComparison.Ordinal);

        public bool IsExecutionReady => string.Equals(State, "ExecutionReady", StringComparison.Ordinal);

        public bool NeedsReview => string.Equals(State, "NeedsReview", StringComparison.Ordinal);

        public string ProfileDisplay => $"{FiscalProfileName ?? "ПРРО"} · {LegalEntityName ?? "—"}";

        public string JobDisplay => $"#{FiscalJobId} · {OperationType ?? "—"}{(SourceDocumentId is null ? string.Empty : $" #{SourceDocumentId}")}";

        /// <summary>
        /// Any state that matches none of the flags, including null, is labelled BLOCKED.
        /// </summary>
        public string StateDisplay => IsExecutionReady ? "EXECUTION READY" : IsDryRunReady ? "DRY-RUN READY" : NeedsReview ? "NEEDS REVIEW" : "BLOCKED";

        public string LocalNumberDisplay => CheckLocalNumber?.ToString() ?? "—";

        public string PayloadHashDisplay => Short(PayloadSha256);

        /// <summary>
        /// Shows the previous XML hash recorded on the envelope, not CurrentPreviousXmlSha256.
        /// </summary>
        public string PreviousHashDisplay => Short(EnvelopePreviousXmlSha256);

        public string PlanHashDisplay => Short(PlanSha256);

        public string ContractDisplay => Short(ContractFingerprint);

        /// <summary>
        /// Like JobDisplay but without the job number, and a null OperationType prints as empty
        /// rather than a dash: Return with source 9 gives Return #9.
        /// </summary>
        public string SourceDisplay => $"{OperationType}{(SourceDocumentId is null ? string.Empty : $" #{SourceDocumentId}")}";

        /// <summary>
        /// Dash for null or blank; otherwise the first 12 characters and an ellipsis, so a
        /// 64-character hex hash shows 12.
        /// </summary>
        private static string Short(string? value) => string.IsNullOrWhiteSpace(value)
            ? "—"
            : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }
}
