using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV362SelfTest
    {
        public static void Run()
        {
            // A space in a stage name must become an underscore: "UNHANDLED DOMAIN" sanitizes to
            // "UNHANDLED_DOMAIN".
            if (AccountingStartupDiagnostics.SanitizeStage("UNHANDLED DOMAIN") != "UNHANDLED_DOMAIN") { throw new InvalidOperationException("Unhandled-domain diagnostic stage changed."); }
        }
    }
}
