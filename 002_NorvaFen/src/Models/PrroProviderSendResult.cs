/*
 * Send outcome tagged by a ResultKind string. The NotConfigured factory sets that kind and copies
 * the message into Error, leaving the ids and codes null.
 */
namespace NorvaFen.Models
{
    public sealed class PrroProviderSendResult
    {
        public string ResultKind { get; set; } = null!;

        public string? ExternalRequestId { get; set; }

        public string? FiscalCode { get; set; }

        public string? FiscalReceiptNumber { get; set; }

        public string? Error { get; set; }

        public static PrroProviderSendResult NotConfigured(string message) => new()
        {
            ResultKind = "NotConfigured",
            Error = message
        };
    }
}
