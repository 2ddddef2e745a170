/*
 * Holds an as-of settlement report with totals and per-counterparty rows, and splits gross
 * balances into net receivable or net payable.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartySettlementRow{public string CounterpartyStableUid{get;set;} public string CounterpartyName{get;set;} public long ReceivableMinor{get;set;} public long PayableMinor{get;set;} public long NetReceivableMinor{get;set;} public long NetPayableMinor{get;set;}}
public sealed class CounterpartySettlementReport
{
    public long OrganizationId { get; set; }

    public DateTime AsOfLocal { get; set; }

    public long TotalReceivableMinor { get; set; }

    public long TotalPayableMinor { get; set; }

    public List<CounterpartySettlementRow> Rows { get; set; } =
        new List<CounterpartySettlementRow>();
}
/// <summary>
/// Only one side ends up non-zero. Receivable 500 and payable 800 give net -300, which becomes net
/// receivable 0 and net payable 300, and checked arithmetic throws on overflow.
/// </summary>
public static class CounterpartySettlementPolicy{public static void SplitNet(long receivable,long payable,out long netReceivable,out long netPayable){long net=checked(receivable-payable);if(net>=0){netReceivable=net;netPayable=0;return;}netReceivable=0;netPayable=checked(0-net);}}
}
