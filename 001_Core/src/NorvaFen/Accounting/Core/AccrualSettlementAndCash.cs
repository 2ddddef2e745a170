/*
 * Settles accrued balances and posts acquiring card settlements, and also defines the
 * reconciliation, workbench and readiness result shapes. The two accrual settlement handlers reuse
 * AccrualPostingPolicy.Recognition, so they need the same single AccrualSchedule component and
 * Draft status as the recognition handlers. The acquiring handler reads Net and Fee components and
 * splits a gross settlement into a bank debit for the net amount, an optional fee expense debit,
 * and a receivable credit for the gross amount.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core{
public sealed class AccrualReconciliationResult{public long RunId{get;set;}public string Kind{get;set;}public string CurrencyCode{get;set;}public long SubledgerMinor{get;set;}public long LedgerMinor{get;set;}public long DifferenceMinor{get;set;}public string Status{get;set;}}
/// <summary>
/// Accrued expense settlement debits AccruedExpenseLiability and credits SupplierPayable. Accrued
/// revenue settlement on the next line debits CustomerReceivable and credits
/// AccruedRevenueReceivable.
/// </summary>
public sealed class AccruedExpenseSettlementV1PostingRuleHandler:IPostingRuleHandler{public const string Key="AccruedExpenseSettlementV1";public string HandlerKey{get{return Key;}}public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){return AccrualPostingPolicy.Recognition(c,d,"AccruedExpenseSettlement","AccruedExpenseLiability","SupplierPayable");}}
public sealed class AccruedRevenueSettlementV1PostingRuleHandler:IPostingRuleHandler{public const string Key="AccruedRevenueSettlementV1";public string HandlerKey{get{return Key;}}public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){return AccrualPostingPolicy.Recognition(c,d,"AccruedRevenueSettlement","CustomerReceivable","AccruedRevenueReceivable");}}
public sealed class AccrualWorkbenchRow{public long ScheduleId{get;set;}public string Code{get;set;}public string Name{get;set;}public string Kind{get;set;}public string CurrencyCode{get;set;}public string State{get;set;}public long TotalMinor{get;set;}public long RecognizedMinor{get;set;}public long OutstandingMinor{get;set;}public int OverdueInstallments{get;set;}}
public sealed class AccrualReadinessItem{public string Code{get;set;}public bool Passed{get;set;}public string Message{get;set;}}
/// <summary>
/// The report is ready when every item has passed. A report with no items is also ready.
/// </summary>
public sealed class AccrualReadinessReport{public bool Ready{get{foreach(AccrualReadinessItem i in Items)if(!i.Passed)return false;return true;}}public List<AccrualReadinessItem> Items{get;set;}=new List<AccrualReadinessItem>();}
public sealed class AcquiringSettlementV1PostingRuleHandler:IPostingRuleHandler{
public const string Key="AcquiringSettlementV1";public string HandlerKey{get{return Key;}}
public JournalEntryDraft Build(PostingBuildContext context,AccountingDocumentSnapshot document){
if(context==null)throw new ArgumentNullException("context");if(document==null)throw new ArgumentNullException("document");
if(document.DocumentType!="AcquiringSettlement"||document.Status!="Draft"||document.TotalMinor<=0)throw new InvalidOperationException("AcquiringSettlementV1 requires positive Draft document.");
// Dictionary.Add throws ArgumentException on a duplicate component code and ArgumentNullException
// on a null code. Keys are compared ordinally, so case matters.
Dictionary<string,AccountingDocumentComponentDraft> c=new Dictionary<string,AccountingDocumentComponentDraft>(StringComparer.Ordinal);foreach(var i in document.Components)c.Add(i.ComponentCode,i);
AccountingDocumentComponentDraft net,fee;if(!c.TryGetValue("Net",out net)||!c.TryGetValue("Fee",out fee))throw new InvalidOperationException("AcquiringSettlement requires Net and Fee components.");
// The net amount must be positive, the fee zero or more, and net plus fee must equal the document
// total. For example, net 9750 plus fee 250 matches a total of 10000. The sum is checked, so it
// throws on overflow.
if(net.AmountMinor<=0||fee.AmountMinor<0||checked(net.AmountMinor+fee.AmountMinor)!=document.TotalMinor)throw new InvalidOperationException("AcquiringSettlement gross/net/fee totals are inconsistent.");
// The net component must carry the BankAccount dimension, compared case-sensitively, with a
// non-blank uid. Only that line receives the bank analytic.
if(!string.Equals(net.DimensionTypeCode,"BankAccount",StringComparison.Ordinal)||string.IsNullOrWhiteSpace(net.DimensionValueStableUid))throw new InvalidOperationException("AcquiringSettlement Net requires BankAccount analytic.");
JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal};
// The uid is trimmed before it is stored on the bank line.
JournalEntryLineDraft line=new JournalEntryLineDraft{AccountId=context.Accounts.Resolve("BankCurrent").AccountId,DebitMinor=net.AmountMinor,CurrencyCode=document.CurrencyCode,Memo="Acquiring settlement net"};line.Dimensions.Add("BankAccount",net.DimensionValueStableUid.Trim());j.Lines.Add(line);
// The fee line is added only when the fee is positive, so a zero fee produces a two-line entry.
if(fee.AmountMinor>0)j.Lines.Add(new JournalEntryLineDraft{AccountId=context.Accounts.Resolve("AcquiringFeeExpense").AccountId,DebitMinor=fee.AmountMinor,CurrencyCode=document.CurrencyCode,Memo="Acquiring commission"});
// The credit is the gross total. In the example above, debits of 9750 and 250 balance the credit
// of 10000.
j.Lines.Add(new JournalEntryLineDraft{AccountId=context.Accounts.Resolve("AcquiringReceivable").AccountId,CreditMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Acquiring receivable settlement"});
AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;
}}
}
