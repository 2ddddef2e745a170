/*
 * Reads a text evidence report as passed only if it contains overall=PASS and no "=FAIL" anywhere;
 * blank text fails.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupEvidenceStatus
    {
        public static bool IsOverallPass(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return text.IndexOf("overall=PASS", StringComparison.Ordinal) >= 0 &&
                   text.IndexOf("=FAIL", StringComparison.Ordinal) < 0;
        }
    }
}
