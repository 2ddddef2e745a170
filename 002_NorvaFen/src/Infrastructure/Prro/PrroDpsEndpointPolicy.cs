/*
 * Holds the DPS endpoint constants and the single check that decides whether a settings object may
 * be used for network calls.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Local TEST-only switch policy.
    /// Runtime may call DPS TEST only. PROD endpoints are documented constants, but network calls to them remain blocked.
    /// </summary>
    public static class PrroDpsEndpointPolicy
    {
        public const string TestHost = "cabinet.tax.gov.ua";
        public const int TestPort = 9443;
        public const string ProductionHostPrimary = "prro.tax.gov.ua";
        public const string ProductionHostSecondary = "prro2.tax.gov.ua";
        public const int ProductionPort = 443;

        /// <summary>
        /// Returns settings that pass ValidateTestOnly: TEST, the test host and port, and a
        /// 20-second deadline.
        /// </summary>
        public static PrroDpsSettings CreateLockedTestSettings()
        {
            return new PrroDpsSettings
            {
                Environment = "TEST",
                Host = TestHost,
                Port = TestPort,
                DeadlineSeconds = 20
            };
        }

        public static void ValidateTestOnly(PrroDpsSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Environment must be exactly "TEST" in ordinal case, so "test" or " TEST" fails,
            // whereas the host below is trimmed and compared ignoring case; a null host counts as
            // empty and fails, as do both production hosts.
            if (!string.Equals(settings.Environment, "TEST", StringComparison.Ordinal))
                throw new InvalidOperationException("NorvaFen PRRO v0.4 дозволяє мережеві виклики лише до тестового API ДПС.");
            if (!string.Equals((settings.Host ?? string.Empty).Trim(), TestHost, StringComparison.OrdinalIgnoreCase) || settings.Port != TestPort)
                throw new InvalidOperationException("NorvaFen PRRO v0.4 заблокував endpoint, який не є cabinet.tax.gov.ua:9443.");
            // Bounds are inclusive: 1 and 120 pass, 0 and 121 fail.
            if (settings.DeadlineSeconds < 1 || settings.DeadlineSeconds > 120)
                throw new InvalidOperationException("PRRO DPS deadline має бути в межах 1..120 секунд.");
        }
    }
}
