/*
 * Query, event, chart-point and seller-row shapes for the director's view. DirectorQuery wraps an
 * AnalyticsQuery date range with comparison, metric, grouping, section and card choices, and
 * derives the comparison window from them. Copy yields an independent copy, and Validate checks
 * the range and the comparison. DirectorEvent is one sale or return, and the point and seller rows
 * hold aggregated figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class DirectorQuery
    {
        public AnalyticsQuery Range { get; set; } = new AnalyticsQuery();

        /// <summary>
        /// "Previous" compares with the window of equal length before the range, "Year" with the
        /// same dates a year back, "None" with nothing.
        /// </summary>
        public string Comparison { get; set; } = "Previous";

        public string Metric { get; set; } = "Revenue";

        public string Grouping { get; set; } = "Day";

        public string Section { get; set; } = "Overview";

        public bool Lines { get; set; }

        public List<string> Cards { get; set; } = new List<string>();

        /// <summary>
        /// For Year both ends move back one calendar year via AddYears(-1). Any other value, None
        /// included, takes the range's own previous window, so these return dates even when
        /// Comparison is None.
        /// </summary>
        public DateTime PreviousFrom => Comparison == "Year" ? Range.FromLocal.AddYears(-1) : Range.PreviousFrom;

        public DateTime PreviousTo => Comparison == "Year" ? Range.EffectiveTo.AddYears(-1) : Range.PreviousTo;

        public DirectorQuery Copy()
        {
            // MemberwiseClone shares the strings and flag, so Range and Cards are then replaced,
            // and edits to the copy do not reach the original's range or card list.
            var copy = (DirectorQuery)MemberwiseClone();
            // A null Range or Cards becomes a fresh default in the copy.
            copy.Range = (Range ?? new AnalyticsQuery()).Copy();
            copy.Cards = (Cards ?? new List<string>()).ToList();
            return copy;
        }

        public void Validate()
        {
            if (Range == null) throw new InvalidOperationException("Вкажіть період.");
            // Range is validated first, so its message wins over an unknown comparison.
            Range.Validate();
            if (Comparison != "None" && Comparison != "Previous" && Comparison != "Year") throw new InvalidOperationException("Невідоме порівняння.");
        }
    }

    /// <summary>
    /// One sale or return; a return carries negative revenue, cost and payments.
    /// </summary>
    public sealed class DirectorEvent
    {
        public bool IsReturn { get; set; }

        public long Id { get; set; }

        public long OriginalSaleId { get; set; }

        public string Number { get; set; }

        public DateTime At { get; set; }

        public long SellerId { get; set; }

        public string Seller { get; set; }

        public string Warehouse { get; set; }

        public string Register { get; set; }

        public decimal Revenue { get; set; }

        public decimal Cost { get; set; }

        public decimal Discount { get; set; }

        public decimal Cash { get; set; }

        public decimal Card { get; set; }

        public decimal Debt { get; set; }

        public decimal Other { get; set; }

        /// <summary>
        /// For a return with revenue -100 and cost -60, Profit is -40.
        /// </summary>
        public decimal Profit => Revenue - Cost;
    }

    public sealed class DirectorPoint
    {
        public string Label { get; set; }

        public decimal Revenue { get; set; }

        public decimal Profit { get; set; }

        public int Receipts { get; set; }

        public decimal Returns { get; set; }

        public decimal Previous { get; set; }

        /// <summary>
        /// Any metric name other than Profit, Receipts or Returns, null included, reads Revenue.
        /// </summary>
        public decimal Value(string metric) => metric == "Profit" ? Profit : metric == "Receipts" ? Receipts : metric == "Returns" ? Returns : Revenue;
    }

    public sealed class DirectorSellerRow
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public int Receipts { get; set; }

        public int Returns { get; set; }

        public decimal Revenue { get; set; }

        public decimal Profit { get; set; }

        public decimal Discount { get; set; }

        public decimal ReturnAmount { get; set; }

        public decimal Average { get; set; }
    }
}
