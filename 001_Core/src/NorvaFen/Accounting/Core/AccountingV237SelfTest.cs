/*
 * Builds an allocation weight with target "A" and one weight unit, then checks the unit count
 * reads back unchanged.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV237SelfTest
    {
        public static void Run()
        {
            var w = new ManagementAllocationWeight { TargetStableUid = "A", WeightUnits = 1 };
            if (w.WeightUnits != 1) throw new InvalidOperationException("Allocation weight model failed.");
        }
    }
}
