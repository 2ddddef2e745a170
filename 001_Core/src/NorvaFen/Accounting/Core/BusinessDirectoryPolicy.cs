/*
 * Normalizes and validates business directory input, returning the cleaned value or throwing
 * InvalidOperationException.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class BusinessDirectoryPolicy
    {
        /// <summary>
        /// Trims and upper-cases, then requires exactly three ASCII letters. ' usd ' returns 'USD',
        /// while 'US1' fails the letter loop.
        /// </summary>
        public static string DemandCurrency(string value)
        {
            string x = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (x.Length != 3)
            {
                throw new InvalidOperationException("Currency code must contain exactly three letters.");
            }
            // The loop runs after upper-casing, so lowercase ASCII letters have already become
            // A-Z. Any other character, digits included, throws.
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] < 'A' || x[i] > 'Z')
                {
                    throw new InvalidOperationException("Currency code must contain ASCII letters A-Z only.");
                }
            }
            return x;
        }

        /// <summary>
        /// Trims but matches case-sensitively, so 'supplier' is rejected.
        /// </summary>
        public static string DemandCounterpartyType(string value)
        {
            string x = (value ?? string.Empty).Trim();
            if (x != "Supplier"
                && x != "Customer"
                && x != "Both"
                && x != "Other")
            {
                throw new InvalidOperationException("Invalid Counterparty type.");
            }
            return x;
        }

        /// <summary>
        /// The length is checked after trimming: all-space input throws, and 300 characters is the
        /// longest accepted value.
        /// </summary>
        public static string DemandDisplayName(string value)
        {
            string x = (value ?? string.Empty).Trim();
            if (x.Length == 0 || x.Length > 300)
            {
                throw new InvalidOperationException("Directory display name is required and must not exceed 300 characters.");
            }
            return x;
        }
    }
}
