/*
 * Holds the local shift state of one fiscal profile in a Status string that defaults to Closed,
 * and maps it to flags and a Ukrainian display label.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class PrroNativeShiftState
    {
        public long StoreId { get; set; }

        public long FiscalProfileId { get; set; }

        public string FiscalProfileName { get; set; } = null!;

        public string? FiscalNumber { get; set; }

        public long LegalEntityId { get; set; }

        public string LegalEntityName { get; set; } = null!;

        public string Status { get; set; } = "Closed";

        public string? ShiftToken { get; set; }

        public DateTime? OpenedAt { get; set; }

        public DateTime? LastXReportAt { get; set; }

        public DateTime? ClosedAt { get; set; }

        public string? LastError { get; set; }

        public DateTime UpdatedAt { get; set; }

        public bool IsOpen => string.Equals(Status, "Open", StringComparison.Ordinal);

        public bool NeedsReview => string.Equals(Status, "NeedsReview", StringComparison.Ordinal);

        /// <summary>
        /// Closed, null and any unknown status all fall to the closed label, so a misspelled Status
        /// would look closed to the operator.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            "Opening" => "Відкривається",
            "Open" => "Відкрита",
            "Closing" => "Закривається",
            "NeedsReview" => "Потрібна звірка",
            _ => "Закрита"
        };
    }
}
