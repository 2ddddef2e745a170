/*
 * Posts a payroll opening balance document. One debit to the OpeningBalance account equals the sum
 * of up to three liability credits: net pay payable, deduction liability and employer contribution
 * liability. The lines carry no employee dimension.
 */
namespace NorvaFen.Accounting.Core
{
    using System;

    public sealed class PayrollOpeningBalanceV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "PayrollOpeningBalanceV1";

        public string HandlerKey => Key;

        /// <summary>
        /// Unlike the lookups in the other payroll posting code, a missing component is not an
        /// error. It becomes a fresh component with the default amount of zero, so it adds nothing
        /// to the total and gets no line.
        /// </summary>
        private static AccountingDocumentComponentDraft Find(AccountingDocumentSnapshot d, string code)
        {
            foreach (var c in d.Components)
                if (c.ComponentCode == code)
                    return c;
            return new AccountingDocumentComponentDraft { ComponentCode = code };
        }

        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            if (d == null || d.DocumentType != "PayrollOpeningBalance" || d.Status != "Draft")
                throw new InvalidOperationException("Payroll opening balance requires Draft.");

            var net = Find(d, "PayrollNetPayableOpening");
            var deductions = Find(d, "PayrollDeductionLiabilityOpening");
            var employer = Find(d, "PayrollEmployerLiabilityOpening");
            // Example: net 5000, deductions 1200 and employer 800 give a total of 7000. That total
            // must also equal the document's TotalMinor, and a zero total is rejected, so at least
            // one component must carry an amount.
            var total = checked(net.AmountMinor + deductions.AmountMinor + employer.AmountMinor);
            if (total <= 0 || d.TotalMinor != total)
                throw new InvalidOperationException("Payroll opening balance total invalid.");

            var j = new JournalEntryDraft { AccountingDocumentId = d.Id, OrganizationId = d.OrganizationId, EntryDateLocal = d.AccountingDateLocal };
            var opening = c.Accounts.Resolve("OpeningBalance").AccountId;
            // The debit is the same sum the credits are built from, so the entry balances whenever
            // the three credit lines are all present. Zero components are skipped.
            j.Lines.Add(new JournalEntryLineDraft { AccountId = opening, DebitMinor = total, CurrencyCode = d.CurrencyCode, Memo = "Payroll opening balance" });
            if (net.AmountMinor > 0) j.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("PayrollEmployeePayable").AccountId, CreditMinor = net.AmountMinor, CurrencyCode = d.CurrencyCode, Memo = "Opening payroll net payable" });
            if (deductions.AmountMinor > 0) j.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("PayrollEmployeeDeductionLiability").AccountId, CreditMinor = deductions.AmountMinor, CurrencyCode = d.CurrencyCode, Memo = "Opening payroll deductions" });
            if (employer.AmountMinor > 0) j.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("PayrollEmployerContributionLiability").AccountId, CreditMinor = employer.AmountMinor, CurrencyCode = d.CurrencyCode, Memo = "Opening employer contributions" });
            AccountingInvariantPolicy.DemandBalanced(j.Lines);
            return j;
        }
    }
}
