/*
 * Holds a cash account's monthly workbench view: month totals, a missing evidence count and one
 * row per day with session and reconciliation details.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
/// <summary>
/// CountedMinor and the reconciliation difference are nullable, so a day without a count or
/// reconciliation can show no value instead of zero.
/// </summary>
public sealed class CashWorkbenchDayRow{public string DateLocal{get;set;} public long ReceiptMinor{get;set;} public long ExpenseMinor{get;set;} public long NetMinor{get;set;} public string SessionState{get;set;} public long? CountedMinor{get;set;} public long? ReconciliationDifferenceMinor{get;set;} public string ReconciliationStatus{get;set;}}
public sealed class CashWorkbenchSnapshot{public long CashAccountId{get;set;} public int Year{get;set;} public int Month{get;set;} public long OpeningMinor{get;set;} public long ReceiptMinor{get;set;} public long ExpenseMinor{get;set;} public long ClosingMinor{get;set;} public long MissingEvidenceCount{get;set;} public List<CashWorkbenchDayRow> Days{get;}=new List<CashWorkbenchDayRow>();}
}
