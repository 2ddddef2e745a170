/*
 * Posts a Draft CashBankTransfer as two journal lines. The target side is debited and the source
 * side credited for the document total, each on RetailCash or BankCurrent according to its
 * analytic type. The entry must pass AccountingInvariantPolicy.DemandBalanced before it is
 * returned.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class CashBankTransferV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "CashBankTransferV1";
        public string HandlerKey => Key;

        public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot d)
        {
            // A null context or null document throws InvalidOperationException here. So do a wrong
            // document type, a non-Draft status and a total of zero or less.
            if (context == null || d == null || d.DocumentType != "CashBankTransfer"
                || d.Status != "Draft" || d.TotalMinor <= 0)
            {
                throw new InvalidOperationException("CashBankTransferV1 requires positive Draft CashBankTransfer.");
            }
            AccountingDocumentComponentDraft source = null, target = null;
            // Scans every component; if a code appears twice, the later component wins.
            foreach (AccountingDocumentComponentDraft c in d.Components)
            {
                if (c.ComponentCode == "Source") source = c;
                else if (c.ComponentCode == "Target") target = c;
            }
            if (source == null || target == null || source.AmountMinor != d.TotalMinor || target.AmountMinor != d.TotalMinor)
            {
                throw new InvalidOperationException("CashBankTransfer Source/Target amounts must equal total.");
            }
            bool sourceCash = source.DimensionTypeCode == "CashAccount";
            bool targetCash = target.DimensionTypeCode == "CashAccount";
            bool sourceBank = source.DimensionTypeCode == "BankAccount";
            bool targetBank = target.DimensionTypeCode == "BankAccount";
            // The allowed pairs are cash to bank and bank to cash. Cash to cash, bank to bank, any
            // other type code and blank uids all throw.
            if (!((sourceCash && targetBank) || (sourceBank && targetCash))
                || string.IsNullOrWhiteSpace(source.DimensionValueStableUid)
                || string.IsNullOrWhiteSpace(target.DimensionValueStableUid))
            {
                throw new InvalidOperationException("CashBankTransfer requires exactly one CashAccount and one BankAccount.");
            }
            JournalEntryDraft je = new JournalEntryDraft
            {
                AccountingDocumentId = d.Id,
                OrganizationId = d.OrganizationId,
                EntryDateLocal = d.AccountingDateLocal
            };
            // For example, a cash-to-bank transfer of 3000 debits BankCurrent 3000 tagged with the
            // target BankAccount uid. It credits RetailCash 3000 tagged with the source
            // CashAccount uid.
            JournalEntryLineDraft debit = new JournalEntryLineDraft
            {
                AccountId = context.Accounts.Resolve(targetCash ? "RetailCash" : "BankCurrent").AccountId,
                DebitMinor = d.TotalMinor,
                CurrencyCode = d.CurrencyCode,
                Memo = "Money transfer target"
            };
            // The dimension key is the component's own type code, so each line carries the
            // analytic that matches its account.
            debit.Dimensions.Add(target.DimensionTypeCode, target.DimensionValueStableUid);
            JournalEntryLineDraft credit = new JournalEntryLineDraft
            {
                AccountId = context.Accounts.Resolve(sourceCash ? "RetailCash" : "BankCurrent").AccountId,
                CreditMinor = d.TotalMinor,
                CurrencyCode = d.CurrencyCode,
                Memo = "Money transfer source"
            };
            credit.Dimensions.Add(source.DimensionTypeCode, source.DimensionValueStableUid);
            je.Lines.Add(debit);
            je.Lines.Add(credit);
            AccountingInvariantPolicy.DemandBalanced(je.Lines);
            return je;
        }
    }
}
