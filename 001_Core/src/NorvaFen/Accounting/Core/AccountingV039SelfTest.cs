using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that InventoryBalanceRow.IsNegativeQuantity is true for a quantity of -1,000,000
    /// microunits, so a negative stock balance stays flagged.
    /// </summary>
    public static class AccountingV039SelfTest
    {
        public static void Run()
        {
            NegativeBalanceVisible();
        }

        static void NegativeBalanceVisible()
        {
            var item = new InventoryBalanceRow { QuantityMicrounits = -1000000 };
            if (!item.IsNegativeQuantity)
            {
                throw new InvalidOperationException("Negative inventory balance became hidden.");
            }
        }
    }
}
