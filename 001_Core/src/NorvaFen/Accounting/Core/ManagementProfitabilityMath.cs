/*
 * Holds per-target profitability lines and a report that totals them. Each line's margin is
 * revenue minus direct and allocated expense.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Accounting.Core
{
    public sealed class ManagementProfitabilityLine
    {
        public string TargetStableUid { get; set; }
        public string TargetName { get; set; }
        public long RevenueMinor { get; set; }
        public long DirectExpenseMinor { get; set; }
        public long AllocatedExpenseMinor { get; set; }
        public long MarginMinor
        {
            // For example, revenue 1000, direct 300 and allocated 200 give 500; a negative result
            // is a loss.
            get { return RevenueMinor - DirectExpenseMinor - AllocatedExpenseMinor; }
        }
    }

    public sealed class ManagementProfitabilityReport
    {
        public long OrganizationId { get; set; }
        public string DimensionTypeCode { get; set; }
        public string PeriodYm { get; set; }
        public string CurrencyCode { get; set; }
        public List<ManagementProfitabilityLine> Lines { get; } = new List<ManagementProfitabilityLine>();
        public long TotalRevenueMinor
        {
            // Totals use checked addition, so an overflowing sum throws OverflowException instead
            // of wrapping.
            get { return Lines.Aggregate(0L, (sum, x) => checked(sum + x.RevenueMinor)); }
        }
        public long TotalExpenseMinor
        {
            get { return Lines.Aggregate(0L, (sum, x) => checked(sum + x.DirectExpenseMinor + x.AllocatedExpenseMinor)); }
        }
        /// <summary>
        /// Computed from the two totals rather than by summing line margins.
        /// </summary>
        public long TotalMarginMinor { get { return TotalRevenueMinor - TotalExpenseMinor; } }
    }
}
