/*
 * Defines drafts for cash and bank money accounts and a directory row with a display string. It
 * also provides guards that normalize an IBAN or an account name, or throw
 * InvalidOperationException.
 */
using System;
using System.Linq;

namespace NorvaFen.Accounting.Core
{
    public sealed class CashAccountDirectoryDraft
    {
        public long OrganizationId { get; set; }
        public string Name { get; set; }
        public string ExternalStoreKey { get; set; }
        public string ExternalCashDeskKey { get; set; }
        /// <summary>
        /// New cash and bank drafts default to UAH unless a currency is set.
        /// </summary>
        public string CurrencyCode { get; set; } = "UAH";
    }

    public sealed class BankAccountDirectoryDraft
    {
        public long OrganizationId { get; set; }
        public string Iban { get; set; }
        public string BankName { get; set; }
        public string CurrencyCode { get; set; } = "UAH";
    }

    public sealed class MoneyAccountDirectoryRow
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public string Kind { get; set; }
        public string DisplayName { get; set; }
        public string Iban { get; set; }
        public string CurrencyCode { get; set; }
        public bool IsActive { get; set; }
        public string AnalyticStableUid { get; set; }

        public override string ToString()
        {
            // Any kind other than exactly 'Cash' is shown as a bank ('Банк'). The IBAN is appended
            // after ' · ' only when it is not blank.
            return (Kind == "Cash" ? "Каса" : "Банк") + " — " + DisplayName
                + (string.IsNullOrWhiteSpace(Iban) ? "" : " · " + Iban);
        }
    }

    public static class MoneyDirectoryPolicy
    {
        public static string DemandIban(string value)
        {
            // Only spaces are removed and letters upper-cased; other whitespace stays and then
            // fails the character test.
            var normalized = (value ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            if (normalized.Length < 15 || normalized.Length > 34)
                throw new InvalidOperationException("IBAN length must be 15..34 characters.");
            // Only the length and ASCII letters or digits are enforced here.
            if (normalized.Any(c => !((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))))
                throw new InvalidOperationException("IBAN must contain letters/digits only.");
            return normalized;
        }

        public static string DemandName(string value)
        {
            // Names are trimmed and must then be 1..200 characters.
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0 || normalized.Length > 200)
                throw new InvalidOperationException("Money account name is required and must not exceed 200 characters.");
            return normalized;
        }
    }
}
