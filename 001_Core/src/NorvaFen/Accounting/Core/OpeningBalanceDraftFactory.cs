/*
 * Builds an OpeningBalance accounting document draft from direct posting lines. Each line is
 * copied into the document and into a parallel list of journal entry lines. The document is then
 * validated, and the journal copies are checked for balance before the draft is returned.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class OpeningBalanceDraftFactory
    {
        public static AccountingDocumentDraft Create(
            long organizationId,
            DateTime accountingDateLocal,
            string currencyCode,
            IEnumerable<AccountingDirectPostingLineDraft> lines,
            string memo)
        {
            if (lines == null) throw new ArgumentNullException("lines");
            // Both dates take the same value with Kind set to Unspecified, so they stay calendar
            // dates; TotalMinor starts at zero.
            var document = new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = "OpeningBalance",
                DocumentDateLocal = DateTime.SpecifyKind(accountingDateLocal, DateTimeKind.Unspecified),
                AccountingDateLocal = DateTime.SpecifyKind(accountingDateLocal, DateTimeKind.Unspecified),
                CurrencyCode = currencyCode,
                TotalMinor = 0,
                SourceKind = "Manual",
                Memo = memo
            };
            // These lines exist only for the balance check and are discarded afterwards.
            var entryLines = new List<JournalEntryLineDraft>();
            foreach (var source in lines)
            {
                if (source == null) throw new InvalidOperationException("Opening balance contains a null line.");
                document.DirectLines.Add(source);
                var line = new JournalEntryLineDraft
                {
                    AccountId = source.AccountId,
                    DebitMinor = source.DebitMinor,
                    CreditMinor = source.CreditMinor,
                    CurrencyCode = currencyCode,
                    Memo = source.Memo
                };
                foreach (var dimension in source.Dimensions) line.Dimensions.Add(dimension.Key, dimension.Value);
                entryLines.Add(line);
            }
            AccountingDocumentPolicy.DemandValidDraft(document);
            // Runs after document validation, so a document error is reported before an imbalance.
            AccountingInvariantPolicy.DemandBalanced(entryLines);
            return document;
        }
    }
}
