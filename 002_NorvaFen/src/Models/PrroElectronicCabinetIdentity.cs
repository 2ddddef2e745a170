/*
 * Defines the header identity placed into an Electronic Cabinet document, with Validate enforcing
 * its required fields. A separate summary class holds fields read from one parsed sending
 * envelope, each of them nullable.
 */
using System;

namespace NorvaFen.Models
{
    /// <summary>
    /// Desktop-side mirror of the SF header identity signed into an Electronic Cabinet document.
    /// </summary>
    public sealed class PrroElectronicCabinetIdentity
    {
        public long DataId { get; set; }

        public int? DataType { get; set; }

        public string TaxNumber { get; set; } = null!;

        /// <summary>SF.ZN. Empty string is legal.</summary>
        public string LocalCashRegisterNumber { get; set; } = string.Empty;

        /// <summary>SF.DV.</summary>
        public string FormatVersion { get; set; } = "1";

        /// <summary>
        /// Throws InvalidOperationException on the first broken rule, checked in this order:
        /// negative DataId (zero passes), blank TaxNumber, null LocalCashRegisterNumber, blank
        /// FormatVersion.
        /// </summary>
        public void Validate()
        {
            if (DataId < 0)
                throw new InvalidOperationException("Electronic Cabinet DI cannot be negative.");
            if (string.IsNullOrWhiteSpace(TaxNumber))
                throw new InvalidOperationException("Electronic Cabinet TN is required.");
            // Only null fails here; an empty string passes, unlike TaxNumber and FormatVersion,
            // which also reject whitespace.
            if (LocalCashRegisterNumber == null)
                throw new InvalidOperationException("Electronic Cabinet ZN must be explicit (empty string is allowed).");
            if (string.IsNullOrWhiteSpace(FormatVersion))
                throw new InvalidOperationException("Electronic Cabinet DAT V is required.");
        }
    }

    /// <summary>Summary of one parsed Electronic Cabinet sending-document envelope.</summary>
    public sealed class PrroElectronicCabinetDocumentInfo
    {
        public long? DataId { get; set; }

        public string? FiscalNumber { get; set; }

        public string? TaxNumber { get; set; }

        public string? LocalCashRegisterNumber { get; set; }

        public int? DocumentType { get; set; }

        public string? Timestamp { get; set; }

        public string? PreviousHash { get; set; }

        public string? XmlSha256 { get; set; }
    }
}
