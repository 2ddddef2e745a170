/*
 * Pins two startup diagnostics behaviours: how a stage name is normalised, and what the failure
 * text must contain.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV331SelfTest
    {
        public static void Run()
        {
            // Example: " migrate / db " must become "MIGRATE___DB": letters are upper-cased, the
            // outer spaces do not appear, and the space, slash, space run turns into three
            // underscores.
            if (!string.Equals(AccountingStartupDiagnostics.SanitizeStage(" migrate / db "), "MIGRATE___DB", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Startup stage sanitization changed.");
            }

            var text = AccountingStartupDiagnostics.BuildFailureText("TEST", new InvalidOperationException("synthetic"), new DateTime(2026, 8, 27, 12, 0, 0, DateTimeKind.Utc));
            // Only substring presence is checked, so the layout of the text around stage=TEST and
            // the exception message can change freely.
            if (text.IndexOf("stage=TEST", StringComparison.Ordinal) < 0 || text.IndexOf("synthetic", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Startup diagnostics must contain stage and exception message.");
            }
        }
    }
}
