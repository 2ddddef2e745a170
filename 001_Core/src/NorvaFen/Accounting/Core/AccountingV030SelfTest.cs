using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that AccountingBackupPolicy.DemandBackupDirectory refuses a whitespace-only path with
    /// InvalidOperationException. The catch rethrows only its own sentinel message, so any other
    /// InvalidOperationException counts as the refusal.
    /// </summary>
    public static class AccountingV030SelfTest
    {
        public static void Run()
        {
            try
            {
                AccountingBackupPolicy.DemandBackupDirectory(" ");
                throw new InvalidOperationException("Empty backup directory accepted.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Empty backup directory accepted.")
                {
                    throw;
                }
            }
        }
    }
}
