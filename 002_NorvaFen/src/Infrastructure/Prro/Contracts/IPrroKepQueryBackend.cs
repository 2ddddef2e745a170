/*
 * Contract with readiness flags, an id and a message. It signs a profile's fiscal number and
 * verifies a signed container for a profile, both asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroKepQueryBackend
    {
        bool IsConfigured { get; }
        bool IsLocalOnlySelfTestReady { get; }
        string BackendId { get; }
        string ConfigurationMessage { get; }
        Task<PrroKepSignedBlob> SignRroFiscalNumberAsync(long fiscalProfileId, CancellationToken cancellationToken);
        Task<PrroKepVerifiedBlob> VerifyAndExtractAsync(long fiscalProfileId, byte[] signedContainer, CancellationToken cancellationToken);
    }
}
