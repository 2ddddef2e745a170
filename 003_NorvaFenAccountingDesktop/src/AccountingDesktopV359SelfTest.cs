/*
 * Rendering a default, unfilled evidence record to JSON must give "overall": "FAIL", so sections
 * that were never filled never render as a pass.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV359SelfTest
    {
        public static void Run()
        {
            if (AccountingStartupEvidenceJsonWriter.Render(new AccountingStartupEvidence(), "x").IndexOf("\"overall\": \"FAIL\"", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Startup JSON fail-closed policy changed.");
            }
        }
    }
}
