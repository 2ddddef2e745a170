/*
 * Checks ProfitAndLossPolicy.ComputeNet on a profit case and a loss case; in both, the expected
 * result is the first argument minus the second.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV016SelfTest
    {
        public static void Run()
        {
            Profit();
            Loss();
        }

        static void Profit()
        {
            if (ProfitAndLossPolicy.ComputeNet(10500, 6900) != 3600)
            {
                throw new InvalidOperationException("Golden-month net profit calculation changed.");
            }
        }

        static void Loss()
        {
            // 1000 minus 1200 gives -200, so a loss must stay negative.
            if (ProfitAndLossPolicy.ComputeNet(1000, 1200) != -200)
            {
                throw new InvalidOperationException("P&L loss sign changed.");
            }
        }
    }
}
