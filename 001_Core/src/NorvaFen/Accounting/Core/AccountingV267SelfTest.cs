/*
 * Checks the indirect-tax position when input and output are both 100: net payable and net
 * recoverable must both be zero.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV267SelfTest
    {
        public static void Run()
        {
            var zero = new IndirectTaxPosition { InputMinor = 100, OutputMinor = 100 };
            if (zero.NetPayableMinor != 0 || zero.NetRecoverableMinor != 0) throw new InvalidOperationException("Indirect-tax net zero position failed.");
        }
    }
}
