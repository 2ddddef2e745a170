/*
 * Contract with configuration state, a message and a signer key id. It has five async operations,
 * each taking a fiscal profile id, a fiscal number and a cancellation token: status, info, last
 * check, ping, and opening a shift.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroDpsTestExecutionRuntime
    {
        bool IsConfigured { get; }
        string ConfigurationMessage { get; }
        string SignerPublicKeyId { get; }
        Task<PrroDpsStatusResponse> GetStatusAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsRroInfoResponse> GetInfoAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsCheckResponse> GetLastCheckAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroPingResult> PingAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
        Task<PrroShiftActionResult> OpenShiftAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken);
    }
}
