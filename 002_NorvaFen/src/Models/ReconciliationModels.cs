/*
 * Models for replenishment planning, sales-history totals and receiving stock transfers.
 * ReplenishmentOptions holds the planning parameters and offers an independent Copy and a Validate
 * that throws on the first out-of-range value. ReplenishmentPlanRow and TransferReceiveLine raise
 * PropertyChanged from their editable quantity setters, and also for the computed value that
 * depends on each one (Total and Outstanding). That keeps bound views in step while the user
 * edits.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models;

public sealed class ReplenishmentOptions
{
    public long WarehouseId { get; set; } = 1;
    public int SalesDays { get; set; } = 30;
    public int SafetyDays { get; set; } = 3;
    public decimal Budget { get; set; }
    public bool IncludeDrafts { get; set; } = true;
    public List<string> VisibleColumns { get; set; } = ["InternalCode", "ProductName", "Stock", "SuggestedQuantity", "OrderQuantity"];
    /// <summary>
    /// MemberwiseClone would share the column list, so a new list is made; edits to the copy's
    /// columns therefore leave the original unchanged. A null list is replaced by the default
    /// column set.
    /// </summary>
    public ReplenishmentOptions Copy()
    {
        var copy = (ReplenishmentOptions)MemberwiseClone();
        copy.VisibleColumns = new List<string>(VisibleColumns ?? ["InternalCode", "ProductName", "Stock", "SuggestedQuantity", "OrderQuantity"]);
        return copy;
    }
    public void Validate()
    {
        if (WarehouseId <= 0) throw new InvalidOperationException("Оберіть склад.");
        if (SalesDays is < 1 or > 365) throw new InvalidOperationException("Період продажів: від 1 до 365 днів.");
        if (SafetyDays is < 0 or > 365) throw new InvalidOperationException("Страховий запас: від 0 до 365 днів.");
        // The message treats a budget of 0 as having no limit.
        if (Budget is < 0 or > 1_000_000_000) throw new InvalidOperationException("Бюджет: від 0 до 1 млрд грн; 0 — без обмеження.");
    }
}

public sealed class ReplenishmentPlanRow : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
    bool _selected; decimal _quantity;
    public bool IsSelected { get => _selected; set { _selected = value; Changed(nameof(IsSelected)); } }
    /// <summary>
    /// Total is computed from OrderQuantity, so its change is raised as well. Both setters notify
    /// even when the value does not change.
    /// </summary>
    public decimal OrderQuantity { get => _quantity; set { _quantity = value; Changed(nameof(OrderQuantity)); Changed(nameof(Total)); } }
    public long ProductId { get; set; }
    public string InternalCode { get; set; } public string Sku { get; set; } public string Barcodes { get; set; }
    public string ProductName { get; set; }
    public string UnitName { get; set; }
    public long? CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string SupplierName { get; set; }
    public bool SupplierActive { get; set; }
    public ReplenishmentRule? Rule { get; set; }
    public decimal Stock { get; set; }
    public decimal Incoming { get; set; }
    public decimal Drafts { get; set; }
    public decimal Sold { get; set; }
    public decimal Returned { get; set; }
    public decimal UnitCost { get; set; }
    public DateTime CreatedLocal { get; set; }
    public DateTime? FirstSaleLocal { get; set; }
    public decimal ObservationDays { get; set; }
    public decimal DailySales { get; set; }
    public decimal? DaysCover { get; set; }
    public decimal SuggestedQuantity { get; set; }
    public decimal EffectiveStock { get; set; }
    public string Explanation { get; set; }
    public string Warning { get; set; }
    public string? SnapshotKey { get; set; }
    /// <summary>
    /// Requires an active supplier and a rule with a positive SupplierId. A null Rule or null
    /// SupplierId makes the pattern test false.
    /// </summary>
    public bool CanOrder => SupplierActive && Rule?.SupplierId is > 0;
    /// <summary>
    /// Any method other than DaysCover or ReorderPoint, including a null Rule, shows the min/max
    /// label.
    /// </summary>
    public string MethodDisplay => Rule?.Method == "DaysCover" ? "Запас у днях" : Rule?.Method == "ReorderPoint" ? "Точка замовлення" : "Мін / макс";
    /// <summary>
    /// Prints at most one decimal place using the current culture, so 12.46 shows as 12.5.
    /// </summary>
    public string CoverDisplay => DaysCover == null ? "—" : DaysCover.Value.ToString("0.#");
    /// <summary>
    /// Rounds half away from zero to cents: 3 × 1.115 = 3.345 becomes 3.35.
    /// </summary>
    public decimal Total => decimal.Round(OrderQuantity * UnitCost, 2, MidpointRounding.AwayFromZero);
}
public sealed class ReplenishmentPlan
{
    public ReplenishmentOptions Options { get; set; }
    public DateTime CalculatedLocal { get; set; }
    public List<ReplenishmentPlanRow> Rows { get; set; } = [];
}
public sealed class SalesHistoryTotals
{
    public long SaleCount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal DebtAmount { get; set; }
    public decimal OtherAmount { get; set; }
}
public sealed class TransferOperation
{
    public long TransferId { get; set; }
    public string? Revision { get; set; }
    /// <summary>
    /// Each new operation gets its own id when it is constructed.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public string? Reason { get; set; }
    public List<TransferReceiveLine> Lines { get; set; } = [];
}
public sealed class TransferReceiveLine : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    decimal _receiveNow;
    public long ItemId { get; set; }
    public long ProductId { get; set; }
    public string InternalCode { get; set; }
    public string ProductName { get; set; }
    public string UnitName { get; set; }
    public decimal Sent { get; set; }
    public decimal Received { get; set; }
    public decimal Remaining => Sent - Received;
    /// <summary>
    /// Each batch is shown with three decimal places, and the entries are separated by "; ".
    /// </summary>
    public string BatchSummary => Batches.Count == 0 ? "Без партій" : string.Join("; ", Batches.ConvertAll(x => $"{x.BatchNumber}: {x.ReceiveNow:N3}"));
    /// <summary>
    /// Outstanding depends on ReceiveNow, so its change is raised too.
    /// </summary>
    public decimal ReceiveNow { get => _receiveNow; set { _receiveNow = value; PropertyChanged?.Invoke(this, new(nameof(ReceiveNow))); PropertyChanged?.Invoke(this, new(nameof(Outstanding))); } }
    /// <summary>
    /// For example, Sent 10, Received 4 and ReceiveNow 5 leave 1 outstanding.
    /// </summary>
    public decimal Outstanding => Remaining - ReceiveNow;
    public List<TransferBatchReceiveLine> Batches { get; set; } = [];
}
/// <summary>
/// ToLocalTime treats an At value of Unspecified kind as UTC when converting it for display.
/// </summary>
public sealed class TransferHistoryRow { public long Id { get; set; } public DateTime At { get; set; } public string AtDisplay => At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"); public string Action { get; set; } public string Author { get; set; } public string Reason { get; set; } public string Snapshot { get; set; } }
