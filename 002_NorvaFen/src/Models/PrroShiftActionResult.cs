namespace NorvaFen.Models
{
    /// <summary>DPS shift reconcile outcome.</summary>
    public sealed class PrroShiftActionResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// Set when the shift was found already open; callers should not treat it as a fresh open.
        /// </summary>
        public bool AlreadyOpen { get; set; }

        /// <summary>True when DPS already had an open local shift after an uncertain transport result.</summary>
        public bool ReconciledAfterUncertainTransport { get; set; }

        public string? DpsId { get; set; }

        /// <summary>
        /// Null when no DPS status code was obtained, so callers cannot treat a missing code as
        /// zero.
        /// </summary>
        public int? DpsStatusCode { get; set; }

        public string? Message { get; set; }
    }
}
