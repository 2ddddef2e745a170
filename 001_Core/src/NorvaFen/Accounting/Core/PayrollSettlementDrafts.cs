/*
 * Builds the manual PayrollNetPayment draft that PayrollPostingPolicy.Payment posts. The employee
 * component and the Funding component both carry the full amount, matching the equal-totals check
 * there.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class PayrollSettlementDrafts
    {
        public static AccountingDocumentDraft NetPay(long org, DateTime date, string cur, long amount, string employeeUid, string fundingType, string fundingUid)
        {
            PayrollAccountingPolicy.DemandPositive(amount, "Payroll net payment");
            var draft = new AccountingDocumentDraft { OrganizationId = org, DocumentType = "PayrollNetPayment", DocumentDateLocal = date, AccountingDateLocal = date, CurrencyCode = cur, TotalMinor = amount, SourceKind = "Manual", Memo = "Payroll net payment" };
            // The employee uid is stored on the component, and Payment copies it onto the payable
            // line's Employee dimension.
            draft.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "PayrollEmployee", AmountMinor = amount, DimensionTypeCode = "Employee", DimensionValueStableUid = employeeUid });
            draft.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Funding", AmountMinor = amount, DimensionTypeCode = fundingType, DimensionValueStableUid = fundingUid });
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }
    }
}
