/*
 * Holds the rows of the counterparty settlement workbench view.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
/// <summary>
/// Open, unapplied and overdue amounts are shown per counterparty and currency, along with the
/// reconciliation status.
/// </summary>
public sealed class CounterpartySettlementWorkbenchRow{public long CounterpartyId{get;set;} public string Name{get;set;} public string CurrencyCode{get;set;} public long OpenReceivableMinor{get;set;} public long OpenPayableMinor{get;set;} public long UnappliedCustomerCreditMinor{get;set;} public long UnappliedSupplierPaymentMinor{get;set;} public long OverdueMinor{get;set;} public string ReconciliationStatus{get;set;}}
public sealed class CounterpartySettlementWorkbench{public List<CounterpartySettlementWorkbenchRow> Rows{get;}=new List<CounterpartySettlementWorkbenchRow>();}
}
