/*
 * Turns a financing opening balance document into an opening journal entry against the
 * OpeningBalance account. Build validates the document and takes exactly one principal and one
 * accrued interest component through C. It checks that they name the same instrument and sum to
 * the total, then emits lines by kind. Borrowing debits OpeningBalance for the total and credits
 * principal and, when nonzero, accrued interest payable; any other kind debits loan principal and
 * nonzero accrued interest receivable and credits OpeningBalance. The two handlers differ only in
 * the type and kind they pass.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class FinancingOpeningPostingPolicy
    {
        /// <summary>
        /// Scans every component rather than stopping at the first match, so a second component
        /// with the same code throws. A missing component, a negative amount, a dimension other
        /// than FinancingInstrument or a blank instrument uid also throws; zero amounts pass this
        /// check.
        /// </summary>
        private static AccountingDocumentComponentDraft C(AccountingDocumentSnapshot d, string code)
        {
            AccountingDocumentComponentDraft found = null;
            foreach (AccountingDocumentComponentDraft c in d.Components)
            {
                if (c.ComponentCode == code)
                {
                    if (found != null)
                    {
                        throw new InvalidOperationException(
                            "Duplicate financing opening component: " + code);
                    }
                    found = c;
                }
            }
            if (found == null
                || found.AmountMinor < 0
                || found.DimensionTypeCode != "FinancingInstrument"
                || string.IsNullOrWhiteSpace(found.DimensionValueStableUid))
            {
                throw new InvalidOperationException(
                    "Invalid financing opening component: " + code);
            }
            return found;
        }

        /// <summary>
        /// Each line is tagged only with the FinancingInstrument dimension. Callers pass the
        /// principal's uid, which equals the interest uid once Build's check has passed.
        /// </summary>
        private static JournalEntryLineDraft L(long a, long dr, long cr, string cur, string memo, string uid)
        {
            return new JournalEntryLineDraft
            {
                AccountId = a,
                DebitMinor = dr,
                CreditMinor = cr,
                CurrencyCode = cur,
                Memo = memo,
                Dimensions = { { "FinancingInstrument", uid } }
            };
        }

        public static JournalEntryDraft Build(
            PostingBuildContext c,
            AccountingDocumentSnapshot d,
            string type,
            string kind)
        {
            if (c == null || d == null || d.DocumentType != type || d.Status != "Draft")
            {
                throw new InvalidOperationException(type + " requires Draft document.");
            }
            var principal = C(d, "FinancingPrincipal");
            var interest = C(d, "FinancingAccruedInterest");
            // Principal must be strictly positive, while interest may be zero. The checked
            // addition throws OverflowException instead of wrapping. Example: principal 10000 and
            // interest 250 require a TotalMinor of 10250.
            if (principal.DimensionValueStableUid != interest.DimensionValueStableUid
                || principal.AmountMinor <= 0
                || d.TotalMinor != checked(principal.AmountMinor + interest.AmountMinor))
            {
                throw new InvalidOperationException(
                    "Financing opening balance components/total are invalid.");
            }
            var e = new JournalEntryDraft
            {
                AccountingDocumentId = d.Id,
                OrganizationId = d.OrganizationId,
                EntryDateLocal = d.AccountingDateLocal
            };
            // Resolved once because both branches post their balancing side to this account.
            long eq = c.Accounts.Resolve("OpeningBalance").AccountId;
            if (kind == "Borrowing")
            {
                e.Lines.Add(L(eq, d.TotalMinor, 0, d.CurrencyCode, "Opening financing liability", principal.DimensionValueStableUid));
                e.Lines.Add(L(c.Accounts.Resolve("FinancingBorrowingPrincipal").AccountId, 0, principal.AmountMinor, d.CurrencyCode, "Opening borrowing principal", principal.DimensionValueStableUid));
                // A zero interest line is skipped, so with interest 0 the borrowing entry has two
                // lines: Dr OpeningBalance 10000 and Cr principal 10000.
                if (interest.AmountMinor > 0)
                {
                    e.Lines.Add(L(c.Accounts.Resolve("FinancingAccruedInterestPayable").AccountId, 0, interest.AmountMinor, d.CurrencyCode, "Opening accrued borrowing interest", principal.DimensionValueStableUid));
                }
            }
            else
            {
                e.Lines.Add(L(c.Accounts.Resolve("FinancingLoanReceivable").AccountId, principal.AmountMinor, 0, d.CurrencyCode, "Opening loan principal", principal.DimensionValueStableUid));
                if (interest.AmountMinor > 0)
                {
                    e.Lines.Add(L(c.Accounts.Resolve("FinancingAccruedInterestReceivable").AccountId, interest.AmountMinor, 0, d.CurrencyCode, "Opening accrued loan interest", principal.DimensionValueStableUid));
                }
                // Credited last with the total, which equals principal plus interest and so
                // balances the one or two debits above.
                e.Lines.Add(L(eq, 0, d.TotalMinor, d.CurrencyCode, "Opening financing asset", principal.DimensionValueStableUid));
            }
            AccountingInvariantPolicy.DemandBalanced(e.Lines);
            return e;
        }
    }

    public sealed class BorrowingFinancingOpeningBalanceV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "BorrowingFinancingOpeningBalanceV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        { return FinancingOpeningPostingPolicy.Build(c, d, "BorrowingFinancingOpeningBalance", "Borrowing"); }
    }

    public sealed class LoanFinancingOpeningBalanceV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "LoanFinancingOpeningBalanceV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        { return FinancingOpeningPostingPolicy.Build(c, d, "LoanFinancingOpeningBalance", "LoanReceivable"); }
    }
}
