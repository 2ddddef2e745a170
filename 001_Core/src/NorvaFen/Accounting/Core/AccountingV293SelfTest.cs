/*
 * Uses typeof on the business-month acceptance artifact type, which must exist for this to
 * compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV293SelfTest
    {
        public static void Run()
        {
            if (typeof(BusinessMonthAcceptanceArtifact) == null) throw new InvalidOperationException("Business-month artifact model missing.");
        }
    }
}
