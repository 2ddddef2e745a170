/*
 * Carries plan and ledger actual amounts per budget line for one month, grouped into a month
 * result whose net is derived from its revenue and expense totals.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class BudgetActualLine
    {
        public long BudgetLineId { get; set; }
        public int Month { get; set; }
    public long AccountId { get; set; }
        public string AccountCode { get; set; }
    public string AccountType { get; set; }
        public long? CostCenterId { get; set; }
        public long? ProjectId { get; set; }
        public long PlanMinor { get; set; }
    public long ActualMinor { get; set; }
    }

    public sealed class BudgetActualMonth
    {
        public long ScenarioId { get; set; }
        public int Month { get; set; }
    public long ActualRevenueMinor { get; set; }
    public long ActualExpenseMinor { get; set; }
        /// <summary>
        /// Checked subtraction throws OverflowException instead of wrapping. For example, 120000
        /// revenue minus 45000 expense gives 75000.
        /// </summary>
        public long ActualNetMinor => checked(ActualRevenueMinor - ActualExpenseMinor);
        public List<BudgetActualLine> Lines { get; set; } = new List<BudgetActualLine>();
    }
}
