/*
 * Turns accrual documents into two-line journal entries. Draft builds a system document that
 * carries exactly one AccrualSchedule component for the full amount. Later, each handler's Build
 * calls Recognition on the document snapshot. Recognition finds that component through Schedule,
 * resolves the debit and credit account roles, and writes one debit line and one credit line for
 * the whole total, each tagged with the schedule's stable uid. The handlers differ only in the
 * expected document type and the pair of roles they pass in.
 */
using System;
namespace NorvaFen.Accounting.Core{
public static class AccrualPostingPolicy{
public static AccountingDocumentComponentDraft Schedule(AccountingDocumentSnapshot d){
// Every component is scanned. A second AccrualSchedule component throws rather than being silently
// ignored.
AccountingDocumentComponentDraft s=null;foreach(AccountingDocumentComponentDraft c in d.Components)if(c.ComponentCode=="AccrualSchedule"){if(s!=null)throw new InvalidOperationException("Duplicate AccrualSchedule component.");s=c;}
// The component must cover the whole document total, carry the AccrualSchedule dimension type and
// have a non-blank uid. Otherwise the document cannot be tied to a single schedule.
if(s==null||s.AmountMinor!=d.TotalMinor||s.DimensionTypeCode!="AccrualSchedule"||string.IsNullOrWhiteSpace(s.DimensionValueStableUid))throw new InvalidOperationException("AccrualSchedule component is invalid.");
return s;
}
/// <summary>
/// Builds one journal line tagged with the AccrualSchedule dimension. Callers pass the amount in
/// exactly one of the debit or credit arguments and zero in the other.
/// </summary>
static JournalEntryLineDraft L(long a,long dr,long cr,string cur,string memo,string uid){return new JournalEntryLineDraft{AccountId=a,DebitMinor=dr,CreditMinor=cr,CurrencyCode=cur,Memo=memo,Dimensions={{"AccrualSchedule",uid}}};}
public static JournalEntryDraft Recognition(PostingBuildContext c,AccountingDocumentSnapshot d,string type,string debitRole,string creditRole){
// A null context or document throws InvalidOperationException here, not ArgumentNullException. The
// document type must equal the handler's expected type, the status must be Draft, and the total
// must be positive.
if(c==null||d==null||d.DocumentType!=type||d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException(type+" requires positive Draft document.");
AccountingDocumentComponentDraft s=Schedule(d);
// Both lines use the same TotalMinor, so the entry balances by construction. DemandBalanced still
// checks it before the entry is returned.
JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal,Lines={L(c.Accounts.Resolve(debitRole).AccountId,d.TotalMinor,0,d.CurrencyCode,type+" debit",s.DimensionValueStableUid),L(c.Accounts.Resolve(creditRole).AccountId,0,d.TotalMinor,d.CurrencyCode,type+" credit",s.DimensionValueStableUid)}};
AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;
}
public static AccountingDocumentDraft Draft(long org,string type,DateTime date,long amount,string currency,string uid,string memo){
// The document date and the accounting date are both set to the given date, and the source kind is
// marked System.
var d=new AccountingDocumentDraft{OrganizationId=org,DocumentType=type,DocumentDateLocal=date,AccountingDateLocal=date,CurrencyCode=currency,TotalMinor=amount,SourceKind="System",Memo=memo};
d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="AccrualSchedule",AmountMinor=amount,DimensionTypeCode="AccrualSchedule",DimensionValueStableUid=uid});
// The draft is validated before it is returned, so invalid input throws here and never reaches
// posting.
AccountingDocumentPolicy.DemandValidDraft(d);return d;
}
}
/// <summary>
/// The prepaid expense handler debits the AccrualExpenseRecognition role and credits
/// PrepaidExpense, which moves the prepaid balance into expense. The accrued expense handler on the
/// next line credits AccruedExpenseLiability instead.
/// </summary>
public sealed class PrepaidExpenseRecognitionV1PostingRuleHandler:IPostingRuleHandler{public const string Key="PrepaidExpenseRecognitionV1";public string HandlerKey{get{return Key;}}public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){return AccrualPostingPolicy.Recognition(c,d,"PrepaidExpenseRecognition","AccrualExpenseRecognition","PrepaidExpense");}}
public sealed class AccruedExpenseRecognitionV1PostingRuleHandler:IPostingRuleHandler{public const string Key="AccruedExpenseRecognitionV1";public string HandlerKey{get{return Key;}}public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){return AccrualPostingPolicy.Recognition(c,d,"AccruedExpenseRecognition","AccrualExpenseRecognition","AccruedExpenseLiability");}}
/// <summary>
/// The revenue handlers put revenue on the credit side. Deferred revenue debits the DeferredRevenue
/// liability, while accrued revenue debits the AccruedRevenueReceivable asset.
/// </summary>
public sealed class DeferredRevenueRecognitionV1PostingRuleHandler:IPostingRuleHandler{public const string Key="DeferredRevenueRecognitionV1";public string HandlerKey{get{return Key;}}public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){return AccrualPostingPolicy.Recognition(c,d,"DeferredRevenueRecognition","DeferredRevenue","AccrualRevenueRecognition");}}
public sealed class AccruedRevenueRecognitionV1PostingRuleHandler:IPostingRuleHandler{public const string Key="AccruedRevenueRecognitionV1";public string HandlerKey{get{return Key;}}public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){return AccrualPostingPolicy.Recognition(c,d,"AccruedRevenueRecognition","AccruedRevenueReceivable","AccrualRevenueRecognition");}}
}
