/*
 * Checks that a 64-character string passes the business-month SHA check.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV294SelfTest
    {
        public static void Run()
        {
            BusinessMonthAcceptancePolicy.DemandSha(new string('a', 64));
        }
    }
}
