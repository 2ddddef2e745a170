/*
 * Checks that the arguments 1, 2026 and 8 pass the business-month acceptance period check.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV290SelfTest
    {
        public static void Run()
        {
            BusinessMonthAcceptancePolicy.DemandPeriod(1, 2026, 8);
        }
    }
}
