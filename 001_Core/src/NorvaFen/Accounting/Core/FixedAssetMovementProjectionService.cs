/*
 * Translates a fixed asset document into a projection plan: the status the asset should move to
 * and the register movements to record. Documents that are not fixed asset types return an empty
 * plan. Each recognised type demands its components through FixedAssetDocumentPolicy, the same
 * calls the posting handlers use, so a malformed document throws here too. The plan is plain data,
 * and its Sha256 property hashes its content.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetMovementProjectionService
{
    public FixedAssetProjectionPlan Project(AccountingDocumentSnapshot d)
    {
        FixedAssetProjectionPlan plan = new FixedAssetProjectionPlan();
        // Types outside the fixed asset set return the defaults: not bearing, a null target status
        // and no movements.
        if (!FixedAssetDocumentTypes.IsFixedAsset(d.DocumentType))
        {
            return plan;
        }
        plan.IsFixedAssetBearing = true;

        // Acquisition only validates its cost component and sets status Acquired, with no
        // movement. In this projection, gross cost enters movements only through commissioning,
        // opening balance and improvement.
        if (d.DocumentType == "FixedAssetAcquisition")
        {
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "AcquisitionCost", true);
            plan.TargetAssetStatus = "Acquired";
        }
        else if (d.DocumentType == "FixedAssetCommissioning")
        {
            AccountingDocumentComponentDraft gross =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "GrossCost", true);
            plan.TargetAssetStatus = "Active";
            plan.Movements.Add(new FixedAssetMovementDraft
            {
                FixedAssetStableUid = gross.DimensionValueStableUid,
                MovementKind = "Commissioning",
                MovementDateLocal = d.AccountingDateLocal,
                GrossCostDeltaMinor = gross.AmountMinor,
                AccumulatedDepreciationDeltaMinor = 0L,
                Memo = "Commissioning"
            });
        }
        else if (d.DocumentType == "FixedAssetDepreciation")
        {
            // Depreciation and improvement leave TargetAssetStatus null. Each adds a single
            // movement that touches one side only: accumulated depreciation here, gross cost for
            // improvement.
            AccountingDocumentComponentDraft dep =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "DepreciationAmount", true);
            plan.Movements.Add(new FixedAssetMovementDraft
            {
                FixedAssetStableUid = dep.DimensionValueStableUid,
                MovementKind = "Depreciation",
                MovementDateLocal = d.AccountingDateLocal,
                GrossCostDeltaMinor = 0L,
                AccumulatedDepreciationDeltaMinor = dep.AmountMinor,
                Memo = "Monthly depreciation"
            });
        }
        else if (d.DocumentType == "FixedAssetOpeningBalance")
        {
            AccountingDocumentComponentDraft gross =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "GrossCost", true);
            AccountingDocumentComponentDraft acc =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "AccumulatedDepreciation", false);
            // DemandSameAsset returns the uid both components share, and that uid becomes the
            // movement's asset.
            string asset = FixedAssetDocumentPolicy.DemandSameAsset(new[] { gross, acc });
            plan.TargetAssetStatus = "Active";
            plan.Movements.Add(new FixedAssetMovementDraft
            {
                FixedAssetStableUid = asset,
                MovementKind = "OpeningBalance",
                MovementDateLocal = d.AccountingDateLocal,
                GrossCostDeltaMinor = gross.AmountMinor,
                AccumulatedDepreciationDeltaMinor = acc.AmountMinor,
                Memo = "Opening balance"
            });
        }
        else if (d.DocumentType == "FixedAssetImprovement")
        {
            AccountingDocumentComponentDraft imp =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "ImprovementAmount", true);
            plan.Movements.Add(new FixedAssetMovementDraft
            {
                FixedAssetStableUid = imp.DimensionValueStableUid,
                MovementKind = "Improvement",
                MovementDateLocal = d.AccountingDateLocal,
                GrossCostDeltaMinor = imp.AmountMinor,
                AccumulatedDepreciationDeltaMinor = 0L,
                Memo = "Capital improvement"
            });
        }
        else if (d.DocumentType == "FixedAssetDisposal")
        {
            AccountingDocumentComponentDraft gross =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "GrossCost", true);
            AccountingDocumentComponentDraft acc =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "AccumulatedDepreciation", false);
            AccountingDocumentComponentDraft proceeds =
                FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "DisposalProceeds", false);
            string asset = FixedAssetDocumentPolicy.DemandSameAsset(new[] { gross, acc, proceeds });
            // Disposal negates both stored amounts, so gross 100000 and accumulated 70000 become
            // deltas of -100000 and -70000. Proceeds are only checked for the same asset and do
            // not enter the movement.
            plan.TargetAssetStatus = "Disposed";
            plan.Movements.Add(new FixedAssetMovementDraft
            {
                FixedAssetStableUid = asset,
                MovementKind = "Disposal",
                MovementDateLocal = d.AccountingDateLocal,
                GrossCostDeltaMinor = -gross.AmountMinor,
                AccumulatedDepreciationDeltaMinor = -acc.AmountMinor,
                Memo = "Disposal"
            });
        }

        // A type that IsFixedAsset accepts but no branch matches still returns a bearing plan with
        // no status and no movements.
        return plan;
    }
}
