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
    /// <summary>
    /// What has been sent but not yet received, e.g. sent 10 and received 7 give 3; the value goes
    /// negative if more is received than sent.
    /// </summary>
    public decimal RemainingQuantity => SentQuantity - ReceivedQuantity;
    /// <summary>
    /// Each lot shows as number · expiry: quantity with three decimals, joined by semicolons; with
    /// no lots the text is "Без партій".
    /// </summary>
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
    /// <summary>
    /// Remaining subtracts both received and rejected quantities, e.g. 100 ordered, 60 received and
    /// 10 rejected leave 30.
    /// </summary>
    public decimal RemainingQuantity => OrderedQuantity - ReceivedQuantity - RejectedQuantity;
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Rounded to cents with halves away from zero, e.g. 3 × 0.335 = 1.005 gives 1.01. It uses the
    /// ordered quantity, not the received one.
    /// </summary>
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
    /// <summary>
    /// Unlike SupplierOrderItem, LineTotal here is a stored value, not derived from quantity and
    /// cost.
    /// </summary>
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
    /// <summary>The lots not archived.</summary>
    public List<BatchEntry> Active => Entries.Where(x => !x.IsArchived).ToList();
    /// <summary>What the active lots hold together.</summary>
    public decimal Registered => Active.Sum(x => x.Quantity);
    /// <summary>Every active lot carries the current stock proof, and the lots hold no more than the stock.</summary>
    public bool IsReconciled => Stock >= 0 && Registered <= Stock && Active.All(x => !string.IsNullOrEmpty(x.VerifiedRevision) && x.VerifiedRevision == StockRevision);

    /// <summary>
    /// Which lot to sell first: the nearest usable known term, with a warning for the quantity whose
    /// term is unknown; before reconciliation only the request to reconcile.
    /// </summary>
    public string FefoHint(DateTime today)
    {
        // Before reconciliation no lot is named at all, since the lot quantities are not yet
        // backed by the current stock proof.
        if (!IsReconciled) return "Спочатку звірте партії товару: без звірки порядок продажу невідомий.";
        // Candidates are active lots with stock and a known term no earlier than today, so an
        // expired lot is never suggested; ties on expiry go to the lower Id.
        var next = Active.Where(x => x.Quantity > 0 && x.ExpiryDate != null && x.ExpiryDate.Value.Date >= today.Date).OrderBy(x => x.ExpiryDate).ThenBy(x => x.Id).FirstOrDefault();
        // The unknown-term quantity adds active lots without expiry to any positive unassigned
        // rest, e.g. a 2-unit lot without a term plus 3 unassigned give 5.
        decimal unknown = Active.Where(x => x.Quantity > 0 && x.ExpiryDate == null).Sum(x => x.Quantity) + Math.Max(0m, Unassigned ?? 0m);
        string hint = next == null ? "Немає придатної партії з відомим терміном." : "FEFO: спершу партія " + next.BatchNumber + " (до " + next.ExpiryDate.Value.ToString("dd.MM.yyyy") + ").";
        // The warning is appended even when no lot qualifies, and "0.###" drops trailing zeros,
        // e.g. 2.500 shows as 2.5.
        return unknown > 0 ? hint + " Увага: " + unknown.ToString("0.###") + " без відомого терміну." : hint;
    }
}

public sealed partial class BatchEntry
{
    /// <summary>
    /// Each forwarded property falls back to 0 or an empty string when the entry has no group, so
    /// detached entries still render.
    /// </summary>
    public decimal Stock => Group?.Stock ?? 0m;
    public string ProductName => Group?.ProductName ?? "";
    public string InternalCode => Group?.InternalCode ?? "";
    public string CategoryName => Group?.CategoryName ?? "";
    public string UnitName => Group?.UnitName ?? "";
    public string WarehouseName => Group?.WarehouseName ?? "";
    public string ExpiryDisplay => ExpiryDate == null ? "Невідомий" : ExpiryDate.Value.ToString("dd.MM.yyyy");
    /// <summary>
    /// Placeholder rows get " без партії" after the quantity.
    /// </summary>
    public string QuantityDisplay => Quantity.ToString("N3") + (IsVirtual ? " без партії" : "");
    /// <summary>
    /// The source is chosen in this order: transfer source, purchase session (with its line when
    /// known), the placeholder text, or no document.
    /// </summary>
    public string SourceDisplay => !string.IsNullOrEmpty(TransferSource) ? TransferSource : PurchaseSessionId != null ? "Сесія " + SessionNumber + (PurchaseItemId != null ? " · рядок " + PurchaseItemId : "") : IsVirtual ? "Складський залишок поза партіями" : "Без документа";
    /// <summary>
    /// Placeholders always ask for reconciliation and distribution, archived lots show "Архів", and
    /// other lots show whether their group is reconciled.
    /// </summary>
    public string ControlDisplay => IsVirtual ? "Потрібні звірка та розподіл" : IsArchived ? "Архів" : Group != null && Group.IsReconciled ? "Звірено" : "Потрібна звірка";
}

public sealed partial class BatchSnapshot
{
    /// <summary>
    /// The lots of every group and, where the lots do not cover the stock, a placeholder row: the
    /// whole stock before reconciliation, the unassigned rest after it.
    /// </summary>
    public List<BatchEntry> Rows => Groups.SelectMany(g =>
    {
        // Reconciled groups read Unassigned.Value, so Unassigned must have a value for them. For
        // example, stock 10 with lots of 7 gives a placeholder of 10 before reconciliation, and
        // with Unassigned 3 a placeholder of 3 after it.
        decimal outside = g.IsReconciled ? g.Unassigned.Value : g.Stock;
        // No placeholder row is added when the outside quantity is exactly zero; a negative value
        // still adds one.
        return outside == 0 ? g.Entries : g.Entries.Concat(new[] { new BatchEntry { Group = g, IsVirtual = true, Quantity = outside } });
    }).ToList();
}

/// <summary>
/// Debt is a stored value, not derived from purchases minus payments.
/// </summary>
public sealed class SupplierDebtRow
{
    public long SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public decimal Purchases { get; set; }
    public decimal Paid { get; set; }
    public decimal Debt { get; set; }
}
