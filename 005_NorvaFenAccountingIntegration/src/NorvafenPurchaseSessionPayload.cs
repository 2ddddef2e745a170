/*
 * Holds a posted purchase session with its supplier, warehouse, times, total cost and line items,
 * in a shape suited to JSON deserialization.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenPurchaseSessionPostedPayload
    {
        public long PurchaseId{get;set;}
        public string PurchaseNumber{get;set;}
        public long PurchaseSessionId{get;set;}
        public string PurchaseSessionNumber{get;set;}
        public long SupplierId{get;set;}
        public long WarehouseId{get;set;}
        public DateTime DurableCreatedAtUtc{get;set;}
        public DateTime DocumentLocalTime{get;set;}
        public long TotalCostMinor{get;set;}
        public List<NorvafenPurchaseItemPayload> Items{get;set;}
        /// <summary>
        /// Items starts empty, so a payload that omits Items gives an empty list rather than null.
        /// </summary>
        public NorvafenPurchaseSessionPostedPayload(){Items=new List<NorvafenPurchaseItemPayload>();}
    }
    public sealed class NorvafenPurchaseItemPayload
    {
        public long ProductId{get;set;}
        public string InternalCode{get;set;}
        public string Sku{get;set;}
        public string ProductName{get;set;}
        public string UnitName{get;set;}
        /// <summary>
        /// Quantity is carried as a decimal in text form, while unit and line costs are whole minor
        /// units.
        /// </summary>
        public string QuantityDecimal{get;set;}
        public long UnitCostMinor{get;set;}
        public long LineCostMinor{get;set;}
    }
}
