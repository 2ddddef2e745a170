/*
 * Shapes of a profit and loss report for one organization over a local date range: per-account
 * rows plus revenue, expense and net totals in minor units. ComputeNet gives the net figure as
 * revenue minus expense with overflow checking.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class ProfitAndLossRow
    {
        public long AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }
        public long AmountMinor { get; set; }
    }

    public sealed class ProfitAndLossReport
    {
        public long OrganizationId { get; set; }
        public DateTime FromLocal { get; set; }
        public DateTime ToLocal { get; set; }
        public long RevenueMinor { get; set; }
        public long ExpenseMinor { get; set; }
        public long NetResultMinor { get; set; }
        public List<ProfitAndLossRow> Rows { get; set; } = new List<ProfitAndLossRow>();
    }

    public static class ProfitAndLossPolicy
    {
        public static long ComputeNet(long revenueMinor, long expenseMinor)
        {
            // Example: revenue 500 and expense 800 give -300, a loss. A result outside long range
            // throws OverflowException.
            return checked(revenueMinor - expenseMinor);
        }
    }
}
