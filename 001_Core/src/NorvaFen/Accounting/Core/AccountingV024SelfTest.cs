/*
 * Checks that AccountingConfigurationChangePolicy.DemandReason throws InvalidOperationException
 * for a null reason and returns a valid reason with its surrounding spaces removed.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV024SelfTest
    {
        public static void Run()
        {
            ReasonRequired();
            ReasonNormalized();
        }

        static void ReasonRequired()
        {
            // Only the sentinel message is rethrown; any other InvalidOperationException from
            // DemandReason is the expected refusal.
            try
            {
                AccountingConfigurationChangePolicy.DemandReason(null);
                throw new InvalidOperationException("Null configuration reason was accepted.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Null configuration reason was accepted.")
                {
                    throw;
                }
            }
        }

        static void ReasonNormalized()
        {
            // Leading and trailing spaces are stripped, while the inner space is kept.
            if (AccountingConfigurationChangePolicy.DemandReason("  mapping fixed  ") != "mapping fixed")
            {
                throw new InvalidOperationException("Configuration reason normalization changed.");
            }
        }
    }
}
