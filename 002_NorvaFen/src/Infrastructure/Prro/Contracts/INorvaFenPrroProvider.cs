/*
 * Contract for a provider named by ProviderType. It reports whether a request is configured, and
 * it sends or reconciles that request asynchronously with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public interface INorvaFenPrroProvider
    {
        string ProviderType { get; }
        bool IsConfigured(PrroProviderRequest request);
        Task<PrroProviderSendResult> SendAsync(PrroProviderRequest request, CancellationToken cancellationToken);
        Task<PrroProviderReconcileResult> ReconcileAsync(PrroProviderRequest request, CancellationToken cancellationToken);
    }
}
