/*
 * Data shapes for building journal entries: a line with account, debit and credit amounts,
 * currency, memo and dimensions; an entry that groups lines for one document; and the context a
 * posting handler receives, which includes the account lookup.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class JournalEntryLineDraft
    {
        public long AccountId { get; set; }
        public long DebitMinor { get; set; }
        public long CreditMinor { get; set; }
        public string CurrencyCode { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so "Counterparty" and "counterparty" are
        /// separate dimensions.
        /// </summary>
        public Dictionary<string, string> Dimensions { get; set; }
            = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class JournalEntryDraft
    {
        public long AccountingDocumentId { get; set; }
        public long OrganizationId { get; set; }
        public DateTime EntryDateLocal { get; set; }
        public List<JournalEntryLineDraft> Lines { get; set; }
            = new List<JournalEntryLineDraft>();
    }

    public sealed class PostingBuildContext
    {
        public long AccountingDocumentId { get; set; }
        public long OrganizationId { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public long PostingRuleRevisionId { get; set; }
        public IAccountRoleLookup Accounts { get; set; }
    }
}
