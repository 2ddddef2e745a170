/*
 * Computes retail prices from unit cost and markup, converts a price back to a markup, and rounds
 * money amounts. A single static rounding mode, set through ConfigureRetailPriceRounding, is read
 * by ToConfiguredRetailPrice, so FromMarkup applies the markup and then hands the raw price to
 * RoundRetailPrice with that mode. RoundRetailPrice snaps positive values to a fixed step, or
 * truncates to a tenth for the legacy and unlisted modes. ToSaleLineTotal and ToAccountingMoney
 * round to a cent with midpoints away from zero. Sale lines are clamped at zero, but accounting
 * amounts keep their sign.
 */
using System;

namespace NorvaFen.Models
{
    public static class PricingRules
    {
        public const decimal DefaultMarkupPercent = 30m;

        /// <summary>
        /// Shared by every caller in the process. A change made through
        /// ConfigureRetailPriceRounding affects all later FromMarkup and ToConfiguredRetailPrice
        /// calls.
        /// </summary>
        private static RetailPriceRoundingMode _retailPriceRoundingMode =
            RetailPriceRoundingMode.LegacyDownTenth;

        public static RetailPriceRoundingMode CurrentRetailPriceRoundingMode =>
            _retailPriceRoundingMode;

        public static void ConfigureRetailPriceRounding(
            RetailPriceRoundingMode mode)
        {
            // An out-of-range mode, such as an integer cast to the enum, resets to LegacyDownTenth
            // rather than keeping the previous mode.
            _retailPriceRoundingMode = IsSupported(mode)
                ? mode
                : RetailPriceRoundingMode.LegacyDownTenth;
        }

        /// <summary>
        /// Historical downward rounding rule. Kept as the default until a
        /// local store explicitly enables another mode.
        /// </summary>
        public static decimal ToRetailTenth(decimal value)
        {
            if (value <= 0m)
                return 0m;

            // Cuts off digits instead of rounding, so prices only move down. For example, 12.37
            // becomes 123.7, then 123, then 12.3. Non-positive values are already returned as 0
            // above.
            return decimal.Truncate(value * 10m) / 10m;
        }

        public static decimal ToConfiguredRetailPrice(decimal value)
        {
            return RoundRetailPrice(
                value,
                _retailPriceRoundingMode);
        }

        public static decimal RoundRetailPrice(
            decimal value,
            RetailPriceRoundingMode mode)
        {
            // Zero and negative prices become 0 in every mode, so RoundToStep only ever sees
            // positive values.
            if (value <= 0m)
                return 0m;

            switch (mode)
            {
                case RetailPriceRoundingMode.NearestCent:
                    return RoundToStep(value, 0.01m);
                case RetailPriceRoundingMode.NearestFiveCents:
                    return RoundToStep(value, 0.05m);
                case RetailPriceRoundingMode.NearestTenth:
                    return RoundToStep(value, 0.10m);
                case RetailPriceRoundingMode.NearestQuarter:
                    return RoundToStep(value, 0.25m);
                case RetailPriceRoundingMode.NearestHalf:
                    return RoundToStep(value, 0.50m);
                case RetailPriceRoundingMode.NearestWhole:
                    return RoundToStep(value, 1m);
                // Covers LegacyDownTenth and any enum value not listed above.
                default:
                    return ToRetailTenth(value);
            }
        }

        public static decimal FromMarkup(
            decimal unitCost,
            decimal markupPercent)
        {
            // A non-positive cost yields a price of 0 before the markup is considered. A negative
            // markup is clamped to 0, so the raw price is never below cost. With cost 10 and
            // markup 30, the raw price is 10 × 1.30 = 13.00 before mode rounding.
            if (unitCost <= 0m)
                return 0m;

            if (markupPercent < 0m)
                markupPercent = 0m;

            var raw =
                unitCost * (1m + markupPercent / 100m);

            return ToConfiguredRetailPrice(raw);
        }

        /// <summary>
        /// Returns the accounting-safe line amount for a POS sale.
        /// </summary>
        public static decimal ToSaleLineTotal(decimal value)
        {
            // Unlike ToAccountingMoney, this clamps refunds or negative results to 0.
            if (value <= 0m)
                return 0m;

            return decimal.Round(
                value,
                2,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds money to a cent with midpoints away from zero, so that
        /// 12.345 becomes 12.35 rather than the banker's 12.34.
        /// </summary>
        public static decimal ToAccountingMoney(decimal value)
        {
            return decimal.Round(
                value,
                2,
                MidpointRounding.AwayFromZero);
        }

        public static decimal MarkupFromPrice(
            decimal unitCost,
            decimal retailPrice)
        {
            if (unitCost <= 0m)
                return 0m;

            // Inverse of FromMarkup. With cost 10 and price 13, (1.3 − 1) × 100 = 30. A price
            // below cost gives a negative result, which is clamped to 0 below.
            var result =
                ((retailPrice / unitCost) - 1m) * 100m;

            if (result < 0m)
                return 0m;

            return decimal.Round(
                result,
                2,
                MidpointRounding.AwayFromZero);
        }

        private static decimal RoundToStep(
            decimal value,
            decimal step)
        {
            // First counts whole steps, rounding half away from zero, then multiplies back. For
            // example, 12.37 with step 0.25 gives 49.48, then 49 steps, then 12.25. With step
            // 0.05, 12.375 gives 247.5, then 248 steps, then 12.40.
            var units = decimal.Round(
                value / step,
                0,
                MidpointRounding.AwayFromZero);

            // Caps the result at two decimal places.
            return decimal.Round(
                units * step,
                2,
                MidpointRounding.AwayFromZero);
        }

        private static bool IsSupported(
            RetailPriceRoundingMode mode)
        {
            // Relies on the enum declaring LegacyDownTenth first and NearestWhole last, with every
            // supported mode between them.
            return mode >= RetailPriceRoundingMode.LegacyDownTenth
                && mode <= RetailPriceRoundingMode.NearestWhole;
        }
    }
}
