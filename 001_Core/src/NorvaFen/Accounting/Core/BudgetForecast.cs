/*
 * Data shapes for budget forecasts. Each snapshot holds plan, actual and forecast rows per budget
 * line and month, plus the journal entry and journal line id high-water marks it was built from.
 * The freshness result puts expected and observed high-water marks side by side with a reason
 * code.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Point-in-time forecast over planning lines and ledger actuals. A snapshot records the exact
    /// high-water marks it used; freshness is derived from those values.
    /// </summary>
    public sealed class BudgetForecastRow
    {
        public long BudgetLineId { get; set; }
        public string BudgetLineStableUid { get; set; }
        public int Month { get; set; }
    public long PlanMinor { get; set; }
    public long ActualMinor { get; set; }
    public long ForecastMinor { get; set; }
    }

    public sealed class BudgetForecastSnapshot
    {
        public long Id { get; set; }
        public long ScenarioId { get; set; }
        public int ActualThroughMonth { get; set; }
        /// <summary>
        /// These ids are the high-water marks recorded when the snapshot was built. The summary
        /// above states that freshness is derived from them.
        /// </summary>
        public long SourceMaxJournalEntryId { get; set; }
        public long SourceMaxJournalLineId { get; set; }
        public string ContentSha256 { get; set; }
        public List<BudgetForecastRow> Rows { get; set; } = new List<BudgetForecastRow>();
    }

    public sealed class BudgetFreshnessResult
    {
        public long SnapshotId { get; set; }
    public bool IsFresh { get; set; }
        public long ExpectedMaxJournalEntryId { get; set; }
        public long ObservedMaxJournalEntryId { get; set; }
        public long ExpectedMaxJournalLineId { get; set; }
        public long ObservedMaxJournalLineId { get; set; }
        public string ReasonCode { get; set; }
    }
}
