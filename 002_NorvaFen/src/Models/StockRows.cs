/*
 * Plain data rows for stock, cash-shift, supplier, purchase, warehouse, customer and sale-line
 * screens. Several are partial classes, so each declaration here holds only part of a type's
 * properties. String properties start as empty strings, so a freshly built row never holds null
 * text unless null is assigned. The only logic is the derived stock value and the warehouse's
 * display text.
 */
using System;

namespace NorvaFen.Models
{
    public sealed partial class LowStockProduct
    {
        /// <summary>
        /// Stays an empty string unless set, so display code can concatenate it without null
        /// checks.
        /// </summary>
        public string InternalCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string UnitName { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal MinimumStock { get; set; }
    }

    /// <summary>
    /// One product's balance together with the prices needed to value it.
    /// </summary>
    public sealed class StockBalanceRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; } = "";
        public string Sku { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string UnitName { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal RetailPrice { get; set; }
        /// <summary>
        /// Computed on every read, never stored. For example, Quantity 3 and PurchasePrice 12.50
        /// give 37.50, and a negative quantity gives a negative value.
        /// </summary>
        public decimal StockValue => Quantity * PurchasePrice;
    }

    public sealed class StockMovementRow
    {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string MovementType { get; set; } = "";
        /// <summary>
        /// Read as a decimal, so fractional quantities such as weighed goods are kept as they are.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public string ReferenceType { get; set; } = "";
        /// <summary>
        /// Nullable, so a movement can carry a reference type with no id.
        /// </summary>
        public long? ReferenceId { get; set; }
        public string Comment { get; set; } = "";
        public string UserName { get; set; } = "";
    }

    public sealed partial class CashShift
    {
        public long CashRegisterId { get; set; }
        public string Status { get; set; } = "";
        public decimal OpeningBalance { get; set; }
        /// <summary>
        /// These three closing figures and ClosedAt are nullable, so a shift can exist without
        /// them.
        /// </summary>
        public decimal? ExpectedClosingBalance { get; set; }
        public decimal? ActualClosingBalance { get; set; }
        public decimal? Difference { get; set; }
        public DateTime? ClosedAt { get; set; }
    }
}

namespace NorvaFen.Models
{
    public sealed partial class Supplier
    {
        public string TaxId { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Comment { get; set; } = "";
        public decimal TotalPurchases { get; set; }
        public decimal PaidAmount { get; set; }
    }
}

namespace NorvaFen.Models
{
    public sealed partial class Purchase
    {
        public long Id { get; set; }
    }

    public sealed partial class PurchaseSession
    {
        public long PurchaseId { get; set; }
        /// <summary>
        /// Nullable, so a purchase session can have no supplier while the warehouse is always
        /// required.
        /// </summary>
        public long? SupplierId { get; set; }
        public long WarehouseId { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal DebtAmount { get; set; }
    }

    public sealed partial class Warehouse
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Lists and combo boxes that show a warehouse without a template display its name through
        /// this override.
        /// </summary>
        public override string ToString() => Name;
    }
}

namespace NorvaFen.Models
{
    public sealed partial class Customer
    {
        public decimal CurrentDebt { get; set; }
    }
}

namespace NorvaFen.Models
{
    public sealed partial class SaleLineTotalRecalculation
    {
        /// <summary>
        /// Pairs a sale line with its total before and after a recalculation, so the two can be
        /// shown side by side.
        /// </summary>
        public long SaleItemId { get; set; }
        public string ProductName { get; set; } = "";
        public decimal OldTotal { get; set; }
        public decimal NewTotal { get; set; }
    }
}

namespace NorvaFen.Models
{
    public sealed partial class StockTransferItem
    {
        public long Id { get; set; }
    }
}
