/*
 * Rolls plan and actual revenue and expense up per cost center for one scenario month. Nets are
 * derived on read.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class BudgetRollupLine
    {
        public long? CostCenterId { get; set; }
        public string CostCenterCode { get; set; }
        public long PlanRevenueMinor { get; set; }
        public long PlanExpenseMinor { get; set; }
        public long ActualRevenueMinor { get; set; }
        public long ActualExpenseMinor { get; set; }
        /// <summary>
        /// Both nets are revenue minus expense with checked arithmetic. For example, plan revenue
        /// 10000 and plan expense 7000 give 3000.
        /// </summary>
        public long PlanNetMinor => checked(PlanRevenueMinor - PlanExpenseMinor);
        public long ActualNetMinor => checked(ActualRevenueMinor - ActualExpenseMinor);
    }

    public sealed class BudgetRollupReport
    {
        public long ScenarioId { get; set; }
        public int Month { get; set; }
        public List<BudgetRollupLine> CostCenters { get; set; } = new List<BudgetRollupLine>();
    }
}
