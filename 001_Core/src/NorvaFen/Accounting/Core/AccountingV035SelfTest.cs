/*
 * Checks InventoryQuantityPolicy, which holds quantities as integer microunits of one millionth.
 * It covers parsing, formatting back, the six-decimal limit and the sign applied by direction.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV035SelfTest
    {
        public static void Run()
        {
            ExactQuantity();
            SixDecimals();
            SevenDecimalsBlocked();
            SignedDirection();
        }
        static void ExactQuantity()
        {
            // 1.25 times 1,000,000 is 1,250,000 microunits, and formatting must give back "1.25"
            // without trailing zeros.
            var microunits = InventoryQuantityPolicy.ParsePositiveMicrounits("1.25");
            if (microunits != 1250000 || InventoryQuantityPolicy.FormatMicrounits(microunits) != "1.25")
            {
                throw new InvalidOperationException("Inventory exact quantity conversion changed.");
            }
        }
        static void SixDecimals()
        {
            // One millionth is the smallest quantity and must parse to a single microunit.
            if (InventoryQuantityPolicy.ParsePositiveMicrounits("0.000001") != 1)
            {
                throw new InvalidOperationException("Minimum inventory microunit changed.");
            }
        }
        static void SevenDecimalsBlocked()
        {
            try
            {
                // Seven decimals cannot be held in whole microunits, so the parse must throw
                // InvalidOperationException; the sentinel is rethrown by its message.
                InventoryQuantityPolicy.ParsePositiveMicrounits("0.0000001");
                throw new InvalidOperationException("Seven-decimal inventory quantity was accepted.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Seven-decimal inventory quantity was accepted.")
                {
                    throw;
                }
            }
        }
        static void SignedDirection()
        {
            // In keeps 100 positive, and Out turns it into -100.
            if (InventoryQuantityPolicy.Signed("In", 100) != 100 || InventoryQuantityPolicy.Signed("Out", 100) != -100)
            {
                throw new InvalidOperationException("Inventory signed direction changed.");
            }
        }
    }
}
