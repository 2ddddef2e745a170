/*
 * Carries a TEST probe outcome: overall success, the profile probed, whether shift and job were
 * reconciled, a message and ordered step texts.
 */
using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>Read-only DPS Status/Info/Ping probe for a TEST fiscal profile.</summary>
    public sealed class PrroDpsTestProbeResult
    {
        public bool Success { get; set; }

        public long FiscalProfileId { get; set; }

        public bool ShiftReconciled { get; set; }

        public bool JobReconciled { get; set; }

        public string? Message { get; set; }

        public List<string> Steps { get; set; } = new();
    }
}
