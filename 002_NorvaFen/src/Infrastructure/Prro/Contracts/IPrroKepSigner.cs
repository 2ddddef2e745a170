/*
 * Signer contract exposing a key id and certificate serial. It signs XML bytes with an optional
 * timestamp, or a fiscal number string, and returns the same result type for both.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroKepSigner
    {
        bool IsConfigured { get; }
        string PublicKeyId { get; }
        string CertificateSerial { get; }
        Task<PrroKepSignatureResult> SignFiscalDocumentAsync(byte[] xmlBytes, bool requireTimeStamp, CancellationToken cancellationToken);
        Task<PrroKepSignatureResult> SignFiscalNumberAsync(string fiscalNumber, CancellationToken cancellationToken);
    }
}
