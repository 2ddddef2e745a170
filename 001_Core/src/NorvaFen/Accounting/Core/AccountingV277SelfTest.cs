/*
 * Checks that the month-end requirement kind EvidenceReference is accepted and returned unchanged.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV277SelfTest
    {
        public static void Run()
        {
            if (MonthEndRequirementKinds.Demand("EvidenceReference") != "EvidenceReference") throw new InvalidOperationException("Month-end task requirement policy failed.");
        }
    }
}
