/*
 * Compares planned and actual cash inflow and outflow per category for one scenario month.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class CashBudgetVarianceLine
    {
        public string CategoryCode { get; set; }
        public long PlannedInflowMinor { get; set; }
        public long PlannedOutflowMinor { get; set; }
        public long ActualInflowMinor { get; set; }
        public long ActualOutflowMinor { get; set; }
        public long PlannedNetMinor => checked(PlannedInflowMinor - PlannedOutflowMinor);
        public long ActualNetMinor => checked(ActualInflowMinor - ActualOutflowMinor);
        /// <summary>
        /// Planned inflow 5000 and outflow 3000 give a net of 2000; actual 4000 in and 3500 out
        /// give 500, so the variance is -1500. Every step uses checked arithmetic.
        /// </summary>
        public long VarianceMinor => checked(ActualNetMinor - PlannedNetMinor);
    }

    public sealed class CashBudgetVarianceReport
    {
        public long ScenarioId { get; set; }
        public int Month { get; set; }
        public List<CashBudgetVarianceLine> Lines { get; set; } = new List<CashBudgetVarianceLine>();
    }
}
