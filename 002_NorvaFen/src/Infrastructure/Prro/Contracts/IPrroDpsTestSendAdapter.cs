/*
 * Contract that reports configuration and transport flags, its id and endpoint text, and sends one
 * request asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroDpsTestSendAdapter
    {
        bool IsConfigured { get; }
        bool IsTransportEnabled { get; }
        string AdapterId { get; }
        string EndpointDisplay { get; }
        Task<PrroDpsTestSendResult> SendOnceAsync(PrroDpsTestSendRequest request, CancellationToken cancellationToken);
    }
}
