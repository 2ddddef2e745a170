/*
 * Reports plan against actual for one scenario month. Signed variances are computed on read with
 * checked arithmetic.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class BudgetVarianceLine
    {
        public long BudgetLineId { get; set; }
        public string AccountCode { get; set; }
        public string AccountType { get; set; }
        public long PlanMinor { get; set; }
        public long ActualMinor { get; set; }
        public long RawVarianceMinor => checked(ActualMinor - PlanMinor);
        /// <summary>
        /// For Expense accounts, spending below plan is favorable: plan 1000 and actual 1200 give a
        /// raw variance of +200 but a favorable variance of -200. Any other AccountType, null
        /// included, uses actual minus plan.
        /// </summary>
        public long FavorableVarianceMinor => AccountType == "Expense" ? checked(PlanMinor - ActualMinor) : checked(ActualMinor - PlanMinor);
    }

    public sealed class BudgetVarianceReport
    {
        public long ScenarioId { get; set; }
        public int Month { get; set; }
        public long PlannedRevenueMinor { get; set; }
        public long PlannedExpenseMinor { get; set; }
        public long ActualRevenueMinor { get; set; }
        public long ActualExpenseMinor { get; set; }
        public long PlannedNetMinor => checked(PlannedRevenueMinor - PlannedExpenseMinor);
        public long ActualNetMinor => checked(ActualRevenueMinor - ActualExpenseMinor);
        /// <summary>
        /// Compares the two nets. For example, a planned net of 3000 and an actual net of 2500 give
        /// -500.
        /// </summary>
        public long NetVarianceMinor => checked(ActualNetMinor - PlannedNetMinor);
        public List<BudgetVarianceLine> Lines { get; set; } = new List<BudgetVarianceLine>();
    }
}
