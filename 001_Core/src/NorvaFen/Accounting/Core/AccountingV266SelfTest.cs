/*
 * Resolves the output and input tax recognition handlers from the default registry; any exception
 * fails Run.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV266SelfTest
    {
        public static void Run()
        {
            var registry = AccountingDefaultPostingHandlers.CreateRegistry();
            registry.Resolve("IndirectTaxOutputRecognitionV1");
            registry.Resolve("IndirectTaxInputRecognitionV1");
        }
    }
}
