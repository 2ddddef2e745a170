/*
 * Carries a search request and its result rows, and normalizes the query text before a search
 * runs.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingSearchRequest
    {
        public long? OrganizationId { get; set; }
        public string Query { get; set; }
        /// <summary>
        /// A request created without a limit asks for 50 results.
        /// </summary>
        public int Limit { get; set; } = 50;
    }

    public sealed class AccountingSearchResult
    {
        public string Kind { get; set; }
        public string EntityId { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string NavigationKey { get; set; }
        public DateTime? BusinessDateLocal { get; set; }
        public long? AmountMinor { get; set; }
        public string CurrencyCode { get; set; }
    }

    public static class AccountingSearchPolicy
    {
        /// <summary>
        /// Trims first, so the length rules apply to the trimmed text: " a " fails with one
        /// character, while " ab " passes and is returned as ab.
        /// </summary>
        public static string DemandQuery(string value)
        {
            string query = (value ?? string.Empty).Trim();

            if (query.Length < 2)
                throw new InvalidOperationException("Search query must contain at least 2 characters.");

            if (query.Length > 100)
                throw new InvalidOperationException("Search query exceeds 100 characters.");

            return query;
        }
    }
}
