/*
 * Holds input and stored-state shapes for accounting documents. A draft carries what a caller
 * submits, with only ids for counterparty and contract. A snapshot adds identity, number, status,
 * resolved stable uids and the posting rule revision, and it reuses the draft line, payment,
 * component and direct-line types for its children. All child lists start empty.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// This same type serves as a draft input and as a snapshot child. A field added here appears
    /// in both.
    /// </summary>
    public sealed class AccountingDocumentLineDraft
    {
        public string ExternalProductKey { get; set; }
        public string ProductNameSnapshot { get; set; }
        public string UnitCodeSnapshot { get; set; }
        public string QuantityDecimal { get; set; }
        public long? UnitPriceMinor { get; set; }
        public long LineTotalMinor { get; set; }
        public long? CostTotalMinor { get; set; }
        public string Memo { get; set; }
    }

    public sealed class AccountingDocumentPaymentDraft
    {
        public string PaymentType { get; set; }
        public long AmountMinor { get; set; }
        public string DimensionTypeCode { get; set; }
        public string DimensionValueStableUid { get; set; }
        public string Memo { get; set; }
    }

    public sealed class AccountingDocumentComponentDraft
    {
        public string ComponentCode { get; set; }
        public long AmountMinor { get; set; }
        public string DimensionTypeCode { get; set; }
        public string DimensionValueStableUid { get; set; }
        public string Memo { get; set; }
    }

    /// <summary>
    /// Direct lines name a posting account by its numeric id. The detail counterpart also carries
    /// the account code and name.
    /// </summary>
    public sealed class AccountingDirectPostingLineDraft
    {
        public long AccountId { get; set; }
        public long DebitMinor { get; set; }
        public long CreditMinor { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// The ordinal comparer makes dimension keys case-sensitive, the same as in the detail line
        /// types.
        /// </summary>
        public Dictionary<string, string> Dimensions { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class AccountingDocumentDraft
    {
        public long OrganizationId { get; set; }
        public string DocumentType { get; set; }
        public DateTime DocumentDateLocal { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public string CurrencyCode { get; set; }
        public long TotalMinor { get; set; }
        public long? CounterpartyId { get; set; }
        /// <summary>
        /// The draft takes only ids here. The snapshot carries ContractStableUid and
        /// CounterpartyStableUid as well.
        /// </summary>
        public long? ContractId { get; set; }
        public string SourceKind { get; set; }
        /// <summary>
        /// Both the draft and the snapshot hold a single warehouse stable uid on the header, not
        /// one per line.
        /// </summary>
        public string WarehouseDimensionStableUid { get; set; }
        public string Memo { get; set; }
        public List<AccountingDocumentLineDraft> Lines { get; set; } = new List<AccountingDocumentLineDraft>();
        public List<AccountingDocumentPaymentDraft> Payments { get; set; } = new List<AccountingDocumentPaymentDraft>();
        public List<AccountingDocumentComponentDraft> Components { get; set; } = new List<AccountingDocumentComponentDraft>();
        public List<AccountingDirectPostingLineDraft> DirectLines { get; set; } = new List<AccountingDirectPostingLineDraft>();
    }

    public sealed class AccountingDocumentSnapshot
    {
        public long Id { get; set; }
        /// <summary>
        /// StableUid is a Guid here, whereas the detail and attachment types hold it as a string.
        /// </summary>
        public Guid StableUid { get; set; }
        public long OrganizationId { get; set; }
        public string DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentDateLocal { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public string Status { get; set; }
        public string CurrencyCode { get; set; }
        public long TotalMinor { get; set; }
        public long? CounterpartyId { get; set; }
        public string CounterpartyStableUid { get; set; }
        public long? ContractId { get; set; }
        public string ContractStableUid { get; set; }
        public string SourceKind { get; set; }
        public string WarehouseDimensionStableUid { get; set; }
        /// <summary>
        /// Nullable, so a snapshot can exist with no posting rule revision recorded.
        /// </summary>
        public long? PostingRuleRevisionId { get; set; }
        public string Memo { get; set; }
        public List<AccountingDocumentLineDraft> Lines { get; set; } = new List<AccountingDocumentLineDraft>();
        public List<AccountingDocumentPaymentDraft> Payments { get; set; } = new List<AccountingDocumentPaymentDraft>();
        public List<AccountingDocumentComponentDraft> Components { get; set; } = new List<AccountingDocumentComponentDraft>();
        public List<AccountingDirectPostingLineDraft> DirectLines { get; set; } = new List<AccountingDirectPostingLineDraft>();
    }
}
