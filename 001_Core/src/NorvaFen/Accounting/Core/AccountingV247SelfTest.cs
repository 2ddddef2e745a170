/*
 * Checks a golden allocation case where the amount divides exactly by the weights.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV247SelfTest
    {
        public static void Run()
        {
            var result = ManagementAllocationMath.Allocate(3, new List<ManagementAllocationWeight> { new ManagementAllocationWeight { TargetStableUid = "A", WeightUnits = 2 }, new ManagementAllocationWeight { TargetStableUid = "B", WeightUnits = 1 } });
            // Weights 2 and 1 total 3, so 3 minor units split into 2 and 1 with no remainder left
            // to distribute.
            if (result[0].AllocatedMinor != 2 || result[1].AllocatedMinor != 1) throw new InvalidOperationException("Golden allocation math failed.");
        }
    }
}
