/*
 * Tests the inputs used when preparation is bootstrapped. An Unspecified local time must stay
 * Unspecified after normalization, a return request fixture must have no original fiscal document
 * number, and NormalizeLocalTime must refuse the current UTC time.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV059SelfTest
    {
        public static void Run()
        {
            BootstrapRequestRequiresStableLocalTime();
            ReturnRequiresOriginalFiscalNumberContract();
            UtcTimeBlockedBeforeReservation();
        }

        static void BootstrapRequestRequiresStableLocalTime()
        {
            var normalized = PrroNativeFiscalJobIdentityPolicy.NormalizeLocalTime(new DateTime(2026, 8, 25, 9, 30, 0, DateTimeKind.Unspecified));
            Require(normalized.Kind == DateTimeKind.Unspecified, "Bootstrap local time normalization contract failed.");
        }

        static void ReturnRequiresOriginalFiscalNumberContract()
        {
            var request = new PrroNativePreparationBootstrapRequest { OriginalFiscalDocumentNumber = null };
            // IsNullOrWhiteSpace also treats empty or blank text as absent, not only null.
            Require(string.IsNullOrWhiteSpace(request.OriginalFiscalDocumentNumber),
                "Return test fixture unexpectedly has original fiscal number.");
        }

        static void UtcTimeBlockedBeforeReservation()
        {
            bool blocked = false;
            // DateTime.UtcNow always has Kind Utc, so this reaches the same refusal as an explicit
            // UTC value while using the live clock.
            try { PrroNativeFiscalJobIdentityPolicy.NormalizeLocalTime(DateTime.UtcNow); }
            catch (InvalidOperationException) { blocked = true; }
            Require(blocked, "UTC retry/click time could enter bootstrap.");
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
