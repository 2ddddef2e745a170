/*
 * Resolves the input and output indirect-tax opening-balance handlers from the default registry;
 * any exception fails Run.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV269SelfTest
    {
        public static void Run()
        {
            var registry = AccountingDefaultPostingHandlers.CreateRegistry();
            registry.Resolve("IndirectTaxInputOpeningBalanceV1");
            registry.Resolve("IndirectTaxOutputOpeningBalanceV1");
        }
    }
}
