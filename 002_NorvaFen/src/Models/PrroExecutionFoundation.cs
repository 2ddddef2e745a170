/*
 * Read models for the native PRRO execution screens: fiscal queues, service jobs, armed execution
 * sessions, chain anchors, check envelopes and prepared fiscal payloads. Other code fills the
 * settable properties. The classes themselves only derive counters, flags and display strings from
 * those values. Row types feed snapshot types, and each snapshot recounts its list with LINQ every
 * time a count or Summary is read, so a changed list shows up without any refresh call. State
 * values are plain strings, and most checks compare them case-sensitively with
 * StringComparison.Ordinal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    /// <summary>
    /// Read model: фіскальна черга конкретного профілю ПРРО.
    /// Основний лічильник для UI — Pending; Sending/Error/NeedsReview
    /// вимагають уваги, але не вважаються “порожньою” чергою.
    /// </summary>
    public sealed class PrroNativeFiscalQueueCounts
    {
        /// <summary>
        /// Each counter holds the number of queue entries in one state. The class does not check
        /// that the counts agree with each other.
        /// </summary>
        public int Pending { get; set; }
        public int Preparing { get; set; }
        public int Sending { get; set; }
        public int Done { get; set; }
        public int Error { get; set; }
        public int NeedsReview { get; set; }
        public int Cancelled { get; set; }
        /// <summary>
        /// Blocking adds up every state except Done and Cancelled. For example, Pending 2,
        /// Preparing 0, Sending 1, Error 1 and NeedsReview 0 gives Blocking 4.
        /// </summary>
        public int Blocking => Pending + Preparing + Sending + Error + NeedsReview;
        /// <summary>
        /// Attention leaves out Pending and Preparing, so the same example gives Attention 2.
        /// </summary>
        public int Attention => Sending + Error + NeedsReview;
        /// <summary>
        /// Only Pending counts as runnable. A queue holding just Error entries has Blocking above
        /// zero but HasRunnable false.
        /// </summary>
        public bool HasRunnable => Pending > 0;
        /// <summary>
        /// Display shows four counters. Preparing, Done and Cancelled do not appear even though
        /// Preparing adds to Blocking.
        /// </summary>
        public string Display =>
            $"Pending {Pending} · Sending {Sending} · NeedsReview {NeedsReview} · Error {Error}";
    }

    /// <summary>
    /// Read model: service orchestration job restore-рівня.
    /// </summary>
    public sealed class PrroNativeServiceJobRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string OperationType { get; set; }
        public string IdempotencyKey { get; set; }
        public string Status { get; set; }
        public bool SimulatorOnly { get; set; }
        public string? LastError { get; set; }
        public string? LastTransitionNote { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? PreparingAt { get; set; }
        public DateTime? SendStartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Only "XReport" and "ZReport" get their own labels. Any other OperationType, null
        /// included, falls to the discard arm and is shown as the open-shift label.
        /// </summary>
        public string OperationDisplay => OperationType switch
        {
            "XReport" => "X-звіт",
            "ZReport" => "Z-звіт",
            _ => "Відкрити зміну"
        };
    }

    /// <summary>
    /// Один комерційний профіль = один рядок dashboard. Shift і Service коди —
    /// різні домени, тому ніколи не зливаються в одну “зайнятість каси”.
    /// </summary>
    public sealed class PrroNativeProfileExecutionRow
    {
        /// <summary>
        /// Shift and Fiscal start as empty objects, so FiscalProfileId and the display properties
        /// can be read on a new row. ServiceJob can stay null.
        /// </summary>
        public PrroNativeShiftState Shift { get; set; } = new();
        public PrroNativeFiscalQueueCounts Fiscal { get; set; } = new();
        public PrroNativeServiceJobRecord? ServiceJob { get; set; }
        public bool LeaseBusy { get; set; }
        public string? LeaseOwner { get; set; }
        public DateTime? LeaseExpiresAt { get; set; }
        public string? DispatchKind { get; set; }
        public string? DispatchMessage { get; set; }

        /// <summary>
        /// The row has no stored id of its own; its profile id always comes from Shift.
        /// </summary>
        public long FiscalProfileId => Shift.FiscalProfileId;
        public string ProfileDisplay => $"{Shift.FiscalProfileName} · {(Shift.LegalEntityName ?? "—")}";
        /// <summary>
        /// The service part is added only when a service job is attached. For example, "Pending 0 ·
        /// Sending 0 · NeedsReview 0 · Error 0 · Service: X-звіт/Error".
        /// </summary>
        public string QueueDisplay => Fiscal.Display +
            (ServiceJob is null ? "" : $" · Service: {ServiceJob.OperationDisplay}/{ServiceJob.Status}");
        /// <summary>
        /// The message is preferred over the kind; "—" is shown only when both are null.
        /// </summary>
        public string DispatchDisplay => DispatchMessage ?? DispatchKind ?? "—";
    }

    public sealed class PrroNativeExecutionSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroNativeProfileExecutionRow> Profiles { get; set; } = new();
        public PrroNativeExecutionSettings Settings { get; set; } = new();
        public int OpenProfiles => Profiles.Count(x => x.Shift.IsOpen);
        /// <summary>
        /// The &amp;&amp; binds tighter than the ||, so the null check guards only the status test.
        /// "is "Error" or "NeedsReview"" is a pattern that matches either string. A profile that
        /// meets several conditions is still counted once.
        /// </summary>
        public int AttentionProfiles => Profiles.Count(x =>
            x.Shift.NeedsReview || x.Fiscal.Attention > 0 ||
            x.ServiceJob is not null &&
            x.ServiceJob.Status is "Error" or "NeedsReview");
        public string Summary =>
            $"ПРРО: {Profiles.Count} · відкрито змін: {OpenProfiles} · увага: {AttentionProfiles}";
    }

    /// <summary>
    /// A holder for a go/no-go decision and the profile ids it covers; it computes nothing itself.
    /// </summary>
    public sealed class PrroNativeSagaExecutionGate
    {
        public bool Applicable { get; set; }
        public bool Allowed { get; set; }
        public bool RequiresAttention { get; set; }
        public string Message { get; set; }
        public List<long> FiscalProfileIds { get; set; } = new();
    }

    public sealed class PrroNativeSimulatorResult
    {
        public int ProfileCount { get; set; }
        public int Steps { get; set; }
        public bool Success { get; set; }
        public List<string> Log { get; set; } = new();
        /// <summary>
        /// For example, Success true, ProfileCount 3 and Steps 12 give "PASS · profiles=3 ·
        /// steps=12".
        /// </summary>
        public string Summary => $"{(Success ? "PASS" : "FAIL")} · profiles={ProfileCount} · steps={Steps}";
    }

    /// <summary>
    /// Counts returned by a recovery pass, one per kind of change.
    /// </summary>
    public sealed class PrroNativeRecoveryResult
    {
        public int ServicePreparingReturnedToPending { get; set; }
        public int ServiceSendingMovedToNeedsReview { get; set; }
        public int ShiftTransitionsMovedToNeedsReview { get; set; }
        public int ExpiredLeasesRemoved { get; set; }
    }

    /// <summary>
    /// Single-use допуск безпосередньо перед майбутнім registrar-call.
    /// </summary>
    public sealed class PrroExecutionSessionRow
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string SessionNonce { get; set; }
        public string EvidenceSha256 { get; set; }
        public string PlanSha256 { get; set; }
        public string ContractFingerprint { get; set; }
        public string State { get; set; }
        public long ArmedByUserId { get; set; }
        public DateTime ArmedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? ConsumedAt { get; set; }
        public DateTime? InvalidatedAt { get; set; }
        public string? Reason { get; set; }

        /// <summary>
        /// Matches only the exact string "Armed". Consumed, invalidated or differently cased states
        /// are not armed.
        /// </summary>
        public bool IsArmed => string.Equals(State, "Armed", StringComparison.Ordinal);
        /// <summary>
        /// Only an armed session can be expired; ConsumedAt and InvalidatedAt are not looked at. A
        /// session whose ExpiresAt equals utcNow already counts as expired. DateTime comparison
        /// ignores Kind, so the caller must pass a value on the same clock as ExpiresAt.
        /// </summary>
        public bool IsExpired(DateTime utcNow) => IsArmed && ExpiresAt <= utcNow;
        public string NonceDisplay => Short(SessionNonce);
        public string EvidenceDisplay => Short(EvidenceSha256);
        public string PlanDisplay => Short(PlanSha256);
        public string ContractDisplay => Short(ContractFingerprint);
        /// <summary>
        /// Keeps at most 12 characters and always adds "…". A 64-character hash becomes its first
        /// 12 characters plus "…", "abcde" becomes "abcde…", and a null or blank value becomes "—".
        /// </summary>
        private static string Short(string? value) =>
            string.IsNullOrWhiteSpace(value) ? "—" : value!.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    public sealed class PrroExecutionSessionCandidateRow
    {
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string? FiscalProfileName { get; set; }
        public string? LegalEntityName { get; set; }
        public string? FiscalNumber { get; set; }
        public string OperationType { get; set; }
        public long? SourceDocumentId { get; set; }
        public string JobStatus { get; set; }
        public string EvidenceState { get; set; }
        public string EvidenceSha256 { get; set; }
        public string PlanSha256 { get; set; }
        public string ContractFingerprint { get; set; }
        public bool TestOnlyBoundaryVerified { get; set; }
        public bool RemoteExecutorWired { get; set; }
        public bool ProductionExecutionEnabled { get; set; }
        public string EligibilityState { get; set; }
        public string? BlockReason { get; set; }
        public PrroExecutionSessionRow? ActiveSession { get; set; }

        /// <summary>
        /// Eligibility comes from the stored EligibilityState string, not from the boundary flags
        /// on this row.
        /// </summary>
        public bool IsArmable => string.Equals(EligibilityState,
            "Armable", StringComparison.Ordinal);
        public bool NeedsReview => string.Equals(EligibilityState,
            "NeedsReview", StringComparison.Ordinal);
        /// <summary>
        /// "== true" turns a missing session into false, as well as a session that is not armed.
        /// </summary>
        public bool HasArmedSession => ActiveSession?.IsArmed == true;
        public string ProfileDisplay =>
            $"{FiscalProfileName ?? "ПРРО"} · {LegalEntityName ?? "—"}";
        public string JobDisplay =>
            $"#{FiscalJobId} · {OperationType ?? "—"}" +
            (SourceDocumentId is null ? "" : $" #{SourceDocumentId}");
        /// <summary>
        /// NeedsReview is checked first. Every state other than "NeedsReview" and "Armable", null
        /// included, is shown as BLOCKED.
        /// </summary>
        public string EligibilityDisplay => NeedsReview ? "NEEDS REVIEW" :
            IsArmable ? "ARMABLE" : "BLOCKED";
        /// <summary>
        /// Only an armed session shows its expiry time, converted with ToLocalTime and formatted as
        /// hours:minutes:seconds. Other states show just the state name.
        /// </summary>
        public string SessionDisplay => ActiveSession is null
            ? "—"
            : $"{ActiveSession.State}" +
              (ActiveSession.IsArmed
                  ? $" · до {ActiveSession.ExpiresAt.ToLocalTime():HH:mm:ss}"
                  : "");
        public string EvidenceDisplay => Short(EvidenceSha256);
        public string PlanDisplay => Short(PlanSha256);
        public string ContractDisplay => Short(ContractFingerprint);
        private static string Short(string? value) =>
            string.IsNullOrWhiteSpace(value) ? "—" : value!.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    public sealed class PrroExecutionSessionEvent
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public long? SessionId { get; set; }
        public string EventType { get; set; }
        public string? Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class PrroExecutionSessionSnapshot
    {
        public long StoreId { get; set; }
        public PrroProtocolContractSnapshot Contract { get; set; } = new();
        public List<PrroExecutionSessionCandidateRow> Jobs { get; set; } = new();
        /// <summary>
        /// Armed counts jobs with an armed session whatever their eligibility. Armable leaves out
        /// jobs that are already armed.
        /// </summary>
        public int Armed => Jobs.Count(x => x.HasArmedSession);
        public int Armable => Jobs.Count(x => x.IsArmable && !x.HasArmedSession);
        public int Review => Jobs.Count(x => x.NeedsReview);
        /// <summary>
        /// Blocked is the remainder after subtraction, not a count of a state. For example, 10 jobs
        /// with 2 armed, 3 armable and 1 in review gives blocked 4.
        /// </summary>
        public int Blocked => Jobs.Count - Armed - Armable - Review;
        public string Summary =>
            $"jobs: {Jobs.Count} · armed: {Armed} · armable: {Armable} · blocked: {Blocked} · review: {Review}";
    }

    /// <summary>
    /// Reconcile-якір конкретного PrroProfileId.
    /// </summary>
    public sealed class PrroChainAnchorRecord
    {
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string? FiscalProfileName { get; set; }
        public string? LegalEntityName { get; set; }
        public string? FiscalNumber { get; set; }
        public string TrustState { get; set; }
        public string? AnchorSource { get; set; }
        public int? ConfirmedLocalNumber { get; set; }
        public string? PreviousXmlSha256 { get; set; }
        public string? DpsId { get; set; }
        public DateTime? LastObservedAt { get; set; }
        public string? LastError { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Trust is decided only by exact ordinal matches on TrustState.
        /// </summary>
        public bool IsTrusted => string.Equals(TrustState, "Trusted", StringComparison.Ordinal);
        public bool NeedsReview => string.Equals(TrustState, "NeedsReview", StringComparison.Ordinal);
        /// <summary>
        /// Any TrustState other than Trusted or NeedsReview, null included, is shown as not
        /// synchronized.
        /// </summary>
        public string TrustDisplay => IsTrusted ? "Довірений" : NeedsReview ? "ПОТРІБНА ЗВІРКА" : "Не синхронізовано";
        public string LocalNumberDisplay => ConfirmedLocalNumber?.ToString() ?? "—";
        /// <summary>
        /// The anchor hash keeps 16 characters, where the other short displays in this file keep
        /// 12.
        /// </summary>
        public string HashDisplay => string.IsNullOrWhiteSpace(PreviousXmlSha256) ? "—" : PreviousXmlSha256!.Substring(0, Math.Min(16, PreviousXmlSha256.Length)) + "…";
        /// <summary>
        /// Only the two known anchor sources get labels; any other value or null shows "—".
        /// </summary>
        public string SourceDisplay => AnchorSource switch
        {
            "LastChkValidated" => "lastChk validated",
            "AcceptedResponse" => "accepted response",
            _ => "—"
        };
    }

    public sealed class PrroCheckEnvelopeRecord
    {
        public long FiscalJobId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string? FiscalProfileName { get; set; }
        public string? LegalEntityName { get; set; }
        public string OperationType { get; set; }
        public long? SourceDocumentId { get; set; }
        public string JobStatus { get; set; }
        public long? PayloadSnapshotId { get; set; }
        public string? PayloadSha256 { get; set; }
        public int? CheckLocalNumber { get; set; }
        public string? PreviousXmlSha256 { get; set; }
        public string State { get; set; }
        public string? BlockReason { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool IsReady => string.Equals(State, "Ready", StringComparison.Ordinal);
        public bool IsUncertain => string.Equals(State, "NeedsReview", StringComparison.Ordinal);
        public string JobDisplay => "#" + FiscalJobId;
        /// <summary>
        /// Ready, NeedsReview and Blocked get upper-case labels. Any other state is shown as the
        /// raw string.
        /// </summary>
        public string StateDisplay => IsReady ? "READY" : IsUncertain ? "NEEDS REVIEW" : State == "Blocked" ? "BLOCKED" : State;
        public string LocalNumberDisplay => CheckLocalNumber?.ToString() ?? "—";
        public string PayloadHashDisplay => string.IsNullOrWhiteSpace(PayloadSha256) ? "—" : PayloadSha256!.Substring(0, Math.Min(12, PayloadSha256.Length)) + "…";
        public string PreviousHashDisplay => string.IsNullOrWhiteSpace(PreviousXmlSha256) ? "—" : PreviousXmlSha256!.Substring(0, Math.Min(12, PreviousXmlSha256.Length)) + "…";
        /// <summary>
        /// Without a source document only the operation type is shown. With one, a missing
        /// operation type is replaced by "Документ", for example "Документ #15".
        /// </summary>
        public string SourceDisplay => SourceDocumentId is null
            ? OperationType ?? "—"
            : $"{OperationType ?? "Документ"} #{SourceDocumentId.Value}";
    }

    public sealed class PrroFiscalChainSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroChainAnchorRecord> Profiles { get; set; } = new();
        public List<PrroCheckEnvelopeRecord> Envelopes { get; set; } = new();
        public int TrustedProfiles => Profiles.Count(x => x.IsTrusted);
        public int ReviewProfiles => Profiles.Count(x => x.NeedsReview);
        /// <summary>
        /// Unknown is what is left after trusted and review profiles are subtracted from the total.
        /// </summary>
        public int UnknownProfiles => Profiles.Count - TrustedProfiles - ReviewProfiles;
        public int ReadyEnvelopes => Envelopes.Count(x => x.IsReady);
        /// <summary>
        /// Blocked envelopes are matched here with an ordinal comparison; the record itself has no
        /// IsBlocked flag.
        /// </summary>
        public int BlockedEnvelopes => Envelopes.Count(x => string.Equals(x.State, "Blocked", StringComparison.Ordinal));
        public int ReviewEnvelopes => Envelopes.Count(x => x.IsUncertain);
        public string Summary =>
            $"ПРРО: {Profiles.Count} · trusted: {TrustedProfiles} · unknown: {UnknownProfiles} · review: {ReviewProfiles} · envelopes: {Envelopes.Count} · ready: {ReadyEnvelopes} · blocked: {BlockedEnvelopes} · review: {ReviewEnvelopes}";
    }

    #region Fiscal payload foundation
    public sealed class PrroFiscalTaxGroup
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// A new tax group starts with VatMode and ExciseMode set to "None" and IsActive set to
        /// true until storage sets other values.
        /// </summary>
        public string VatMode { get; set; } = "None";
        public decimal? VatRate { get; set; }
        public string ExciseMode { get; set; } = "None";
        public decimal? ExciseRate { get; set; }
        public string? ProtocolGroupCode { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        public bool RequiresUktzed { get; set; }
        public bool RequiresProductBarcode { get; set; }
        public bool RequiresExciseMark { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// The suffix only shows whether the protocol mapping was verified. A null Code or Name is
        /// shown as "—".
        /// </summary>
        public string Display => (Code ?? "—") + " · " + (Name ?? "—") +
            (ProtocolMappingVerified ? " · verified" : " · mapping?");
    }

    public sealed class PrroProductFiscalSettings
    {
        public long StoreId { get; set; }
        public long ProductId { get; set; }
        public long? TaxGroupId { get; set; }
        /// <summary>
        /// The three Inherit flags start as true, so a settings object that has not been filled in
        /// takes everything from inheritance.
        /// </summary>
        public bool InheritTaxGroup { get; set; } = true;
        public string? TaxGroupCode { get; set; }
        public string? Uktzed { get; set; }
        public bool InheritUktzed { get; set; } = true;
        public string MarkingMode { get; set; } = "None";
        public bool InheritMarkingMode { get; set; } = true;
        /// <summary>
        /// Exists is a flag the caller sets; nothing in this class derives it.
        /// </summary>
        public bool Exists { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class PrroFiscalPaymentMapping
    {
        public long StoreId { get; set; }
        public string PaymentType { get; set; }
        public string? ProtocolCode { get; set; }
        public string? ProtocolName { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        public bool IsEnabled { get; set; } = true;
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// A disabled mapping shows "Вимкнено" whatever its verification state. Verification is
        /// shown only for enabled mappings.
        /// </summary>
        public string StateDisplay => IsEnabled
            ? (ProtocolMappingVerified ? "Verified" : "Потрібна звірка")
            : "Вимкнено";
    }

    /// <summary>
    /// Each mark is tied to an operation type, a source line and an ordinal within that line.
    /// </summary>
    public sealed class PrroFiscalExciseMark
    {
        public string OperationType { get; set; }
        public long SourceLineId { get; set; }
        public int Ordinal { get; set; }
        public string MarkCode { get; set; }
    }

    public sealed class PrroFiscalPayloadItem
    {
        public int Ordinal { get; set; }
        public long SourceLineId { get; set; }
        public long OriginalSaleLineId { get; set; }
        public long ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? ProductBarcode { get; set; }
        public string? UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public string? TaxGroupCode { get; set; }
        public decimal? VatRate { get; set; }
        public string? VatMode { get; set; }
        public decimal? ExciseRate { get; set; }
        public string? ExciseMode { get; set; }
        public string? ProtocolGroupCode { get; set; }
        public bool ProtocolTaxMappingVerified { get; set; }
        public string? Uktzed { get; set; }
        public bool RequiresUktzed { get; set; }
        public bool RequiresProductBarcode { get; set; }
        public bool RequiresExciseMark { get; set; }
        public string? MarkingMode { get; set; }
        public string TaxDisplay => (TaxGroupCode ?? "—") +
            (string.IsNullOrWhiteSpace(Uktzed) ? "" : " · УКТ ЗЕД " + Uktzed);
        /// <summary>
        /// The null check covers a caller setting ExciseMarks to null, since the setter allows it.
        /// Marks are joined with ", ".
        /// </summary>
        public string MarksDisplay => ExciseMarks is null || ExciseMarks.Count == 0
            ? "—"
            : string.Join(", ", ExciseMarks);
        public List<string> ExciseMarks { get; set; } = new();
    }

    public sealed class PrroFiscalPayloadPayment
    {
        public int Ordinal { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string? ProtocolCode { get; set; }
        public string? ProtocolName { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        /// <summary>
        /// When the mapping is verified, a null ProtocolName adds nothing after " · " because
        /// string concatenation treats null as empty. A null code is shown as "—".
        /// </summary>
        public string MappingDisplay => ProtocolMappingVerified
            ? (ProtocolCode ?? "—") + " · " + ProtocolName
            : "Потрібна звірка";
    }

    public sealed class PrroFiscalPayloadSnapshot
    {
        public long Id { get; set; }
        public long FiscalJobId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string? FiscalNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// XmlSchemaStatus starts as "Unverified", so CanEmitXml is false until the status is set
        /// to exactly "Verified".
        /// </summary>
        public string XmlSchemaStatus { get; set; } = "Unverified";
        public string? CanonicalSha256 { get; set; }
        public string ProtocolRevision { get; set; }
        public string? LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool IsBlocked => string.Equals(Status, "Blocked", StringComparison.Ordinal);
        /// <summary>
        /// Both conditions must hold: a snapshot whose Status is "Blocked" cannot emit XML even
        /// when its schema is verified.
        /// </summary>
        public bool CanEmitXml => !IsBlocked &&
            string.Equals(XmlSchemaStatus, "Verified", StringComparison.Ordinal);
        public List<PrroFiscalPayloadItem> Items { get; set; } = new();
        public List<PrroFiscalPayloadPayment> Payments { get; set; } = new();
        /// <summary>
        /// TotalAmount uses the N2 format, so the group and decimal separators follow the current
        /// culture.
        /// </summary>
        public string Summary =>
            $"{OperationType} · job #{FiscalJobId} · leg #{FiscalLegId} · " +
            $"{TotalAmount:N2} грн · {Status} · XML {XmlSchemaStatus}";
    }

    public sealed class PrroFiscalPreparationIssue
    {
        public string Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public long? SourceLineId { get; set; }
        /// <summary>
        /// Only a Severity of exactly "Error" makes an issue an error.
        /// </summary>
        public bool IsError => string.Equals(Severity,
            "Error", StringComparison.Ordinal);
        /// <summary>
        /// Severities other than "Error" and "Warning", null included, are shown as info.
        /// </summary>
        public string SeverityDisplay => Severity switch
        {
            "Error" => "Помилка",
            "Warning" => "Увага",
            _ => "Інфо"
        };
    }

    public sealed class PrroFiscalPreparationResult
    {
        public PrroFiscalPayloadSnapshot? Snapshot { get; set; }
        public List<PrroFiscalPreparationIssue> Issues { get; set; } = new();
        /// <summary>
        /// The property pattern requires a snapshot that is not null and not blocked. Warnings and
        /// info issues never make the result invalid; a single Error issue does.
        /// </summary>
        public bool IsValid => Snapshot is { IsBlocked: false } &&
            !Issues.Any(x => x.IsError);
        /// <summary>
        /// With a snapshot, the message is the snapshot summary plus either a note that there are
        /// no remarks or the total number of issues, whatever their severities.
        /// </summary>
        public string Message => Snapshot is null
            ? "Fiscal payload не створено."
            : Snapshot.Summary +
              (Issues.Count == 0 ? " · без зауважень" : " · issues: " + Issues.Count);
    }
    #endregion
}
