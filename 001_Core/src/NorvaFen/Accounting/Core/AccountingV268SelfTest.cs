/*
 * Resolves the netting, payment and refund indirect-tax handlers from the default registry; any
 * exception fails Run.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV268SelfTest
    {
        public static void Run()
        {
            var registry = AccountingDefaultPostingHandlers.CreateRegistry();
            registry.Resolve("IndirectTaxNettingV1");
            registry.Resolve("IndirectTaxPaymentV1");
            registry.Resolve("IndirectTaxRefundV1");
        }
    }
}
