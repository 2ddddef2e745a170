// Models of the shop program's documents, rows and requests, with the members their callers use.
using System;
using System.Collections.Generic;

namespace NorvaFen.Models;

public sealed partial class User
{
    /// <summary>
    /// Text members start as empty strings and Permissions as an empty set, so a new User can be
    /// read without null checks. IsActive and IsSuperAdmin start false.
    /// </summary>
    public string DisplayName { get; set; } = "";
    public long Id { get; set; }
    public bool IsActive { get; set; }
    public bool IsSuperAdmin { get; set; }
    public string Login { get; set; } = "";
    /// <summary>
    /// A new set uses the default string comparer, so lookups are case-sensitive: Contains("x") is
    /// false for a set holding "X". This holds unless the setter stores a set built with another
    /// comparer.
    /// </summary>
    public HashSet<string> Permissions { get; set; } = new();
    public string RoleCode { get; set; } = "";
}

public sealed partial class Sale
{
    /// <summary>A sale made without choosing a register goes to register 1, as the Finance section's shift does.</summary>
    public long CashRegisterId { get; set; } = 1;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Text fields start as empty strings and the three lists as empty lists, so a new Sale can be
    /// read and added to without null checks. A setter can still store null.
    /// </summary>
    public string CreatedByName { get; set; } = "";
    /// <summary>
    /// CustomerId and DebtDueDate are nullable, so a sale can hold null for either instead of 0 or
    /// DateTime.MinValue.
    /// </summary>
    public long? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public DateTime? DebtDueDate { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Two separate groups of status fields follow: the Fiscal ones and the MiniT400 ones. Neither
    /// group is computed from the other, so each must be set on its own.
    /// </summary>
    public int FiscalAttemptCount { get; set; }
    public string FiscalCode { get; set; } = "";
    public string FiscalLastError { get; set; } = "";
    public string FiscalRequestId { get; set; } = "";
    public string FiscalStatus { get; set; } = "";
    public long Id { get; set; }
    public List<SaleItem> Items { get; set; } = new();
    public string LoyaltySettingsRevision { get; set; } = "";
    public decimal LoyaltySpendRequested { get; set; }
    public string MiniT400LastError { get; set; } = "";
    /// <summary>
    /// Kept as long?, like the receipt numbers in the MiniT400 receipt records, so any uint number
    /// from MiniT400Status fits, and null keeps an unset number apart from 0.
    /// </summary>
    public long? MiniT400ReceiptNumber { get; set; }
    public string MiniT400Status { get; set; } = "";
    public List<string> NegativeStockWarnings { get; set; } = new();
    public string Number { get; set; } = "";
    public string PaymentSummary { get; set; } = "";
    public List<Payment> Payments { get; set; } = new();
    public string PromotionCode { get; set; } = "";
    public bool PromotionQuoteRequired { get; set; }
    public string ReturnStatus { get; set; } = "";
    /// <summary>
    /// ReturnedAmount is stored, not summed from returns, so it shows only what the last caller
    /// set.
    /// </summary>
    public decimal ReturnedAmount { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// Subtotal, DiscountAmount and TotalAmount are stored values, and nothing here recomputes them
    /// from Items or Payments. A change to the lines leaves them as they were until a caller sets
    /// them again.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>A sale made without choosing a warehouse takes stock from warehouse 1, the shop's main one.</summary>
    public long WarehouseId { get; set; } = 1;
}

public sealed partial class SaleItem
{
    public decimal AlreadyReturnedQuantity { get; set; }
    public string Barcode { get; set; } = "";
    public long? CategoryId { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public long Id { get; set; }
    public string InternalCode { get; set; } = "";
    /// <summary>
    /// Stored, not computed: unlike PurchaseItem.LineTotal, changing Quantity or UnitPrice does not
    /// change this value.
    /// </summary>
    public decimal LineTotal { get; set; }
    /// <summary>
    /// The line keeps three discount figures apart: DiscountAmount above, plus the loyalty and
    /// promotion amounts. None is derived from another or from DiscountPercent.
    /// </summary>
    public decimal LoyaltyDiscountAmount { get; set; }
    public decimal MinimumPrice { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal PromotionDiscountAmount { get; set; }
    public long? PromotionId { get; set; }
    public string PromotionName { get; set; } = "";
    /// <summary>
    /// Quantity is decimal, so a fractional amount such as 0.375 is held exactly.
    /// </summary>
    public decimal Quantity { get; set; }
    public string Sku { get; set; } = "";
    public decimal UnitCost { get; set; }
    public string UnitName { get; set; } = "";
    public decimal UnitPrice { get; set; }
}

public sealed partial class SaleReturn
{
    /// <summary>
    /// CashRegisterId and WarehouseId have no initializer here, so a new return holds 0 in both,
    /// unlike Sale, which starts at 1 for each.
    /// </summary>
    public long CashRegisterId { get; set; }
    public long? CustomerId { get; set; }
    public long Id { get; set; }
    public List<SaleReturnItem> Items { get; set; } = new();
    public string Number { get; set; } = "";
    public List<ReturnPayment> Payments { get; set; } = new();
    public long SaleId { get; set; }
    public string Status { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public long WarehouseId { get; set; }
}

public sealed partial class SaleReturnItem
{
    public decimal AlreadyReturnedAmount { get; set; }
    /// <summary>
    /// AvailableToReturn is stored, not derived from SoldQuantity or AlreadyReturnedAmount, so it
    /// changes only when a caller sets it.
    /// </summary>
    public decimal AvailableToReturn { get; set; }
    public decimal DiscountAmount { get; set; }
    public long Id { get; set; }
    public decimal LineTotal { get; set; }
    public decimal OriginalLineTotal { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public long SaleItemId { get; set; }
    public decimal SoldQuantity { get; set; }
    public string UnitName { get; set; } = "";
    public decimal UnitPrice { get; set; }
}

public sealed partial class ReturnPayment
{
    public decimal Amount { get; set; }
    /// <summary>
    /// PaymentType is free text, and nothing here limits it to a fixed set of values.
    /// </summary>
    public string PaymentType { get; set; } = "";
}

public sealed partial class Purchase
{
    public string Comment { get; set; } = "";
    /// <summary>
    /// DebtAmount, PaidAmount, TotalCost and TotalRetail are stored values and are not recomputed
    /// from Items. Each item's LineTotal, by contrast, is computed on every read.
    /// </summary>
    public decimal DebtAmount { get; set; }
    public DateTime DocumentDate { get; set; }
    public string DocumentNumber { get; set; } = "";
    public List<PurchaseItem> Items { get; set; } = new();
    public string Number { get; set; } = "";
    public decimal PaidAmount { get; set; }
    public int SessionCount { get; set; }
    public long? SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public decimal TotalCost { get; set; }
    public decimal TotalRetail { get; set; }
    public long WarehouseId { get; set; }
    public string WarehouseName { get; set; } = "";
}

public sealed partial class PurchaseItem
{
    /// <summary>
    /// Both stock quantities are nullable, so a line can hold no stock figure at all, which differs
    /// from a stock of 0.
    /// </summary>
    public decimal? ActualStockQuantity { get; set; }
    public decimal? BookStockQuantity { get; set; }
    public decimal CurrentRetailPrice { get; set; }
    public string InternalCode { get; set; } = "";
    /// <summary>The line's cost rounded to kopecks on its own, as the grid, the draft and the posting sum it.</summary>
    public decimal LineTotal => PricingRules.ToAccountingMoney(Quantity * UnitCost);
    public decimal MarkupPercent { get; set; }
    public int MiniT400TaxNumber { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal RetailPrice { get; set; }
    public string Sku { get; set; } = "";
    public decimal UnitCost { get; set; }
    public string UnitName { get; set; } = "";
}

public sealed partial class PurchaseSession
{
    public long Id { get; set; }
    public List<PurchaseItem> Items { get; set; } = new();
    public string Number { get; set; } = "";
    public string PurchaseNumber { get; set; } = "";
    public DateTime SessionDate { get; set; }
    public string Status { get; set; } = "";
    public string SupplierName { get; set; } = "";
    /// <summary>
    /// TotalCost and TotalRetail are stored here as on Purchase, not summed from Items.
    /// </summary>
    public decimal TotalCost { get; set; }
    public decimal TotalRetail { get; set; }
    public string WarehouseName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Computed on every read with a custom pattern. HH is the 24-hour clock, so two in the
    /// afternoon shows as 14. The dots are literal, and each ':' becomes the current culture's time
    /// separator.
    /// </summary>
    public string CreatedAtDisplay => CreatedAt.ToString("dd.MM.yyyy HH:mm:ss");
}

public sealed partial class Customer
{
    /// <summary>
    /// CreditAllowed and CreditLimit are separate fields, and nothing here ties one to the other.
    /// </summary>
    public bool CreditAllowed { get; set; }
    public decimal CreditLimit { get; set; }
    public string Email { get; set; } = "";
    public long Id { get; set; }
    /// <summary>A new customer is active, as the customers table has it, unless the caller says otherwise.</summary>
    public bool IsActive { get; set; } = true;
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
}

public sealed partial class Supplier
{
    public decimal Debt { get; set; }
    public long Id { get; set; }
    /// <summary>
    /// IsActive starts false here, unlike Customer.IsActive, which starts true, so a new Supplier
    /// is inactive until a caller sets it.
    /// </summary>
    public bool IsActive { get; set; }
    public string Name { get; set; } = "";
}

public sealed partial class SupplierOrder
{
    public string Comment { get; set; } = "";
    /// <summary>
    /// ExpectedDate is not nullable, so an unset date reads as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime ExpectedDate { get; set; }
    public long Id { get; set; }
    public List<SupplierOrderItem> Items { get; set; } = new();
    public string Number { get; set; } = "";
    /// <summary>
    /// Revision is kept as text here and on several other documents, while BatchEntry.Revision is a
    /// long, so the two kinds cannot be compared directly.
    /// </summary>
    public string Revision { get; set; } = "";
    public string Status { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string WarehouseName { get; set; } = "";
}

public sealed partial class SupplierSettlement
{
    public decimal Amount { get; set; }
    /// <summary>
    /// CashRegisterId has no initializer, so a settlement built without one holds 0, not the
    /// register 1 that a Sale starts with.
    /// </summary>
    public long CashRegisterId { get; set; }
    public string Comment { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public long SupplierId { get; set; }
}

public sealed partial class StockTransfer
{
    public string Comment { get; set; } = "";
    public long DestinationWarehouseId { get; set; }
    public long Id { get; set; }
    public List<StockTransferItem> Items { get; set; } = new();
    public string Number { get; set; } = "";
    public string Revision { get; set; } = "";
    public long SourceWarehouseId { get; set; }
    public string Status { get; set; } = "";
}

public sealed partial class StockTransferItem
{
    public List<TransferBatchAllocation> Batches { get; set; } = new();
    public long? CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public string InternalCode { get; set; } = "";
    public long ProductId { get; set; }
    public string ProductName { get; set; } = "";
    /// <summary>
    /// SentQuantity and ReceivedQuantity are separate stored values, and neither is copied into the
    /// other here.
    /// </summary>
    public decimal ReceivedQuantity { get; set; }
    public decimal SentQuantity { get; set; }
    public string Sku { get; set; } = "";
    public decimal SourceStock { get; set; }
    public decimal UnitCost { get; set; }
    public string UnitName { get; set; } = "";
}

public sealed partial class WriteOffDocument
{
    public string Comment { get; set; } = "";
    public List<WriteOffItem> Items { get; set; } = new();
    public string Number { get; set; } = "";
    /// <summary>
    /// A fresh Guid is made each time a document is constructed, so two documents built separately
    /// get different ids. Setting the property replaces it.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public string Reason { get; set; } = "";
    public string Revision { get; set; } = "";
    public string StatusDisplay { get; set; } = "";
    public decimal TotalCost { get; set; }
    public long WarehouseId { get; set; }
    public string WarehouseName { get; set; } = "";
}

public sealed partial class CashShift
{
    public long Id { get; set; }
    public DateTime OpenedAt { get; set; }
}

public sealed partial class InventoryItem
{
    public decimal? ActualQuantity { get; set; }
    public string AllBarcodes { get; set; } = "";
    public long? CategoryId { get; set; }
    public decimal ExpectedAtCount { get; set; }
    /// <summary>
    /// The &amp;&amp; stops at an uncounted item before ActualQuantity.Value is read, which would
    /// throw on null. A counted 5 against ExpectedAtCount 4 gives true, and a counted 4 gives
    /// false.
    /// </summary>
    public bool HasDifference => IsCounted && ActualQuantity.Value != ExpectedAtCount;
    public string InternalCode { get; set; } = "";
    public bool IsActive { get; set; }
    /// <summary>
    /// Counted means only that ActualQuantity holds a value, so a count of 0 still counts as
    /// counted.
    /// </summary>
    public bool IsCounted => ActualQuantity.HasValue;
    public bool IsWeighted { get; set; }
    public string ProductName { get; set; } = "";
    public string Sku { get; set; } = "";
    public List<long> SupplierIds { get; set; } = new();
    public int TaxNumber { get; set; }
}

public sealed partial class LowStockProduct
{
    public long ProductId { get; set; }
}

public sealed partial class BatchGroup
{
    public bool AllowUnknown { get; set; }
    public string Barcodes { get; set; } = "";
    public long? CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public List<BatchEntry> Entries { get; set; } = new();
    public bool FlowControlled { get; set; }
    public string InternalCode { get; set; } = "";
    public bool ProductActive { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Sku { get; set; } = "";
    public decimal Stock { get; set; }
    public string StockRevision { get; set; } = "";
    public int? TaxGroup { get; set; }
    /// <summary>Stock outside the named lots; unknown until the group is reconciled.</summary>
    public decimal? Unassigned => IsReconciled ? Stock - Registered : (decimal?)null;
    public string UnitName { get; set; } = "";
    public bool WarehouseActive { get; set; }
    public long WarehouseId { get; set; }
    public string WarehouseName { get; set; } = "";
}

public sealed partial class BatchSnapshot
{
    public bool AutomationEnabled { get; set; }
    public List<BatchGroup> Groups { get; set; } = new();
    public DateTime LoadedLocal { get; set; }
}

public sealed partial class BatchEntry
{
    public string BatchNumber { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>
    /// Quantity and ConsumedQuantity are stored side by side, and no remaining amount is computed
    /// here.
    /// </summary>
    public decimal ConsumedQuantity { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Group refers back to a BatchGroup, while BatchGroup.Entries lists entries. Nothing here
    /// keeps the two sides in step, so each side has to be set on its own.
    /// </summary>
    public BatchGroup Group { get; set; }
    public long Id { get; set; }
    public bool IsArchived { get; set; }
    public bool IsLegacy { get; set; }
    public bool IsVirtual { get; set; }
    public long? PurchaseItemId { get; set; }
    public long? PurchaseSessionId { get; set; }
    public decimal Quantity { get; set; }
    public long Revision { get; set; }
    public string SessionNumber { get; set; } = "";
    public string SourceRevision { get; set; } = "";
    public bool SourceValid { get; set; }
    public long? SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string TransferSource { get; set; } = "";
    public decimal UnitCost { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public string VerifiedRevision { get; set; } = "";
}

public sealed partial class BatchSaveRequest
{
    public string BatchNumber { get; set; } = "";
    public string Comment { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
    public string GroupRevision { get; set; } = "";
    public long Id { get; set; }
    /// <summary>
    /// Like WriteOffDocument.OperationId, a new Guid is made on construction, so each request
    /// object starts with its own id.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public long ProductId { get; set; }
    public long? PurchaseSessionId { get; set; }
    public decimal Quantity { get; set; }
    public string Reason { get; set; } = "";
    public long? SupplierId { get; set; }
    public decimal UnitCost { get; set; }
    public long WarehouseId { get; set; }
}

public sealed partial class BatchFilter
{
    public int ActiveState { get; set; }
    public long? CategoryId { get; set; }
    public bool IncludeArchive { get; set; }
    public string Search { get; set; } = "";
    public int SoonDays { get; set; }
    public string State { get; set; } = "";
    public long? SupplierId { get; set; }
    public int? TaxGroup { get; set; }
    public long? WarehouseId { get; set; }
}

public sealed partial class BatchHistoryRow
{
    public string Action { get; set; } = "";
    public DateTime At { get; set; }
    public string Author { get; set; } = "";
    public long Id { get; set; }
    public string Reason { get; set; } = "";
    public string Snapshot { get; set; } = "";
}

public sealed partial class BatchSource
{
    public DateTime Date { get; set; }
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public bool PriceAmbiguous { get; set; }
    public decimal Quantity { get; set; }
    public string Status { get; set; } = "";
    public long? SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public decimal UnitCost { get; set; }
}

public sealed partial class ReplenishmentRule
{
    /// <summary>
    /// A new rule starts enabled with Method "MinMax", PackSize 1 and TargetDays 14. LeadDays and
    /// the quantity and reorder fields start at 0.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public int LeadDays { get; set; }
    public decimal MaximumQuantity { get; set; }
    public string Method { get; set; } = "MinMax";
    public decimal MinimumQuantity { get; set; }
    public decimal PackSize { get; set; } = 1m;
    public long ProductId { get; set; }
    public decimal ReorderPoint { get; set; }
    public decimal ReorderQuantity { get; set; }
    public string SupplierCode { get; set; } = "";
    public long SupplierId { get; set; }
    public int TargetDays { get; set; } = 14;
}

public sealed partial class SaleProductHistoryRow
{
    public string Barcode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal DiscountAmount { get; set; }
    public string InternalCode { get; set; } = "";
    public decimal LineTotal { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal ReturnedAmount { get; set; }
    public decimal ReturnedQuantity { get; set; }
    public long SaleId { get; set; }
    public long SaleItemId { get; set; }
    public string SaleNumber { get; set; } = "";
    public string SellerName { get; set; } = "";
    public string Sku { get; set; } = "";
    public DateTime SoldAt { get; set; }
    public string UnitName { get; set; } = "";
    public decimal UnitPrice { get; set; }
}

public sealed partial class SaleTotalRecalculationPreview
{
    public string BlockReason { get; set; } = "";
    public bool CanRecalculate { get; set; }
    public int ChangedLineCount { get; set; }
    public decimal DiscountAmount { get; set; }
    public string FiscalStatus { get; set; } = "";
    public List<SaleLineTotalRecalculation> Lines { get; set; } = new();
    public string MiniT400Status { get; set; } = "";
    /// <summary>
    /// OldTotal, NewSubtotal and NewTotal are stored figures, and nothing here derives them from
    /// Lines or ChangedLineCount.
    /// </summary>
    public decimal NewSubtotal { get; set; }
    public decimal NewTotal { get; set; }
    public decimal OldTotal { get; set; }
    public string PaymentType { get; set; } = "";
    public bool RequiresMiniT400Reconciliation { get; set; }
    public long SaleId { get; set; }
    public string SaleNumber { get; set; } = "";
}

public sealed partial class SaleTotalRecalculationResult
{
    /// <summary>
    /// Preview has no initializer, so it is null until set, while SafetyBackupPath starts as empty
    /// text.
    /// </summary>
    public SaleTotalRecalculationPreview Preview { get; set; }
    public string SafetyBackupPath { get; set; } = "";
}

public sealed partial class DebtPaymentAllocation
{
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }
    public long CreditTransactionId { get; set; }
    public string Document { get; set; } = "";
    public DateTime? DueDate { get; set; }
    public bool HasUnmappedReduction { get; set; }
    public string Kind { get; set; } = "";
    public decimal OriginalAmount { get; set; }
    /// <summary>
    /// Remaining and OriginalAmount are both stored, and nothing here computes Remaining from
    /// OriginalAmount and Amount.
    /// </summary>
    public decimal Remaining { get; set; }
    public long? SourceSaleId { get; set; }
}

public sealed partial class NegativeStockAuthorization
{
    /// <summary>
    /// ApprovedByUserId is nullable and SellerConfirmedWarning starts false, so a new authorization
    /// names no approver and holds no confirmation.
    /// </summary>
    public long? ApprovedByUserId { get; set; }
    public bool SellerConfirmedWarning { get; set; }
}

public sealed partial class WriteOffItem
{
}

public sealed partial class SupplierOrderItem
{
}

public sealed partial class SaleLineTotalRecalculation
{
}

public sealed partial class Warehouse
{
}
