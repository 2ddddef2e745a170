/*
 * Builds a validated, system-sourced accounting document draft for an intercompany movement, using
 * the same day as both document date and accounting date.
 */
using System;
namespace NorvaFen.Accounting.Core;
/// <summary>
/// Opening-balance types get only the Partner component; every other type also gets a Money
/// component, which the posting Build later requires. The amount must be positive, and the currency
/// is trimmed and uppercased, so " usd " becomes "USD".
/// </summary>
public static class IntercompanyDocumentProjection{public static AccountingDocumentDraft Build(long org,string type,DateTime date,long amount,string currency,string partnerUid,string moneyType,string moneyUid,string memo){IntercompanyPolicy.Amount(amount);currency=IntercompanyPolicy.Currency(currency);var d=new AccountingDocumentDraft{OrganizationId=org,DocumentType=type,DocumentDateLocal=date,AccountingDateLocal=date,CurrencyCode=currency,TotalMinor=amount,SourceKind="System",Memo=memo};d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="Partner",AmountMinor=amount,DimensionTypeCode="IntercompanyPartner",DimensionValueStableUid=partnerUid});if(type!="IntercompanyDueFromOpeningBalance"&&type!="IntercompanyDueToOpeningBalance")d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="Money",AmountMinor=amount,DimensionTypeCode=moneyType,DimensionValueStableUid=moneyUid});AccountingDocumentPolicy.DemandValidDraft(d);return d;}}
