/*
 * Converts between decimal values and text for WPF bindings. Values are shown in Ukrainian format
 * with up to three fractional digits, and edited text is parsed back under several cultures.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorvaFen.Infrastructure
{
    public sealed class FlexibleDecimalConverter : IValueConverter
    {
        private static readonly CultureInfo UkrainianCulture = CultureInfo.GetCultureInfo("uk-UA");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;

            decimal decimalValue;
            // The value is turned into invariant text and parsed again, so any numeric type is
            // accepted. Values that don't parse are returned unchanged.
            if (!decimal.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimalValue))
                return value;

            // "0.###" drops trailing zeros and rounds past three digits, so 1.2500 shows as "1,25"
            // and 3.0 as "3".
            return decimalValue.ToString("0.###", UkrainianCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = (value ?? string.Empty).ToString().Trim();

            // Empty text clears a nullable target to null. A non-nullable target gets UnsetValue,
            // so the binding leaves its source unchanged.
            if (text.Length == 0)
                return Nullable.GetUnderlyingType(targetType) == null
                    ? DependencyProperty.UnsetValue
                    : null;

            decimal parsed;
            if (decimal.TryParse(text, NumberStyles.Number, UkrainianCulture, out parsed))
                return parsed;

            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                return parsed;

            // As a last attempt, commas are turned into dots, so "2,75" becomes "2.75" and parses
            // as 2.75 even when the other cultures reject it.
            if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
                return parsed;

            return DependencyProperty.UnsetValue;
        }
    }
}
