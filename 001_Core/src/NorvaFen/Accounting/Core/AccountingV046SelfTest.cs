using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that the shortage and surplus account roles are registered in AccountRoleCatalog. It
    /// also checks that InventoryVariancePolicy.Create stores a 64-character ConfigurationSha256,
    /// which Fingerprint must recompute to the same value. Both sides use one policy object, so the
    /// DateTime.UtcNow argument cannot make the comparison vary.
    /// </summary>
    public static class AccountingV046SelfTest
    {
        public static void Run()
        {
            if (AccountRoleCatalog.DemandKnown("InventoryShortageExpense") != "InventoryShortageExpense") throw new InvalidOperationException("Shortage role is not registered.");
            if (AccountRoleCatalog.DemandKnown("InventorySurplusIncome") != "InventorySurplusIncome") throw new InvalidOperationException("Surplus role is not registered.");
            var policy = InventoryVariancePolicy.Create(1, 1, new DateTime(2026, 8, 1), "BookAverageOrManual", DateTime.UtcNow, 1);
            if (policy.ConfigurationSha256.Length != 64 || InventoryVariancePolicy.Fingerprint(policy) != policy.ConfigurationSha256) throw new InvalidOperationException("Variance policy fingerprint is not deterministic.");
        }
    }
}
