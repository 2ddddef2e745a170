/*
 * Summarizes a budget scenario's annual plan and its forecast and review counts. It also reports
 * readiness from lists of blockers and warnings.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class BudgetWorkbenchSummary
    {
        public long ScenarioId { get; set; }
        public int FiscalYear { get; set; }
        public string CurrencyCode { get; set; }
        public string State { get; set; }
    public long AnnualPlannedRevenueMinor { get; set; }
    public long AnnualPlannedExpenseMinor { get; set; }
    /// <summary>
    /// Checked subtraction, so an overflow throws instead of wrapping. For example, 900000 minus
    /// 650000 gives 250000.
    /// </summary>
    public long AnnualPlannedNetMinor { get => checked(AnnualPlannedRevenueMinor - AnnualPlannedExpenseMinor); }
        public int ForecastSnapshotCount { get; set; }
        public int StaleForecastCount { get; set; }
        public int ReviewedMonthCount { get; set; }
    }

    public sealed class BudgetReadinessReport
    {
        /// <summary>
        /// Ready only when Blockers is empty; warnings never change it.
        /// </summary>
        public bool Ready => Blockers.Count == 0;
        public List<string> Blockers { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
