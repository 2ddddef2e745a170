/*
 * Uses typeof on the release-readiness snapshot type, which must exist for this to compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV299SelfTest
    {
        public static void Run()
        {
            if (typeof(AccountingReleaseReadinessSnapshot) == null) throw new InvalidOperationException("Release-readiness snapshot model missing.");
        }
    }
}
