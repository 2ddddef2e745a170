/*
 * Defines an unapplied customer credit or supplier debit row and the check for its kind.
 */
using System;
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartySettlementSourceRow{public long Id{get;set;} public long OrganizationId{get;set;} public long CounterpartyId{get;set;} public string Kind{get;set;} public long AmountMinor{get;set;} public long UnappliedMinor{get;set;} public DateTime SourceDateLocal{get;set;} public long SourceDocumentId{get;set;}}
/// <summary>
/// These kinds match the source side of CounterpartyAllocationPolicy.Compatible.
/// </summary>
public static class CounterpartySettlementSourcePolicy{public static string DemandKind(string k){if(k!="ReceivableCredit"&&k!="PayableDebit")throw new InvalidOperationException("Settlement source kind is invalid.");return k;}}
}
