/*
 * Read-only shapes for a fiscal inspector view. Internal source classes hold the raw fiscal leg
 * with its items and payments. Public row classes carry what the inspector shows for one fiscal
 * job: its item lines, its payments and the issues found. PrroFiscalInspectorDocument gathers
 * these together, and its computed properties combine the stored and recomputed SHA-256 hashes,
 * the payload status and the issue list into a verdict on whether the payload can run. Display
 * properties only build text from stored values and change no state.
 */
namespace NorvaFen.Models
{
    /// <summary>
    /// Raw data of one fiscal leg as loaded for inspection. Items and Payments start as empty
    /// lists, so a leg with no lines reads as empty rather than null unless a caller assigns null.
    /// </summary>
    internal sealed class PrroFiscalLegSource
    {
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string FiscalNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public System.Collections.Generic.List<PrroFiscalLegSourceItem> Items { get; set; }
            = new System.Collections.Generic.List<PrroFiscalLegSourceItem>();
        public System.Collections.Generic.List<PrroFiscalLegSourcePayment> Payments { get; set; }
            = new System.Collections.Generic.List<PrroFiscalLegSourcePayment>();
    }

    /// <summary>
    /// One source line of a leg. Amounts are kept as given and nothing here computes LineTotal from
    /// Quantity, UnitPrice and DiscountAmount.
    /// </summary>
    internal sealed class PrroFiscalLegSourceItem
    {
        public long SourceLineId { get; set; }
        public long OriginalSaleLineId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductBarcode { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
    }

    internal sealed class PrroFiscalLegSourcePayment
    {
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// One finding about a fiscal job. Severity is a free string whose known values are "Error",
    /// "Warning" and "Success".
    /// </summary>
    public sealed class PrroFiscalInspectorIssue
    {
        public string Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Ordinal, case-sensitive match, so only the exact "Error" counts and "error" or null give
        /// false. Only such issues make PrroFiscalInspectorDocument.HasErrors true.
        /// </summary>
        public bool IsError => string.Equals(Severity, "Error", System.StringComparison.Ordinal);
        /// <summary>
        /// Maps the three known severities to Ukrainian labels. Any other value, null included,
        /// falls to the info label.
        /// </summary>
        public string SeverityDisplay => Severity switch
        {
            "Error" => "Помилка",
            "Warning" => "Увага",
            "Success" => "OK",
            _ => "Інфо"
        };
    }

    public sealed class PrroFiscalInspectorJobRow
    {
        public long FiscalJobId { get; set; }
        public string OperationType { get; set; }
        public long? FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string FiscalNumber { get; set; }
        public string JobStatus { get; set; }
        public string PayloadStatus { get; set; }
        public decimal? TotalAmount { get; set; }

        /// <summary>
        /// Builds one list line with a placeholder for each null. For example, Sale with job 42, no
        /// fiscal number, null payload status and job status Pending gives "Sale · job #42 · ПРРО —
        /// · без payload · Pending".
        /// </summary>
        public string Display =>
            (OperationType ?? "?") + " · job #" + FiscalJobId +
            " · ПРРО " + (FiscalNumber ?? "—") + " · " + (PayloadStatus ?? "без payload") + " · " + (JobStatus ?? "?");
    }

    public sealed class PrroFiscalInspectorItemRow
    {
        public int Ordinal { get; set; }
        public long SourceLineId { get; set; }
        public long OriginalSaleLineId { get; set; }
        public string ProductName { get; set; }
        public string ProductBarcode { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public string TaxGroupCode { get; set; }
        public string ProtocolGroupCode { get; set; }
        public string Uktzed { get; set; }
        public string MarksDisplay { get; set; }

        /// <summary>
        /// Shows the tax group first, or "—" when it is null. The protocol group is appended after
        /// " / " only when it has non-blank text, so "A" with "1" gives "A / 1", and null with "1"
        /// gives "— / 1".
        /// </summary>
        public string TaxDisplay =>
            (TaxGroupCode ?? "—") +
            (string.IsNullOrWhiteSpace(ProtocolGroupCode) ? string.Empty : " / " + ProtocolGroupCode);
    }

