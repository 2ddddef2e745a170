/*
 * Counts recovery work for stocktakes, opening balances, integration events and provision
 * evidence, and raises an attention flag when their total is above zero. A self-test checks the
 * flag on an empty snapshot and on one with a single count.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingRecoverySnapshot
    {
        public int StocktakeCreating { get; set; }
        public int StocktakePartiallyPosted { get; set; }
        public int StocktakeNeedsReview { get; set; }
        public int OpeningBalanceCreating { get; set; }
        public int OpeningBalancePartiallyPosted { get; set; }
        public int OpeningBalanceNeedsReview { get; set; }
        public int IntegrationUnresolved { get; set; }
        public int IntegrationNeedsReview { get; set; }
        public int ProvisionEvidenceMissing { get; set; }

        public bool HasAttention
        {
            get
            {
                // Sums all nine counters and compares the sum with zero, so when counts are
                // non-negative any single count of 1 raises the flag.
                return StocktakeCreating + StocktakePartiallyPosted +
                    StocktakeNeedsReview + OpeningBalanceCreating +
                    OpeningBalancePartiallyPosted + OpeningBalanceNeedsReview +
                    IntegrationUnresolved + IntegrationNeedsReview +
                    ProvisionEvidenceMissing > 0;
            }
        }
    }

    public static class AccountingV067SelfTest
    {
        public static void Run()
        {
            var clean = new AccountingRecoverySnapshot();
            if (clean.HasAttention)
                throw new InvalidOperationException("Empty recovery snapshot must be clean.");

            // Reuses the same instance, so only this one counter differs from the clean case.
            clean.StocktakePartiallyPosted = 1;
            if (!clean.HasAttention)
                throw new InvalidOperationException("PartiallyPosted stocktake must require attention.");
        }
    }
}
