/*
 * Posts a Draft BankTransfer as a two-line journal entry on the single BankCurrent ledger account,
 * with the two bank analytics as the only thing that tells the lines apart. It checks the document
 * header, indexes components by code, validates both analytics, resolves the account through the
 * context and requires the entry to pass AccountingInvariantPolicy.DemandBalanced.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// BankTransferV1 built-in posting handler.
    ///
    /// Debit target BankAccount, credit source BankAccount.
    /// The two analytics must be distinct. This handler never routes through an external payment,
    /// receivable, payable, or revenue/expense account.
    /// </summary>
    public sealed class BankTransferV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "BankTransferV1";

        public string HandlerKey => Key;

        public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
        {
            if (context == null || document == null) throw new ArgumentNullException();
            if (document.DocumentType != "BankTransfer"
                || document.Status != "Draft"
                || document.TotalMinor <= 0)
            {
                throw new InvalidOperationException("BankTransferV1 requires positive Draft BankTransfer.");
            }

            // Components are looked up by code with ordinal comparison. Dictionary.Add throws
            // ArgumentException when two components share a code, so duplicates never reach
            // posting.
            Dictionary<string, AccountingDocumentComponentDraft> byCode =
                new Dictionary<string, AccountingDocumentComponentDraft>(StringComparer.Ordinal);
            foreach (AccountingDocumentComponentDraft c in document.Components)
            {
                byCode.Add(c.ComponentCode, c);
            }
            // Both components must exist and each must equal the total. For example, a total of
            // 5000 needs Source 5000 and Target 5000, so a split transfer is rejected.
            if (!byCode.ContainsKey("Source") || !byCode.ContainsKey("Target")
                || byCode["Source"].AmountMinor != document.TotalMinor
                || byCode["Target"].AmountMinor != document.TotalMinor)
            {
                throw new InvalidOperationException("BankTransfer requires Source and Target components equal to document total.");
            }

            AccountingDocumentComponentDraft source = byCode["Source"];
            AccountingDocumentComponentDraft target = byCode["Target"];
            // Both sides must be BankAccount analytics with non-blank, different uids. Both lines
            // hit the same ledger account, so only the dimension separates them.
            if (source.DimensionTypeCode != "BankAccount"
                || target.DimensionTypeCode != "BankAccount"
                || string.IsNullOrWhiteSpace(source.DimensionValueStableUid)
                || string.IsNullOrWhiteSpace(target.DimensionValueStableUid)
                || source.DimensionValueStableUid == target.DimensionValueStableUid)
            {
                throw new InvalidOperationException("BankTransfer requires two distinct BankAccount analytics.");
            }

            // One account serves both lines. For a total of 5000 the entry credits 5000 on the
            // source analytic and debits 5000 on the target, so the account itself nets to zero.
            long bankAccountId = context.Accounts.Resolve("BankCurrent").AccountId;
            var sourceLine = new JournalEntryLineDraft
            {
                AccountId = bankAccountId,
                CreditMinor = document.TotalMinor,
                CurrencyCode = document.CurrencyCode,
                Memo = "Internal bank transfer source"
            };
            sourceLine.Dimensions.Add("BankAccount", source.DimensionValueStableUid);

            var targetLine = new JournalEntryLineDraft
            {
                AccountId = bankAccountId,
                DebitMinor = document.TotalMinor,
                CurrencyCode = document.CurrencyCode,
                Memo = "Internal bank transfer target"
            };
            targetLine.Dimensions.Add("BankAccount", target.DimensionValueStableUid);

            JournalEntryDraft je = new JournalEntryDraft
            {
                AccountingDocumentId = document.Id,
                OrganizationId = document.OrganizationId,
                EntryDateLocal = document.AccountingDateLocal,
                Lines = { sourceLine, targetLine }
            };
            AccountingInvariantPolicy.DemandBalanced(je.Lines);
            return je;
        }
    }
}
