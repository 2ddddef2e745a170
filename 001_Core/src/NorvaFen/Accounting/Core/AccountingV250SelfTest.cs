/*
 * Checks that rate rounding drops fractions: 10001 at 1000 basis points is 1000.1, and the
 * expected result is 1000.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV250SelfTest
    {
        public static void Run()
        {
            if (ProvisionMeasurementMath.AtRate(10001, 1000) != 1000) throw new InvalidOperationException("Provision deterministic rate rounding changed.");
        }
    }
}
