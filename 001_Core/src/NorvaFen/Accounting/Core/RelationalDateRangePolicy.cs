using System;
using System.Globalization;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// A half-open range on journal entries' resolved relational dates: an entry belongs when its
    /// date is before EndExclusiveUtc.
    /// </summary>
    public sealed class RelationalDateRange
    {
        public string EndExclusiveUtc { get; set; }
    }

    /// <summary>
    /// Accounting dates are zone-less wall-clock values. The relational form keeps the wall-clock
    /// figures unshifted in SQLite's datetime() text ("yyyy-MM-dd HH:mm:ss"), which is how journal
    /// entries resolve entry_date_local, so text order is date order.
    /// </summary>
    public static class RelationalDateRangePolicy
    {
        public const string Format = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The inclusive end second becomes the exclusive end one second later: 2026-03-31 23:59:59
        /// gives "2026-04-01 00:00:00".
        /// </summary>
        public static RelationalDateRange ToRelationalHalfOpenUtc(DateTime inclusiveEndLocal)
        {
            DateTime second = new DateTime(inclusiveEndLocal.Ticks - inclusiveEndLocal.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
            return new RelationalDateRange { EndExclusiveUtc = second.AddSeconds(1).ToString(Format, CultureInfo.InvariantCulture) };
        }
    }
}
