/*
 * Defines the product catalogue entity and the data shapes used around it: bulk editing, grid
 * selection and preview rows, category and history entries, a sales report row, and search
 * criteria. A bulk edit pairs a ProductBulkEditRequest, whose Change flags and operation enums say
 * which fields to touch, with ProductBulkSelectionRow and ProductBulkPreviewRow wrappers. These
 * wrappers read values live from wrapped Product instances rather than copying them. The wrappers
 * substitute defaults when a Product is null: 0, null, tax group 2, or an inactive status. Report
 * and history rows are plain carriers, with a few derived totals computed on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class Product
    {
        public long Id { get; set; }
        public string InternalCode { get; set; }
        public string Sku { get; set; }
        public string Name { get; set; }
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// The default unit name is also what AllowsFractional receives when the unit is not
        /// changed, through UnitRules.
        /// </summary>
        public string UnitName { get; set; } = "шт";
        public decimal PurchasePrice { get; set; }
        public decimal RetailPrice { get; set; }
        public decimal MinimumPrice { get; set; }
        public decimal MinimumStock { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsWeighted { get; set; }
        /// <summary>
        /// Group 2 is the fallback that ProductBulkSelectionRow and ProductCategory's display text
        /// also use.
        /// </summary>
        public int MiniT400TaxNumber { get; set; } = 2;
        public decimal StockQuantity { get; set; }
        public List<string> Barcodes { get; set; } = new List<string>();
        public string BarcodeDisplay => string.Join(", ", Barcodes);
        /// <summary>
        /// Returns the first barcode in list order, or an empty string when the list is null or
        /// empty.
        /// </summary>
        public string PrimaryBarcode => Barcodes != null && Barcodes.Count > 0 ? Barcodes[0] : string.Empty;
        public bool AllowsFractional => UnitRules.AllowsFractional(UnitName);
    }

    public sealed class ProductBulkEditRequest
    {
        /// <summary>
        /// Each Change flag decides whether its paired value is applied. A false flag leaves that
        /// field alone even if the value is set.
        /// </summary>
        public bool ChangeCategory { get; set; }
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }

        public bool ChangeUnit { get; set; }
        public string UnitName { get; set; }

        public bool ChangeActive { get; set; }
        public bool IsActive { get; set; }

        public bool ChangeMiniT400TaxNumber { get; set; }
        public int MiniT400TaxNumber { get; set; }

        /// <summary>
        /// Name, numeric, rounding and stock edits are chosen by operation enums instead of flags.
        /// The Find and Value fields are inputs to those operations.
        /// </summary>
        public BulkNameOperation NameOperation { get; set; }

        public string NameFind { get; set; }
        public string NameValue { get; set; }

        public BulkNumericOperation PurchasePriceOperation { get; set; }

        public decimal PurchasePriceValue { get; set; }

        public BulkNumericOperation RetailPriceOperation { get; set; }

        public decimal RetailPriceValue { get; set; }

        public BulkNumericOperation MinimumPriceOperation { get; set; }

        public decimal MinimumPriceValue { get; set; }

        public BulkNumericOperation MinimumStockOperation { get; set; }

        public decimal MinimumStockValue { get; set; }

        public BulkRoundingMode RetailRounding { get; set; }

        public BulkStockOperation StockOperation { get; set; }

        /// <summary>
        /// Stock changes target warehouse 1 unless the caller sets another id.
        /// </summary>
        public long WarehouseId { get; set; } = 1;

        public decimal StockValue { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Ids of the products the edit applies to. The list starts empty, not null.
        /// </summary>
        public List<long> ProductIds { get; set; } =
            new List<long>();
    }

    public sealed class ProductBulkSelectionRow
        : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Only this field is owned by the row. Every other property reads through to Product at
        /// call time.
        /// </summary>
        private bool _isSelected;

        public Product Product { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skips notification when the value is unchanged, so bindings are not refreshed
                // needlessly.
                if (_isSelected == value)
                    return;

                _isSelected = value;

                // IsSelected is the only property that raises PropertyChanged. Changes to the
                // wrapped Product's fields are not announced.
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public long Id =>
            Product?.Id ?? 0;

        public string InternalCode =>
            Product?.InternalCode;

        public string Sku =>
            Product?.Sku;

        public string Name =>
            Product?.Name;

        public string CategoryName =>
            Product?.CategoryName;

        public string BarcodeDisplay =>
            Product?.BarcodeDisplay;

        public string UnitName =>
            Product?.UnitName;

        public decimal StockQuantity =>
            Product?.StockQuantity ?? 0m;

        public decimal PurchasePrice =>
            Product?.PurchasePrice ?? 0m;

        public decimal RetailPrice =>
            Product?.RetailPrice ?? 0m;

        public decimal MinimumPrice =>
            Product?.MinimumPrice ?? 0m;

        public decimal MinimumStock =>
            Product?.MinimumStock ?? 0m;

        /// <summary>
        /// Matches Product's default tax group when no product is wrapped.
        /// </summary>
        public int MiniT400TaxNumber =>
            Product?.MiniT400TaxNumber ?? 2;

        /// <summary>
        /// A missing product reads as inactive, which also drives StatusDisplay.
        /// </summary>
        public bool IsActive =>
            Product?.IsActive ?? false;

        public string StatusDisplay =>
            IsActive
                ? "Активний"
                : "Неактивний";

        public event System.ComponentModel.PropertyChangedEventHandler
            PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the caller's name when the argument is omitted. IsSelected
        /// passes it explicitly.
        /// </summary>
        private void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName]
            string name = null)
        {
            PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(
                    name));
        }
    }

    public sealed class ProductBulkPreviewRow
    {
        public Product Original { get; set; }
        public Product Updated { get; set; }

        /// <summary>
        /// Stock is held as plain values beside the two product snapshots, rather than read from
        /// them.
        /// </summary>
        public decimal OldStock { get; set; }
        public decimal NewStock { get; set; }

        public bool CatalogChanged { get; set; }
        public bool StockChanged { get; set; }

        public string InternalCode =>
            Original?.InternalCode;

        public string Name =>
            Original?.Name;

        /// <summary>
        /// A blank or whitespace category is shown as a dash, on both the before and after sides.
        /// </summary>
        public string CategoryBefore =>
            string.IsNullOrWhiteSpace(Original?.CategoryName)
                ? "—"
                : Original.CategoryName;

        public string CategoryAfter =>
            string.IsNullOrWhiteSpace(Updated?.CategoryName)
                ? "—"
                : Updated.CategoryName;

        public decimal PurchaseBefore =>
            Original?.PurchasePrice ?? 0m;

        public decimal PurchaseAfter =>
            Updated?.PurchasePrice ?? 0m;

        public decimal RetailBefore =>
            Original?.RetailPrice ?? 0m;

        public decimal RetailAfter =>
            Updated?.RetailPrice ?? 0m;

        public decimal MinimumBefore =>
            Original?.MinimumPrice ?? 0m;

        public decimal MinimumAfter =>
            Updated?.MinimumPrice ?? 0m;

        /// <summary>
        /// The comparison with true makes a null Original count as inactive instead of failing.
        /// </summary>
        public string StatusBefore =>
            Original?.IsActive == true
                ? "Активний"
                : "Неактивний";

        public string StatusAfter =>
            Updated?.IsActive == true
                ? "Активний"
                : "Неактивний";

        public string Changes { get; set; }
    }

    public sealed class ProductBulkEditResult
    {
        public int SelectedCount { get; set; }
        public int CatalogChangedCount { get; set; }
        public int StockChangedCount { get; set; }
        public long? InventoryId { get; set; }
        public string InventoryNumber { get; set; }
        public string BackupFilePath { get; set; }

        public string BatchId { get; set; }
    }

    public sealed class ProductCategory
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int? MiniT400TaxNumber { get; set; }
        /// <summary>
        /// A null group is shown as the general group 2 label, matching Product's default.
        /// </summary>
        public string MiniT400TaxDisplay => MiniT400TaxNumber.HasValue
            ? "MINI‑T400: група " + MiniT400TaxNumber.Value
            : "MINI‑T400: загальна група 2";
        public override string ToString() => Name;
    }

    public sealed class ProductPriceHistoryEntry
    {
        public long Id { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal RetailPrice { get; set; }
        public string SourceType { get; set; }
        /// <summary>
        /// Maps the known source codes to Ukrainian labels. Unknown codes are shown as stored, and
        /// null becomes an empty string.
        /// </summary>
        public string SourceDisplay => SourceType == "ProductCreated" ? "Створення товару" : SourceType == "ProductEdited" ? "Ручна зміна"
            : SourceType == "PurchaseSession" ? "Сесія приходу" : SourceType == "Initial" ? "Початковий стан"
            : SourceType == "MiniT400Sync" ? "Синхронізація MINI-T400ME" : SourceType ?? string.Empty;
        public long? ReferenceId { get; set; }
        public string UserName { get; set; }
        public DateTime ChangedAt { get; set; }
    }

    public sealed class ProductPurchaseHistoryEntry
    {
        public long PurchaseItemId { get; set; }
        public string PurchaseNumber { get; set; }
        public string SessionNumber { get; set; }
        public DateTime SessionDate { get; set; }
        public string SupplierName { get; set; }
        public decimal Quantity { get; set; }
        public string UnitName { get; set; }
        public decimal UnitCost { get; set; }
        public decimal MarkupPercent { get; set; }
        public decimal RetailPrice { get; set; }
    }

    public sealed class ProductSalesReportRow
    {
        public long ProductId { get; set; }
        public string Sku { get; set; }
        public string ProductName { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        /// <summary>
        /// Returns reduce quantity, revenue and profit. With 10 sold, 2 returned, sales of 500,
        /// returns of 100 and a net cost of 250, the row shows 8 units, 400 revenue and 150 profit.
        /// </summary>
        public decimal NetQuantity => SoldQuantity - ReturnedQuantity;
        public decimal SalesAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal NetRevenue => SalesAmount - ReturnAmount;
        public decimal NetCost { get; set; }
        public decimal GrossProfit => NetRevenue - NetCost;
    }

    public sealed class ProductSearchCriteria
    {
        public string AnyText { get; set; }
        public string InternalCode { get; set; }
        public string Name { get; set; }
        public string Sku { get; set; }
        public string Barcode { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Nullable bounds let each side of a range stay unset, which is distinct from a bound of
        /// 0.
        /// </summary>
        public decimal? PriceFrom { get; set; }
        public decimal? PriceTo { get; set; }
        public decimal? StockFrom { get; set; }
        public decimal? StockTo { get; set; }
    }
}
