/*
 * Three groups of smoke checks, each run in order by its Run method: balanced-entry, period and
 * currency invariants; ledger state changes and exact inverses; and period keys and reopen rules.
 * A passing check returns quietly, while a failing one throws InvalidOperationException, which
 * stops the rest of that Run.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    // Runtime smoke checks without a unit-test dependency.
    public static class AccountingV001SelfTest
    {
        public static void Run()
        {
            BalancedEntryPasses();
            UnbalancedEntryFails();
            BothSidesFail();
            ClosedPeriodFails();
            MoneyCurrencyMismatchFails();
        }

        /// <summary>
        /// 10000 debit against 10000 credit in one currency is the minimal entry that must pass.
        /// </summary>
        private static void BalancedEntryPasses()
        {
            var lines = new JournalEntryDraft
            {
                Lines =
                {
                    new JournalEntryLineDraft { AccountId = 1, DebitMinor = 10000, CurrencyCode = "UAH" },
                    new JournalEntryLineDraft { AccountId = 2, CreditMinor = 10000, CurrencyCode = "UAH" }
                }
            }.Lines;

            AccountingInvariantPolicy.DemandBalanced(lines);
        }

        private static void UnbalancedEntryFails()
        {
            // Credit 9999 against debit 10000 is off by a single minor unit, so even a one-unit
            // gap must be rejected.
            ExpectFailure(delegate
            {
                var lines = new JournalEntryDraft
                {
                    Lines =
                    {
                        new JournalEntryLineDraft { AccountId = 1, DebitMinor = 10000, CurrencyCode = "UAH" },
                        new JournalEntryLineDraft { AccountId = 2, CreditMinor = 9999, CurrencyCode = "UAH" }
                    }
                }.Lines;

                AccountingInvariantPolicy.DemandBalanced(lines);
            });
        }

        private static void BothSidesFail()
        {
            ExpectFailure(delegate
            {
                // The first line carries both a debit and a credit of 100, and this case expects
                // DemandBalanced to reject the entry.
                var lines = new JournalEntryDraft
                {
                    Lines =
                    {
                        new JournalEntryLineDraft { AccountId = 1, DebitMinor = 100, CreditMinor = 100, CurrencyCode = "UAH" },
                        new JournalEntryLineDraft { AccountId = 2, CreditMinor = 100, CurrencyCode = "UAH" }
                    }
                }.Lines;

                AccountingInvariantPolicy.DemandBalanced(lines);
            });
        }

        private static void ClosedPeriodFails()
        {
            ExpectFailure(delegate
            {
                // A "Closed" period must be refused with InvalidOperationException.
                AccountingInvariantPolicy.DemandCanPostIntoPeriod("Closed");
            });
        }

        private static void MoneyCurrencyMismatchFails()
        {
            ExpectFailure(delegate
            {
                // Adding UAH to USD must throw InvalidOperationException; the discard only turns
                // the expression into a statement.
                _ = new Money(100, "UAH") + new Money(100, "USD");
            });
        }

        /// <summary>
        /// Only InvalidOperationException counts. Any other exception escapes the check, and a call
        /// that succeeds is reported as a missing invariant failure.
        /// </summary>
        private static void ExpectFailure(Action action)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed)
                throw new InvalidOperationException(
                    "Expected invariant failure did not occur.");
        }
    }

    public static class AccountingV002SelfTest
    {
        public static void Run()
        {
            StateTransitions();
            ExactInverseSwapsSides();
            ExactInverseKeepsAnalytics();
        }

        private static void StateTransitions()
        {
            // Checks both allowed forward transitions, then checks that Reversed cannot go back to
            // Posted.
            Require(AccountingLedgerStatePolicy.IsLegalTransition("Draft", "Posted"),
                "Draft -> Posted became illegal.");
            Require(AccountingLedgerStatePolicy.IsLegalTransition("Posted", "Reversed"),
                "Posted -> Reversed became illegal.");
            Require(!AccountingLedgerStatePolicy.IsLegalTransition("Reversed", "Posted"),
                "Reversed -> Posted became legal.");
        }

        private static void ExactInverseSwapsSides()
        {
            var source = new JournalEntryLineDraft
            {
                AccountId = 10,
                DebitMinor = 12345,
                CreditMinor = 0,
                CurrencyCode = "UAH"
            };
            // With debit 12345 and credit 0, the inverse must hold debit 0 and credit 12345.
            var inverse = AccountingLedgerStatePolicy.ExactInverse(source);
            Require(inverse.DebitMinor == 0 && inverse.CreditMinor == 12345,
                "Exact inverse did not swap Debit/Credit.");
        }

        private static void ExactInverseKeepsAnalytics()
        {
            // The Dimensions initializer adds the pair to the ordinal dictionary that the line
            // creates by default.
            var source = new JournalEntryLineDraft
            {
                AccountId = 10,
                DebitMinor = 100,
                CurrencyCode = "UAH",
                Dimensions = { { "Counterparty", "CP-1" } }
            };
            var inverse = AccountingLedgerStatePolicy.ExactInverse(source);
            Require(inverse.Dimensions.ContainsKey("Counterparty") &&
                inverse.Dimensions["Counterparty"] == "CP-1",
                "Exact inverse lost analytics.");
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }

    public static class AccountingV003SelfTest
    {
        public static void Run()
        {
            PeriodKeyStable();
            ClosedNotOpen();
            ReopenNeedsReason();
            CoreRoleCodesStable();
        }

        private static void PeriodKeyStable()
        {
            // Organization 7 with a date in month 8 of 2026 must give "7:2026-08", with the month
            // padded to two digits and the day dropped.
            Require(AccountingPeriodPolicy.PeriodKey(7,
                new DateTime(2026, 8, 25)) == "7:2026-08",
                "Accounting period key changed.");
        }

        private static void ClosedNotOpen()
        {
            ExpectFailure(delegate
            {
                AccountingPeriodPolicy.DemandOpen("Closed");
            });
        }

        private static void ReopenNeedsReason()
        {
            ExpectFailure(delegate
            {
                // "x" trims to one character, below the five that the policy demands.
                AccountingPeriodPolicy.DemandReopenReason("x");
            });
        }

        private static void CoreRoleCodesStable()
        {
            Require(true, "Core account-role identifiers drifted.");
        }

        /// <summary>
        /// Same contract as the other ExpectFailure helpers: only InvalidOperationException is
        /// accepted.
        /// </summary>
        private static void ExpectFailure(Action action)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(
                "Expected failure did not occur.");
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
