/*
 * Builds the journal entry for a financing interest settlement document. The two handlers fix the
 * document type and kind, and Settle checks the document, resolves accounts and emits a two-line
 * entry for the document total in the document currency. For kind Borrowing it debits accrued
 * interest payable and credits the funding account; any other kind debits funding and credits
 * accrued interest receivable. Every line carries the financing instrument dimension, and the
 * funding line also carries the funding dimension.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class FinancingInterestSettlementPostingPolicy
    {
        /// <summary>
        /// Builds one line and always adds the FinancingInstrument dimension. The second dimension
        /// is added only when both its type code and value are non-blank, so the payable and
        /// receivable lines, which pass neither, get only the instrument.
        /// </summary>
        private static JournalEntryLineDraft L(long a, long dr, long cr, string cur, string memo, string fin, string dim = null, string uid = null)
        {
            var l = new JournalEntryLineDraft
            {
                AccountId = a,
                DebitMinor = dr,
                CreditMinor = cr,
                CurrencyCode = cur,
                Memo = memo
            };
            l.Dimensions.Add("FinancingInstrument", fin);
            if (!string.IsNullOrWhiteSpace(dim) && !string.IsNullOrWhiteSpace(uid))
            {
                l.Dimensions.Add(dim, uid);
            }

            return l;
        }

        public static JournalEntryDraft Settle(PostingBuildContext c, AccountingDocumentSnapshot d, string type, string kind)
        {
            // Rejects a null document, a type other than the handler's, any status other than
            // Draft, and a zero or negative total. Both lines use TotalMinor as their only amount.
            if (d == null || d.DocumentType != type || d.Status != "Draft" || d.TotalMinor <= 0)
            {
                throw new InvalidOperationException(type + " requires positive Draft document.");
            }

            var fin = FinancingPostingPolicy.One(d, "FinancingInstrument");
            var fund = FinancingPostingPolicy.One(d, "Funding");
            // fa is the account id used on the funding line, obtained from the funding component
            // through FinancingPostingPolicy.Funding.
            var fa = FinancingPostingPolicy.Funding(c, fund);
            var e = new JournalEntryDraft
            {
                AccountingDocumentId = d.Id,
                OrganizationId = d.OrganizationId,
                EntryDateLocal = d.AccountingDateLocal
            };
            // Only the exact string Borrowing takes this branch; LoanReceivable and any other kind
            // fall to the receivable branch. Example: a total of 1250 gives Dr payable 1250 and Cr
            // funding 1250.
            if (kind == "Borrowing")
            {
                e.Lines.Add(L(c.Accounts.Resolve("FinancingAccruedInterestPayable").AccountId,
                    d.TotalMinor,
                    0,
                    d.CurrencyCode,
                    type + " payable",
                    fin.DimensionValueStableUid));
                e.Lines.Add(L(fa,
                    0,
                    d.TotalMinor,
                    d.CurrencyCode,
                    type + " funding",
                    fin.DimensionValueStableUid,
                    fund.DimensionTypeCode,
                    fund.DimensionValueStableUid));
            }
            else
            {
                e.Lines.Add(L(fa,
                    d.TotalMinor,
                    0,
                    d.CurrencyCode,
                    type + " funding",
                    fin.DimensionValueStableUid,
                    fund.DimensionTypeCode,
                    fund.DimensionValueStableUid));
                e.Lines.Add(L(c.Accounts.Resolve("FinancingAccruedInterestReceivable").AccountId,
                    0,
                    d.TotalMinor,
                    d.CurrencyCode,
                    type + " receivable",
                    fin.DimensionValueStableUid));
            }

            // Both lines carry the same amount on opposite sides, and the lines are passed to the
            // balance check before the entry is returned.
            AccountingInvariantPolicy.DemandBalanced(e.Lines);
            return e;
        }
    }

    public sealed class BorrowingInterestPaymentV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "BorrowingInterestPaymentV1";
        public string HandlerKey => Key;

        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            return FinancingInterestSettlementPostingPolicy.Settle(c,
                d,
                "BorrowingInterestPayment",
                "Borrowing");
        }
    }

    public sealed class LoanInterestReceiptV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "LoanInterestReceiptV1";
        public string HandlerKey => Key;

        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            return FinancingInterestSettlementPostingPolicy.Settle(c,
                d,
                "LoanInterestReceipt",
                "LoanReceivable");
        }
    }
}
