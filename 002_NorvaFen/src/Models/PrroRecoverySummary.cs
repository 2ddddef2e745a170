namespace NorvaFen.Models
{
    /// <summary>Startup recovery outcome for non-terminal PRRO jobs from a previous process.</summary>
    public sealed class PrroRecoverySummary
    {
        /// <summary>
        /// Preparing jobs had not started sending, so they can go back to pending.
        /// </summary>
        public int PreparingReturnedToPending { get; set; }

        /// <summary>
        /// Sending jobs may have reached the provider, so they go to review instead of being
        /// retried.
        /// </summary>
        public int SendingMovedToNeedsReview { get; set; }
    }
}
