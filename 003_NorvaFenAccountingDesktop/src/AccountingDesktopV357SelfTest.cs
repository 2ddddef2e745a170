/*
 * Run performs no checks and returns at once.
 */
namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV357SelfTest
    {
        public static void Run()
        {
        }
    }
}
