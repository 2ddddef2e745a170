/*
 * BuildStatus must accept a null startup result and still return text that is not blank.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV349SelfTest
    {
        public static void Run()
        {
            var status = AccountingStartupUiPolicy.BuildStatus(null);
            if (string.IsNullOrWhiteSpace(status))
            {
                throw new InvalidOperationException("Startup status cannot be empty.");
            }
        }
    }
}
