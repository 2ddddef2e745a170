/*
 * Checks that a documented reopen reason passes the period reopen-reason check without throwing.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV285SelfTest
    {
        public static void Run()
        {
            AccountingPeriodPolicy.DemandReopenReason("Reopen for documented correction");
        }
    }
}
