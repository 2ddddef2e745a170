/*
 * Holds the deserialized cash-movement event that the manual cash classification projection reads
 * and validates.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenCashMovementPostedPayload
    {
        public long CashMovementId{get;set;}
        public long CashShiftId{get;set;}
        public long CashRegisterId{get;set;}
        public string MovementType{get;set;}
        /// <summary>
        /// Signed amount in minor units. The projection rejects zero and posts the absolute value.
        /// </summary>
        public long SignedAmountMinor{get;set;}
        public string ReferenceType{get;set;}
        public long? ReferenceId{get;set;}
        public long? SupplierId{get;set;}
        public string Comment{get;set;}
        public DateTime DurableCreatedAtUtc{get;set;}
        public DateTime DocumentLocalTime{get;set;}
    }
}
