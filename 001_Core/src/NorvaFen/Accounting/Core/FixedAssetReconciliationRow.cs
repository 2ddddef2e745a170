/*
 * Compares register and ledger amounts for each fixed asset, for gross cost and for accumulated
 * depreciation. Differences are taken as register minus ledger, so a positive value means the
 * register exceeds the ledger.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class FixedAssetReconciliationRow
    {
        public string FixedAssetStableUid { get; set; }
        public long RegisterGrossMinor { get; set; }
        public long LedgerGrossMinor { get; set; }
        public long RegisterAccumulatedMinor { get; set; }
        public long LedgerAccumulatedMinor { get; set; }
        public long GrossDifferenceMinor => RegisterGrossMinor - LedgerGrossMinor;
        public long AccumulatedDifferenceMinor => RegisterAccumulatedMinor - LedgerAccumulatedMinor;
    }
}
