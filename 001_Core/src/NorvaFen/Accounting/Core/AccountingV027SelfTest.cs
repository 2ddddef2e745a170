using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that MoneyDirectoryPolicy.DemandIban removes the inner space from an IBAN, and that
    /// DemandName trims a money name while keeping its inner space.
    /// </summary>
    public static class AccountingV027SelfTest
    {
        public static void Run()
        {
            if (MoneyDirectoryPolicy.DemandIban("UA12 3456789012345") != "UA123456789012345")
            {
                throw new InvalidOperationException("IBAN normalization failed.");
            }

            if (MoneyDirectoryPolicy.DemandName("  Main cash  ") != "Main cash")
            {
                throw new InvalidOperationException("Money name normalization failed.");
            }
        }
    }
}
