using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroSignedContainerReader
    {
        Task<byte[]> ExtractPayloadAsync(byte[] signedContainer, CancellationToken cancellationToken);
    }
}
