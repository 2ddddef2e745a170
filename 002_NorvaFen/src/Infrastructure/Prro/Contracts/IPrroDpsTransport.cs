/*
 * Transport contract carrying its settings and five async calls. Two of the calls take a check
 * envelope and three take a signed fiscal number as bytes. Each returns a typed response and
 * accepts cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroDpsTransport
    {
        PrroDpsSettings Settings { get; }
        Task<PrroDpsCheckResponse> SendCheckV2Async(PrroDpsCheckEnvelope request, CancellationToken cancellationToken);
        Task<PrroDpsCheckResponse> PingAsync(PrroDpsCheckEnvelope request, CancellationToken cancellationToken);
        Task<PrroDpsCheckResponse> LastCheckAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsStatusResponse> StatusRroAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken);
        Task<PrroDpsRroInfoResponse> InfoRroAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken);
    }
}
