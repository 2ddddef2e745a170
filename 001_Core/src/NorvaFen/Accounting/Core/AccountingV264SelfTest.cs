/*
 * Checks that an inclusive indirect-tax calculation on a zero amount at rate 2000 yields zero tax.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV264SelfTest
    {
        public static void Run()
        {
            var zero = IndirectTaxCalculator.Calculate(0, 2000, "Inclusive");
            if (zero.TaxMinor != 0) throw new InvalidOperationException("Zero indirect-tax assessment failed.");
        }
    }
}
