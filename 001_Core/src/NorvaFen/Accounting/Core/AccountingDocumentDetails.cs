/*
 * Holds read-side detail types for one accounting document. The header carries organization and
 * counterparty snapshots, source evidence and application evidence, and child collections hold
 * product lines, payments, components, direct account lines and posted journal entries with their
 * lines. All amounts are long integers and all child collections start empty, so a fresh instance
 * can be enumerated without null checks.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// StableUid is a string here, whereas AccountingDocumentSnapshot uses a Guid. Code that maps
    /// between them must convert.
    /// </summary>
    public sealed class AccountingDocumentDetail
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationLegalName { get; set; }
        public string OrganizationLegalForm { get; set; }
        public string OrganizationTaxId { get; set; }
        public string OrganizationVatNumber { get; set; }
        public string OrganizationLegalAddress { get; set; }
        public string OrganizationDirectorName { get; set; }
        public string OrganizationAccountantName { get; set; }
        public string DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentDateLocal { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public string Status { get; set; }
        public string CurrencyCode { get; set; }
        public long TotalMinor { get; set; }
        public long? CounterpartyId { get; set; }
        public string CounterpartyName { get; set; }
        public string CounterpartyLegalName { get; set; }
        public string CounterpartyTaxId { get; set; }
        public string ContractNumber { get; set; }
        public string SourceKind { get; set; }
        public string WarehouseStableUid { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// This is nullable on the header but non-nullable on AccountingApplicationEvidenceDetail.
        /// A document can show no revision while its application evidence, when present, always
        /// carries one.
        /// </summary>
        public long? PostingRuleRevisionId { get; set; }
        public AccountingSourceEvidenceDetail Source { get; set; }
        public AccountingApplicationEvidenceDetail ApplicationEvidence { get; set; }
        /// <summary>
        /// These initializers give every new detail empty lists. A setter can still replace them
        /// with null.
        /// </summary>
        public List<AccountingDocumentDetailLine> Lines { get; set; } = new List<AccountingDocumentDetailLine>();
        public List<AccountingDocumentDetailPayment> Payments { get; set; } = new List<AccountingDocumentDetailPayment>();
        public List<AccountingDocumentDetailComponent> Components { get; set; } = new List<AccountingDocumentDetailComponent>();
        public List<AccountingDocumentDirectLineDetail> DirectLines { get; set; } = new List<AccountingDocumentDirectLineDetail>();
        public List<AccountingJournalEntryDetail> JournalEntries { get; set; } = new List<AccountingJournalEntryDetail>();
    }

    public sealed class AccountingDocumentDetailLine
    {
        public int LineNo { get; set; }
        public string ExternalProductKey { get; set; }
        public string ProductName { get; set; }
        public string UnitCode { get; set; }
        /// <summary>
        /// Quantity is kept as text, not as a number. Any parsing and culture handling is left to
        /// whoever consumes it.
        /// </summary>
        public string QuantityDecimal { get; set; }
        public long? UnitPriceMinor { get; set; }
        public long LineTotalMinor { get; set; }
        public long? CostTotalMinor { get; set; }
        public string Memo { get; set; }
    }

    public sealed class AccountingDocumentDetailPayment
    {
        public int LineNo { get; set; }
        public string PaymentType { get; set; }
        public long AmountMinor { get; set; }
        public string DimensionTypeCode { get; set; }
        public string DimensionValueStableUid { get; set; }
        public string Memo { get; set; }
    }

    public sealed class AccountingDocumentDetailComponent
    {
        public string Code { get; set; }
        public long AmountMinor { get; set; }
        public string DimensionTypeCode { get; set; }
        public string DimensionValueStableUid { get; set; }
        public string Memo { get; set; }
    }

    public sealed class AccountingDocumentDirectLineDetail
    {
        public int LineNo { get; set; }
        public long AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public long DebitMinor { get; set; }
        public long CreditMinor { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// The ordinal comparer makes dimension keys case-sensitive, so "Warehouse" and "warehouse"
        /// would be two separate entries.
        /// </summary>
        public Dictionary<string, string> Dimensions { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class AccountingJournalEntryDetail
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public string State { get; set; }
        public DateTime EntryDateLocal { get; set; }
        /// <summary>
        /// Null means this entry reverses nothing. Otherwise it holds the Id of the journal entry
        /// it reverses.
        /// </summary>
        public long? ReversesEntryId { get; set; }
        public List<AccountingJournalLineDetail> Lines { get; set; } = new List<AccountingJournalLineDetail>();
    }

    public sealed class AccountingJournalLineDetail
    {
        public int LineNo { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        /// <summary>
        /// Debit and credit are separate long fields on each line rather than one signed amount.
        /// </summary>
        public long DebitMinor { get; set; }
        public long CreditMinor { get; set; }
        public string CurrencyCode { get; set; }
        public string Memo { get; set; }
        public Dictionary<string, string> Dimensions { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class AccountingSourceEvidenceDetail
    {
        public string SourceSystem { get; set; }
        public string SourceInstallationId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        /// <summary>
        /// The source entity is identified by system, installation, type and id. This integer
        /// version tells successive versions of that same entity apart.
        /// </summary>
        public int SourceEntityVersion { get; set; }
        public string SourceEventId { get; set; }
        public DateTime OccurredAtUtc { get; set; }
        public string PayloadSha256 { get; set; }
    }

    public sealed class AccountingApplicationEvidenceDetail
    {
        public long IntegrationInboxId { get; set; }
        public string ProjectedDocumentType { get; set; }
        public string ProjectedDocumentSha256 { get; set; }
        /// <summary>
        /// Links one application of an inbox item to the posting rule revision used and the journal
        /// entry produced.
        /// </summary>
        public long PostingRuleRevisionId { get; set; }
        public long JournalEntryId { get; set; }
        public DateTime AppliedAtUtc { get; set; }
    }
}
