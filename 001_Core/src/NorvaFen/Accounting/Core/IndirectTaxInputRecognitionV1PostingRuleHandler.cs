/*
 * Turns a Draft input indirect-tax recognition document into a two-line journal entry draft: the
 * document total is debited to the recoverable input-tax account and credited to the contra
 * account chosen by IndirectTaxPosting.Contra.
 */
using System;
namespace NorvaFen.Accounting.Core;
/// <summary>
/// Any other document type or status, or a zero or negative total, throws before any account is
/// resolved.
/// </summary>
public sealed class IndirectTaxInputRecognitionV1PostingRuleHandler:IPostingRuleHandler{public const string Key="IndirectTaxInputRecognitionV1";public string HandlerKey=>Key;public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(d==null||d.DocumentType!="IndirectTaxInputRecognition" || d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Input tax recognition requires positive Draft.");var e=IndirectTaxPosting.Entry(d);e.Lines.Add(new(){AccountId=c.Accounts.Resolve("InputTaxRecoverable").AccountId,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Input indirect-tax recoverable"});e.Lines.Add(new(){AccountId=IndirectTaxPosting.Contra(c,d),CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Input indirect-tax reclassification"});AccountingInvariantPolicy.DemandBalanced(e.Lines);return e;}}
