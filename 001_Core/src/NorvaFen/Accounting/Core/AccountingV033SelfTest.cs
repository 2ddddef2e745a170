using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that AccountingSearchPolicy.DemandQuery trims the surrounding spaces from a search
    /// text.
    /// </summary>
    public static class AccountingV033SelfTest
    {
        public static void Run()
        {
            if (AccountingSearchPolicy.DemandQuery("  sale  ") != "sale")
            {
                throw new InvalidOperationException("Search normalize failed.");
            }
        }
    }
}
