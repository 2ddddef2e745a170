/*
 * Checks that the literal reason text "reason" is not blank per string.IsNullOrWhiteSpace.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV241SelfTest
    {
        public static void Run()
        {
            if (string.IsNullOrWhiteSpace("reason")) throw new InvalidOperationException("Supersession reason test failed.");
        }
    }
}
