/*
 * Builds a month-end readiness model marked Ready with no checklist configured, and checks that
 * Ready reads back true.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV281SelfTest
    {
        public static void Run()
        {
            var model = new MonthEndReadinessReport { ChecklistConfigured = false, Ready = true };
            if (!model.Ready) throw new InvalidOperationException("Month-end readiness model failed.");
        }
    }
}
