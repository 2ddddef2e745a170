/*
 * Flattens one PRRO job's execution evidence into a single row for an operator monitor: profile
 * and job identity, evidence and chain hashes, runtime wiring flags and the block reason. The
 * EvidenceState string drives three boolean checks, and those checks pick the state label. All
 * hashes go through one shared shortener for display.
 */
using System;

namespace NorvaFen.Models
{
    /// <summary>Operator-visible execution evidence for one committed PRRO job.</summary>
    public sealed class PrroExecutionEvidenceRow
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

        public string EvidenceState { get; set; } = null!;

        public string? EvidenceSha256 { get; set; }

        public string PlanSha256 { get; set; } = null!;

        public string ContractFingerprint { get; set; } = null!;

        public string? PayloadSha256 { get; set; }

        public string? EnvelopePayloadSha256 { get; set; }

        public string? PreviousXmlSha256 { get; set; }

        public string? CurrentChainSha256 { get; set; }

        public int? CheckLocalNumber { get; set; }

        public string? ShiftStatus { get; set; }

        public string? ActivationState { get; set; }

        public string ExecutionPlanState { get; set; } = null!;

        public string? ProtocolRevision { get; set; }

        public string? RuntimeTypeId { get; set; }

        public bool TestOnlyBoundaryVerified { get; set; }

        public string? SignerPublicKeyId { get; set; }

        public string? XmlEmitterId { get; set; }

        public string? LocalNumberRuleId { get; set; }

        public bool RemoteExecutorWired { get; set; }

        public bool ProductionExecutionEnabled { get; set; }

        public string BlockReason { get; set; } = null!;

        public string? CanonicalEvidence { get; set; }

        public DateTime CapturedAt { get; set; }

        /// <summary>
        /// Exact, case-sensitive matches, so a state spelled differently, e.g. needsreview, sets
        /// none of the three flags.
        /// </summary>
        public bool NeedsReview => string.Equals(EvidenceState, "NeedsReview", StringComparison.Ordinal);

        public bool IsDryRunReady => string.Equals(EvidenceState, "DryRunReady", StringComparison.Ordinal);

        public bool IsExecutionReady => string.Equals(EvidenceState, "ExecutionReady", StringComparison.Ordinal);

        public string ProfileDisplay => $"{FiscalProfileName ?? "ПРРО"} · {LegalEntityName ?? "—"}";

        /// <summary>
        /// Appends the source document only when it has a value: job 42, Sale, source 7 gives #42 ·
        /// Sale #7, and with no source it gives #42 · Sale.
        /// </summary>
        public string JobDisplay => $"#{FiscalJobId} · {OperationType ?? "—"}{(SourceDocumentId is null ? string.Empty : $" #{SourceDocumentId}")}";

        /// <summary>
        /// Checks run in priority order. Any state outside the three known values, including null
        /// or empty, falls through to BLOCKED.
        /// </summary>
        public string StateDisplay => IsExecutionReady ? "EXECUTION READY" : IsDryRunReady ? "DRY-RUN READY" : NeedsReview ? "NEEDS REVIEW" : "BLOCKED";

        public string EvidenceHashDisplay => Short(EvidenceSha256);

        public string PlanHashDisplay => Short(PlanSha256);

        public string ContractDisplay => Short(ContractFingerprint);

        public string PayloadDisplay => Short(PayloadSha256);

        public string ChainDisplay => Short(CurrentChainSha256);

        public string LocalNumberDisplay => CheckLocalNumber?.ToString() ?? "—";

        /// <summary>
        /// Null or blank becomes a dash. Otherwise it keeps at most the first 12 characters and
        /// adds an ellipsis, so a short value is shown whole with the ellipsis still added.
        /// </summary>
        private static string Short(string? value) => string.IsNullOrWhiteSpace(value)
            ? "—"
            : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }
}
