/*
 * Three posting-rule handlers settle indirect tax. Each checks that the snapshot is a Draft of its
 * own document type with a positive total, starts an entry through IndirectTaxPosting.Entry, adds
 * one debit and one credit of the full total in the document currency, and runs the balance check
 * before returning. Account roles are resolved by name through the context's account resolver.
 */
using System;
namespace NorvaFen.Accounting.Core;
/// <summary>
/// Netting offsets the two tax positions: the same total reduces the output liability by a debit
/// and the input recoverable by a credit.
/// </summary>
public sealed class IndirectTaxNettingV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IndirectTaxNettingV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(d==null||d.DocumentType!="IndirectTaxNetting" || d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Tax netting requires positive Draft.");var e=IndirectTaxPosting.Entry(d);e.Lines.Add(new(){AccountId=c.Accounts.Resolve("OutputTaxLiability").AccountId,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Indirect-tax netting output"});e.Lines.Add(new(){AccountId=c.Accounts.Resolve("InputTaxRecoverable").AccountId,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Indirect-tax netting input"});AccountingInvariantPolicy.DemandBalanced(e.Lines);return e;}}
/// <summary>
/// Payment clears output liability against the current bank account, so the amount leaves the bank.
/// </summary>
public sealed class IndirectTaxPaymentV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IndirectTaxPaymentV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(d==null||d.DocumentType!="IndirectTaxPayment" || d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Tax payment requires positive Draft.");var e=IndirectTaxPosting.Entry(d);e.Lines.Add(new(){AccountId=c.Accounts.Resolve("OutputTaxLiability").AccountId,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Indirect-tax payable settled"});e.Lines.Add(new(){AccountId=c.Accounts.Resolve("BankCurrent").AccountId,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Indirect-tax paid"});AccountingInvariantPolicy.DemandBalanced(e.Lines);return e;}}
/// <summary>
/// Refund mirrors payment on the input side: the bank is debited and the recoverable balance
/// credited.
/// </summary>
public sealed class IndirectTaxRefundV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IndirectTaxRefundV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(d==null||d.DocumentType!="IndirectTaxRefund" || d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Tax refund requires positive Draft.");var e=IndirectTaxPosting.Entry(d);e.Lines.Add(new(){AccountId=c.Accounts.Resolve("BankCurrent").AccountId,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Indirect-tax refund received"});e.Lines.Add(new(){AccountId=c.Accounts.Resolve("InputTaxRecoverable").AccountId,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Indirect-tax recoverable settled"});AccountingInvariantPolicy.DemandBalanced(e.Lines);return e;}}
