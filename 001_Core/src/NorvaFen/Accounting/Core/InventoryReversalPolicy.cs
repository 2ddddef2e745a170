/*
 * Validates the reason text for an exact inventory reversal. It also derives a reversal
 * fingerprint: the lowercase hex SHA-256 of a versioned string built from the original movement id
 * and its 64-character hash, so one source movement always gives the same fingerprint.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    public static class InventoryReversalPolicy
    {
        public static string DemandReason(string reason)
        {
            // Null counts as empty, and the trimmed text must be 5..1000 characters; that trimmed
            // text is what callers get back.
            var normalized = (reason ?? string.Empty).Trim();
            if (normalized.Length < 5) throw new InvalidOperationException("Exact accounting reversal requires a meaningful reason.");
            if (normalized.Length > 1000) throw new InvalidOperationException("Exact accounting reversal reason exceeds 1000 characters.");
            return normalized;
        }

        public static string ComputeFingerprint(long originalInventoryMovementId, string originalMovementSha256)
        {
            // The hash text is only checked for a trimmed length of 64, and it is lower-cased
            // below, so case differences give the same fingerprint.
            if (originalInventoryMovementId <= 0 || string.IsNullOrWhiteSpace(originalMovementSha256) || originalMovementSha256.Trim().Length != 64)
                throw new InvalidOperationException("Inventory reversal source identity is incomplete.");

            var value = "INVENTORY-REVERSAL|1|" + originalInventoryMovementId + "|"
                + originalMovementSha256.Trim().ToLowerInvariant();
            var bytes = Encoding.UTF8.GetBytes(value);
            // The input bytes and the hash are both zeroed in finally blocks after the hex string
            // is built.
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(bytes);
                    try
                    {
                        var builder = new StringBuilder(64);
                        foreach (var b in hash) builder.Append(b.ToString("x2"));
                        return builder.ToString();
                    }
                    finally { Array.Clear(hash, 0, hash.Length); }
                }
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
    }
}
