/*
 * Defines an open receivable or payable row and the checks for its kind and amount.
 */
using System;
namespace NorvaFen.Accounting.Core
{
/// <summary>
/// OutstandingMinor is tracked apart from AmountMinor, so the amount still open can drop as
/// allocations are applied.
/// </summary>
public sealed class CounterpartyObligationRow{public long Id{get;set;} public long OrganizationId{get;set;} public long CounterpartyId{get;set;} public string Kind{get;set;} public long AmountMinor{get;set;} public long OutstandingMinor{get;set;} public DateTime DueDateLocal{get;set;} public long SourceDocumentId{get;set;}}
/// <summary>
/// Each check returns its input when it passes, so it can be used inline in an assignment.
/// </summary>
public static class CounterpartyObligationPolicy{public static string DemandKind(string k){if(k!="Receivable"&&k!="Payable")throw new InvalidOperationException("Settlement obligation kind is invalid.");return k;} public static long DemandAmount(long v){if(v<=0)throw new InvalidOperationException("Settlement obligation amount must be positive.");return v;}}
}
