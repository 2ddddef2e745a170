/*
 * Holds an amount in minor units tagged with a trimmed, upper-cased three-character currency code.
 * Addition and subtraction require matching codes and use checked arithmetic. A mismatch throws
 * InvalidOperationException, and overflow throws OverflowException.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public struct Money : IEquatable<Money>
    {
        public Money(long minorUnits, string currencyCode)
        {
            // Only the length is tested, so ' usd ' becomes 'USD', while null, empty or
            // two-character codes throw ArgumentException.
            var normalized = (currencyCode ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized.Length != 3)
                throw new ArgumentException("Currency code must contain exactly 3 letters.", "currencyCode");
            MinorUnits = minorUnits;
            CurrencyCode = normalized;
        }

        public long MinorUnits { get; private set; }
        public string CurrencyCode { get; private set; }
        /// <summary>
        /// Builds a UAH amount from kopiykas, the hundredths of a hryvnia.
        /// </summary>
        public static Money Uah(long kopiykas) { return new Money(kopiykas, "UAH"); }

        public static Money operator +(Money a, Money b)
        {
            DemandSameCurrency(a, b);
            return new Money(checked(a.MinorUnits + b.MinorUnits), a.CurrencyCode);
        }

        public static Money operator -(Money a, Money b)
        {
            DemandSameCurrency(a, b);
            return new Money(checked(a.MinorUnits - b.MinorUnits), a.CurrencyCode);
        }

        /// <summary>
        /// The checked context turns negating long.MinValue into an OverflowException.
        /// </summary>
        public Money Negate() { return new Money(checked(0L - MinorUnits), CurrencyCode); }
        /// <summary>
        /// Equality is exact on both minor units and code. default(Money) has a null code, which
        /// GetHashCode maps to 0.
        /// </summary>
        public bool Equals(Money other) { return MinorUnits == other.MinorUnits && string.Equals(CurrencyCode, other.CurrencyCode, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is Money && Equals((Money)obj); }
        public override int GetHashCode() { return (MinorUnits.GetHashCode() * 397) ^ (CurrencyCode == null ? 0 : CurrencyCode.GetHashCode()); }

        private static void DemandSameCurrency(Money a, Money b)
        {
            if (!string.Equals(a.CurrencyCode, b.CurrencyCode, StringComparison.Ordinal))
                throw new InvalidOperationException("Money currencies do not match.");
        }
    }
}
