/*
 * Data shapes for moving stock between batches and for receiving supplier orders.
 * TransferBatchAllocation records how much of a source batch was sent and received. Its expiry
 * date is serialized as invariant yyyy-MM-dd text through ExpiryKey. The three line classes back
 * editable rows and raise PropertyChanged both for the edited value and for every total derived
 * from it, so bound views refresh. SupplierOrderReceiptRequest bundles receipt lines with an order
 * id, revision and operation id, and SupplierOrderReceiptResult reports the session, the order
 * status and whether the request was repeated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

namespace NorvaFen.Models
{
    public sealed class TransferBatchAllocation
    {
        public long Id { get; set; }
        public long SourceBatchId { get; set; }
        public long? DestinationBatchId { get; set; }
        public string GroupRevision { get; set; }
        public string BatchNumber { get; set; }
        /// <summary>
        /// JavaScriptSerializer skips the DateTime, and ExpiryKey carries the date instead as plain
        /// text.
        /// </summary>
        [ScriptIgnore]
        public DateTime? ExpiryDate { get; set; }
        public string ExpiryKey
        {
            get { return ExpiryDate == null ? "" : ExpiryDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
            // Any text that doesn't match yyyy-MM-dd exactly, including null or empty, clears
            // ExpiryDate.
            set
            {
                DateTime parsed;
                ExpiryDate = DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
            }
        }
        public string ExpiryDisplay { get { return ExpiryDate == null ? "Невідомий" : ExpiryDate.Value.ToString("dd.MM.yyyy"); } }
        public decimal Quantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        /// <summary>
        /// Not clamped, so over-receiving gives a negative value.
        /// </summary>
        public decimal Remaining { get { return Quantity - ReceivedQuantity; } }
        public decimal UnitCost { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public long? RootSessionId { get; set; }
        public long? RootItemId { get; set; }
        public string SourceDisplay { get; set; }
        public string Comment { get; set; }
    }

    public sealed class TransferBatchReceiveLine : INotifyPropertyChanged
    {
        private decimal _receiveNow;
        public long AllocationId { get; set; }
        public string BatchNumber { get; set; }
        public string ExpiryDisplay { get; set; }
        public string SourceDisplay { get; set; }
        public decimal UnitCost { get; set; }
        public decimal Sent { get; set; }
        public decimal Received { get; set; }
        public decimal Remaining { get { return Sent - Received; } }
        public decimal ReceiveNow
        {
            get { return _receiveNow; }
            // There is no equality check or validation: every assignment raises both
            // notifications, and Outstanding can go negative.
            set
            {
                _receiveNow = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ReceiveNow"));
                    PropertyChanged(this, new PropertyChangedEventArgs("Outstanding"));
                }
            }
        }
        public decimal Outstanding { get { return Remaining - ReceiveNow; } }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class SupplierOrderEditLine : INotifyPropertyChanged
    {
        private decimal _quantity; private decimal _cost;
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public string SupplierCode { get; set; }
        /// <summary>
        /// Changed gets explicit names so the computed Total is announced as well. CallerMemberName
        /// fills the name only when the argument is omitted.
        /// </summary>
        public decimal Quantity { get { return _quantity; } set { _quantity = value; Changed("Quantity"); Changed("Total"); } }
        public decimal UnitCost { get { return _cost; } set { _cost = value; Changed("UnitCost"); Changed("Total"); } }
        /// <summary>
        /// Rounds half away from zero to cents: 3 × 0.335 = 1.005 becomes 1.01.
        /// </summary>
        public decimal Total { get { return decimal.Round(Quantity * UnitCost, 2, MidpointRounding.AwayFromZero); } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed([CallerMemberName] string key = null) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(key)); }
    }

    public sealed class SupplierOrderReceiptLine : INotifyPropertyChanged
    {
        private decimal _receive; private decimal _reject; private decimal _cost;
        public long ItemId { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal Remaining { get; set; }
        /// <summary>
        /// Received quantity affects both Total and Outstanding. Rejected quantity only reduces
        /// Outstanding: Remaining 10, receive 6, reject 1 leaves 3.
        /// </summary>
        public decimal ReceiveNow { get { return _receive; } set { _receive = value; Changed("ReceiveNow"); Changed("Total"); Changed("Outstanding"); } }
        public decimal RejectNow { get { return _reject; } set { _reject = value; Changed("RejectNow"); Changed("Outstanding"); } }
        public decimal UnitCost { get { return _cost; } set { _cost = value; Changed("UnitCost"); Changed("Total"); } }
        public decimal Total { get { return decimal.Round(ReceiveNow * UnitCost, 2, MidpointRounding.AwayFromZero); } }
        public decimal Outstanding { get { return Remaining - ReceiveNow - RejectNow; } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed([CallerMemberName] string key = null) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(key)); }
    }

    public sealed class SupplierOrderReceiptRequest
    {
        public long OrderId { get; set; }
        public string Revision { get; set; }
        public Guid OperationId { get; set; }
        public DateTime DocumentDate { get; set; }
        public string DocumentNumber { get; set; }
        public string Comment { get; set; }
        public List<SupplierOrderReceiptLine> Lines { get; set; }
        /// <summary>
        /// Lines starts as an empty list, and the document date defaults to today at local
        /// midnight.
        /// </summary>
        public SupplierOrderReceiptRequest() { Lines = new List<SupplierOrderReceiptLine>(); DocumentDate = DateTime.Today; }
    }
    public sealed class SupplierOrderReceiptResult { public long SessionId { get; set; } public string OrderStatus { get; set; } public bool Repeated { get; set; } }
}
