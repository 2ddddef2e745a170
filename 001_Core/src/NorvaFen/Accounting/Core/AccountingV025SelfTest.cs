/*
 * Checks three BusinessDirectoryPolicy normalizers. A lowercase currency code must come back
 * upper-cased, the counterparty type Both must be returned unchanged, and a display name must lose
 * its surrounding spaces. Each mismatch throws InvalidOperationException.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV025SelfTest
    {
        public static void Run()
        {
            if (BusinessDirectoryPolicy.DemandCurrency("uah") != "UAH")
            {
                throw new InvalidOperationException("Currency normalization failed.");
            }

            if (BusinessDirectoryPolicy.DemandCounterpartyType("Both") != "Both")
            {
                throw new InvalidOperationException("Counterparty type failed.");
            }

            if (BusinessDirectoryPolicy.DemandDisplayName(" Shop ") != "Shop")
            {
                throw new InvalidOperationException("Display-name normalization failed.");
            }
        }
    }
}
