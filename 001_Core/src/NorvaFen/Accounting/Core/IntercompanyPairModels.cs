/*
 * Defines the two intercompany pair kinds and the validation a pair draft must pass before use.
 */
using System;
namespace NorvaFen.Accounting.Core;
/// <summary>
/// Trims but compares case-sensitively: " Funding " passes as "Funding", while "funding" throws.
/// </summary>
public static class IntercompanyPairKinds{public const string Funding="Funding",Repayment="Repayment";public static string Demand(string x){var v=(x??"").Trim();if(v!=Funding&&v!=Repayment)throw new InvalidOperationException("Unknown intercompany pair kind.");return v;}}
public sealed class IntercompanyPairDraft{public string PairKind{get;set;}public string CurrencyCode{get;set;}public long SourceOrganizationId{get;set;}public long TargetOrganizationId{get;set;}public long SourcePartnerId{get;set;}public long TargetPartnerId{get;set;}public long AmountMinor{get;set;}public DateTime TransferDateLocal{get;set;}}
/// <summary>
/// Checks identities and the date first, then kind, currency and amount; the draft itself is not
/// modified, so normalized values are not stored back.
/// </summary>
public static class IntercompanyPairPolicy{public static void Demand(IntercompanyPairDraft x){if(x==null||x.SourceOrganizationId<=0||x.TargetOrganizationId<=0||x.SourceOrganizationId==x.TargetOrganizationId||x.SourcePartnerId<=0||x.TargetPartnerId<=0||x.TransferDateLocal==default(DateTime))throw new InvalidOperationException("Intercompany pair is invalid.");IntercompanyPairKinds.Demand(x.PairKind);IntercompanyPolicy.Currency(x.CurrencyCode);IntercompanyPolicy.Amount(x.AmountMinor);}}
