/*
 * Normalizes the reason given for a configuration change: null becomes empty, surrounding
 * whitespace is trimmed, and a result that is empty or longer than 1000 characters throws.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingConfigurationChangePolicy
    {
        public static string DemandReason(string reason)
        {
            string cleaned = (reason ?? string.Empty).Trim();

            if (cleaned.Length == 0)
                throw new InvalidOperationException("Configuration change reason is required.");

            if (cleaned.Length > 1000)
                throw new InvalidOperationException("Configuration change reason exceeds 1000 characters.");

            return cleaned;
        }
    }
}
