/*
 * Checks counterparty net settlement in three cases: debits larger, credits larger, and an exact
 * offset, each expecting the whole net on a single side.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV010SelfTest
    {
        public static void Run()
        {
            ReceivableWins();
            PayableWins();
            ExactOffsetZero();
        }

        private static void ReceivableWins()
        {
            long debit; long credit;
            // 1000 against 300 must leave 700 on the debit side and nothing on the credit side.
            CounterpartySettlementPolicy.SplitNet(1000, 300, out debit, out credit);
            if (debit != 700 || credit != 0)
                throw new InvalidOperationException("Receivable net failed.");
        }

        private static void PayableWins()
        {
            long debit; long credit;
            CounterpartySettlementPolicy.SplitNet(300, 1000, out debit, out credit);
            if (debit != 0 || credit != 700)
                throw new InvalidOperationException("Payable net failed.");
        }

        private static void ExactOffsetZero()
        {
            long debit; long credit;
            // Equal sides of 500 must give 0 and 0.
            CounterpartySettlementPolicy.SplitNet(500, 500, out debit, out credit);
            if (debit != 0 || credit != 0)
                throw new InvalidOperationException("Settlement offset failed.");
        }
    }
}
