/*
 * Holds a monthly interest forecast for one instrument, split into segments. Each segment carries
 * a single principal, rate and day-count basis with its day count and interest. The header fields
 * are plain totals: nothing here sums or checks them against the segments.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancingInterestForecast
    {
        public long InstrumentId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string CurrencyCode { get; set; }
        public long InterestMinor { get; set; }
        public long PrincipalDayMinorSum { get; set; }
        public int InterestBearingDays { get; set; }

        public List<FinancingInterestForecastSegment> Segments { get; } =
            new List<FinancingInterestForecastSegment>();
    }

    public sealed class FinancingInterestForecastSegment
    {
        public DateTime FromLocal { get; set; }
        public DateTime ToLocal { get; set; }
        public long PrincipalMinor { get; set; }
        /// <summary>
        /// Rate in basis points, so 550 means 5.50% a year.
        /// </summary>
        public int AnnualRateBps { get; set; }
        public string DayCountBasis { get; set; }
        public int Days { get; set; }
        public long InterestMinor { get; set; }
    }
}
