/*
 * Checks provision remeasurement for arguments 700 and 1000: the delta must be 300 and the
 * movement kind Recognition.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV251SelfTest
    {
        public static void Run()
        {
            var d = ProvisionRemeasurementPolicy.Decide(700, 1000);
            if (d.DeltaMinor != 300 || d.MovementKind != "Recognition") throw new InvalidOperationException("Provision remeasurement decision failed.");
        }
    }
}
