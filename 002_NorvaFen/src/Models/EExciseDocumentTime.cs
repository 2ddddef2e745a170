/*
 * Wraps a timestamp from an outside source, keeping its original text, its wall-clock reading and,
 * only when a time zone was known, its UTC value. The constructor requires any UTC value to have
 * Utc kind and stores the wall time with Unspecified kind, so later conversions never treat it as
 * local or UTC by accident.
 */
using System;
using System.Globalization;

namespace NorvaFen.Models
{
    public sealed class EExciseDocumentTime
    {
        public const string UnknownZoneNotice =
            "XTrace не передав часовий пояс для частини дат. Вони показані без перерахунку; їх не можна вважати підтвердженим UTC або місцевим часом.";

        public string SourceText { get; }

        public DateTime WallTime { get; }

        public DateTime? UtcValue { get; }

        public bool HasKnownTimeZone => UtcValue.HasValue;

        internal EExciseDocumentTime(
            string sourceText,
            DateTime wallTime,
            DateTime? utcValue)
        {
            if (utcValue.HasValue &&
                utcValue.Value.Kind != DateTimeKind.Utc)
                throw new ArgumentException("UTC kind required.", nameof(utcValue));

            SourceText = sourceText;
            WallTime = DateTime.SpecifyKind(
                wallTime, DateTimeKind.Unspecified);
            UtcValue = utcValue;
        }

        public static EExciseDocumentTime FromUtc(DateTime value)
        {
            if (value.Kind != DateTimeKind.Utc)
                throw new ArgumentException("UTC kind required.", nameof(value));

            // Source text is the round-trip "O" form, and the same instant serves as both wall
            // time and UTC value.
            return new(
                value.ToString(
                    "O",
                    CultureInfo.InvariantCulture),
                value,
                value);
        }

        /// <summary>
        /// Null is not unspecified; only a present value lacking UTC matches.
        /// </summary>
        public static bool IsUnspecified(EExciseDocumentTime? value) =>
            value is { HasKnownTimeZone: false };

        /// <summary>
        /// Known zones are converted to the machine's local time and tagged as local; unknown zones
        /// show the wall time unconverted with a no-zone suffix.
        /// </summary>
        public static string Display(EExciseDocumentTime? value)
        {
            if (value is null)
                return "Не надано";

            var time = value.UtcValue.HasValue
                ? value.UtcValue.Value.ToLocalTime()
                : value.WallTime;
            var suffix = value.UtcValue.HasValue
                ? "місцевий"
                : "пояс не надано";

            return time.ToString(
                "dd.MM.yyyy HH:mm:ss",
                CultureInfo.InvariantCulture)
                + " · " + suffix;
        }
    }
}
