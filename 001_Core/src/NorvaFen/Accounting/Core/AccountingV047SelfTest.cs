using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks InventoryVarianceValuationService.Value on a reviewed stocktake with one short line
    /// and one surplus line, first at book average and then with a manual override.
    /// </summary>
    public static class AccountingV047SelfTest
    {
        public static void Run()
        {
            var session = new InventoryCountSessionSnapshot { SessionId = 1, Status = "Reviewed" };
            // Line A expects 10 units worth 300000 and counts 9, one unit short at 300000 / 10 =
            // 30000. Line B expects 5 units worth 200000 and counts 6, one unit over at 200000 / 5
            // = 40000.
            session.Lines.Add(new InventoryCountLineSnapshot { LineId = 1, LineNo = 1, ProductStableUid = "P-A", ProductName = "A", ExpectedQuantityMicrounits = 10000000, ExpectedValueMinor = 300000, CountedQuantityMicrounits = 9000000 });
            session.Lines.Add(new InventoryCountLineSnapshot { LineId = 2, LineNo = 2, ProductStableUid = "P-B", ProductName = "B", ExpectedQuantityMicrounits = 5000000, ExpectedValueMinor = 200000, CountedQuantityMicrounits = 6000000 });
            var rows = new InventoryVarianceValuationService().Value(session, null);
            if (rows.Count != 2 || rows[0].VarianceKind != "Shortage" || rows[0].CostTotalMinor != 30000 || rows[1].VarianceKind != "Surplus" || rows[1].CostTotalMinor != 40000) throw new InvalidOperationException("Stocktake variance book-average valuation changed.");
            // Key 2 matches both LineId and LineNo of line B, so its value becomes 41000 with
            // ValuationSource Manual.
            var overrides = new Dictionary<long, long> { { 2, 41000 } };
            rows = new InventoryVarianceValuationService().Value(session, overrides);
            if (rows[1].CostTotalMinor != 41000 || rows[1].ValuationSource != "Manual") throw new InvalidOperationException("Manual variance valuation override failed.");
        }
    }
}
