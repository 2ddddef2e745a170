/*
 * Snapshot of what a provider receives for one job: routing ids, idempotency key, source document
 * and leg, lines, payments and total. The nullable Original* fields carry an earlier sale leg's
 * identifiers when a request refers back to one.
 */
using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>Immutable provider-neutral snapshot captured after the core transaction commits.</summary>
    public sealed class PrroProviderRequest
    {
        public long JobId { get; set; }

        public string OperationType { get; set; } = null!;

        public string IdempotencyKey { get; set; } = null!;

        public long FiscalProfileId { get; set; }

        public long LegalEntityId { get; set; }

        public string? ProviderConfigKey { get; set; }

        public string? FiscalNumber { get; set; }

        public long SourceDocumentId { get; set; }

        public long SourceLegId { get; set; }

        public List<PrroFiscalLine> Items { get; set; } = new();

        public List<PrroFiscalPayment> Payments { get; set; } = new();

        /// <summary>
        /// Set separately from Items and Payments; nothing here checks it against their sums.
        /// </summary>
        public decimal TotalAmount { get; set; }

        public long? OriginalSaleLegId { get; set; }

        public string? OriginalExternalRequestId { get; set; }

        public string? OriginalFiscalCode { get; set; }

        public string? OriginalFiscalReceiptNumber { get; set; }
    }
}
