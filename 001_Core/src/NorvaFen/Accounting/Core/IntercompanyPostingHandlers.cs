/*
 * Builds journal entry drafts for intercompany funding, repayment and opening-balance documents.
 * Six thin handlers pass a fixed document type and flags to IntercompanyPostingPolicy. Build needs
 * exactly one Partner and one Money component, while Opening needs only the Partner one. Each
 * entry has two lines for the full document total, dated on the document's accounting date, with
 * the partner dimension on the intercompany line.
 */
using System;
namespace NorvaFen.Accounting.Core;
public static class IntercompanyPostingPolicy{
 /// <summary>
 /// Returns the single component with the given code; a second match or no match throws, so a
 /// snapshot must carry each required component exactly once.
 /// </summary>
 static AccountingDocumentComponentDraft C(AccountingDocumentSnapshot d,string code){AccountingDocumentComponentDraft r=null;foreach(var c in d.Components)if(c.ComponentCode==code){if(r!=null)throw new InvalidOperationException("Duplicate intercompany component: "+code);r=c;}if(r==null)throw new InvalidOperationException("Missing intercompany component: "+code);return r;}
 /// <summary>
 /// Maps the Money component's dimension type to an account role: CashAccount goes to RetailCash
 /// and BankAccount to BankCurrent, and any other type throws.
 /// </summary>
 static long MoneyRole(PostingBuildContext c,string type){if(type=="CashAccount")return c.Accounts.Resolve("RetailCash").AccountId;if(type=="BankAccount")return c.Accounts.Resolve("BankCurrent").AccountId;throw new InvalidOperationException("Intercompany money component must be CashAccount or BankAccount.");}
 /// <summary>
 /// A dimension is attached only when a type is given, so passing null leaves the line untagged, as
 /// the opening-balance equity lines do.
 /// </summary>
 static JournalEntryLineDraft L(long a,long dr,long cr,string cur,string memo,string dt,string uid){var l=new JournalEntryLineDraft{AccountId=a,DebitMinor=dr,CreditMinor=cr,CurrencyCode=cur,Memo=memo};if(!string.IsNullOrWhiteSpace(dt))l.Dimensions.Add(dt,uid);return l;}
 /// <summary>
 /// funding and outgoing select the side. Funding out and repayment out debit the intercompany
 /// account and credit money; the other two reverse that.
 /// </summary>
 public static JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d,string expected,bool funding,bool outgoing){
  // The context and snapshot are required, the snapshot must be a Draft of exactly the expected
  // type, and the total must be positive.
  if(c==null||d==null||d.Status!="Draft"||d.DocumentType!=expected||d.TotalMinor<=0)throw new InvalidOperationException(expected+" requires positive Draft document.");
  // Both components must carry the whole total, the partner must be an IntercompanyPartner
  // dimension, and both must name a value; the money dimension type is checked afterwards by
  // MoneyRole.
  var p=C(d,"Partner");var m=C(d,"Money");if(p.AmountMinor!=d.TotalMinor||m.AmountMinor!=d.TotalMinor||p.DimensionTypeCode!="IntercompanyPartner"||string.IsNullOrWhiteSpace(p.DimensionValueStableUid)||string.IsNullOrWhiteSpace(m.DimensionValueStableUid))throw new InvalidOperationException("Intercompany components are invalid.");
  // The flags pick the intercompany account: funding out and repayment in use IntercompanyDueFrom,
  // while funding in and repayment out use IntercompanyDueTo.
  var pos=funding?(outgoing?"IntercompanyDueFrom":"IntercompanyDueTo"):(outgoing?"IntercompanyDueTo":"IntercompanyDueFrom");long ic=c.Accounts.Resolve(pos).AccountId;long money=MoneyRole(c,m.DimensionTypeCode);var e=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};
  // The condition is true for outgoing documents, i.e. funding out and repayment out.
  if(outgoing){e.Lines.Add(L(ic,d.TotalMinor,0,d.CurrencyCode,expected+" intercompany","IntercompanyPartner",p.DimensionValueStableUid));e.Lines.Add(L(money,0,d.TotalMinor,d.CurrencyCode,expected+" money",m.DimensionTypeCode,m.DimensionValueStableUid));}
  else {e.Lines.Add(L(money,d.TotalMinor,0,d.CurrencyCode,expected+" money",m.DimensionTypeCode,m.DimensionValueStableUid));e.Lines.Add(L(ic,0,d.TotalMinor,d.CurrencyCode,expected+" intercompany","IntercompanyPartner",p.DimensionValueStableUid));}
  // Both lines carry the same total, so the balance check acts as a final guard before the draft
  // is returned.
  AccountingInvariantPolicy.DemandBalanced(e.Lines);return e;
 }
 /// <summary>
 /// Posts an opening balance against the OpeningBalance account and reads only the Partner
 /// component, so projected opening documents without a Money component pass.
 /// </summary>
 public static JournalEntryDraft Opening(PostingBuildContext c,AccountingDocumentSnapshot d,string expected,bool dueFrom){
  if(c==null||d==null||d.Status!="Draft"||d.DocumentType!=expected||d.TotalMinor<=0)throw new InvalidOperationException(expected+" requires positive Draft document.");
  var p=C(d,"Partner");if(p.AmountMinor!=d.TotalMinor||p.DimensionTypeCode!="IntercompanyPartner")throw new InvalidOperationException("Opening intercompany partner is invalid.");
  var e=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};long ic=c.Accounts.Resolve(dueFrom?"IntercompanyDueFrom":"IntercompanyDueTo").AccountId;long equity=c.Accounts.Resolve("OpeningBalance").AccountId;
  // A due-from opening debits IntercompanyDueFrom and credits OpeningBalance; a due-to opening
  // debits OpeningBalance and credits IntercompanyDueTo. Only the intercompany line carries the
  // partner dimension.
  if(dueFrom){e.Lines.Add(L(ic,d.TotalMinor,0,d.CurrencyCode,"Intercompany due-from opening","IntercompanyPartner",p.DimensionValueStableUid));e.Lines.Add(L(equity,0,d.TotalMinor,d.CurrencyCode,"Intercompany opening offset",null,null));}
  else {e.Lines.Add(L(equity,d.TotalMinor,0,d.CurrencyCode,"Intercompany opening offset",null,null));e.Lines.Add(L(ic,0,d.TotalMinor,d.CurrencyCode,"Intercompany due-to opening","IntercompanyPartner",p.DimensionValueStableUid));}
  AccountingInvariantPolicy.DemandBalanced(e.Lines);return e;
 }
}
/// <summary>
/// Each handler fixes the expected document type and the two flags; changing the outgoing flag swaps
/// the debit and credit sides.
/// </summary>
public sealed class IntercompanyFundingOutV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IntercompanyFundingOutV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d)=>IntercompanyPostingPolicy.Build(c,d,"IntercompanyFundingOut",true,true);}
/// <summary>
/// Funding in: money is debited and IntercompanyDueTo credited.
/// </summary>
public sealed class IntercompanyFundingInV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IntercompanyFundingInV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d)=>IntercompanyPostingPolicy.Build(c,d,"IntercompanyFundingIn",true,false);}
/// <summary>
/// Repayment out: IntercompanyDueTo is debited and money credited.
/// </summary>
public sealed class IntercompanyRepaymentOutV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IntercompanyRepaymentOutV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d)=>IntercompanyPostingPolicy.Build(c,d,"IntercompanyRepaymentOut",false,true);}
/// <summary>
/// Repayment in: money is debited and IntercompanyDueFrom credited.
/// </summary>
public sealed class IntercompanyRepaymentInV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IntercompanyRepaymentInV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d)=>IntercompanyPostingPolicy.Build(c,d,"IntercompanyRepaymentIn",false,false);}
/// <summary>
/// The opening-balance handlers call Opening, and the flag chooses the due-from or the due-to side.
/// </summary>
public sealed class IntercompanyDueFromOpeningBalanceV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IntercompanyDueFromOpeningBalanceV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d)=>IntercompanyPostingPolicy.Opening(c,d,"IntercompanyDueFromOpeningBalance",true);}
public sealed class IntercompanyDueToOpeningBalanceV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IntercompanyDueToOpeningBalanceV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d)=>IntercompanyPostingPolicy.Opening(c,d,"IntercompanyDueToOpeningBalance",false);}
