/*
 * Builds a manual CashBankTransfer document in UAH. Its Source and Target components both carry
 * the full amount, and AccountingDocumentPolicy.DemandValidDraft checks the draft before it is
 * returned.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class CashBankTransferProjection
    {
        public static AccountingDocumentDraft Build(long org, DateTime date, long amount, string sourceType, string sourceUid, string targetType, string targetUid, string memo)
        {
            AccountingDocumentDraft d = new AccountingDocumentDraft
            {
                OrganizationId = org,
                DocumentType = "CashBankTransfer",
                DocumentDateLocal = date,
                AccountingDateLocal = date,
                CurrencyCode = "UAH",
                TotalMinor = amount,
                SourceKind = "Manual",
                Memo = memo
            };
            // The dimension types are passed through unchecked here. CashBankTransferV1 later
            // requires exactly one CashAccount side and one BankAccount side.
            d.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Source", AmountMinor = amount, DimensionTypeCode = sourceType, DimensionValueStableUid = sourceUid });
            d.Components.Add(new AccountingDocumentComponentDraft { ComponentCode = "Target", AmountMinor = amount, DimensionTypeCode = targetType, DimensionValueStableUid = targetUid });
            AccountingDocumentPolicy.DemandValidDraft(d);
            return d;
        }
    }
}
