using System;

namespace NorvaFen.Models
{
    /// <summary>Classifies safe DPS local-shift observations without guessing a remote open shift.</summary>
    public sealed class PrroDpsOpenShiftDecision
    {
        public string FinalState { get; set; } = null!;

        public bool MarkShiftOpen { get; set; }

        public bool MarkShiftClosed { get; set; }

        /// <summary>
        /// Exact ordinal match only; any other casing or spelling counts as not needing review.
        /// </summary>
        public bool NeedsReview => string.Equals(FinalState, "NeedsReview", StringComparison.Ordinal);
    }
}
