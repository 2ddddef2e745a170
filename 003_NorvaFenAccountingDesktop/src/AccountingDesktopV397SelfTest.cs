/*
 * Asserts that inventory counting is wired into the desktop: the navigation entry is live, and the
 * count workflow allows and refuses the expected actions. It also checks that a surplus of an
 * unexpected product needs a manual value and that a detailed help topic exists. Any failed
 * condition throws InvalidOperationException and ends Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV397SelfTest
{
    public static void Run()
    {
        Check(AccountingBuildIdentity.IsCheckpointAtLeast("0.397"), "Interactive inventory-count checkpoint identity is missing.");
        AccountingNavigationItem item = AccountingNavigationRegistry.CreateDefault().SingleOrDefault(x => x.Key == "Inventory");
        Check(item != null && item.IsOperational && AccountingWorkspaceScreenCatalog.IsLive(item.Key), "Inventory workbench is not live in navigation.");
        // Freezing from Counting is allowed only when the second argument is false, and a Reviewed
        // count can no longer be cancelled.
        Check(InventoryCountWorkflowPolicy.CanStart("Draft") && InventoryCountWorkflowPolicy.CanRecord("Counting") && !InventoryCountWorkflowPolicy.CanFreeze("Counting", true) && InventoryCountWorkflowPolicy.CanFreeze("Counting", false) && InventoryCountWorkflowPolicy.CanReview("Frozen") && !InventoryCountWorkflowPolicy.CanCancel("Reviewed"), "Inventory-count UI action policy changed.");
        var variance = new InventoryCountSessionSnapshot { SessionId = 1L, StableUid = Guid.NewGuid(), OrganizationId = 1L, WarehouseStableUid = "WH", WarehouseName = "Склад", CountDateLocal = new DateTime(2026, 8, 31), Status = "Reviewed" };
        variance.Lines.Add(new InventoryCountLineSnapshot { LineId = 7L, LineNo = 1, ProductStableUid = "NEW-P", ProductName = "Новий товар", ExpectedQuantityMicrounits = 0L, ExpectedValueMinor = 0L, CountedQuantityMicrounits = 2500000L });
        bool rejectedUnknownValuation = false;
        try { _ = new InventoryVarianceValuationService().Value(variance, null); } catch (InvalidOperationException) { rejectedUnknownValuation = true; }
        List<InventoryVarianceValuationResult> valuation = new InventoryVarianceValuationService().Value(variance, new Dictionary<long, long> { { 7L, 12345L } });
        Check(rejectedUnknownValuation && valuation.Count == 1 && valuation[0].VarianceKind == "Surplus" && valuation[0].ValuationSource == "Manual" && valuation[0].CostTotalMinor == 12345L, "Unexpected-product manual stocktake valuation changed.");
        AccountingHelpTopic topic = AccountingHelpCatalog.Create().SingleOrDefault(x => x.Key == "inventory-count");
        // The topic must belong to the Inventory screen and hold at least 15 steps across all its
        // sections.
        Check(topic != null && topic.ScreenKey == "Inventory" && topic.Sections.Sum(x => x.Steps.Count) >= 15, "Detailed inventory-count help is missing.");
    }
    private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
