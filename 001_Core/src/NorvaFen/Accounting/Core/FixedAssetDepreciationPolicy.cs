/*
 * Computes one month's straight-line depreciation, starting in the month after commissioning, from
 * a basis snapshot. Calculate spreads the depreciable amount evenly over the useful life, gives
 * leftover minor units to the earliest months and caps the result at what remains undepreciated.
 * ScheduledTotal sums the same monthly schedule over a full life. The run line snapshot records
 * each asset's inputs and result.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class FixedAssetDepreciationBasis
    {
        public long GrossCostMinor { get; set; }
        public long ResidualValueMinor { get; set; }
        public long AccumulatedBeforeMinor { get; set; }
        public int UsefulLifeMonths { get; set; }
        public DateTime CommissioningDateLocal { get; set; }
        public int TargetYear { get; set; }
        public int TargetMonth { get; set; }
    }

    public static class StraightLineNextMonthDepreciation
    {
        public static long Calculate(FixedAssetDepreciationBasis b)
        {
            // Target years before 2000 are rejected. A residual above gross cost is also rejected,
            // so the depreciable amount is never negative.
            if (b == null
                || b.GrossCostMinor < 0
                || b.ResidualValueMinor < 0
                || b.ResidualValueMinor > b.GrossCostMinor
                || b.AccumulatedBeforeMinor < 0
                || b.UsefulLifeMonths <= 0
                || b.CommissioningDateLocal == default(DateTime)
                || b.TargetYear < 2000
                || b.TargetMonth < 1
                || b.TargetMonth > 12)
            {
                throw new InvalidOperationException("Depreciation basis is invalid.");
            }
            var target = new DateTime(b.TargetYear, b.TargetMonth, 1);
            // Only the year and month of commissioning count; the day is dropped.
            var commissioning = new DateTime(b.CommissioningDateLocal.Year, b.CommissioningDateLocal.Month, 1);
            // Depreciation starts the following month: for an asset commissioned on any day in
            // March, April is the first month, index 0.
            var start = commissioning.AddMonths(1);
            if (target < start)
            {
                return 0;
            }
            int monthIndex = checked(((target.Year - start.Year) * 12) + target.Month - start.Month);
            // Months at or past the end of the useful life give 0.
            if (monthIndex < 0 || monthIndex >= b.UsefulLifeMonths)
            {
                return 0;
            }
            long depreciable = checked(b.GrossCostMinor - b.ResidualValueMinor);
            long baseAmount = depreciable / b.UsefulLifeMonths;
            long remainder = depreciable % b.UsefulLifeMonths;
            // Example: depreciable 1000 over 3 months gives a base of 333 and a remainder of 1, so
            // months 0, 1 and 2 get 334, 333 and 333, which sum to exactly 1000.
            long scheduled = baseAmount + (monthIndex < remainder ? 1 : 0);
            // AccumulatedBeforeMinor caps the charge: with 999 already booked, the month-2 charge
            // is 1 instead of 333.
            long remaining = checked(depreciable - b.AccumulatedBeforeMinor);
            if (remaining <= 0)
            {
                return 0;
            }
            return Math.Min(scheduled, remaining);
        }

        /// <summary>
        /// Uses the same split as Calculate but without the cap. For any positive life it sums to
        /// gross minus residual, and a life of zero or less returns 0.
        /// </summary>
        public static long ScheduledTotal(long gross, long residual, int life)
        {
            long total = 0;
            for (int i = 0; i < life; i++)
            {
                long d = gross - residual;
                total += d / life + (i < d % life ? 1 : 0);
            }
            return total;
        }
    }

    public sealed class FixedAssetDepreciationRunLineSnapshot
    {
        public long Id { get; set; }
        public long FixedAssetId { get; set; }
        public string FixedAssetStableUid { get; set; }
        public long GrossCostMinor { get; set; }
        public long ResidualValueMinor { get; set; }
        public long AccumulatedBeforeMinor { get; set; }
        public int UsefulLifeMonths { get; set; }
        public long DepreciationMinor { get; set; }
        public string BasisSha256 { get; set; }
        public long? AccountingDocumentId { get; set; }
    }
}
