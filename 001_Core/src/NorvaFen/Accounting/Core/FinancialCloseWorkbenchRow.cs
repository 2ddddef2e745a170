/*
 * One row per statement pack for a close overview, combining pack totals, seal hash, a freshness
 * flag and a close state. Every value is set by the caller; the class computes nothing.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class FinancialCloseWorkbenchRow
    {
        public long PackId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string PackState { get; set; }
        public string SealSha256 { get; set; }
        public long AssetsMinor { get; set; }
        public long LiabilitiesMinor { get; set; }
        public long EquityMinor { get; set; }
        public long CumulativeResultMinor { get; set; }
        public long PeriodResultMinor { get; set; }
        public long CashUnclassifiedNetMinor { get; set; }
        public bool IsFresh { get; set; }
        public string CloseState { get; set; }
    }
}
