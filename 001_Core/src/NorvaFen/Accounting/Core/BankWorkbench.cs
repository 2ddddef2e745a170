/*
 * Defines the read-only rows for a bank workbench view. There is one row per statement line,
 * joined with its latest decision and batch, and one summary row per import.
 */
using System;
namespace NorvaFen.Accounting.Core{
public sealed class BankWorkbenchLine{public long LineId{get;set;}public DateTime DateLocal{get;set;}public string Direction{get;set;}public long AmountMinor{get;set;}public string CurrencyCode{get;set;}public string CounterpartyName{get;set;}public string CounterpartyIban{get;set;}public string Purpose{get;set;}public string LineState{get;set;}public long?LatestDecisionId{get;set;}public string LatestDecision{get;set;}public string Classification{get;set;}public long?BatchId{get;set;}public string BatchState{get;set;}public long?AccountingDocumentId{get;set;}public bool HasVerifiedEvidence{get;set;}public string LastError{get;set;}
/// <summary>
/// A line needs attention if its state is Imported or NeedsReview, or its batch is NeedsReview. A
/// Posted line also needs attention while it has no verified evidence.
/// </summary>
public bool NeedsAttention{get{return LineState=="Imported"||LineState=="NeedsReview"||BatchState=="NeedsReview"||(LineState=="Posted"&&!HasVerifiedEvidence);}}}
public sealed class BankWorkbenchImport{public long ImportId{get;set;}public string SourceName{get;set;}public string SourceFileName{get;set;}public string SourceFileSha256{get;set;}public DateTime?StatementFromLocal{get;set;}public DateTime?StatementToLocal{get;set;}public DateTime ImportedAtUtc{get;set;}public int LineCount{get;set;}}
}
