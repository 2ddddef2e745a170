using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks two parts of the stocktake model: a line's VarianceMicrounits and a session's
    /// HasUncounted flag.
    /// </summary>
    public static class AccountingV042SelfTest
    {
        public static void Run()
        {
            Variance();
            Uncounted();
        }
        static void Variance()
        {
            // Counted 1,500,000 minus expected 2,000,000 gives -500,000, so a shortfall is
            // negative.
            var line = new InventoryCountLineSnapshot { ExpectedQuantityMicrounits = 2000000, CountedQuantityMicrounits = 1500000 };
            if (line.VarianceMicrounits != -500000)
            {
                throw new InvalidOperationException("Inventory count variance changed.");
            }
        }
        static void Uncounted()
        {
            // A line with no counted quantity set must make HasUncounted true rather than be read
            // as a count of zero.
            var session = new InventoryCountSessionSnapshot { Lines = { new InventoryCountLineSnapshot() } };
            if (!session.HasUncounted)
            {
                throw new InvalidOperationException("Uncounted stocktake line became silently zero.");
            }
        }
    }
}
