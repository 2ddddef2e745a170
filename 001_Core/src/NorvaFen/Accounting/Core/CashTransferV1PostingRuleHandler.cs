/*
 * Posts a Draft CashTransfer document as a two-line journal entry that moves money between cash
 * accounts. Both lines hit the same RetailCash ledger account, and the CashAccount dimension on
 * each line records which cash account gains or loses.
 */
using System;
namespace NorvaFen.Accounting.Core
{
public sealed class CashTransferV1PostingRuleHandler:IPostingRuleHandler
{
    public const string Key="CashTransferV1";
    public string HandlerKey{get{return Key;}}
    public JournalEntryDraft Build(PostingBuildContext context,AccountingDocumentSnapshot d)
    {
        // Only a Draft CashTransfer with a positive total is accepted, and a null context or
        // document gives the same error.
        if(context==null||d==null||d.DocumentType!="CashTransfer"||d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("CashTransferV1 requires positive Draft CashTransfer.");
        // Components with other codes are ignored; if a code appears more than once, the last one
        // wins.
        AccountingDocumentComponentDraft s=null,t=null;foreach(var c in d.Components){if(c.ComponentCode=="Source")s=c;else if(c.ComponentCode=="Target")t=c;}
        // Both legs must equal the total, carry a CashAccount dimension with a value, and name
        // different accounts, which rules out a transfer from a cash account to itself.
        if(s==null||t==null||s.AmountMinor!=d.TotalMinor||t.AmountMinor!=d.TotalMinor||s.DimensionTypeCode!="CashAccount"||t.DimensionTypeCode!="CashAccount"||string.IsNullOrWhiteSpace(s.DimensionValueStableUid)||string.IsNullOrWhiteSpace(t.DimensionValueStableUid)||s.DimensionValueStableUid==t.DimensionValueStableUid)throw new InvalidOperationException("CashTransfer requires distinct Source/Target CashAccount components equal to document total.");
        // The ledger account is the same on both sides, so the entry nets to zero on RetailCash
        // and only the dimensions separate the two cash accounts.
        long cash=context.Accounts.Resolve("RetailCash").AccountId;
        JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};
        // The target account is debited because it receives the cash.
        JournalEntryLineDraft x=new JournalEntryLineDraft{AccountId=cash,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Cash transfer target"};x.Dimensions.Add("CashAccount",t.DimensionValueStableUid);
        JournalEntryLineDraft y=new JournalEntryLineDraft{AccountId=cash,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Cash transfer source"};y.Dimensions.Add("CashAccount",s.DimensionValueStableUid);
        // The balance check runs after both lines are added; a transfer of 5000 gives a debit of
        // 5000 and a credit of 5000.
        j.Lines.Add(x);j.Lines.Add(y);AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;
    }
}
}
