/*
 * Checks that a 64-character string passes the month-end SHA check and comes back 64 characters
 * long.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV279SelfTest
    {
        public static void Run()
        {
            if (MonthEndControlPolicy.DemandSha(new string('a', 64)).Length != 64) throw new InvalidOperationException("Month-end evidence SHA policy failed.");
        }
    }
}
