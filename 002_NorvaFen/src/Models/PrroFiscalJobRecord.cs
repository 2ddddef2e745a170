/*
 * Mirrors one stored PRRO fiscal job: its routing, idempotency key, status and attempt count, the
 * fiscal identifiers returned for it, the last error and transition note, and timestamps for
 * creation, update and each phase.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class PrroFiscalJobRecord
    {
        public long Id { get; set; }

        public string OperationType { get; set; } = null!;

        public long FiscalProfileId { get; set; }

        public long LegalEntityId { get; set; }

        public string ProviderType { get; set; } = null!;

        public string? ProviderConfigKey { get; set; }

        public string? FiscalNumber { get; set; }

        /// <summary>
        /// Both leg ids are nullable, so a job can carry a sale leg id, a return leg id or neither.
        /// </summary>
        public long? SaleLegId { get; set; }

        public long? ReturnLegId { get; set; }

        public string IdempotencyKey { get; set; } = null!;

        public string Status { get; set; } = null!;

        public int AttemptCount { get; set; }

        public string? ExternalRequestId { get; set; }

        public string? FiscalCode { get; set; }

        public string? FiscalReceiptNumber { get; set; }

        public string? LastError { get; set; }

        public string? LastTransitionNote { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public DateTime? PreparingAt { get; set; }

        public DateTime? SendStartedAt { get; set; }

        public DateTime? CompletedAt { get; set; }
    }
}
