/*
 * Holds a supplier payment event: supplier, optional purchase session and cash register, method,
 * amount in minor units, times and comment.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenSupplierPaymentPostedPayload
    {
        public long SupplierPaymentId{get;set;}
        public long SupplierId{get;set;}
        public long? PurchaseSessionId{get;set;}
        public string PaymentMethod{get;set;}
        public long AmountMinor{get;set;}
        /// <summary>
        /// Nullable, so a payment need not name a cash register.
        /// </summary>
        public long? CashRegisterId{get;set;}
        public DateTime DurableCreatedAtUtc{get;set;}
        public DateTime DocumentLocalTime{get;set;}
        public string Comment{get;set;}
    }
}
