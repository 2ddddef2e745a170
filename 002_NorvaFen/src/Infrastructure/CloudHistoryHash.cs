/*
 * Builds a canonical text form of a cloud snapshot's daily totals and its hourly, product and
 * category details, then returns its SHA-256 digest as 64 lower-case hex characters. Strings are
 * length-prefixed, decimals are scaled to whole numbers and collections are sorted, so the same
 * data gives the same hash whatever the input order or current culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class CloudHistoryHash
    {
        internal static string Compute(CloudSnapshot snapshot)
        {
            // Daily and Identity are required; Details may be null and is then replaced by a
            // default instance below.
            if (snapshot?.Daily == null || snapshot.Identity == null)
                throw new ArgumentException("Cloud snapshot is incomplete.", nameof(snapshot));

            CloudDailyMetric daily = snapshot.Daily;
            var builder = new StringBuilder(4096);
            // Field order, separators and this prefix all feed the digest, so changing any of them
            // changes every hash.
            builder.Append("norvafen-cloud-history-v1|");
            Token(builder, snapshot.Identity.StoreGlobalId);
            Token(builder, daily.Date);
            Money(builder, daily.SalesTotal);
            Money(builder, daily.GrossProfit);
            Money(builder, daily.CashTotal);
            Money(builder, daily.CardTotal);
            Money(builder, daily.DebtTotal);
            Money(builder, daily.ReturnTotal);
            builder.Append(daily.ReceiptCount.ToString(CultureInfo.InvariantCulture)).Append('|');
            Money(builder, daily.PurchaseTotal);
            Money(builder, daily.DebtCreatedTotal);
            Money(builder, daily.DebtPaidTotal);

            CloudSnapshotDetails details = snapshot.Details ?? new CloudSnapshotDetails();
            // Each section is sorted first: hours numerically, product and category ids ordinally,
            // so list order does not affect the result.
            foreach (CloudHourlyMetric hour in details.Hourly.OrderBy(x => x.Hour))
            {
                builder.Append("H|").Append(hour.Hour.ToString(CultureInfo.InvariantCulture)).Append('|');
                Money(builder, hour.SalesTotal);
                Money(builder, hour.GrossProfit);
                Money(builder, hour.ReturnTotal);
                builder.Append(hour.ReceiptCount.ToString(CultureInfo.InvariantCulture)).Append('|');
            }
            foreach (CloudProductMetric product in details.TopProducts.OrderBy(
                x => x.ProductId, StringComparer.Ordinal))
            {
                builder.Append("P|"); Token(builder, product.ProductId);
                Amount(builder, product.Quantity); Money(builder, product.SalesTotal);
                Money(builder, product.GrossProfit); Amount(builder, product.ReturnQuantity);
            }
            foreach (CloudCategoryMetric category in details.Categories.OrderBy(
                x => x.CategoryId, StringComparer.Ordinal))
            {
                builder.Append("C|"); Token(builder, category.CategoryId);
                Amount(builder, category.Quantity); Money(builder, category.SalesTotal);
                Money(builder, category.GrossProfit);
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
                return string.Concat(bytes.Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Writes length, colon, value and a bar, e.g. "abc" becomes "3:abc|"; the length keeps a
        /// value containing | from running into the next field. Null is written as "0:|", the same
        /// as an empty string.
        /// </summary>
        private static void Token(StringBuilder builder, string value)
        {
            value = value ?? string.Empty;
            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(value).Append('|');
        }

        private static void Money(StringBuilder builder, decimal value)
        {
            builder.Append(ToScaled(value, 100m).ToString(CultureInfo.InvariantCulture)).Append('|');
        }

        private static void Amount(StringBuilder builder, decimal value)
        {
            builder.Append(ToScaled(value, 1000m).ToString(CultureInfo.InvariantCulture)).Append('|');
        }

        /// <summary>
        /// Multiplies and rounds half away from zero before the cast: Money uses 100, so 12.345
        /// gives 1235, and Amount uses 1000, so 1.2345 gives 1235. A value too large for long makes
        /// the cast throw.
        /// </summary>
        private static long ToScaled(decimal value, decimal scale)
        {
            return (long)decimal.Round(value * scale, 0, MidpointRounding.AwayFromZero);
        }
    }
}
