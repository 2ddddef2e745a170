/*
 * Splits a nonnegative source amount across weighted targets in whole minor units. Allocate
 * validates and totals the weights, then gives each target its floored share in input order. It
 * then hands out the units lost to flooring one at a time from the first target onward, so the
 * lines sum exactly to the source.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class ManagementAllocationResultLine
    {
        public string TargetStableUid { get; set; }
        public long WeightUnits { get; set; }
        public long AllocatedMinor { get; set; }
        public int RemainderRank { get; set; }
    }

    public static class ManagementAllocationMath
    {
        public static IList<ManagementAllocationResultLine> Allocate(long sourceMinor,
            IList<ManagementAllocationWeight> weights)
        {
            if (sourceMinor < 0 || weights == null || weights.Count == 0)
                throw new InvalidOperationException("Allocation inputs invalid.");
            long total = 0;
            var targets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var w in weights)
            {
                // Targets are compared after trimming and with ordinal case, so ' A' and 'A'
                // collide but 'a' and 'A' do not.
                if (w == null || string.IsNullOrWhiteSpace(w.TargetStableUid)
                    || w.WeightUnits <= 0 || !targets.Add(w.TargetStableUid.Trim()))
                    throw new InvalidOperationException("Allocation weight invalid or duplicated.");
                total = checked(total + w.WeightUnits);
            }
            var result = new List<ManagementAllocationResultLine>();
            long allocatedTotal = 0;
            for (var i = 0; i < weights.Count; i++)
            {
                // Each share is the whole-multiple part plus the scaled remainder. For example,
                // source 100 over weights 1,1,1 (total 3) gives 33 + (1*1/3 = 0) = 33 each, 99 in
                // all.
                var quotient = sourceMinor / total * weights[i].WeightUnits;
                var remainder = sourceMinor % total * weights[i].WeightUnits / total;
                var amount = quotient + remainder;
                allocatedTotal = checked(allocatedTotal + amount);
                result.Add(new ManagementAllocationResultLine
                {
                    TargetStableUid = weights[i].TargetStableUid.Trim(),
                    WeightUnits = weights[i].WeightUnits,
                    AllocatedMinor = amount,
                    RemainderRank = i + 1
                });
            }
            var difference = sourceMinor - allocatedTotal;
            // The leftover is smaller than the number of targets, so each line gains at most one
            // unit; in the example the first line becomes 34.
            for (var index = 0; difference > 0; difference--)
            {
                result[index].AllocatedMinor = checked(result[index].AllocatedMinor + 1);
                index = (index + 1) % result.Count;
            }
            return result;
        }
    }
}
