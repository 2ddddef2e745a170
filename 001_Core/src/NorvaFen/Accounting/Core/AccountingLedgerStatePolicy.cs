/*
 * Checks which ledger state changes are allowed, and builds a journal line that mirrors another
 * with debit and credit swapped.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingLedgerStatePolicy
    {
        /// <summary>
        /// The same state on both sides counts as legal. Otherwise only Draft to Posted and Posted
        /// to Reversed pass, so Reversed to Posted or Draft to Reversed return false.
        /// </summary>
        public static bool IsLegalTransition(string before, string after)
        {
            if (string.Equals(before, after, StringComparison.Ordinal))
                return true;

            return (before == "Draft" && after == "Posted")
                || (before == "Posted" && after == "Reversed");
        }

        public static JournalEntryLineDraft ExactInverse(JournalEntryLineDraft value)
        {
            if (value == null) throw new ArgumentNullException("value");

            var result = new JournalEntryLineDraft
            {
                AccountId = value.AccountId,
                DebitMinor = value.CreditMinor,
                CreditMinor = value.DebitMinor,
                CurrencyCode = value.CurrencyCode,
                Memo = value.Memo
            };

            // Entries are copied into the result's own ordinal dictionary, so later edits to one
            // line's dimensions don't change the other's.
            foreach (var pair in value.Dimensions)
                result.Dimensions.Add(pair.Key, pair.Value);

            return result;
        }
    }
}
