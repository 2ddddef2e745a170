using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks AccountingPeriodPolicy.DemandReopenReason both ways. "Need correction" must be
    /// accepted, since any exception from that first call escapes Run, and the one-character "x"
    /// must be refused with InvalidOperationException.
    /// </summary>
    public static class AccountingV031SelfTest
    {
        public static void Run()
        {
            AccountingPeriodPolicy.DemandReopenReason("Need correction");
            try
            {
                AccountingPeriodPolicy.DemandReopenReason("x");
                throw new InvalidOperationException("Short reason accepted.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Short reason accepted.")
                {
                    throw;
                }
            }
        }
    }
}
