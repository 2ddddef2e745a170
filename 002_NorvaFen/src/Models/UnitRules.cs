using System;
using System.Linq;

namespace NorvaFen.Models
{
    /// <summary>Units sold by weight or measure are the fractional ones; any quantity sold must be above zero.</summary>
    public static class UnitRules
    {
        private static readonly string[] FractionalUnits = { "кг", "г", "л", "мл", "м", "м2", "м²", "м3", "м³", "пог.м", "kg", "g", "l", "ml", "m" };

        public static bool AllowsFractional(string unitName)
        {
            string unit = (unitName ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            return FractionalUnits.Contains(unit);
        }

        public static bool IsValidQuantity(string unitName, decimal quantity)
        {
            return quantity > 0;
        }
    }
}
