using System;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Planning and ledger actuals share a normalized account/dimension projection. Plan amounts are non-negative;
    /// the account type carries the direction.
    /// </summary>
    public sealed class BudgetLine
    {
        public long Id { get; set; }
        public long ScenarioId { get; set; }
        public int Month { get; set; }
        public long AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountType { get; set; }
    public long? CostCenterId { get; set; }
        public long? ProjectId { get; set; }
        public long PlanMinor { get; set; }
    }

    public static class BudgetLinePolicy
    {
        /// <summary>
        /// Returns the value unchanged so it can be used inline; zero is allowed.
        /// </summary>
        public static long DemandPlan(long v)
        {
            if (v < 0) throw new InvalidOperationException("Budget plan cannot be negative; account type carries direction.");
            return v;
        }
        /// <summary>
        /// Calendar month within the scenario's fiscal year; 0 and 13 are rejected.
        /// </summary>
        public static int DemandMonth(int m) { if (m < 1 || m > 12) throw new InvalidOperationException("Budget month must be 1..12."); return m; }
    }
}
