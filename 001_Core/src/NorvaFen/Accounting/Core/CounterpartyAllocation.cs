/*
 * Holds the rules and result shapes for applying unapplied credits or debits to open obligations,
 * for a single allocation and for an automatic run over one source.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartyAllocationResult{public long AllocationId{get;set;} public long AmountMinor{get;set;} public long SourceRemainingMinor{get;set;} public long ObligationRemainingMinor{get;set;}}
/// <summary>
/// Only a ReceivableCredit against a Receivable or a PayableDebit against a Payable is compatible.
/// An allocation of 300 passes with 500 source and 300 obligation remaining, while 301 or 0 throws.
/// </summary>
public static class CounterpartyAllocationPolicy{public static bool Compatible(string source,string obligation){return source=="ReceivableCredit"&&obligation=="Receivable"||source=="PayableDebit"&&obligation=="Payable";} public static long DemandAllocation(long amount,long sourceRemaining,long obligationRemaining){if(amount<=0||amount>sourceRemaining||amount>obligationRemaining)throw new InvalidOperationException("Settlement allocation exceeds remaining amount.");return amount;}}
public sealed class CounterpartyAutoAllocationResult{public long SourceId{get;set;} public long AppliedMinor{get;set;} public long UnappliedMinor{get;set;} public List<CounterpartyAllocationResult> Allocations{get;}=new List<CounterpartyAllocationResult>();}
}
