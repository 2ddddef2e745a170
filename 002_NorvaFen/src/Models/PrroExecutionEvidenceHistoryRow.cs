/*
 * Stores one captured dry-run evidence row with its hashes, state and block reason, plus a
 * shortened hash for display.
 */
using System;

namespace NorvaFen.Models
{
    /// <summary>Immutable dry-run evidence capture, including superseded captures.</summary>
    public sealed class PrroExecutionEvidenceHistoryRow
    {
        public long Id { get; set; }

        public long FiscalJobId { get; set; }

        public long FiscalProfileId { get; set; }

        public string EvidenceState { get; set; } = null!;

        public string EvidenceSha256 { get; set; } = null!;

        public string PlanSha256 { get; set; } = null!;

        public string ContractFingerprint { get; set; } = null!;

        public string BlockReason { get; set; } = null!;

        public DateTime CapturedAt { get; set; }

        /// <summary>
        /// A blank hash shows a dash; otherwise it shows the first 12 characters plus an ellipsis,
        /// so a 5-character value keeps all 5 and still gets the ellipsis.
        /// </summary>
        public string EvidenceHashDisplay
            => string.IsNullOrWhiteSpace(EvidenceSha256)
                ? "—"
                : EvidenceSha256.Substring(0, Math.Min(12, EvidenceSha256.Length)) + "…";
    }
}
