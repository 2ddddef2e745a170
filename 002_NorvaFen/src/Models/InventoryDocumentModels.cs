// Members of the stock transfer, supplier order, write-off and count models that their
// repositories and windows use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models;

public sealed partial class StockTransfer
{
    public DateTime CreatedAt { get; set; }
    public string SourceWarehouseName { get; set; } = "";
    public string DestinationWarehouseName { get; set; } = "";
    public decimal TotalCost { get; set; }
}

public sealed partial class StockTransferItem
{
    public decimal RemainingQuantity => SentQuantity - ReceivedQuantity;
    public string BatchSummary => Batches == null || Batches.Count == 0 ? "Без партій" : string.Join("; ", Batches.Select(x => x.BatchNumber + " · " + x.ExpiryDisplay + ": " + x.Quantity.ToString("N3")));
}

public sealed partial class SupplierOrder
{
    public long SupplierId { get; set; }
    public long WarehouseId { get; set; }
    public DateTime OrderDate { get; set; }
    public decimal TotalCost { get; set; }
}

public sealed partial class SupplierOrderItem
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string InternalCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitName { get; set; } = "";
    public string SupplierCode { get; set; } = "";
    public decimal OrderedQuantity { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public decimal RejectedQuantity { get; set; }
    public decimal RemainingQuantity => OrderedQuantity - ReceivedQuantity - RejectedQuantity;
    public decimal UnitCost { get; set; }
    public decimal LineTotal => decimal.Round(OrderedQuantity * UnitCost, 2, MidpointRounding.AwayFromZero);
}

public sealed partial class WriteOffDocument
{
    public long Id { get; set; }
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public sealed partial class WriteOffItem
{
    public long ProductId { get; set; }
    public string InternalCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
    public List<TransferBatchAllocation> Batches { get; set; } = new();
    public string BatchSummary => Batches == null || Batches.Count == 0 ? "Без партій" : string.Join("; ", Batches.Select(x => x.BatchNumber + " · " + x.ExpiryDisplay + ": " + x.Quantity.ToString("N3")));
}

public sealed partial class InventoryItem
{
    public long ProductId { get; set; }
    public string UnitName { get; set; } = "";
    public decimal SnapshotQuantity { get; set; }
    public DateTime? CountedAt { get; set; }
    public decimal UnitCost { get; set; }
}

/// <summary>A stock count: the warehouse snapshot with its counted rows.</summary>
public sealed class InventoryDocument
{
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public long WarehouseId { get; set; }
    public string WarehouseName { get; set; } = "";
    public string Comment { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime SnapshotAt { get; set; }
    public string PostedAt { get; set; }
    public List<InventoryItem> Items { get; set; } = new();
}

public sealed partial class BatchGroup
{
    /// <summary>
    /// Which lot to sell first: the nearest usable known term, with a warning for the quantity whose
    /// term is unknown; before reconciliation only the request to reconcile.
    /// </summary>
    public string FefoHint(DateTime today)
    {
        if (!IsReconciled) return "Спочатку звірте партії товару: без звірки порядок продажу невідомий.";
        var next = Active.Where(x => x.Quantity > 0 && x.ExpiryDate != null && x.ExpiryDate.Value.Date >= today.Date).OrderBy(x => x.ExpiryDate).ThenBy(x => x.Id).FirstOrDefault();
        decimal unknown = Active.Where(x => x.Quantity > 0 && x.ExpiryDate == null).Sum(x => x.Quantity) + Math.Max(0m, Unassigned ?? 0m);
        string hint = next == null ? "Немає придатної партії з відомим терміном." : "FEFO: спершу партія " + next.BatchNumber + " (до " + next.ExpiryDate.Value.ToString("dd.MM.yyyy") + ").";
        return unknown > 0 ? hint + " Увага: " + unknown.ToString("0.###") + " без відомого терміну." : hint;
    }
}

public sealed class SupplierDebtRow
{
    public long SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public decimal Purchases { get; set; }
    public decimal Paid { get; set; }
    public decimal Debt { get; set; }
}
