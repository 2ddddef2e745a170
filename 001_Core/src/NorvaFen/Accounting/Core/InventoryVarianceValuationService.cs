/*
 * Turns a reviewed stocktake session into priced variance lines. Value walks every line with a
 * nonzero variance. It uses a manual cost when the caller supplied one for that line id, otherwise
 * it prices the variance at the line's frozen book average, and it records which source was used.
 * The readiness types only hold check results; a report is ready when no failing item is a
 * Blocker.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Accounting.Core
{
    public sealed class InventoryVarianceReadinessItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public bool Pass { get; set; }
        public string Message { get; set; }
    }

    public sealed class InventoryVarianceReadinessReport
    {
        public List<InventoryVarianceReadinessItem> Items { get; set; } = new List<InventoryVarianceReadinessItem>();
        public bool Ready
        {
            // An empty item list counts as ready, and failing items with any severity other than
            // exactly 'Blocker' do not block.
            get { return Items.All(item => item.Pass || item.Severity != "Blocker"); }
        }
    }

    public sealed class InventoryVarianceValuationResult
    {
        public long CountLineId { get; set; }
        public int CountLineNo { get; set; }
        public string ProductStableUid { get; set; }
        public string ProductName { get; set; }
        public string VarianceKind { get; set; }
        public long VarianceQuantityMicrounits { get; set; }
        public long CostTotalMinor { get; set; }
        public string ValuationSource { get; set; }
        public long ExpectedQuantityMicrounits { get; set; }
        public long ExpectedValueMinor { get; set; }
        public long CountedQuantityMicrounits { get; set; }
    }

    public sealed class InventoryVarianceValuationService
    {
        public List<InventoryVarianceValuationResult> Value(
            InventoryCountSessionSnapshot session,
            IDictionary<long, long> manualCostByCountLineId)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // Status is compared case-sensitively. Uncounted lines make the whole call fail rather
            // than being skipped.
            if (session.Status != "Reviewed") throw new InvalidOperationException("Only Reviewed stocktake can be valued.");
            if (session.HasUncounted) throw new InvalidOperationException("Reviewed stocktake unexpectedly contains uncounted lines.");

            var result = new List<InventoryVarianceValuationResult>();
            foreach (var line in session.Lines)
            {
                // Lines with a null or zero variance are skipped, so the result can be shorter
                // than Lines, or empty.
                if (!line.VarianceMicrounits.HasValue || line.VarianceMicrounits.Value == 0) continue;
                long absVariance;
                // Math.Abs on long.MinValue would throw OverflowException, so that single value is
                // rejected first with a domain error.
                if (line.VarianceMicrounits.Value == long.MinValue)
                    throw new InvalidOperationException("Inventory variance exceeds supported range.");
                absVariance = Math.Abs(line.VarianceMicrounits.Value);
                long cost;
                string source;
                // A manual cost wins even when a book average is available. It must be positive
                // and is stored as the line's total cost, not a unit price.
                if (manualCostByCountLineId != null
                    && manualCostByCountLineId.TryGetValue(line.LineId, out cost))
                {
                    if (cost <= 0) throw new InvalidOperationException("Manual stocktake variance cost must be positive.");
                    source = "Manual";
                }
                else
                {
                    if (line.ExpectedQuantityMicrounits <= 0 || line.ExpectedValueMinor <= 0)
                        throw new InvalidOperationException("Stocktake variance requires manual cost because frozen book average is unavailable for line " + line.LineNo + ".");
                    // The book average is expected value times variance, divided by expected
                    // quantity, computed in decimal and rounded half away from zero. For example,
                    // expected 10000 minor for 4000000 microunits with variance -1500000 gives
                    // 10000*1500000/4000000 = 3750, a Shortage.
                    cost = (long)Math.Round((decimal)line.ExpectedValueMinor * absVariance
                        / line.ExpectedQuantityMicrounits, 0, MidpointRounding.AwayFromZero);
                    // Small variances can round to zero. For example, value 1 over 4000000
                    // microunits with variance 1000 gives 0.00025, which rounds to 0 and demands a
                    // manual cost.
                    if (cost <= 0) throw new InvalidOperationException("Calculated stocktake variance cost became zero; manual cost is required.");
                    source = "BookAverage";
                }

                result.Add(new InventoryVarianceValuationResult
                {
                    CountLineId = line.LineId,
                    CountLineNo = line.LineNo,
                    ProductStableUid = line.ProductStableUid,
                    ProductName = line.ProductName,
                    VarianceKind = line.VarianceMicrounits.Value < 0 ? "Shortage" : "Surplus",
                    VarianceQuantityMicrounits = absVariance,
                    CostTotalMinor = cost,
                    ValuationSource = source,
                    ExpectedQuantityMicrounits = line.ExpectedQuantityMicrounits,
                    ExpectedValueMinor = line.ExpectedValueMinor,
                    CountedQuantityMicrounits = line.CountedQuantityMicrounits.Value
                });
            }
            return result;
        }
    }
}
