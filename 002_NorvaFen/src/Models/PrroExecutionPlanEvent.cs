/*
 * Records one state change of a job's execution plan, keeping previous and new state and plan hash
 * side by side. The previous values are nullable, so a change can have no prior state.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class PrroExecutionPlanEvent
    {
        public long Id { get; set; }

        public long StoreId { get; set; }

        public long FiscalJobId { get; set; }

        public long FiscalProfileId { get; set; }

        public string? PreviousState { get; set; }

        public string NewState { get; set; } = null!;

        public string? PreviousPlanSha256 { get; set; }

        public string NewPlanSha256 { get; set; } = null!;

        public string ContractFingerprint { get; set; } = null!;

        public string? Details { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
