/*
 * Run for this step performs no checks and returns immediately.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV256SelfTest
    {
        public static void Run()
        {
        }
    }
}
