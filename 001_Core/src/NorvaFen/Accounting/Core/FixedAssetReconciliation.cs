/*
 * Read models for the asset register: an asset row with its balances, its movement rows, and a
 * card that pairs one asset with its movement history.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetRegisterRow
{
    public long Id { get; set; }
    public string StableUid { get; set; }
    public string InventoryNumber { get; set; }
    public string Name { get; set; }
    public string Status { get; set; }
    public string LocationName { get; set; }
    public string CurrencyCode { get; set; }
    public long GrossCostMinor { get; set; }
    public long AccumulatedDepreciationMinor { get; set; }
    /// <summary>
    /// Derived rather than stored. Checked arithmetic throws OverflowException instead of wrapping,
    /// and gross 100000 minus accumulated 30000 gives 70000.
    /// </summary>
    public long NetBookValueMinor { get { return checked(GrossCostMinor - AccumulatedDepreciationMinor); } }
}

public sealed class FixedAssetMovementRow
{
    public long Id { get; set; }
    public System.DateTime DateLocal { get; set; }
    public string Kind { get; set; }
    public long GrossDeltaMinor { get; set; }
    public long AccumulatedDeltaMinor { get; set; }
    public long AccountingDocumentId { get; set; }
    /// <summary>
    /// Nullable Id of another movement row that this one points to.
    /// </summary>
    public long? ReversesMovementId { get; set; }
    public string Memo { get; set; }
}

public sealed class FixedAssetCard
{
    public FixedAssetRegisterRow Asset { get; set; }
    public System.Collections.Generic.List<FixedAssetMovementRow> Movements { get; } =
        new System.Collections.Generic.List<FixedAssetMovementRow>();
}
