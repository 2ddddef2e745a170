/*
 * Declares the acquiring provider contract: a configured check, plus async send and reconcile. It
 * also holds an implementation whose check always returns false and whose async calls both throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public interface IPrroAcquiringProvider
    {
        bool IsConfigured(PrroAcquiringProviderRequest request);
        Task<PrroAcquiringProviderSendResult> SendAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken);
        Task<PrroAcquiringProviderReconcileResult> ReconcileAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken);
    }

    /// <summary>Fail-closed acquiring provider: reports not configured, so no job is sent.</summary>
    public sealed class UnconfiguredPrroAcquiringProvider : IPrroAcquiringProvider
    {
        public bool IsConfigured(PrroAcquiringProviderRequest request) { return false; }

        /// <summary>
        /// Throws directly instead of returning a faulted task, so the caller gets the exception at
        /// the call itself, before any await.
        /// </summary>
        public Task<PrroAcquiringProviderSendResult> SendAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken)
        {
            throw new InvalidOperationException("Acquiring provider не налаштований.");
        }

        /// <summary>
        /// Throws in the same direct way as SendAsync.
        /// </summary>
        public Task<PrroAcquiringProviderReconcileResult> ReconcileAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken)
        {
            throw new InvalidOperationException("Acquiring provider не налаштований.");
        }
    }
}
