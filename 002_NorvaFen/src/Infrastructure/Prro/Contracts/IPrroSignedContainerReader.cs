/*
 * Contract for pulling the payload bytes out of a signed container, with a flag telling whether
 * the reader is configured.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroSignedContainerReader
    {
        bool IsConfigured { get; }
        Task<byte[]> ExtractPayloadAsync(byte[] signedContainer, CancellationToken cancellationToken);
    }
}
