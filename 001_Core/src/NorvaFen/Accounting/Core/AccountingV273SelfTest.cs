/*
 * Checks indirect-tax readiness on one report: with no problems it is Ready, and after one problem
 * entry is added it is no longer Ready.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV273SelfTest
    {
        public static void Run()
        {
            var ready = new IndirectTaxReadinessReport();
            if (!ready.Ready) throw new InvalidOperationException("Empty indirect-tax readiness should be ready.");
            ready.Problems.Add("x");
            if (ready.Ready) throw new InvalidOperationException("Indirect-tax readiness problem ignored.");
        }
    }
}
