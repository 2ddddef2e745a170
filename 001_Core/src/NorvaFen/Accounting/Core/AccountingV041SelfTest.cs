using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks InventoryReversalPolicy. DemandReason must refuse a one-character reason with
    /// InvalidOperationException, and ComputeFingerprint must return the same 64-character value
    /// for the same inputs.
    /// </summary>
    public static class AccountingV041SelfTest
    {
        public static void Run()
        {
            ReasonRequired();
            FingerprintStable();
        }
        static void ReasonRequired()
        {
            try
            {
                // Only the sentinel message is rethrown; any other InvalidOperationException from
                // DemandReason counts as the refusal.
                InventoryReversalPolicy.DemandReason("x");
                throw new InvalidOperationException("Short reversal reason accepted.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Short reversal reason accepted.")
                {
                    throw;
                }
            }
        }
        static void FingerprintStable()
        {
            // Both calls pass 10 and a string of 64 'a' characters, so equal outputs of length 64
            // show that the result is deterministic.
            var first = InventoryReversalPolicy.ComputeFingerprint(10, new string('a', 64));
            var second = InventoryReversalPolicy.ComputeFingerprint(10, new string('a', 64));
            if (first != second || first.Length != 64)
            {
                throw new InvalidOperationException("Inventory reversal fingerprint is not deterministic.");
            }
        }
    }
}
