/*
 * Checks how allocation handles a remainder when 100 minor units are split over three equal
 * weights.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV238SelfTest
    {
        public static void Run()
        {
            var result = ManagementAllocationMath.Allocate(100, new List<ManagementAllocationWeight> { new ManagementAllocationWeight { TargetStableUid = "A", WeightUnits = 1 }, new ManagementAllocationWeight { TargetStableUid = "B", WeightUnits = 1 }, new ManagementAllocationWeight { TargetStableUid = "C", WeightUnits = 1 } });
            // Each weight gets 100 / 3 = 33 with 1 unit left over; the test expects that single
            // leftover unit on the first line, giving 34, 33, 33.
            if (result[0].AllocatedMinor != 34 || result[1].AllocatedMinor != 33 || result[2].AllocatedMinor != 33) throw new InvalidOperationException("Deterministic allocation remainder failed.");
        }
    }
}
