/*
 * Turns a bound collection of TabItems into an array of their header texts; a null header becomes
 * an empty string and a non-collection input an empty array.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace NorvaFen.Infrastructure

{
    public sealed class DetailTabHeadersConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            var items = values[0] as System.Collections.IEnumerable;
            return items?.Cast<System.Windows.Controls.TabItem>().Select(x => x.Header?.ToString() ?? "").ToArray() ?? new string[0];
        }
        /// <summary>
        /// Conversion back sets no source values.
        /// </summary>
        public object[] ConvertBack(object value, Type[] types, object parameter, System.Globalization.CultureInfo culture)
        => types.Select(_ => DependencyProperty.UnsetValue).ToArray();
    }
}
