/*
 * Two posting handlers turn a Draft SupplierPayment with a positive total and exactly one payment
 * into a two-line journal draft. One line debits the supplier payable role, tagged with the
 * counterparty; the other credits the money role chosen from the payment type; both carry the
 * document total. V1 maps only Cash and copies the payment's dimension when both of its parts are
 * present. V2 also maps BankTransfer and Card to the bank role and requires the matching
 * CashAccount or BankAccount dimension. Each exposes its Key as HandlerKey and checks balance
 * before returning.
 */
using System;

namespace NorvaFen.Accounting.Core {
 public sealed class SupplierPaymentV1PostingRuleHandler : IPostingRuleHandler { public const string Key="SupplierPaymentV1"; public string HandlerKey{get{return Key;}}
  /// <summary>
  /// Checks run in order and throw InvalidOperationException at the first failure: type, Draft
  /// status and positive total, counterparty, one payment, Cash as the method, then a payment
  /// amount equal to the total. For example, a 5000 document with a Cash payment of 4999 fails only
  /// the last check, and any non-Cash method throws before amounts are compared.
  /// </summary>
  public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document){ if(context==null)throw new ArgumentNullException("context"); if(document==null)throw new ArgumentNullException("document"); if(document.DocumentType!="SupplierPayment"||document.Status!="Draft"||document.TotalMinor<=0)throw new InvalidOperationException("SupplierPaymentV1 requires positive Draft SupplierPayment."); if(string.IsNullOrWhiteSpace(document.CounterpartyStableUid))throw new InvalidOperationException("SupplierPayment requires Counterparty analytic identity."); if(document.Payments.Count!=1)throw new InvalidOperationException("SupplierPayment v1 requires one settlement source."); AccountingDocumentPaymentDraft p=document.Payments[0]; string acc; if(p.PaymentType=="Cash")acc=AccountRoleCodes.RetailCash; else throw new InvalidOperationException("SupplierPayment method '"+p.PaymentType+"' is not yet safely mapped to an Accounting bank/cash source. Keep event NeedsReview until bank reconciliation support."); if(p.AmountMinor!=document.TotalMinor)throw new InvalidOperationException("SupplierPayment settlement total mismatch.");
   JournalEntryLineDraft d=new JournalEntryLineDraft{AccountId=context.Accounts.Resolve(AccountRoleCodes.SupplierPayable).AccountId,DebitMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Supplier payment"}; d.Dimensions.Add("Counterparty",document.CounterpartyStableUid.Trim());
   // The payment dimension is copied only when both its type code and its value are non-blank;
   // otherwise the credit line carries no dimension. Both lines hold TotalMinor on opposite sides,
   // so DemandBalanced sees equal totals.
   JournalEntryLineDraft c=new JournalEntryLineDraft{AccountId=context.Accounts.Resolve(acc).AccountId,CreditMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Supplier payment: "+p.PaymentType}; if(!string.IsNullOrWhiteSpace(p.DimensionTypeCode)&&!string.IsNullOrWhiteSpace(p.DimensionValueStableUid))c.Dimensions.Add(p.DimensionTypeCode.Trim(),p.DimensionValueStableUid.Trim()); var e=new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal,Lines={d,c}}; AccountingInvariantPolicy.DemandBalanced(e.Lines); return e;}}
 public sealed class SupplierPaymentV2PostingRuleHandler : IPostingRuleHandler { public const string Key="SupplierPaymentV2"; public string HandlerKey{get{return Key;}}
  /// <summary>
  /// The payment type fixes both the role and the required dimension type: Cash gives RetailCash
  /// with CashAccount, BankTransfer or Card give BankCurrent with BankAccount, and anything else
  /// throws. The dimension type is compared ordinally, so bankAccount is rejected, and a blank
  /// dimension value also throws.
  /// </summary>
  public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document){ if(context==null)throw new ArgumentNullException("context"); if(document==null)throw new ArgumentNullException("document"); if(document.DocumentType!="SupplierPayment"||document.Status!="Draft"||document.TotalMinor<=0)throw new InvalidOperationException("SupplierPaymentV2 requires positive Draft SupplierPayment."); if(string.IsNullOrWhiteSpace(document.CounterpartyStableUid))throw new InvalidOperationException("SupplierPayment requires Counterparty analytic identity."); if(document.Payments.Count!=1)throw new InvalidOperationException("SupplierPaymentV2 requires one explicit money source."); AccountingDocumentPaymentDraft p=document.Payments[0]; string acc, dim; if(p.PaymentType=="Cash"){acc=AccountRoleCodes.RetailCash; dim="CashAccount";} else if(p.PaymentType=="BankTransfer"||p.PaymentType=="Card"){acc=AccountRoleCodes.BankCurrent; dim="BankAccount";} else throw new InvalidOperationException("SupplierPayment method '"+p.PaymentType+"' has no approved money-account mapping."); if(p.AmountMinor!=document.TotalMinor)throw new InvalidOperationException("SupplierPayment amount mismatch."); if(!string.Equals(p.DimensionTypeCode,dim,StringComparison.Ordinal)||string.IsNullOrWhiteSpace(p.DimensionValueStableUid))throw new InvalidOperationException("SupplierPayment requires exact "+dim+" analytic identity.");
   // Account roles are resolved only after every check has passed, so a rejected document never
   // reaches the lookup.
   JournalEntryLineDraft d=new JournalEntryLineDraft{AccountId=context.Accounts.Resolve(AccountRoleCodes.SupplierPayable).AccountId,DebitMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Supplier payment"}; d.Dimensions.Add("Counterparty",document.CounterpartyStableUid.Trim());
   JournalEntryLineDraft c=new JournalEntryLineDraft{AccountId=context.Accounts.Resolve(acc).AccountId,CreditMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Supplier payment source: "+p.PaymentType}; c.Dimensions.Add(dim,p.DimensionValueStableUid.Trim()); var e=new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal,Lines={d,c}}; AccountingInvariantPolicy.DemandBalanced(e.Lines); return e;}}
}
