/*
 * Pins golden indirect-tax results at rate 2000: inclusive 120000 must carry tax 20000, and
 * exclusive 50000 must carry tax 10000.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV275SelfTest
    {
        public static void Run()
        {
            var inclusive = IndirectTaxCalculator.Calculate(120000, 2000, "Inclusive");
            var exclusive = IndirectTaxCalculator.Calculate(50000, 2000, "Exclusive");
            if (inclusive.TaxMinor != 20000 || exclusive.TaxMinor != 10000) throw new InvalidOperationException("Golden indirect-tax arithmetic changed.");
        }
    }
}
