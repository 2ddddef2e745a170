/*
 * Holds indirect-tax assessment rows, a per-currency input and output position, and reconciliation
 * results, with a policy that labels a run by comparing subledger and ledger totals.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core;
public sealed class IndirectTaxAssessmentRow{public long Id{get;set;}public long SourceDocumentId{get;set;}public string Code{get;set;}public string Direction{get;set;}public string CurrencyCode{get;set;}public long BaseMinor{get;set;}public long TaxMinor{get;set;}public string State{get;set;}public DateTime AssessmentDateLocal{get;set;}}
/// <summary>
/// At most one net figure is nonzero: input 300 and output 1000 give payable 700 and recoverable 0,
/// and equal totals give 0 for both.
/// </summary>
public sealed class IndirectTaxPosition{public string CurrencyCode{get;set;}public long InputMinor{get;set;}public long OutputMinor{get;set;}public long NetPayableMinor=>OutputMinor>InputMinor?OutputMinor-InputMinor:0;public long NetRecoverableMinor=>InputMinor>OutputMinor?InputMinor-OutputMinor:0;}
public sealed class IndirectTaxWorkbench{public List<IndirectTaxAssessmentRow> Assessments{get;}=new();public List<string> Problems{get;}=new();}
public sealed class IndirectTaxReconciliationResult{public long RunId{get;set;}public long InputSubledgerMinor{get;set;}public long InputLedgerMinor{get;set;}public long OutputSubledgerMinor{get;set;}public long OutputLedgerMinor{get;set;}public string Status{get;set;}}
/// <summary>
/// Match only when both the input pair and the output pair agree; a single mismatch gives
/// Difference.
/// </summary>
public static class IndirectTaxReconciliationPolicy{public static string Status(long i,long il,long o,long ol)=>i==il&&o==ol?"Match":"Difference";}
