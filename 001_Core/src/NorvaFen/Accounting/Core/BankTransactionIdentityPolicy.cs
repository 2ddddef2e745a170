/*
 * Builds a repeatable identity hash for a bank statement line. Text fields are normalized, then
 * all fields are joined with '|' in a fixed order and hashed with SHA-256, which gives 64
 * uppercase hex characters.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Field-by-field transaction identity; the exact source row hash is an additional collision dimension
    /// and not the only public restatement identity.
    /// </summary>
    public static class BankTransactionIdentityPolicy
    {
        /// <summary>
        /// Null becomes empty, then the value is trimmed and upper-cased, so ' ab12 ' and 'AB12'
        /// produce the same identity.
        /// </summary>
        private static string N(string x)
        {
            return (x ?? string.Empty).Trim().ToUpperInvariant();
        }

        public static string Compute(BankStatementLineDraft x)
        {
            BankStatementPolicy.DemandLine(x);
            // The date is written to the second in invariant form. Direction and AmountMinor go in
            // as they are, without normalization.
            string raw =
                N(x.ExternalTransactionId)
                + "|" + x.TransactionDateLocal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                + "|" + x.Direction
                + "|" + x.AmountMinor
                + "|" + N(x.CurrencyCode)
                + "|" + N(x.CounterpartyIban)
                + "|" + N(x.Purpose)
                + "|" + N(x.ExactSourceSha256);
            using (SHA256 h = SHA256.Create())
            {
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", string.Empty);
            }
        }
    }
}
