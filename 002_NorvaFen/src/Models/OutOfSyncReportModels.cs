/*
 * Plain data holders and computed display properties for recovery reports, routing health, sale
 * route previews, test reconciliation probes and test transport execution. Callers fill the
 * settable properties, and every derived property is recomputed from them on each read, so the
 * counts in snapshots such as PrroRecoverySnapshot are never cached. Status-like fields are
 * strings compared ordinally against fixed literals, so a value that matches no literal falls
 * through to the default branch of its switch or ternary. Snapshot types hold lists of the row
 * types: PrroTestTransportExecutionSnapshot, for example, holds PrroTransportHandoffRow items and
 * PrroTestTransportExecutionRecord items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    /// <summary>
    /// One row of the recovery report. It carries the item kind, its identifiers, string states and
    /// one suggested action, plus derived flags and labels for display.
    /// </summary>
    public sealed class PrroRecoveryItem
    {
        /// <summary>
        /// Compared exactly against literals in ItemDisplay and in the snapshot counters. A kind
        /// outside those literals still gets a label through the fallback, but it falls outside the
        /// Fiscal, Service and Acquiring counts.
        /// </summary>
        public string ItemKind { get; set; } = null!;
        public long ItemId { get; set; }
        public long StoreId { get; set; }
        public long? FiscalProfileId { get; set; }
        public string? FiscalProfileName { get; set; }
        public string? LegalEntityName { get; set; }
        public string? OperationType { get; set; }
        public long? SourceDocumentId { get; set; }
        /// <summary>
        /// Preferred over ItemId in the PayloadPreparation label. For example, SagaId null and
        /// ItemId 7 gives "Payload / saga #7".
        /// </summary>
        public long? SagaId { get; set; }
        public string Status { get; set; } = null!;
        /// <summary>
        /// Only "Uncertain" and "Attention" get their own labels in SeverityDisplay. Any other
        /// value, including null, shows the third label.
        /// </summary>
        public string Severity { get; set; } = null!;
        /// <summary>
        /// Blank, whitespace or the exact value "None" means there is no mutating action (see
        /// CanMutate).
        /// </summary>
        public string SafeAction { get; set; } = null!;
        public string Message { get; set; } = null!;
        public string? LastError { get; set; }
        public bool HasFrozenPayload { get; set; }
        public bool TransportStarted { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// True for any non-blank value other than "None". For example, "AdvanceSaga" gives true,
        /// while "None" or "  " gives false.
        /// </summary>
        public bool CanMutate => !string.IsNullOrWhiteSpace(SafeAction) && !string.Equals(SafeAction, "None", StringComparison.Ordinal);
        public bool IsUncertain => string.Equals(Severity, "Uncertain", StringComparison.Ordinal);

        /// <summary>
        /// An unknown kind falls back to its own text plus ItemId. A null ItemKind also reaches the
        /// default branch and gives "Item #id".
        /// </summary>
        public string ItemDisplay => ItemKind switch
        {
            "FiscalJob" => $"Fiscal job #{ItemId}",
            "PayloadPreparation" => $"Payload / saga #{SagaId ?? ItemId}",
            "ServiceJob" => $"Service job #{ItemId}",
            "Shift" => "Зміна ПРРО",
            "AcquiringJob" => $"Acquiring job #{ItemId}",
            "Saga" => $"Saga #{ItemId}",
            _ => $"{ItemKind ?? "Item"} #{ItemId}"
        };

        /// <summary>
        /// With a source document id, the label is the operation type (or a default label when the
        /// type is null) plus the id. Without an id, it is just the operation type, or a dash.
        /// </summary>
        public string SourceDisplay => SourceDocumentId.HasValue ? $"{OperationType ?? "Документ"} #{SourceDocumentId.Value}" : OperationType ?? "—";
        /// <summary>
        /// The placeholder is used when the name is blank, not only when it is null.
        /// </summary>
        public string ProfileDisplay => !string.IsNullOrWhiteSpace(FiscalProfileName) ? FiscalProfileName! : "кілька / —";
        /// <summary>
        /// Uncertain is checked first, then "Attention". Every other severity, including "Warning"
        /// and null, gets the same label.
        /// </summary>
        public string SeverityDisplay => IsUncertain ? "НЕВИЗНАЧЕНО" : string.Equals(Severity, "Attention", StringComparison.Ordinal) ? "Увага" : "Попередження";
        /// <summary>
        /// Maps the five known action codes to labels. "None" and every other value share the
        /// manual-reconciliation label.
        /// </summary>
        public string ActionDisplay => SafeAction switch
        {
            "PreparePayload" => "Підготувати payload",
            "RequeueFiscalPreSend" => "Повернути fiscal у Pending",
            "RequeueServicePreSend" => "Повернути service у Pending",
            "NormalizeLocalStates" => "Локальний recovery",
            "AdvanceSaga" => "Перерахувати saga",
            _ => "Лише ручна звірка"
        };
    }

    /// <summary>
    /// Recovery report for one store. Every count is derived from Items on each read, so changes to
    /// the list show up at once.
    /// </summary>
    public sealed class PrroRecoverySnapshot
    {
        public long StoreId { get; set; }
        /// <summary>
        /// Must not be set to null, because every count property reads it directly.
        /// </summary>
        public List<PrroRecoveryItem> Items { get; set; } = new();
        public int Total => Items.Count;
        public int Uncertain => Items.Count(x => x.IsUncertain);
        public int SafeActions => Items.Count(x => x.CanMutate);
        /// <summary>
        /// Payload preparation rows count as fiscal. "Saga" rows belong to no category count and
        /// appear only in Total, Uncertain and SafeActions.
        /// </summary>
        public int Fiscal => Items.Count(x => x.ItemKind is "FiscalJob" or "PayloadPreparation");
        /// <summary>
        /// Shift rows are grouped with service jobs.
        /// </summary>
        public int Service => Items.Count(x => x.ItemKind is "ServiceJob" or "Shift");
        public int Acquiring => Items.Count(x => x.ItemKind == "AcquiringJob");
        /// <summary>
        /// Joins all six counts into one line, computing each count again while the string is
        /// built.
        /// </summary>
        public string Summary => $"Проблем: {Total} · невизначених: {Uncertain} · безпечних локальних дій: {SafeActions} · fiscal/payload: {Fiscal} · service: {Service} · acquiring: {Acquiring}";
        /// <summary>
        /// Chosen only by whether any item is Uncertain. A single uncertain item is enough to show
        /// the blocking warning.
        /// </summary>
        public string SafetyMessage => Uncertain > 0
            ? "Є невизначені transport-стани. Для них blind retry/cancel заблокований до звірки."
            : "Невизначених transport-станів немає. Доступні лише локально доведені безпечні дії.";
    }

    /// <summary>
    /// Outcome of a recovery action: whether anything changed, and the message to show.
    /// </summary>
    public sealed class PrroRecoveryActionResult
    {
        public bool Changed { get; set; }
        public string Message { get; set; } = null!;
    }



    /// <summary>
    /// One finding of the routing health check. Severity is matched exactly against "Error" and
    /// "Warning".
    /// </summary>
    public sealed class PrroRoutingHealthIssue
    {
        public string Severity { get; set; } = null!;
        public string Code { get; set; } = null!;
        public string Message { get; set; } = null!;
        /// <summary>
        /// Any severity other than those two, including null, shows as the info label.
        /// </summary>
        public string SeverityDisplay => string.Equals(Severity, "Error", StringComparison.Ordinal) ? "ПОМИЛКА"
            : string.Equals(Severity, "Warning", StringComparison.Ordinal) ? "УВАГА" : "ІНФО";
    }

    /// <summary>
    /// Routing readiness for a store: configuration counts, queue totals and the issues found.
    /// </summary>
    public sealed class PrroRoutingHealthReport
    {
        public long StoreId { get; set; }
        public int ActiveLegalEntities { get; set; }
        public int NativeProfiles { get; set; }
        public int OperationalNativeProfiles { get; set; }
        public int ProductRules { get; set; }
        public int CategoryRules { get; set; }
        public PrroRoutingQueueSummary Queue { get; set; } = new();
        public List<PrroRoutingHealthIssue> Issues { get; set; } = new();
        /// <summary>
        /// Ready when no issue has severity "Error", so warnings do not block. An empty Issues list
        /// is ready, because All returns true on an empty sequence.
        /// </summary>
        public bool IsReady => Issues.All(x => !string.Equals(x.Severity, "Error", StringComparison.Ordinal));
        public int ErrorCount => Issues.Count(x => string.Equals(x.Severity, "Error", StringComparison.Ordinal));
        public int WarningCount => Issues.Count(x => string.Equals(x.Severity, "Warning", StringComparison.Ordinal));
        /// <summary>
        /// The ready text adds product and category rules together. For example, 2 operational
        /// profiles, 3 product rules and 4 category rules give "ПРРО: 2 · правил: 7".
        /// </summary>
        public string Summary => IsReady
            ? $"Маршрутизація готова · ПРРО: {OperationalNativeProfiles} · правил: {ProductRules + CategoryRules}"
            : $"Маршрутизація НЕ готова · помилок: {ErrorCount} · попереджень: {WarningCount}";
    }

    /// <summary>
    /// Job counts by state for the routing queue.
    /// </summary>
    public sealed class PrroRoutingQueueSummary
    {
        public int Pending { get; set; }
        public int Preparing { get; set; }
        public int Sending { get; set; }
        public int Done { get; set; }
        public int Error { get; set; }
        public int NeedsReview { get; set; }
        public int Cancelled { get; set; }
        /// <summary>
        /// Sums every state except Done and Cancelled. For example, Pending 2, Preparing 1, Sending
        /// 0, Error 1 and NeedsReview 0 give 4.
        /// </summary>
        public int Blocking => Pending + Preparing + Sending + Error + NeedsReview;
    }

    /// <summary>
    /// One product or category routing rule, joined with the state of its fiscal profile and legal
    /// entity.
    /// </summary>
    public sealed class PrroRoutingAssignmentRow
    {
        public long RuleId { get; set; }
        public long StoreId { get; set; }
        public string ScopeType { get; set; } = null!;
        public long TargetId { get; set; }
        public string? TargetName { get; set; }
        public long FiscalProfileId { get; set; }
        public string? FiscalProfileName { get; set; }
        public string? LegalEntityName { get; set; }
        public string? ProviderType { get; set; }
        public bool ProfileEnabled { get; set; }
        public bool LegalEntityActive { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Requires both the profile enabled and the legal entity active. The rule's own IsActive
        /// is not part of this check.
        /// </summary>
        public bool IsOperational => ProfileEnabled && LegalEntityActive;
        /// <summary>
        /// Only "Product", in any letter case, shows as the product label. Any other scope,
        /// including null, shows as category.
        /// </summary>
        public string ScopeDisplay => string.Equals(ScopeType, "Product", StringComparison.OrdinalIgnoreCase) ? "Товар" : "Категорія";
        public string TargetDisplay => $"{TargetName ?? "—"}  (#{TargetId})";
        public string ProfileDisplay => $"{FiscalProfileName ?? "—"} · {LegalEntityName ?? "—"}";
        public string StateDisplay => IsOperational ? "Готовий" : "Вимкнений";
    }

    /// <summary>
    /// Id and name pair for pick lists. Display keeps the id visible when the name is missing.
    /// </summary>
    public sealed class PrroRoutingLookupItem
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string Display => $"{Name ?? "—"}  (#{Id})";
    }

    /// <summary>
    /// Preview of how one sale is routed into fiscal receipts, one leg per receipt.
    /// </summary>
    public sealed class PrroSaleRoutePreview
    {
        public long StoreId { get; set; }
        public long SaleId { get; set; }
        public bool IsValid { get; set; }
        public bool IsSplit { get; set; }
        public decimal Total { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public List<PrroSaleRoutePreviewLeg> Legs { get; set; } = new();
        /// <summary>
        /// A valid preview shows the total with two decimals, the leg count, and a split note only
        /// when IsSplit is set. An invalid one joins all errors with spaces, so an empty Errors
        /// list leaves only the prefix.
        /// </summary>
        public string Summary => IsValid
            ? $"Сума {Total:N2} грн · фіскальних чеків: {Legs.Count}{(IsSplit ? " · продаж буде розділено" : string.Empty)}"
            : $"Маршрут невалідний: {string.Join(" ", Errors)}";
    }

    /// <summary>
    /// One receipt in a route preview, with its profile, amount, item count and payment summaries.
    /// </summary>
    public sealed class PrroSaleRoutePreviewLeg
    {
        public int Ordinal { get; set; }
        public long FiscalProfileId { get; set; }
        public string? FiscalProfileName { get; set; }
        public string? LegalEntityName { get; set; }
        public string? FiscalNumber { get; set; }
        public string? ProviderType { get; set; }
        public decimal Amount { get; set; }
        public int ItemCount { get; set; }
        public string? PaymentSummary { get; set; }
        public string? AcquiringSummary { get; set; }
        /// <summary>
        /// A blank fiscal number shows a placeholder instead of an empty cell.
        /// </summary>
        public string NumberDisplay => string.IsNullOrWhiteSpace(FiscalNumber) ? "ФН не задано" : FiscalNumber!;
        public string ProviderDisplay => !string.IsNullOrWhiteSpace(ProviderType) ? ProviderType! : "—";
    }




    /// <summary>
    /// Input for a test reconciliation probe. It names the case, handoff and job, plus the local
    /// number and hashes the observed document is expected to match.
    /// </summary>
    public sealed class PrroTestReconciliationProbeRequest
    {
        public long CaseId { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public long FiscalJobId { get; set; }
        public int ExpectedLocalNumber { get; set; }
        public string SourceRequestSha256 { get; set; } = null!;
        public string ExpectedPreviousXmlSha256 { get; set; } = null!;
    }

    /// <summary>
    /// What a LastChk call returned and which checks passed. The nullable fields hold no value when
    /// none was observed.
    /// </summary>
    public sealed class PrroTestLastChkProbeEvidence
    {
        public bool CallCompleted { get; set; }
        public int? StatusCode { get; set; }
        public string? DpsId { get; set; }
        public bool DataSignPresent { get; set; }
        public bool DataSignSignatureVerified { get; set; }
        public bool RemoteDocumentFound { get; set; }
        public int? ObservedLocalNumber { get; set; }
        public string? ObservedXmlSha256 { get; set; }
        public bool DocumentIdentityVerified { get; set; }
        public string? ObservedFiscalNumber { get; set; }
        public string? ObservedPreviousXmlSha256 { get; set; }
        public string? ObservedDocumentType { get; set; }
        public string? ObservedFiscalDocumentNumber { get; set; }
        public bool ChainProofVerified { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// What a StatusRro call returned. A null OpenShift or Online means that state was not
    /// reported.
    /// </summary>
    public sealed class PrroTestStatusRroProbeEvidence
    {
        public bool CallCompleted { get; set; }
        public int? StatusCode { get; set; }
        public bool? OpenShift { get; set; }
        public bool? Online { get; set; }
        public string? LastSigner { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Raw result of one probe run: the adapter, the endpoint, whether the test-only boundary held,
    /// and the evidence from both calls.
    /// </summary>
    public sealed class PrroTestReconciliationProbeResult
    {
        public string AdapterId { get; set; } = null!;
        public string EndpointDisplay { get; set; } = null!;
        public bool TestOnlyBoundaryVerified { get; set; }
        public PrroTestLastChkProbeEvidence LastChk { get; set; } = null!;
        public PrroTestStatusRroProbeEvidence StatusRro { get; set; } = null!;
        public string Message { get; set; } = null!;
    }

    /// <summary>
    /// Assessment made from a probe result, with its run state, preview decision, an evidence hash
    /// and the reconciliation evidence.
    /// </summary>
    public sealed class PrroTestReconciliationProbeAssessment
    {
        public string RunState { get; set; } = null!;
        public string PreviewDecision { get; set; } = null!;
        public string Message { get; set; } = null!;
        public string EvidenceSha256 { get; set; } = null!;
        public PrroReconciliationEvidence ReconciliationEvidence { get; set; } = null!;
    }

    /// <summary>
    /// Stored probe run, flattened for a grid. The display properties turn null values into a dash.
    /// </summary>
    public sealed class PrroTestReconciliationProbeRunRow
    {
        public long Id { get; set; }
        public long CaseId { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string Environment { get; set; } = null!;
        public string ProbeKind { get; set; } = null!;
        public string AdapterId { get; set; } = null!;
        public string EndpointDisplay { get; set; } = null!;
        public string RunState { get; set; } = null!;
        public string PreviewDecision { get; set; } = null!;
        public int? LastChkStatusCode { get; set; }
        public int? StatusRroStatusCode { get; set; }
        public bool? RemoteDocumentFound { get; set; }
        public int? ObservedLocalNumber { get; set; }
        public string? ObservedXmlSha256 { get; set; }
        public bool DocumentIdentityVerified { get; set; }
        public string? ObservedFiscalNumber { get; set; }
        public string? ObservedPreviousXmlSha256 { get; set; }
        public string? ObservedDocumentType { get; set; }
        public string? ObservedFiscalDocumentNumber { get; set; }
        public bool DataSignSignatureVerified { get; set; }
        public bool ChainProofVerified { get; set; }
        public bool? OpenShift { get; set; }
        public bool? Online { get; set; }
        public string? LastSigner { get; set; }
        public string EvidenceSha256 { get; set; } = null!;
        public string Message { get; set; } = null!;
        public DateTime CreatedAt { get; set; }

        public string CaseDisplay => $"#{CaseId}";
        public string RunDisplay => $"#{Id}";
        public string LastChkDisplay => LastChkStatusCode?.ToString() ?? "—";
        public string StatusRroDisplay => StatusRroStatusCode?.ToString() ?? "—";
        /// <summary>
        /// Three states: null gives a dash, true gives FOUND, and false gives "not matched".
        /// </summary>
        public string RemoteDisplay => RemoteDocumentFound == null ? "—" : RemoteDocumentFound == true ? "FOUND" : "not matched";
        public string ObservedLocalDisplay => ObservedLocalNumber?.ToString() ?? "—";
        public string EvidenceDisplay => Short(EvidenceSha256);
        /// <summary>
        /// Takes at most the first 12 characters and always appends an ellipsis, even to shorter
        /// values. For example, "abc" gives "abc…" and a blank value gives "—".
        /// </summary>
        private static string Short(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!.Substring(0, Math.Min(12, value!.Length)) + "…";
    }

    /// <summary>
    /// Probe page state for a store: configuration flags, adapter and endpoint, and recent runs.
    /// </summary>
    public sealed class PrroTestReconciliationProbeSnapshot
    {
        public long StoreId { get; set; }
        public bool IsConfigured { get; set; }
        public bool IsTestOnlyBoundaryVerified { get; set; }
        public bool IsDocumentedTestEndpoint { get; set; }
        public string? AdapterId { get; set; }
        public string? EndpointDisplay { get; set; }
        public string? ConfigurationMessage { get; set; }
        public List<PrroTestReconciliationProbeRunRow> Runs { get; set; } = new();
        /// <summary>
        /// Needs all three flags, so any one of them being false blocks execution.
        /// </summary>
        public bool CanExecute => IsConfigured && IsTestOnlyBoundaryVerified && IsDocumentedTestEndpoint;
        /// <summary>
        /// Reports READY or UNCONFIGURED from CanExecute alone, without naming which flag is
        /// missing.
        /// </summary>
        public string Summary => $"TEST reconciliation probe: {(CanExecute ? "READY" : "UNCONFIGURED")} · adapter={AdapterId ?? "—"} · endpoint={EndpointDisplay ?? "—"} · no fiscal state mutation";
    }

    /// <summary>
    /// Values for one test transport execution. They mirror a handoff's session, hash and chain
    /// fields and add the operation type and fiscal number.
    /// </summary>
    public sealed class PrroTestTransportExecutionContext
    {
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string OperationType { get; set; } = null!;
        public string FiscalNumber { get; set; } = null!;
        public long SessionId { get; set; }
        public string EvidenceSha256 { get; set; } = null!;
        public string PlanSha256 { get; set; } = null!;
        public string ContractFingerprint { get; set; } = null!;
        public string PayloadSha256 { get; set; } = null!;
        public long EnvelopeId { get; set; }
        public int CheckLocalNumber { get; set; }
        public string PreviousXmlSha256 { get; set; } = null!;
    }

    /// <summary>
    /// Signed request bytes ready to send, with their hash and a content description.
    /// </summary>
    public sealed class PrroTestPreparedTransportRequest
    {
        public long HandoffId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string ContractFingerprint { get; set; } = null!;
        public byte[] SignedRequestBytes { get; set; } = null!;
        public string RequestSha256 { get; set; } = null!;
        public string ContentDescription { get; set; } = null!;
    }

    /// <summary>
    /// Outcome of one test transport call. Classification uses the same strings that
    /// PrroTestTransportExecutionRecord checks in Accepted and NeedsReview.
    /// </summary>
    public sealed class PrroTestTransportResult
    {
        public string Classification { get; set; } = null!;
        public int? DpsStatusCode { get; set; }
        public string? ExternalRequestId { get; set; }
        public string? FiscalCode { get; set; }
        public string? FiscalReceiptNumber { get; set; }
        public string ResponseSha256 { get; set; } = null!;
        public string? AcceptedXmlSha256 { get; set; }
        public string? DpsId { get; set; }
        public bool ChainProofVerified { get; set; }
        public bool RemoteSaveDefinitivelyFalse { get; set; }
        public string Message { get; set; } = null!;
    }

    /// <summary>
    /// Stored test transport execution. It combines the request hash, the result fields and the id
    /// of the user who ran it.
    /// </summary>
    public sealed class PrroTestTransportExecutionRecord
    {
        public long Id { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public long ExecutedByUserId { get; set; }
        public string Classification { get; set; } = null!;
        public int? DpsStatusCode { get; set; }
        public string? ExternalRequestId { get; set; }
        public string? FiscalCode { get; set; }
        public string? FiscalReceiptNumber { get; set; }
        public string RequestSha256 { get; set; } = null!;
        public string ResponseSha256 { get; set; } = null!;
        public string? AcceptedXmlSha256 { get; set; }
        public string? DpsId { get; set; }
        public bool ChainProofVerified { get; set; }
        public bool RemoteSaveDefinitivelyFalse { get; set; }
        public string Message { get; set; } = null!;
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Both checks are ordinal, so any other classification is neither accepted nor marked for
        /// review.
        /// </summary>
        public bool Accepted => string.Equals(Classification, "Accepted", StringComparison.Ordinal);
        public bool NeedsReview => string.Equals(Classification, "NeedsReview", StringComparison.Ordinal);
        public string JobDisplay => $"#{FiscalJobId}";
        public string HandoffDisplay => $"#{HandoffId}";
        public string DpsStatusDisplay => DpsStatusCode?.ToString() ?? "—";
        public string RequestDisplay => Short(RequestSha256);
        public string ResponseDisplay => Short(ResponseSha256);
        public string AcceptedHashDisplay => Short(AcceptedXmlSha256);
        /// <summary>
        /// Uses the same truncation as the other Short helpers: the first 12 characters plus an
        /// ellipsis, or a dash when blank.
        /// </summary>
        private static string Short(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!.Substring(0, Math.Min(12, value!.Length)) + "…";
    }

    /// <summary>
    /// Executor configuration. Unlike the probe snapshot, it needs only these two flags to be
    /// executable.
    /// </summary>
    public sealed class PrroTestTransportExecutorSnapshot
    {
        public bool IsConfigured { get; set; }
        public bool IsTestOnlyBoundaryVerified { get; set; }
        public string? ExecutorId { get; set; }
        public string? EndpointDisplay { get; set; }
        public string? ConfigurationMessage { get; set; }
        public bool CanExecute => IsConfigured && IsTestOnlyBoundaryVerified;
        public string Summary => $"{(CanExecute ? "TEST executor READY" : "TEST executor BLOCKED")} · {ExecutorId ?? "—"} · {EndpointDisplay ?? "—"}";
    }

    /// <summary>
    /// Page state for test transport execution in one store: executor status, handoffs and past
    /// results.
    /// </summary>
    public sealed class PrroTestTransportExecutionSnapshot
    {
        public long StoreId { get; set; }
        public PrroTestTransportExecutorSnapshot Executor { get; set; } = new();
        public List<PrroTransportHandoffRow> Handoffs { get; set; } = new();
        public List<PrroTestTransportExecutionRecord> Results { get; set; } = new();
    }
}
