/*
 * Two plain data shapes for a document register: a filter with an organization, a local date
 * range, optional type, status and source criteria and a row limit, and a row describing one
 * accounting document with its total, counterparty, source and linked journal entry state.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingDocumentRegisterFilter
    {
        public long OrganizationId { get; set; }
        public DateTime FromLocal { get; set; }
        public DateTime ToLocal { get; set; }
        public string DocumentType { get; set; }
        public string Status { get; set; }
        public string SourceKind { get; set; }
        /// <summary>
        /// Defaults to 500 when not set, and the class itself puts no bounds on the value.
        /// </summary>
        public int Limit { get; set; } = 500;
    }

    public sealed class AccountingDocumentRegisterRow
    {
        public long AccountingDocumentId { get; set; }
        public string StableUid { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public string DocumentNumber { get; set; }
        public string DocumentType { get; set; }
        public string Status { get; set; }
        public long TotalMinor { get; set; }
        public string CurrencyCode { get; set; }
        public long? CounterpartyId { get; set; }
        public string CounterpartyName { get; set; }
        public string SourceKind { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public long? JournalEntryId { get; set; }
        public string JournalState { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? PostedAtUtc { get; set; }
    }
}
