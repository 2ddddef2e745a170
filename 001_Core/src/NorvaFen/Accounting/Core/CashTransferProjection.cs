/*
 * Turns a manual transfer between two cash accounts into a validated CashTransfer document draft.
 * The draft has Source and Target components that each carry the full amount, which is the shape
 * CashTransferV1PostingRuleHandler checks for.
 */
using System;
namespace NorvaFen.Accounting.Core
{
public static class CashTransferProjection
{
    public static AccountingDocumentDraft Build(long org,DateTime date,long amount,string sourceCashUid,string targetCashUid,string memo)
    {
        // The currency is fixed to UAH here, and the same date serves as both document date and
        // accounting date.
        var d=new AccountingDocumentDraft{OrganizationId=org,DocumentType="CashTransfer",DocumentDateLocal=date,AccountingDateLocal=date,CurrencyCode="UAH",TotalMinor=amount,SourceKind="Manual",Memo=memo};
        d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="Source",AmountMinor=amount,DimensionTypeCode="CashAccount",DimensionValueStableUid=sourceCashUid});
        d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="Target",AmountMinor=amount,DimensionTypeCode="CashAccount",DimensionValueStableUid=targetCashUid});
        // The draft is validated before it is returned, so a caller never receives one that
        // AccountingDocumentPolicy rejects.
        AccountingDocumentPolicy.DemandValidDraft(d);return d;
    }
}
}
