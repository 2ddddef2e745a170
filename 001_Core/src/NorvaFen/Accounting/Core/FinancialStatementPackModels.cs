/*
 * A snapshot of one organization's month of statements. It holds balance-sheet totals, period and
 * cumulative results, cash opening and closing balances, and unclassified cash movement. It also
 * holds a flat list of line items.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Each item carries its own StatementCode, so lines from several statements share the pack's
    /// single list and are told apart by that code and by SortOrder.
    /// </summary>
    public sealed class FinancialStatementPackItem
    {
        public string StatementCode { get; set; }
        public string LineCode { get; set; }
        public string LineName { get; set; }
        public string SectionCode { get; set; }
        public int SortOrder { get; set; }
        public long AmountMinor { get; set; }
    }

    public sealed class FinancialStatementPack
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string State { get; set; }
        public long AssetsMinor { get; set; }
        public long LiabilitiesMinor { get; set; }
        public long EquityMinor { get; set; }
        public long CumulativeResultMinor { get; set; }
        public long PeriodResultMinor { get; set; }
        public long CashOpeningMinor { get; set; }
        public long CashClosingMinor { get; set; }
        public long CashUnclassifiedNetMinor { get; set; }
        public List<FinancialStatementPackItem> Items { get; set; } = new List<FinancialStatementPackItem>();
    }
}
