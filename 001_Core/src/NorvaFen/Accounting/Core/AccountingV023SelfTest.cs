/*
 * Checks AccountingSignedBalancePolicy.SplitDebitCreditNet, which takes a debit total and a credit
 * total and must report the net on one side only, through its out parameters.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV023SelfTest
    {
        public static void Run()
        {
            DebitNet();
            CreditNet();
            ZeroNet();
        }

        static void DebitNet()
        {
            long debit;
            long credit;
            // 1500 debit against 500 credit nets to 1000 on the debit side with credit zero; the
            // mirrored case puts 1000 on the credit side.
            AccountingSignedBalancePolicy.SplitDebitCreditNet(1500, 500, out debit, out credit);
            if (debit != 1000 || credit != 0)
            {
                throw new InvalidOperationException("Debit-net split changed.");
            }
        }

        static void CreditNet()
        {
            long debit;
            long credit;
            AccountingSignedBalancePolicy.SplitDebitCreditNet(500, 1500, out debit, out credit);
            if (debit != 0 || credit != 1000)
            {
                throw new InvalidOperationException("Credit-net split changed.");
            }
        }

        static void ZeroNet()
        {
            long debit;
            long credit;
            // Equal totals of 1000 must leave both outputs at zero.
            AccountingSignedBalancePolicy.SplitDebitCreditNet(1000, 1000, out debit, out credit);
            if (debit != 0 || credit != 0)
            {
                throw new InvalidOperationException("Zero-net split changed.");
            }
        }
    }
}
