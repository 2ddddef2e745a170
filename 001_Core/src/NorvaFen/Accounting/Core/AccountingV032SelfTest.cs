using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that AccountingHealthPolicy.Result reports "Warning" when the only item is a failed
    /// Warning.
    /// </summary>
    public static class AccountingV032SelfTest
    {
        public static void Run()
        {
            if (AccountingHealthPolicy.Result(new[] { new AccountingHealthItem { Severity = "Warning", Passed = false } }) != "Warning")
            {
                throw new InvalidOperationException("Health warning aggregation failed.");
            }
        }
    }
}
