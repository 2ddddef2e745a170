/*
 * Contract that signs exact XML bytes for a profile, given the SHA-256 string expected for them,
 * and reports its id and configuration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroFiscalDocumentKepSigner
    {
        bool IsConfigured { get; }
        string SignerId { get; }
        Task<PrroFiscalDocumentSignedBlob> SignVerifiedDocumentAsync(long profileId, byte[] exactXmlBytes, string expectedXmlSha256, CancellationToken cancellationToken);
    }
}
