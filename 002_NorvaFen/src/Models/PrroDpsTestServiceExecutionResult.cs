/*
 * Outcome record for one TEST-only service job attempt: job and profile ids, operation, final
 * state, success and review flags, whether a remote call began, and any DPS status code, id and
 * message.
 */
namespace NorvaFen.Models
{
    /// <summary>Result of a TEST-only Dps* mutation attempt.</summary>
    public sealed class PrroDpsTestServiceExecutionResult
    {
        public long ServiceJobId { get; set; }

        public long FiscalProfileId { get; set; }

        public string OperationType { get; set; } = null!;

        public string FinalState { get; set; } = null!;

        public bool Success { get; set; }

        public bool NeedsReview { get; set; }

        public bool RemoteCallStarted { get; set; }

        public int? DpsStatusCode { get; set; }

        public string? DpsId { get; set; }

        public string? Message { get; set; }
    }
}
