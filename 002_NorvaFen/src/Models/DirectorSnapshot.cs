/*
 * Holds one captured view of a director's dashboard: current and previous events, shift and debt
 * rows, cash balance and fiscal counters, all set by the caller. Every total, average, margin and
 * seller breakdown is a computed property that re-scans Events on each read, so figures follow the
 * current list contents. Event lists start empty rather than null, so sums and counts give zero
 * until data is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class DirectorShiftRow
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public string Employee { get; set; }

        public string Register { get; set; }

        public string Status { get; set; }

        public DateTime Start { get; set; }

        public DateTime? End { get; set; }

        public decimal? Difference { get; set; }

        public decimal Opening { get; set; }

        public decimal? Actual { get; set; }

        public string StartDisplay => Start.ToString("dd.MM.yyyy HH:mm");

        /// <summary>
        /// An open shift has no End, so the placeholder text is shown instead of a date.
        /// </summary>
        public string EndDisplay => End?.ToString("dd.MM.yyyy HH:mm") ?? "Ще відкрита";
    }

    public sealed class DirectorDebtRow
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Kind { get; set; }

        public decimal Amount { get; set; }
    }

    public sealed class DirectorSnapshot
    {
        public DirectorQuery Query { get; set; }

        public DateTime CapturedAt { get; set; }

        public List<DirectorEvent> Events { get; set; } = new();

        public List<DirectorEvent> PreviousEvents { get; set; } = new();

        public AnalyticsResult Products { get; set; }

        public List<DirectorShiftRow> Shifts { get; set; } = new();

        public List<DirectorDebtRow> Debts { get; set; } = new();

        public decimal CashBalance { get; set; }

        public int FiscalPending { get; set; }

        public int FiscalReview { get; set; }

        public decimal Revenue => Events.Sum(x => x.Revenue);

        public decimal Profit => Events.Sum(x => x.Profit);

        public decimal PreviousRevenue => PreviousEvents.Sum(x => x.Revenue);

        public int Receipts => Events.Count(x => !x.IsReturn);

        public decimal Sales => Events.Where(x => !x.IsReturn).Sum(x => x.Revenue);

        /// <summary>
        /// Zero receipts returns 0 instead of dividing by zero; otherwise non-return revenue over
        /// receipt count, e.g. 300 over 3 receipts gives 100.
        /// </summary>
        public decimal Average => Receipts == 0 ? 0 : Sales / Receipts;

        /// <summary>
        /// Negates the summed revenue of return events, so returns recorded as -30 and -20 report
        /// 50.
        /// </summary>
        public decimal Returns => -Events.Where(x => x.IsReturn).Sum(x => x.Revenue);

        /// <summary>
        /// Null when revenue is zero or negative; e.g. profit 50 on revenue 200 gives 25.
        /// </summary>
        public decimal? Margin => Revenue <= 0 ? null : Profit / Revenue * 100;

        /// <summary>
        /// Groups by SellerId, taking the name from each group's first event, computes the same
        /// metrics per seller and sorts by net revenue, highest first; a new list is built on every
        /// read.
        /// </summary>
        public List<DirectorSellerRow> Sellers => Events.GroupBy(x => x.SellerId)
            .Select(g => new DirectorSellerRow
            {
                Id = g.Key,
                Name = g.First().Seller,
                Receipts = g.Count(x => !x.IsReturn),
                Returns = g.Count(x => x.IsReturn),
                Revenue = g.Sum(x => x.Revenue),
                Profit = g.Sum(x => x.Profit),
                Discount = g.Sum(x => x.Discount),
                ReturnAmount = -g.Where(x => x.IsReturn)
                    .Sum(x => x.Revenue),
                Average = g.Any(x => !x.IsReturn)
                    ? g.Where(x => !x.IsReturn)
                        .Sum(x => x.Revenue) /
                      g.Count(x => !x.IsReturn)
                    : 0
            })
            .OrderByDescending(x => x.Revenue)
            .ToList();
    }
}
