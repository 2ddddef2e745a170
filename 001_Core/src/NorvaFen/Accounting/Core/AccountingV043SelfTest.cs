using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that AccountingPostResult keeps the inventory fields a post reports: a 64-character
    /// InventoryProjectionSha256 and an InventoryMovementCount, set here to 2 and read straight
    /// back.
    /// </summary>
    public static class AccountingV043SelfTest
    {
        public static void Run()
        {
            ResultCarriesInventoryEvidence();
        }

        static void ResultCarriesInventoryEvidence()
        {
            var result = new AccountingPostResult
            {
                InventoryProjectionSha256 = new string('a', 64),
                InventoryMovementCount = 2,
            };
            if (result.InventoryProjectionSha256.Length != 64 || result.InventoryMovementCount != 2)
            {
                throw new InvalidOperationException("AccountingPostResult lost inventory evidence fields.");
            }
        }
    }
}
