/*
 * Builds idempotency keys for sale and return legs and classifies job statuses for retry and crash
 * handling.
 */
using System;

namespace NorvaFen.Infrastructure
{
    public static class PrroExecutionPolicy
    {
        public static string SaleIdempotencyKey(long saleLegId)
        {
            if (saleLegId <= 0) throw new ArgumentOutOfRangeException("saleLegId");
            // For example, leg 42 gives "norvafen-prro:sale-leg:42"; ids of zero or below are
            // rejected.
            return "norvafen-prro:sale-leg:" + saleLegId;
        }

        public static string ReturnIdempotencyKey(long returnLegId)
        {
            if (returnLegId <= 0) throw new ArgumentOutOfRangeException("returnLegId");
            return "norvafen-prro:return-leg:" + returnLegId;
        }

        public static bool IsAutomaticRetrySafe(string status)
        {
            // Only Pending, Preparing and Error qualify; the comparison is ordinal and
            // case-sensitive, so null or "pending" returns false.
            return string.Equals(status, "Pending", StringComparison.Ordinal) ||
                   string.Equals(status, "Preparing", StringComparison.Ordinal) ||
                   string.Equals(status, "Error", StringComparison.Ordinal);
        }

        public static bool RequiresManualReconciliationAfterCrash(string status)
        {
            // Only Sending is flagged, because after a crash in that state the result of the send
            // is unknown.
            return string.Equals(status, "Sending", StringComparison.Ordinal);
        }
    }
}
