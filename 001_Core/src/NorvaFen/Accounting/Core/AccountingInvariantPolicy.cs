/*
 * Provides guards for posting: a set of journal lines must balance, and both the period and the
 * document must be in the states that allow posting. Each guard returns nothing and throws
 * InvalidOperationException when its rule fails.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Monetary values are integer minor units only.
    /// </summary>
    public static class AccountingInvariantPolicy
    {
        /// <summary>
        /// Each line needs an account, a three-character currency and exactly one positive side,
        /// and the sums use checked arithmetic so overflow throws. Currencies are not compared
        /// across lines. Example: a debit of 500 against credits of 300 and 200 balances at 500.
        /// </summary>
        public static void DemandBalanced(IEnumerable<JournalEntryLineDraft> lines)
        {
            if (lines == null)
                throw new ArgumentNullException("lines");

            long debit = 0L;
            long credit = 0L;
            int count = 0;

            foreach (JournalEntryLineDraft line in lines)
            {
                if (line == null)
                    throw new InvalidOperationException("Journal entry contains a null line.");

                if (line.AccountId <= 0L)
                    throw new InvalidOperationException("Journal line account is required.");

                if (line.DebitMinor < 0L || line.CreditMinor < 0L)
                    throw new InvalidOperationException("Journal line cannot contain a negative side.");

                bool hasDebit = line.DebitMinor > 0L;
                bool hasCredit = line.CreditMinor > 0L;

                if (hasDebit == hasCredit)
                    throw new InvalidOperationException("Journal line must contain exactly one positive side: debit OR credit.");

                if (string.IsNullOrWhiteSpace(line.CurrencyCode) || line.CurrencyCode.Trim().Length != 3)
                    throw new InvalidOperationException("Journal line currency is invalid.");

                debit = checked(debit + line.DebitMinor);
                credit = checked(credit + line.CreditMinor);
                count++;
            }

            // A single line can never balance, but an empty or single-line list is rejected here,
            // before the totals check.
            if (count < 2)
                throw new InvalidOperationException("A double-entry journal entry requires at least two lines.");

            if (debit <= 0L || debit != credit)
                throw new InvalidOperationException("Journal entry is not balanced. Debit=" + debit.ToString() + ", Credit=" + credit.ToString() + ".");
        }

        /// <summary>
        /// States are compared exactly and case-sensitively. Any period state other than Open,
        /// including null, blocks posting; likewise, only Draft documents may be posted.
        /// </summary>
        public static void DemandCanPostIntoPeriod(string periodState)
        {
            if (!string.Equals(periodState, "Open", StringComparison.Ordinal))
                throw new InvalidOperationException("Accounting period is not Open.");
        }

        public static void DemandDocumentCanPost(string documentState)
        {
            if (!string.Equals(documentState, "Draft", StringComparison.Ordinal))
                throw new InvalidOperationException("Only Draft accounting document can be posted.");
        }
    }
}
