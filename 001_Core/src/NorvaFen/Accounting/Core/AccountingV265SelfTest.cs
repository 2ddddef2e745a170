/*
 * Checks the indirect-tax position when output 25 exceeds input 10: net payable is 15 and net
 * recoverable stays zero.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV265SelfTest
    {
        public static void Run()
        {
            var payable = new IndirectTaxPosition { InputMinor = 10, OutputMinor = 25 };
            if (payable.NetPayableMinor != 15 || payable.NetRecoverableMinor != 0) throw new InvalidOperationException("Indirect-tax position model failed.");
        }
    }
}
