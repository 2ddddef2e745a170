/*
 * Result of movement projection: whether the document bears on fixed assets, the target asset
 * status and the movements.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetProjectionPlan
{
    public bool IsFixedAssetBearing { get; set; }
    public string TargetAssetStatus { get; set; }
    public System.Collections.Generic.List<FixedAssetMovementDraft> Movements { get; } =
        new System.Collections.Generic.List<FixedAssetMovementDraft>();
    /// <summary>
    /// Recomputed on every read, so it follows any later change to the flag, the status or
    /// Movements.
    /// </summary>
    public string Sha256 { get { return FixedAssetProjectionFingerprint.Compute(this); } }
}
