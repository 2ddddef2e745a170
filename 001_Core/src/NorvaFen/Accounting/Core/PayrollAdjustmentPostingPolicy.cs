/*
 * Turns a draft payroll adjustment document into a balanced journal entry draft for one employee.
 * The increase and decrease variants post the same accounts with debit and credit swapped. Build
 * first checks the document's status and type, then fetches the four payroll components through C.
 * It checks that they describe one employee and that net equals gross less deductions, then adds
 * the lines and hands them to AccountingInvariantPolicy.DemandBalanced. The two handler classes
 * differ only in the key they expose and the direction flag they pass.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class PayrollAdjustmentPostingPolicy
    {
        /// <summary>
        /// Returns the first component whose code matches exactly (case-sensitive), and throws when
        /// none matches.
        /// </summary>
        private static AccountingDocumentComponentDraft C(AccountingDocumentSnapshot d, string code)
        {
            foreach (var c in d.Components)
                if (c.ComponentCode == code) return c;
            throw new InvalidOperationException("Missing payroll adjustment component: " + code);
        }

        /// <summary>
        /// Builds one line tagged with the Employee dimension. The collection initializer adds to
        /// the Dimensions collection the new line already holds.
        /// </summary>
        private static JournalEntryLineDraft L(long a, long dr, long cr, string cur, string memo, string emp)
        {
            return new JournalEntryLineDraft { AccountId = a, DebitMinor = dr, CreditMinor = cr, CurrencyCode = cur, Memo = memo, Dimensions = { { "Employee", emp } } };
        }

        public static JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d, bool increase)
        {
            // The expected document type depends on the flag, so a decrease document sent to the
            // increase handler is rejected, and the reverse too.
            if (d == null || d.Status != "Draft" || (increase ? d.DocumentType != "PayrollAdjustmentIncrease" : d.DocumentType != "PayrollAdjustmentDecrease"))
                throw new InvalidOperationException("Payroll adjustment document invalid.");

            var gross = C(d, "PayrollGross");
            var deductions = C(d, "PayrollEmployeeDeductions");
            var employer = C(d, "PayrollEmployerContributions");
            var net = C(d, "PayrollNetPay");
            // The net-equals-gross-minus-deductions rule is what keeps the entry balanced. With
            // gross 10000, deductions 1800 and net 8200, the gross debit of 10000 equals the
            // credits 8200 + 1800. Employer contribution lines add the same amount to both sides.
            if (gross.DimensionTypeCode != "Employee" || gross.DimensionValueStableUid != deductions.DimensionValueStableUid || gross.DimensionValueStableUid != employer.DimensionValueStableUid || gross.DimensionValueStableUid != net.DimensionValueStableUid || net.AmountMinor != gross.AmountMinor - deductions.AmountMinor)
                throw new InvalidOperationException("Payroll adjustment components invalid.");

            var j = new JournalEntryDraft { AccountingDocumentId = d.Id, OrganizationId = d.OrganizationId, EntryDateLocal = d.AccountingDateLocal };
            string emp = gross.DimensionValueStableUid;
            if (increase)
            {
                j.Lines.Add(L(c.Accounts.Resolve("PayrollGrossExpense").AccountId, gross.AmountMinor, 0, d.CurrencyCode, "Payroll adjustment gross", emp));
                j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployeePayable").AccountId, 0, net.AmountMinor, d.CurrencyCode, "Payroll adjustment payable", emp));
                // A zero deduction gets no line. That is allowed because net then equals gross.
                if (deductions.AmountMinor > 0) j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployeeDeductionLiability").AccountId, 0, deductions.AmountMinor, d.CurrencyCode, "Payroll adjustment deduction", emp));
                if (employer.AmountMinor > 0)
                {
                    j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployerContributionExpense").AccountId, employer.AmountMinor, 0, d.CurrencyCode, "Payroll adjustment employer expense", emp));
                    j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployerContributionLiability").AccountId, 0, employer.AmountMinor, d.CurrencyCode, "Payroll adjustment employer liability", emp));
                }
            }
            else
            {
                // Mirror of the increase posting: each debit becomes a credit of the same amount,
                // so the balance argument above still holds.
                j.Lines.Add(L(c.Accounts.Resolve("PayrollGrossExpense").AccountId, 0, gross.AmountMinor, d.CurrencyCode, "Payroll adjustment gross reversal", emp));
                j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployeePayable").AccountId, net.AmountMinor, 0, d.CurrencyCode, "Payroll adjustment payable reversal", emp));
                if (deductions.AmountMinor > 0) j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployeeDeductionLiability").AccountId, deductions.AmountMinor, 0, d.CurrencyCode, "Payroll adjustment deduction reversal", emp));
                if (employer.AmountMinor > 0)
                {
                    j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployerContributionExpense").AccountId, 0, employer.AmountMinor, d.CurrencyCode, "Payroll adjustment employer expense reversal", emp));
                    j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployerContributionLiability").AccountId, employer.AmountMinor, 0, d.CurrencyCode, "Payroll adjustment employer liability reversal", emp));
                }
            }
            AccountingInvariantPolicy.DemandBalanced(j.Lines);
            return j;
        }
    }

    public sealed class PayrollAdjustmentIncreaseV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "PayrollAdjustmentIncreaseV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d) { return PayrollAdjustmentPostingPolicy.Build(c, d, true); }
    }

    public sealed class PayrollAdjustmentDecreaseV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "PayrollAdjustmentDecreaseV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d) { return PayrollAdjustmentPostingPolicy.Build(c, d, false); }
    }
}
