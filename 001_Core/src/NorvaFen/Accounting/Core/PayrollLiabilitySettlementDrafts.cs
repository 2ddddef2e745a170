/*
 * Builds a manual draft document for paying off payroll deduction or employer-contribution
 * liabilities.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class PayrollLiabilitySettlementDrafts
    {
        public static AccountingDocumentDraft Build(long org, DateTime date, string cur, long amount, string kind, string fundingType, string fundingUid)
        {
            PayrollAccountingPolicy.DemandPositive(amount, "Payroll liability settlement");
            // Only the two exact kind strings map to a document type. Any other value, null
            // included, ends in the exception below.
            var type = kind == "EmployeeDeduction" ? "PayrollEmployeeDeductionSettlement" : kind == "EmployerContribution" ? "PayrollEmployerContributionSettlement" : null;
            if (type == null) throw new InvalidOperationException("Payroll liability settlement kind invalid.");
            var draft = new AccountingDocumentDraft { OrganizationId = org, DocumentType = type, DocumentDateLocal = date, AccountingDateLocal = date, CurrencyCode = cur, TotalMinor = amount, SourceKind = "Manual", Memo = type };
            // The single Funding component carries the full amount, as
            // PayrollPostingPolicy.LiabilitySettlement requires later. Its dimension type must be
            // CashAccount or BankAccount to post, which is not checked here.
            draft.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Funding", AmountMinor = amount, DimensionTypeCode = fundingType, DimensionValueStableUid = fundingUid });
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }
    }
}
