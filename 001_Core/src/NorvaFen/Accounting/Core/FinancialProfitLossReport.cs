/*
 * Data shapes for a monthly profit-and-loss report: header totals for revenue, expense and net
 * result, plus lines grouped by section code and ordered by SortOrder. Nothing here derives
 * NetResultMinor or checks it against the other totals.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancialProfitLossLine
    {
        public string LineCode { get; set; }
        public string Name { get; set; }
        public string SectionCode { get; set; }
        public int SortOrder { get; set; }
        public long AmountMinor { get; set; }
    }

    public sealed class FinancialProfitLossReport
    {
        public long OrganizationId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public long RevenueMinor { get; set; }
        public long ExpenseMinor { get; set; }
        public long NetResultMinor { get; set; }
        public List<FinancialProfitLossLine> Lines { get; set; } = new List<FinancialProfitLossLine>();
    }
}
