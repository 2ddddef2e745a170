using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks StocktakeAdjustmentPreparationService.Prepare. It takes a session, a variance policy
    /// and the valuation rows from InventoryVarianceValuationService, and must yield adjustment
    /// documents plus a 64-character PlanSha256.
    /// </summary>
    public static class AccountingV048SelfTest
    {
        public static void Run()
        {
            var session = new InventoryCountSessionSnapshot { SessionId = 8, StableUid = Guid.Parse("11111111-1111-1111-1111-111111111111"), OrganizationId = 1, WarehouseStableUid = "WH", CountDateLocal = new DateTime(2026, 8, 20), Status = "Reviewed" };
            // The line expects 2 units worth 20000 but counts 1, leaving a one-unit shortage
            // valued at 20000 / 2 = 10000. Only a shortage document of 10000 is expected, with no
            // surplus document.
            session.Lines.Add(new InventoryCountLineSnapshot { LineId = 1, LineNo = 1, ProductStableUid = "A", ProductName = "A", ExpectedQuantityMicrounits = 2000000, ExpectedValueMinor = 20000, CountedQuantityMicrounits = 1000000 });
            var policy = InventoryVariancePolicy.Create(1, 1, new DateTime(2026, 8, 1), "BookAverageOrManual", DateTime.UtcNow, 1);
            policy.Id = 3;
            var valuation = new InventoryVarianceValuationService().Value(session, null);
            var plan = new StocktakeAdjustmentPreparationService().Prepare(session, policy, valuation, "fixture");
            if (plan.ShortageDocument == null || plan.SurplusDocument != null || plan.ShortageDocument.TotalMinor != 10000 || plan.PlanSha256.Length != 64) throw new InvalidOperationException("Stocktake adjustment planning changed.");
        }
    }
}