    public sealed class PrroFiscalInspectorPaymentRow
    {
        public int Ordinal { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string ProtocolCode { get; set; }
        public string ProtocolName { get; set; }
        public bool ProtocolMappingVerified { get; set; }

        /// <summary>
        /// Code and name are shown only once ProtocolMappingVerified is true; an unverified row
        /// shows "Не verified" whatever the code holds. A verified row with code "0" and a blank
        /// name shows just "0".
        /// </summary>
        public string MappingDisplay => ProtocolMappingVerified
            ? (ProtocolCode ?? "—") +
              (string.IsNullOrWhiteSpace(ProtocolName) ? string.Empty : " · " + ProtocolName)
            : "Не verified";
    }

    /// <summary>
    /// Full inspection result for one fiscal job, covering saga, job, payload snapshot and
    /// preparation fields, plus its item rows, payment rows and issues.
    /// </summary>
    public sealed class PrroFiscalInspectorDocument
    {
        public long SagaId { get; set; }
        public string SagaStatus { get; set; }

        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long FiscalJobId { get; set; }
        public long? FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string FiscalNumber { get; set; }
        public string JobStatus { get; set; }
        public int JobAttemptCount { get; set; }
        public string JobLastError { get; set; }
        public string IdempotencyKey { get; set; }

        public long? SnapshotId { get; set; }
        public string PayloadStatus { get; set; }
        public decimal TotalAmount { get; set; }
        public string CanonicalSha256 { get; set; }
        public string RecomputedSha256 { get; set; }
        public string ProtocolRevision { get; set; }
        public string XmlSchemaStatus { get; set; }
        public string PayloadLastError { get; set; }

        public string PreparationStatus { get; set; }
        public string PreparationLastError { get; set; }
        public System.DateTime? PayloadUpdatedAt { get; set; }

        public System.Collections.Generic.List<PrroFiscalInspectorItemRow> Items { get; set; }
            = new System.Collections.Generic.List<PrroFiscalInspectorItemRow>();
        public System.Collections.Generic.List<PrroFiscalInspectorPaymentRow> Payments { get; set; }
            = new System.Collections.Generic.List<PrroFiscalInspectorPaymentRow>();
        public System.Collections.Generic.List<PrroFiscalInspectorIssue> Issues { get; set; }
            = new System.Collections.Generic.List<PrroFiscalInspectorIssue>();

        /// <summary>
        /// True only when a stored hash exists and the recomputed one equals it ignoring letter
        /// case, so upper- and lower-case hex of the same digest match. A blank stored hash fails
        /// even if the recomputed one is blank too.
        /// </summary>
        public bool HashMatches =>
            !string.IsNullOrWhiteSpace(CanonicalSha256) &&
            string.Equals(CanonicalSha256, RecomputedSha256, System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Scans Issues on every read, so adding an issue changes HasErrors and every property
        /// built on it at once.
        /// </summary>
        public bool HasErrors => Issues.Exists(x => x.IsError);
        /// <summary>
        /// The run gate. The payload status must be exactly "Frozen", the hashes must match and no
        /// issue may have Error severity; warnings do not block.
        /// </summary>
        public bool IsRunnableByPayload =>
            string.Equals(PayloadStatus, "Frozen", System.StringComparison.Ordinal) && HashMatches && !HasErrors;
        /// <summary>
        /// Errors take precedence over the hash result. A matching hash with one error issue still
        /// shows the attention label, while no errors and no match shows the not-ready label.
        /// </summary>
        public string IntegrityDisplay => HasErrors ? "Потребує уваги" : HashMatches ? "Цілісність OK" : "Не готово";
    }
}
