/*
 * Holds a customer debt payment event, which the customer payment projection turns into a
 * CustomerPayment draft.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenCustomerDebtPaymentPostedPayload
    {
        public long DebtTransactionId{get;set;}
        public long CustomerId{get;set;}
        public long AmountMinor{get;set;}
        /// <summary>
        /// After trimming, only Cash, Card and BankTransfer are accepted, and Cash also needs
        /// CashRegisterId.
        /// </summary>
        public string PaymentType{get;set;}
        public long? CashRegisterId{get;set;}
        public DateTime DurableCreatedAtUtc{get;set;}
        public DateTime DocumentLocalTime{get;set;}
        public string Comment{get;set;}
    }
}
