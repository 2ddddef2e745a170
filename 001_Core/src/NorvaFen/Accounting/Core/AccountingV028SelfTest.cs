using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that AccountingFirstRunPolicy.RequiredPassed returns true when the Required step
    /// passes, even though an Optional step fails, so a failed optional step does not block.
    /// </summary>
    public static class AccountingV028SelfTest
    {
        public static void Run()
        {
            if (!AccountingFirstRunPolicy.RequiredPassed(new[]
            {
                new AccountingFirstRunStep { Severity = "Required", Result = "Pass" },
                new AccountingFirstRunStep { Severity = "Optional", Result = "Fail" },
            }))
            {
                throw new InvalidOperationException("Optional setup step blocked daily work.");
            }
        }
    }
}
