/*
 * Builds principal movements for borrowings and loans given: drawdown, disbursement, repayment and
 * receipt. Four handlers call Principal with a fixed type, kind and direction. Principal finds the
 * FinancingInstrument and Funding components with One, and Funding maps the funding dimension to a
 * cash or bank account. It then writes one debit and one credit of the document total. Draft
 * builds the matching input document with both components at the full amount, which is what One
 * later requires.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class FinancingPostingPolicy
    {
        /// <summary>
        /// Scans every component with a case-sensitive code match, and a second match throws.
        /// Example: total 5000 with a matching component of 4999 throws.
        /// </summary>
        public static AccountingDocumentComponentDraft One(AccountingDocumentSnapshot d, string code)
        {
            AccountingDocumentComponentDraft m = null;
            foreach (AccountingDocumentComponentDraft c in d.Components)
            {
                if (c.ComponentCode == code)
                {
                    if (m != null)
                    {
                        throw new InvalidOperationException("Duplicate financing component: " + code);
                    }
                    m = c;
                }
            }

            if (m == null || m.AmountMinor != d.TotalMinor)
            {
                throw new InvalidOperationException(
                    "Financing component is missing or amount differs from document total: " + code);
            }

            return m;
        }

        public static long Funding(PostingBuildContext c, AccountingDocumentComponentDraft f)
        {
            // Only the dimension type picks the account; the UID does not. So every cash account
            // posts to the single RetailCash role.
            if (f.DimensionTypeCode == "CashAccount")
            {
                return c.Accounts.Resolve("RetailCash").AccountId;
            }

            if (f.DimensionTypeCode == "BankAccount")
            {
                return c.Accounts.Resolve("BankCurrent").AccountId;
            }

            throw new InvalidOperationException(
                "Financing funding dimension must be CashAccount or BankAccount.");
        }

        /// <summary>
        /// Every line carries the instrument dimension. The extra dimension is added only when both
        /// its type and UID are non-blank; otherwise it is left out without error.
        /// </summary>
        private static JournalEntryLineDraft Line(
            long account,
            long dr,
            long cr,
            string cur,
            string memo,
            string fin,
            string dim = null,
            string uid = null)
        {
            var l = new JournalEntryLineDraft
            {
                AccountId = account,
                DebitMinor = dr,
                CreditMinor = cr,
                CurrencyCode = cur,
                Memo = memo
            };

            l.Dimensions.Add("FinancingInstrument", fin);

            if (!String.IsNullOrWhiteSpace(dim) && !String.IsNullOrWhiteSpace(uid))
            {
                l.Dimensions.Add(dim, uid);
            }

            return l;
        }

        public static JournalEntryDraft Principal(
            PostingBuildContext c,
            AccountingDocumentSnapshot d,
            string type,
            string kind,
            bool increase)
        {
            // Each failed check gives the same message. The context is checked here before One and
            // Funding use it.
            if (c == null || d == null || d.DocumentType != type || d.Status != "Draft" || d.TotalMinor <= 0L)
            {
                throw new InvalidOperationException(type + " requires a positive Draft document.");
            }

            // Unlike Accrue, this path also rejects a blank instrument UID.
            AccountingDocumentComponentDraft fin = One(d, "FinancingInstrument");
            if (fin.DimensionTypeCode != "FinancingInstrument" ||
                string.IsNullOrWhiteSpace(fin.DimensionValueStableUid))
            {
                throw new InvalidOperationException("FinancingInstrument component is invalid.");
            }

            // The Funding component must also equal the total, and its type chooses the cash or
            // bank account.
            AccountingDocumentComponentDraft f = One(d, "Funding");
            long funding = Funding(c, f);
            // Any kind other than exactly "Borrowing" resolves to the loan receivable account.
            long account =
                c.Accounts.Resolve(
                    kind == "Borrowing"
                        ? "FinancingBorrowingPrincipal"
                        : "FinancingLoanReceivable").AccountId;

            var e = new JournalEntryDraft
            {
                AccountingDocumentId = d.Id,
                OrganizationId = d.OrganizationId,
                EntryDateLocal = d.AccountingDateLocal
            };

            // True when the instrument account is debited: giving a loan raises the receivable,
            // and repaying a borrowing lowers the liability. Example: a 10000 drawdown (Borrowing,
            // increase) debits bank or cash 10000 and credits borrowing principal 10000.
            bool instrumentIncrease =
                (kind == "LoanReceivable" && increase) ||
                (kind == "Borrowing" && !increase);

            if (instrumentIncrease)
            {
                // Only the funding line carries the funding dimension in addition to the
                // instrument one.
                e.Lines.Add(Line(account, d.TotalMinor, 0L, d.CurrencyCode, type + " principal", fin.DimensionValueStableUid));
                e.Lines.Add(Line(funding, 0L, d.TotalMinor, d.CurrencyCode, type + " funding", fin.DimensionValueStableUid, f.DimensionTypeCode, f.DimensionValueStableUid));
            }
            else
            {
                e.Lines.Add(Line(funding, d.TotalMinor, 0L, d.CurrencyCode, type + " funding", fin.DimensionValueStableUid, f.DimensionTypeCode, f.DimensionValueStableUid));
                e.Lines.Add(Line(account, 0L, d.TotalMinor, d.CurrencyCode, type + " principal", fin.DimensionValueStableUid));
            }

            AccountingInvariantPolicy.DemandBalanced(e.Lines);
            return e;
        }

        /// <summary>
        /// Uses one date as both document and accounting date and marks the source as Manual.
        /// DemandValidDraft throws on anything it rejects, so the draft is returned only after
        /// passing it.
        /// </summary>
        public static AccountingDocumentDraft Draft(
            long org,
            string type,
            DateTime date,
            long amount,
            string cur,
            string finUid,
            string fundingType,
            string fundingUid,
            string memo)
        {
            var d = new AccountingDocumentDraft
            {
                OrganizationId = org,
                DocumentType = type,
                DocumentDateLocal = date,
                AccountingDateLocal = date,
                CurrencyCode = cur,
                TotalMinor = amount,
                SourceKind = "Manual",
                Memo = memo
            };

            d.Components.Add(new AccountingDocumentComponentDraft
            {
                ComponentCode = "FinancingInstrument",
                AmountMinor = amount,
                DimensionTypeCode = "FinancingInstrument",
                DimensionValueStableUid = finUid
            });
            d.Components.Add(new AccountingDocumentComponentDraft
            {
                ComponentCode = "Funding",
                AmountMinor = amount,
                DimensionTypeCode = fundingType,
                DimensionValueStableUid = fundingUid
            });

            AccountingDocumentPolicy.DemandValidDraft(d);
            return d;
        }
    }

    /// <summary>
    /// Borrowing drawdown: debits funding and credits borrowing principal.
    /// </summary>
    public sealed class BorrowingDrawdownV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "BorrowingDrawdownV1";
        public string HandlerKey { get { return Key; } }
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            return FinancingPostingPolicy.Principal(c, d, "BorrowingDrawdown", "Borrowing", true);
        }
    }

    /// <summary>
    /// Loan disbursement: debits loan receivable and credits funding.
    /// </summary>
    public sealed class LoanDisbursementV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "LoanDisbursementV1";
        public string HandlerKey { get { return Key; } }
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            return FinancingPostingPolicy.Principal(c, d, "LoanDisbursement", "LoanReceivable", true);
        }
    }

    /// <summary>
    /// Borrowing principal repayment: debits borrowing principal and credits funding.
    /// </summary>
    public sealed class BorrowingPrincipalPaymentV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "BorrowingPrincipalPaymentV1";
        public string HandlerKey { get { return Key; } }
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            return FinancingPostingPolicy.Principal(c, d, "BorrowingPrincipalPayment", "Borrowing", false);
        }
    }

    /// <summary>
    /// Loan principal receipt: debits funding and credits loan receivable.
    /// </summary>
    public sealed class LoanPrincipalReceiptV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "LoanPrincipalReceiptV1";
        public string HandlerKey { get { return Key; } }
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            return FinancingPostingPolicy.Principal(c, d, "LoanPrincipalReceipt", "LoanReceivable", false);
        }
    }
}
