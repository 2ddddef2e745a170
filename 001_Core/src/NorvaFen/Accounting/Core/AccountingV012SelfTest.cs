/*
 * Checks three accounting rules against fixed inputs. OpeningBalanceDraftFactory.Create must keep
 * both lines of a balanced opening entry and must throw InvalidOperationException when debits and
 * credits differ. PeriodClosePolicy.HasBlockers must report a failed Blocker item. Each check
 * throws InvalidOperationException with its own message when its expectation is not met.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV012SelfTest
    {
        public static void Run()
        {
            OpeningBalanceBalanced();
            OpeningBalanceUnbalancedFails();
            PeriodCloseBlockerDetected();
        }

        static void OpeningBalanceBalanced()
        {
            var lines = new List<AccountingDirectPostingLineDraft>
            {
                new AccountingDirectPostingLineDraft { AccountId = 1, DebitMinor = 10000 },
                new AccountingDirectPostingLineDraft { AccountId = 2, CreditMinor = 10000 },
            };

            // Debit 10000 against credit 10000 balances, so the draft must come back with both
            // direct lines.
            var draft = OpeningBalanceDraftFactory.Create(1, new DateTime(2026, 8, 1), "UAH", lines, "Opening");

            if (draft.DirectLines.Count != 2)
            {
                throw new InvalidOperationException("Opening balance direct lines were not preserved.");
            }
        }

        static void OpeningBalanceUnbalancedFails()
        {
            var failed = false;

            try
            {
                // Debit 10000 against credit 9999 leaves 1 unbalanced. The failure message is
                // thrown outside the try, so only an InvalidOperationException from Create sets
                // failed; other exception types escape.
                OpeningBalanceDraftFactory.Create(1, new DateTime(2026, 8, 1), "UAH", new[]
                {
                    new AccountingDirectPostingLineDraft { AccountId = 1, DebitMinor = 10000 },
                    new AccountingDirectPostingLineDraft { AccountId = 2, CreditMinor = 9999 },
                }, "Opening");
            }
            catch (InvalidOperationException)
            {
                failed = true;
            }

            if (!failed)
            {
                throw new InvalidOperationException("Unbalanced opening balance was accepted.");
            }
        }

        static void PeriodCloseBlockerDetected()
        {
            // Item A fails at Info severity and item B at Blocker. Only the pair is checked, so
            // this test does not show whether a failed Info item on its own counts as a blocker.
            var items = new[]
            {
                new PeriodCloseCheckItem { Code = "A", Severity = "Info", Passed = false },
                new PeriodCloseCheckItem { Code = "B", Severity = "Blocker", Passed = false },
            };

            if (!PeriodClosePolicy.HasBlockers(items))
            {
                throw new InvalidOperationException("Period close blocker was ignored.");
            }
        }
    }
}
