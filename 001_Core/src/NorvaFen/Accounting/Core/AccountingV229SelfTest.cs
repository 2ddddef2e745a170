/*
 * Checks intercompany health aggregation: one Warning item with Count 2 must report zero blockers
 * and exactly two warnings.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV229SelfTest
    {
        public static void Run()
        {
            var r = new IntercompanyHealthReport();
            r.Items.Add(new IntercompanyHealthItem { Severity = "Warning", Count = 2 });
            if (r.Blockers != 0 || r.Warnings != 2) throw new InvalidOperationException("Intercompany health aggregation failed.");
        }
    }
}
