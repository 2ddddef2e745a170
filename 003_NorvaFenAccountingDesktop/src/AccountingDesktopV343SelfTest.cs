/*
 * Verify must return false when both arguments are the bare name "missing", which points to no
 * evidence.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV343SelfTest
    {
        public static void Run()
        {
            if (AccountingStartupEvidenceVerifier.Verify("missing", "missing"))
            {
                throw new InvalidOperationException("Missing startup evidence cannot verify.");
            }
        }
    }
}
