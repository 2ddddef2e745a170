/*
 * Checks that intercompany currency normalization turns lowercase "uah" into the uppercase code
 * "UAH".
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV228SelfTest
    {
        public static void Run()
        {
            if (IntercompanyPolicy.Currency("uah") != "UAH") throw new InvalidOperationException("Intercompany currency normalization failed.");
        }
    }
}
