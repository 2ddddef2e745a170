/*
 * Checks by name that the business-month recovery service loads from the data assembly;
 * Type.GetType yields null rather than throwing if it cannot.
 */
using System;
#pragma warning disable CS0618
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV302SelfTest
    {
        public static void Run()
        {
            var recovery = Type.GetType("NorvaFen.Accounting.Data.SqliteBusinessMonthRecoveryService, NorvaFen.Accounting.Data");
            if (recovery == null) throw new InvalidOperationException("Business-month runtime composition dependency missing.");
        }
    }
}
