/*
 * Declares a signing facade: a readiness flag, key identifiers, an async call that signs bytes
 * with an optional timestamp, and one that verifies a signed container and returns bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IIitEusignFacade
    {
        bool IsReady { get; }
        string PublicKeyId { get; }
        string CertificateSerial { get; }
        Task<IitEusignSignResult> SignInternalAsync(byte[] data, bool requireTimeStamp, CancellationToken cancellationToken);
        Task<byte[]> VerifyInternalAndExtractAsync(byte[] signedContainer, CancellationToken cancellationToken);
    }
}
