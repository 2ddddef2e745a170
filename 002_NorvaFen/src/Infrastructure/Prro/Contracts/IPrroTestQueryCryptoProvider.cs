/*
 * Contract for the test-query crypto provider. It creates check-request material for a fiscal
 * profile, and it verifies a signed last-check reply against the expected previous XML SHA-256. It
 * also exposes its id and its configuration state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroTestQueryCryptoProvider
    {
        bool IsConfigured { get; }
        string ProviderId { get; }
        string ConfigurationMessage { get; }
        Task<PrroTestCheckRequestMaterial> CreateCheckRequestMaterialAsync(long fiscalProfileId, CancellationToken cancellationToken);
        Task<PrroTestLastChkInspection> VerifyAndInspectLastChkAsync(long fiscalProfileId, byte[] dataSign, string expectedPreviousXmlSha256, CancellationToken cancellationToken);
    }
}
