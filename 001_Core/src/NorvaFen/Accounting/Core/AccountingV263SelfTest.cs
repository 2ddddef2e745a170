/*
 * Checks inclusive and exclusive indirect-tax arithmetic at a rate of 2000 basis points.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV263SelfTest
    {
        public static void Run()
        {
            // Inclusive: the gross 120000 already contains 20%, so the base is 100000 and the tax
            // 20000.
            var inclusive = IndirectTaxCalculator.Calculate(120000, 2000, "Inclusive");
            if (inclusive.BaseMinor != 100000 || inclusive.TaxMinor != 20000 || inclusive.GrossMinor != 120000) throw new InvalidOperationException("Inclusive indirect-tax calculation changed.");
            // Exclusive: 20% is added on top of 50000, giving tax 10000 and gross 60000.
            var exclusive = IndirectTaxCalculator.Calculate(50000, 2000, "Exclusive");
            if (exclusive.TaxMinor != 10000 || exclusive.GrossMinor != 60000) throw new InvalidOperationException("Exclusive indirect-tax calculation changed.");
        }
    }
}
