/*
 * Row and readiness shapes for the indirect-tax workbench; pending is assessed minus recognized
 * and can go negative, and readiness means no recorded problems.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core;
public sealed class IndirectTaxWorkbenchRow{public string Code{get;set;}public string Direction{get;set;}public string CurrencyCode{get;set;}public long AssessedMinor{get;set;}public long RecognizedMinor{get;set;}public long PendingMinor=>AssessedMinor-RecognizedMinor;}
public sealed class IndirectTaxReadinessReport{public List<string> Problems{get;}=new();public bool Ready=>Problems.Count==0;}
