/*
 * Per-partner intercompany reconciliation result; Status is Match only when due-from subledger
 * equals ledger and due-to subledger equals ledger, and Difference otherwise.
 */
namespace NorvaFen.Accounting.Core;
public sealed class IntercompanyReconciliationResult{public long RunId{get;set;}public long PartnerId{get;set;}public long DueFromSubledgerMinor{get;set;}public long DueFromLedgerMinor{get;set;}public long DueToSubledgerMinor{get;set;}public long DueToLedgerMinor{get;set;}public string CurrencyCode{get;set;}public string Status{get;set;}}
public static class IntercompanyReconciliationPolicy{public static string Status(long a,long b,long c,long d)=>a==b&&c==d?"Match":"Difference";}
