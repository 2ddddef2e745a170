/*
 * Reconcile outcome tagged by a ResultKind string. NotConfigured builds one with that kind and the
 * given message as Error, leaving the other fields null.
 */
namespace NorvaFen.Models
{
    public sealed class PrroProviderReconcileResult
    {
        public string ResultKind { get; set; } = null!;

        public string? ExternalRequestId { get; set; }

        public string? FiscalCode { get; set; }

        public string? FiscalReceiptNumber { get; set; }

        public string? Error { get; set; }

        public static PrroProviderReconcileResult NotConfigured(string message) => new()
        {
            ResultKind = "NotConfigured",
            Error = message
        };
    }
}
