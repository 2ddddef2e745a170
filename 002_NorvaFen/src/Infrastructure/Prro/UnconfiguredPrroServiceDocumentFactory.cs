/*
 * Provides fail-closed placeholders for the service-document factory and the signed-container
 * reader, plus a reader that forwards to a host-supplied extraction delegate. Placeholders report
 * unconfigured and return faulted tasks. The delegating reader rejects empty containers before
 * calling the delegate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class UnconfiguredPrroServiceDocumentFactory : IPrroServiceDocumentFactory
    {
        /// <summary>
        /// Reports unconfigured. Each build method returns a faulted task naming the missing
        /// factory.
        /// </summary>
        public bool IsConfigured => false;

        public Task<PrroPreparedFiscalDocument> BuildOpenShiftAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, string signerPublicKeyId, CancellationToken cancellationToken)
            => Task.FromException<PrroPreparedFiscalDocument>(new InvalidOperationException("Open-shift DPS XML factory is not configured."));

        public Task<PrroPreparedFiscalDocument> BuildPingAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, CancellationToken cancellationToken)
            => Task.FromException<PrroPreparedFiscalDocument>(new InvalidOperationException("Ping DPS XML factory is not configured."));
    }

    /// <summary>
    /// The provider's default reader. While it is in place, reconcile stops at StillUnknown
    /// whenever lastChk succeeds and a local exchange exists.
    /// </summary>
    public sealed class UnconfiguredPrroSignedContainerReader : IPrroSignedContainerReader
    {
        public bool IsConfigured => false;

        public Task<byte[]> ExtractPayloadAsync(byte[] signedContainer, CancellationToken cancellationToken)
            => Task.FromException<byte[]>(new InvalidOperationException("KEP signed-container reader is not configured."));
    }

    /// <summary>
    /// Wraps a host extraction function that must return the payload embedded in a signed
    /// container.
    /// </summary>
    public sealed class DelegatingPrroSignedContainerReader : IPrroSignedContainerReader
    {
        private readonly Func<byte[], CancellationToken, Task<byte[]>> _extract;

        public DelegatingPrroSignedContainerReader(Func<byte[], CancellationToken, Task<byte[]>> extract)
        {
            _extract = extract ?? throw new ArgumentNullException(nameof(extract));
        }

        public bool IsConfigured => true;

        public Task<byte[]> ExtractPayloadAsync(byte[] signedContainer, CancellationToken cancellationToken)
        {
            // Null or empty input throws synchronously, before the delegate runs.
            if (signedContainer == null || signedContainer.Length == 0)
                throw new ArgumentException("Signed container is empty.", nameof(signedContainer));
            return _extract(signedContainer, cancellationToken);
        }
    }
}
