/*
 * Checks that year 2026, month 12 is accepted as a month-end control period.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV278SelfTest
    {
        public static void Run()
        {
            MonthEndControlPolicy.DemandPeriod(2026, 12);
        }
    }
}
