/*
 * Builds two-line interest accrual entries for financing documents. Both handlers delegate to
 * Accrue with a fixed document type and instrument kind. Accrue checks the document and gets its
 * single FinancingInstrument component through FinancingPostingPolicy.One. It then posts the total
 * either as expense against payable or as receivable against income, tagging both lines with the
 * instrument's stable UID.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class FinancingInterestPostingPolicy
    {
        /// <summary>
        /// Each line gets exactly one dimension, FinancingInstrument. Callers pass zero for the
        /// unused side.
        /// </summary>
        private static JournalEntryLineDraft Line(
            long account,
            long dr,
            long cr,
            string cur,
            string memo,
            string uid)
        {
            return new JournalEntryLineDraft
            {
                AccountId = account,
                DebitMinor = dr,
                CreditMinor = cr,
                CurrencyCode = cur,
                Memo = memo,
                Dimensions =
                {
                    { "FinancingInstrument", uid }
                }
            };
        }

        public static JournalEntryDraft Accrue(
            PostingBuildContext c,
            AccountingDocumentSnapshot d,
            string type,
            string kind)
        {
            // A null document, wrong type, non-Draft status or non-positive total all throw the
            // same message.
            if (d == null || d.DocumentType != type || d.Status != "Draft" || d.TotalMinor <= 0L)
            {
                throw new InvalidOperationException(type + " requires positive Draft document.");
            }

            // One throws when the component is missing, duplicated or differs from the total, so
            // past this line its amount equals TotalMinor.
            AccountingDocumentComponentDraft fin =
                FinancingPostingPolicy.One(d, "FinancingInstrument");

            // A matching component code is not enough; the component's dimension type must also be
            // FinancingInstrument.
            if (fin.DimensionTypeCode != "FinancingInstrument")
            {
                throw new InvalidOperationException("FinancingInstrument component is invalid.");
            }

            var e = new JournalEntryDraft
            {
                AccountingDocumentId = d.Id,
                OrganizationId = d.OrganizationId,
                EntryDateLocal = d.AccountingDateLocal
            };

            // Any kind other than exactly "Borrowing" takes the receivable branch. Example: a
            // Borrowing document of 1250 debits interest expense 1250 and credits accrued payable
            // 1250.
            if (kind == "Borrowing")
            {
                e.Lines.Add(Line(
                    c.Accounts.Resolve("FinancingInterestExpense").AccountId,
                    d.TotalMinor, 0L, d.CurrencyCode, type + " expense",
                    fin.DimensionValueStableUid));

                e.Lines.Add(Line(
                    c.Accounts.Resolve("FinancingAccruedInterestPayable").AccountId,
                    0L, d.TotalMinor, d.CurrencyCode, type + " payable",
                    fin.DimensionValueStableUid));
            }
            else
            {
                e.Lines.Add(Line(
                    c.Accounts.Resolve("FinancingAccruedInterestReceivable").AccountId,
                    d.TotalMinor, 0L, d.CurrencyCode, type + " receivable",
                    fin.DimensionValueStableUid));

                e.Lines.Add(Line(
                    c.Accounts.Resolve("FinancingInterestIncome").AccountId,
                    0L, d.TotalMinor, d.CurrencyCode, type + " income",
                    fin.DimensionValueStableUid));
            }

            // Both lines carry TotalMinor on opposite sides, so the entry balances by
            // construction.
            AccountingInvariantPolicy.DemandBalanced(e.Lines);
            return e;
        }
    }

    /// <summary>
    /// Accrues interest on money borrowed: document type BorrowingInterestAccrual,
    /// expense-and-payable branch.
    /// </summary>
    public sealed class BorrowingInterestAccrualV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "BorrowingInterestAccrualV1";

        public string HandlerKey { get { return Key; } }

        public JournalEntryDraft Build(
            PostingBuildContext c,
            AccountingDocumentSnapshot d)
        {
            return FinancingInterestPostingPolicy.Accrue(
                c,
                d,
                "BorrowingInterestAccrual",
                "Borrowing");
        }
    }

    /// <summary>
    /// Accrues interest on a loan given: document type LoanInterestAccrual, receivable-and-income
    /// branch.
    /// </summary>
    public sealed class LoanInterestAccrualV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "LoanInterestAccrualV1";

        public string HandlerKey { get { return Key; } }

        public JournalEntryDraft Build(
            PostingBuildContext c,
            AccountingDocumentSnapshot d)
        {
            return FinancingInterestPostingPolicy.Accrue(
                c,
                d,
                "LoanInterestAccrual",
                "LoanReceivable");
        }
    }
}
