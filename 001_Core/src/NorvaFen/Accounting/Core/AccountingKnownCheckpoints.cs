/*
 * Holds the two stocktake crash checkpoint names as compile-time constants that callers pass to
 * IAccountingFaultInjector.Hit.
 */
namespace NorvaFen.Accounting.Core
{
    /// <summary>Stable crash checkpoint names.</summary>
    public static class AccountingKnownCheckpoints
    {
        public const string StocktakeAfterDraftCreatedBeforeBatchLink = "Stocktake.AfterDraftCreatedBeforeBatchLink";
        public const string StocktakeAfterFirstAdjustmentDocumentPosted = "Stocktake.AfterFirstAdjustmentDocumentPosted";
    }
}
