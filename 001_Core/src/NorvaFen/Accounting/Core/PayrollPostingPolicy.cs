/*
 * Builds journal entry drafts for payroll accrual, net pay to an employee, and liability
 * settlement from draft documents. One fetches each required component and demands that it appears
 * exactly once. Funding maps a cash or bank funding component to its account role. Every builder
 * passes its lines to AccountingInvariantPolicy.DemandBalanced before returning. The four handler
 * classes expose fixed keys and forward to these builders, passing the settlement document type
 * and liability role themselves.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class PayrollPostingPolicy
    {
        /// <summary>
        /// Scans all components rather than stopping at the first match, so a duplicate code throws
        /// instead of being silently ignored.
        /// </summary>
        private static AccountingDocumentComponentDraft One(AccountingDocumentSnapshot d, string code)
        {
            AccountingDocumentComponentDraft found = null;
            foreach (var c in d.Components)
            {
                if (c.ComponentCode != code) continue;
                if (found != null) throw new InvalidOperationException("Duplicate payroll component: " + code);
                found = c;
            }
            return found ?? throw new InvalidOperationException("Missing payroll component: " + code);
        }

        /// <summary>
        /// A blank uid leaves the line without an Employee dimension, which is how settlement lines
        /// are built.
        /// </summary>
        private static void AddEmployee(JournalEntryLineDraft x, string uid)
        {
            if (!string.IsNullOrWhiteSpace(uid)) x.Dimensions.Add("Employee", uid);
        }

        private static JournalEntryLineDraft L(long a, long dr, long cr, string cur, string memo, string emp = null)
        {
            var x = new JournalEntryLineDraft { AccountId = a, DebitMinor = dr, CreditMinor = cr, CurrencyCode = cur, Memo = memo };
            AddEmployee(x, emp);
            return x;
        }

        /// <summary>
        /// Only the two dimension types are accepted. CashAccount posts to the RetailCash role and
        /// BankAccount to BankCurrent; any other value, null included, throws.
        /// </summary>
        private static long Funding(PostingBuildContext c, AccountingDocumentComponentDraft f)
        {
            if (f.DimensionTypeCode == "CashAccount") return c.Accounts.Resolve("RetailCash").AccountId;
            if (f.DimensionTypeCode == "BankAccount") return c.Accounts.Resolve("BankCurrent").AccountId;
            throw new InvalidOperationException("Payroll funding must be CashAccount or BankAccount.");
        }

        public static JournalEntryDraft Accrual(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            if (d == null || d.DocumentType != "PayrollAccrual" || d.Status != "Draft") throw new InvalidOperationException("Payroll accrual requires Draft.");
            var g = One(d, "PayrollGross"); var ded = One(d, "PayrollEmployeeDeductions"); var er = One(d, "PayrollEmployerContributions"); var net = One(d, "PayrollNetPay");
            // Same checks as the adjustment posting. Net must equal gross minus deductions so that
            // the debits (gross plus employer) equal the credits (net plus deductions plus
            // employer). All lines are tagged with the gross component's employee uid.
            if (g.DimensionTypeCode != "Employee" || g.DimensionValueStableUid != ded.DimensionValueStableUid || g.DimensionValueStableUid != er.DimensionValueStableUid || g.DimensionValueStableUid != net.DimensionValueStableUid || net.AmountMinor != g.AmountMinor - ded.AmountMinor) throw new InvalidOperationException("Payroll accrual components invalid.");
            var j = new JournalEntryDraft { AccountingDocumentId = d.Id, OrganizationId = d.OrganizationId, EntryDateLocal = d.AccountingDateLocal };
            j.Lines.Add(L(c.Accounts.Resolve("PayrollGrossExpense").AccountId, g.AmountMinor, 0, d.CurrencyCode, "Payroll gross", g.DimensionValueStableUid));
            j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployeePayable").AccountId, 0, net.AmountMinor, d.CurrencyCode, "Payroll net payable", g.DimensionValueStableUid));
            if (ded.AmountMinor > 0) j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployeeDeductionLiability").AccountId, 0, ded.AmountMinor, d.CurrencyCode, "Payroll employee deductions", g.DimensionValueStableUid));
            if (er.AmountMinor > 0)
            {
                j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployerContributionExpense").AccountId, er.AmountMinor, 0, d.CurrencyCode, "Payroll employer contribution expense", g.DimensionValueStableUid));
                j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployerContributionLiability").AccountId, 0, er.AmountMinor, d.CurrencyCode, "Payroll employer contribution liability", g.DimensionValueStableUid));
            }
            AccountingInvariantPolicy.DemandBalanced(j.Lines);
            return j;
        }

        public static JournalEntryDraft Payment(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            if (d == null || d.DocumentType != "PayrollNetPayment" || d.Status != "Draft" || d.TotalMinor <= 0) throw new InvalidOperationException("Payroll payment requires positive Draft.");
            var emp = One(d, "PayrollEmployee"); var f = One(d, "Funding");
            // Both components must carry the whole document total, so the payable debit and the
            // funding credit are always equal.
            if (emp.DimensionTypeCode != "Employee" || emp.AmountMinor != d.TotalMinor || f.AmountMinor != d.TotalMinor) throw new InvalidOperationException("Payroll payment components invalid.");
            var j = new JournalEntryDraft { AccountingDocumentId = d.Id, OrganizationId = d.OrganizationId, EntryDateLocal = d.AccountingDateLocal };
            j.Lines.Add(L(c.Accounts.Resolve("PayrollEmployeePayable").AccountId, d.TotalMinor, 0, d.CurrencyCode, "Payroll net paid", emp.DimensionValueStableUid));
            var funding = L(Funding(c, f), 0, d.TotalMinor, d.CurrencyCode, "Payroll funding");
            // By this point Funding has accepted the dimension type, so only a blank funding uid
            // leaves the line without its cash or bank dimension.
            if (!string.IsNullOrWhiteSpace(f.DimensionTypeCode) && !string.IsNullOrWhiteSpace(f.DimensionValueStableUid)) funding.Dimensions.Add(f.DimensionTypeCode, f.DimensionValueStableUid);
            j.Lines.Add(funding);
            AccountingInvariantPolicy.DemandBalanced(j.Lines);
            return j;
        }

        public static JournalEntryDraft LiabilitySettlement(PostingBuildContext c, AccountingDocumentSnapshot d, string type, string role)
        {
            // The type argument serves as both the required document type and the memo prefix.
            // Role is the account role debited to clear the liability.
            if (d == null || d.DocumentType != type || d.Status != "Draft" || d.TotalMinor <= 0) throw new InvalidOperationException(type + " requires positive Draft.");
            var f = One(d, "Funding"); if (f.AmountMinor != d.TotalMinor) throw new InvalidOperationException("Payroll liability funding mismatch.");
            var j = new JournalEntryDraft { AccountingDocumentId = d.Id, OrganizationId = d.OrganizationId, EntryDateLocal = d.AccountingDateLocal };
            // The cleared liability line has no employee dimension; only the funding line may
            // carry one.
            j.Lines.Add(L(c.Accounts.Resolve(role).AccountId, d.TotalMinor, 0, d.CurrencyCode, type + " cleared"));
            var funding = L(Funding(c, f), 0, d.TotalMinor, d.CurrencyCode, type + " funding");
            if (!string.IsNullOrWhiteSpace(f.DimensionTypeCode) && !string.IsNullOrWhiteSpace(f.DimensionValueStableUid)) funding.Dimensions.Add(f.DimensionTypeCode, f.DimensionValueStableUid);
            j.Lines.Add(funding);
            AccountingInvariantPolicy.DemandBalanced(j.Lines);
            return j;
        }
    }

    public sealed class PayrollAccrualV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "PayrollAccrualV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d) { return PayrollPostingPolicy.Accrual(c, d); }
    }

    public sealed class PayrollNetPaymentV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "PayrollNetPaymentV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d) { return PayrollPostingPolicy.Payment(c, d); }
    }

    public sealed class PayrollEmployeeDeductionSettlementV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "PayrollEmployeeDeductionSettlementV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d) { return PayrollPostingPolicy.LiabilitySettlement(c, d, "PayrollEmployeeDeductionSettlement", "PayrollEmployeeDeductionLiability"); }
    }

    public sealed class PayrollEmployerContributionSettlementV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "PayrollEmployerContributionSettlementV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d) { return PayrollPostingPolicy.LiabilitySettlement(c, d, "PayrollEmployerContributionSettlement", "PayrollEmployerContributionLiability"); }
    }
}
