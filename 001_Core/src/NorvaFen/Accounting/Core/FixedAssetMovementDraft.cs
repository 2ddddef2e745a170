/*
 * One projected register change for one asset: signed deltas to gross cost and accumulated
 * depreciation in minor units, negative for disposal.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetMovementDraft
{
    public string FixedAssetStableUid { get; set; }
    public string MovementKind { get; set; }
    public System.DateTime MovementDateLocal { get; set; }
    public long GrossCostDeltaMinor { get; set; }
    public long AccumulatedDepreciationDeltaMinor { get; set; }
    public string Memo { get; set; }
}
