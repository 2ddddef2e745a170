/*
 * Checks that an intercompany readiness report with nothing added reports Ready as true.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV233SelfTest
    {
        public static void Run()
        {
            var empty = new IntercompanyReadinessReport();
            if (!empty.Ready) throw new InvalidOperationException("Empty intercompany readiness should be ready.");
        }
    }
}
