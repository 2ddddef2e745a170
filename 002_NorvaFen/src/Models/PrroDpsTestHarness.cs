using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>Read-only hex-transport acceptance gate: Status -> Info -> optional last sales document -> Ping.</summary>
    public sealed class PrroDpsTestHarnessOptions
    {
        /// <summary>Dps020001 is a legal-state mutation. Never enable for ordinary or production probes.</summary>
        public bool AllowOpenShift { get; set; }

        /// <summary>Last is read-only; disable it only when the device has no sales history.</summary>
        public bool ReadLastCheck { get; set; } = true;

        /// <summary>
        /// Ping runs by default as the final harness step.
        /// </summary>
        public bool RunPing { get; set; } = true;
    }

    public sealed class PrroDpsTestHarnessStep
    {
        public string Name { get; set; } = null!;

        public bool Success { get; set; }

        public string? Details { get; set; }
    }

    public sealed class PrroDpsTestHarnessResult
    {
        public bool Success { get; set; }

        public PrroDpsStatusResponse? Status { get; set; }

        public PrroDpsRroInfoResponse? Info { get; set; }

        public PrroElectronicCabinetDocumentInfo? LastDocument { get; set; }

        public PrroPingResult? Ping { get; set; }

        /// <summary>
        /// Filled only when AllowOpenShift was enabled for the run.
        /// </summary>
        public PrroShiftActionResult? OpenShift { get; set; }

        /// <summary>
        /// Getter only; steps are appended in execution order and the list itself cannot be
        /// replaced.
        /// </summary>
        public List<PrroDpsTestHarnessStep> Steps { get; } = new();
    }
}
