/*
 * Classifies a server acknowledgement of an uploaded snapshot by comparing the date and hash it
 * echoes back with the ones that were sent.
 */
using System;

namespace NorvaFen.Infrastructure
{
    internal static class CloudSnapshotAckPolicy
    {
        internal static CloudSnapshotAckKind Evaluate(
            bool accepted,
            string actualDate,
            string actualHash,
            string expectedDate,
            string expectedHash,
            bool allowLegacy)
        {
            if (!accepted)
                return CloudSnapshotAckKind.Invalid;
            // A reply with neither date nor hash counts as legacy and passes only when allowed;
            // otherwise the date must match exactly and the hash ignoring case.
            bool legacy = string.IsNullOrWhiteSpace(actualDate) && string.IsNullOrWhiteSpace(actualHash);
            if (allowLegacy && legacy)
                return CloudSnapshotAckKind.LegacyAccepted;
            if (!string.Equals(actualDate, expectedDate, StringComparison.Ordinal) ||
                !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                return CloudSnapshotAckKind.Invalid;
            }
            return CloudSnapshotAckKind.Exact;
        }
    }
}
