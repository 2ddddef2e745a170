/*
 * Checks ledger report rules: Reversed entries still count as effective, the net of a pair is
 * split to the debit side or to the credit side, and a trial balance whose three total pairs match
 * is accepted.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV009SelfTest
    {
        public static void Run()
        {
            ReversedStateRemainsEffective();
            SplitDebitBalance();
            SplitCreditBalance();
            BalancedReportPasses();
        }

        private static void ReversedStateRemainsEffective()
        {
            if (!LedgerReportPolicy.IsEffectiveLedgerState("Reversed"))
                throw new InvalidOperationException(
                    "Reversed original entry disappeared from ledger history.");
        }

        private static void SplitDebitBalance()
        {
            long debit; long credit;
            // 150 debit minus 100 credit leaves a net of 50, which lands on the debit side.
            LedgerReportPolicy.SplitNet(150, 100, out debit, out credit);
            if (debit != 50 || credit != 0)
                throw new InvalidOperationException("Debit net split failed.");
        }

        private static void SplitCreditBalance()
        {
            long debit; long credit;
            // 100 minus 150 is -50, which is reported as a credit balance of 50.
            LedgerReportPolicy.SplitNet(100, 150, out debit, out credit);
            if (debit != 0 || credit != 50)
                throw new InvalidOperationException("Credit net split failed.");
        }

        private static void BalancedReportPasses()
        {
            // Passes because each debit figure equals its credit partner. The check never relates
            // opening, turnover and closing to each other.
            LedgerReportPolicy.DemandTrialBalanceBalanced(
                new TrialBalanceReport
                {
                    TotalOpeningDebitMinor = 100,
                    TotalOpeningCreditMinor = 100,
                    TotalDebitTurnoverMinor = 250,
                    TotalCreditTurnoverMinor = 250,
                    TotalClosingDebitMinor = 200,
                    TotalClosingCreditMinor = 200
                });
        }
    }
}
