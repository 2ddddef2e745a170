/*
 * Posts a Draft CustomerPayment as a two-line journal entry that debits the money account the
 * payment went into and credits the customer receivable. The single payment line picks both the
 * ledger account and the dimension type it needs, and the counterparty UID is attached to the
 * receivable side. The entry is checked for balance before it is returned.
 */
using System;

namespace NorvaFen.Accounting.Core
{
public sealed class CustomerPaymentV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key="CustomerPaymentV1";
    public string HandlerKey{get{return Key;}}
    public JournalEntryDraft Build(PostingBuildContext context,AccountingDocumentSnapshot document)
    {
        if(context==null)throw new ArgumentNullException("context");
        if(document==null)throw new ArgumentNullException("document");
        // Only a Draft CustomerPayment with a positive total is accepted.
        if(document.DocumentType!="CustomerPayment"||document.Status!="Draft"||document.TotalMinor<=0)throw new InvalidOperationException("CustomerPaymentV1 requires positive Draft CustomerPayment.");
        if(string.IsNullOrWhiteSpace(document.CounterpartyStableUid))throw new InvalidOperationException("CustomerPayment requires Counterparty analytic identity.");
        // Exactly one payment line is required, so a split payment is rejected instead of being
        // posted partly.
        if(document.Payments.Count!=1)throw new InvalidOperationException("CustomerPaymentV1 requires one explicit money source.");
        AccountingDocumentPaymentDraft payment=document.Payments[0];
        string account,dimension;
        // Cash maps to RetailCash with a CashAccount dimension, while BankTransfer and Card both
        // map to BankCurrent with a BankAccount dimension; any other type, including null, throws.
        if(payment.PaymentType=="Cash"){account="RetailCash";dimension="CashAccount";}
        else if(payment.PaymentType=="BankTransfer"||payment.PaymentType=="Card"){account="BankCurrent";dimension="BankAccount";}
        else throw new InvalidOperationException("CustomerPayment method '"+payment.PaymentType+"' has no approved money-account mapping.");
        // This runs after the method mapping, so an unknown method is reported before an amount
        // mismatch.
        if(payment.AmountMinor!=document.TotalMinor)throw new InvalidOperationException("CustomerPayment amount mismatch.");
        // The dimension type is compared by exact ordinal value without trimming, so "cashaccount"
        // or a value with padding is rejected.
        if(!string.Equals(payment.DimensionTypeCode,dimension,StringComparison.Ordinal)||string.IsNullOrWhiteSpace(payment.DimensionValueStableUid))throw new InvalidOperationException("CustomerPayment requires exact "+dimension+" analytic identity.");
        var receipt=new JournalEntryLineDraft{AccountId=context.Accounts.Resolve(account).AccountId,DebitMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Customer debt payment: "+payment.PaymentType};
        // The UID is trimmed before it is attached, and the counterparty UID below is trimmed the
        // same way.
        receipt.Dimensions.Add(dimension,payment.DimensionValueStableUid.Trim());
        var settlement=new JournalEntryLineDraft{AccountId=context.Accounts.Resolve("CustomerReceivable").AccountId,CreditMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Customer receivable settlement"};
        settlement.Dimensions.Add("Counterparty",document.CounterpartyStableUid.Trim());
        // The receipt line comes first and the settlement line second. A payment of 1200 gives a
        // debit of 1200 on the money account and a credit of 1200 on CustomerReceivable.
        JournalEntryDraft entry=new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal,Lines={receipt,settlement}};
        AccountingInvariantPolicy.DemandBalanced(entry.Lines);
        return entry;
    }
}
}
