/*
 * Adapts an IIT EUSign facade to both the KEP signer and the signed-container reader interfaces.
 * Document signing, fiscal-number signing and payload extraction all check facade readiness first,
 * then delegate to the facade. Signatures are wrapped into PrroKepSignatureResult with the
 * facade's key id and certificate serial. DelegatingIitEusignFacade builds such a facade from two
 * delegates and always reports itself ready.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Thin adapter over the IIT EUSign SDK/wrapper.
    /// 
    /// Intentionally no UI and no certificate-file parsing here; the facade below must be
    /// backed by the local KEP wrapper in the NorvaFen build.
    /// </summary>
    public sealed class IitEusignPrroKepSigner : IPrroKepSigner, IPrroSignedContainerReader
    {
        private readonly IIitEusignFacade _facade;

        public IitEusignPrroKepSigner(IIitEusignFacade facade)
        {
            _facade = facade ?? throw new ArgumentNullException(nameof(facade));
        }

        /// <summary>
        /// Configuration mirrors facade readiness. Null key id or serial from the facade are
        /// exposed as empty strings.
        /// </summary>
        public bool IsConfigured => _facade.IsReady;
        public string PublicKeyId => _facade.PublicKeyId ?? string.Empty;
        public string CertificateSerial => _facade.CertificateSerial ?? string.Empty;

        public Task<PrroKepSignatureResult> SignFiscalDocumentAsync(byte[] xmlBytes, bool requireTimeStamp, CancellationToken cancellationToken)
            => SignAsync(xmlBytes, requireTimeStamp, cancellationToken);

        public Task<PrroKepSignatureResult> SignFiscalNumberAsync(string fiscalNumber, CancellationToken cancellationToken)
        {
            // This method is not async, so a blank fiscal number throws at the call instead of
            // returning a faulted task.
            if (string.IsNullOrWhiteSpace(fiscalNumber))
                throw new ArgumentException("Fiscal number is empty.", nameof(fiscalNumber));
            // The trimmed fiscal number is encoded as ASCII and always signed with a timestamp
            // request. Non-ASCII characters become '?' under Encoding.ASCII.
            return SignAsync(Encoding.ASCII.GetBytes(fiscalNumber.Trim()), requireTimeStamp: true, cancellationToken);
        }

        public Task<byte[]> ExtractPayloadAsync(byte[] signedContainer, CancellationToken cancellationToken)
        {
            EnsureReady();
            if (signedContainer == null || signedContainer.Length == 0)
                throw new ArgumentException("Signed container is empty.", nameof(signedContainer));
            // The facade both verifies the container and returns its inner payload, which the
            // provider hashes during reconcile.
            return _facade.VerifyInternalAndExtractAsync(signedContainer, cancellationToken);
        }

        /// <summary>
        /// Because this method is async, readiness and empty-input failures surface through the
        /// returned task, not at the call.
        /// </summary>
        private async Task<PrroKepSignatureResult> SignAsync(byte[] data, bool requireTimeStamp, CancellationToken cancellationToken)
        {
            EnsureReady();
            if (data == null || data.Length == 0)
                throw new ArgumentException("Data to sign is empty.", nameof(data));

            var result = await _facade.SignInternalAsync(data, requireTimeStamp, cancellationToken).ConfigureAwait(false);
            // A null result and an empty container are both rejected, so callers never receive an
            // empty SignedData from this path.
            if (result?.Container == null || result.Container.Length == 0)
                throw new InvalidOperationException("IIT EUSign facade returned an empty internal signature container.");

            return new PrroKepSignatureResult
            {
                SignedData = result.Container,
                PublicKeyId = PublicKeyId,
                CertificateSerial = CertificateSerial,
                TimeStampApplied = result.TimeStampApplied
            };
        }

        private void EnsureReady()
        {
            if (!_facade.IsReady)
                throw new InvalidOperationException("IIT EUSign facade is not initialized with a TEST KEP.");
        }
    }

    /// <summary>
    /// Carries the raw internal signature container and whether a timestamp was applied, as
    /// returned by the sign delegate.
    /// </summary>
    public sealed class IitEusignSignResult
    {
        public byte[] Container { get; set; }
        public bool TimeStampApplied { get; set; }
    }

    /// <summary>
    /// Delegate-backed facade used from existing NorvaFen KEP services; keeps this layer
    /// independent from the wrapper's details.
    /// </summary>
    public sealed class DelegatingIitEusignFacade : IIitEusignFacade
    {
        /// <summary>
        /// Signing and verify/extract delegates supplied by the host. Both are required at
        /// construction.
        /// </summary>
        private readonly Func<byte[], bool, CancellationToken, Task<IitEusignSignResult>> _sign;
        private readonly Func<byte[], CancellationToken, Task<byte[]>> _verify;

        public DelegatingIitEusignFacade(
            string publicKeyId,
            string certificateSerial,
            Func<byte[], bool, CancellationToken, Task<IitEusignSignResult>> sign,
            Func<byte[], CancellationToken, Task<byte[]>> verify)
        {
            PublicKeyId = publicKeyId ?? string.Empty;
            CertificateSerial = certificateSerial ?? string.Empty;
            _sign = sign ?? throw new ArgumentNullException(nameof(sign));
            _verify = verify ?? throw new ArgumentNullException(nameof(verify));
        }

        /// <summary>
        /// Always ready, so EnsureReady in the signer never throws when this facade is used.
        /// </summary>
        public bool IsReady => true;
        public string PublicKeyId { get; }
        public string CertificateSerial { get; }

        public Task<IitEusignSignResult> SignInternalAsync(byte[] data, bool requireTimeStamp, CancellationToken cancellationToken)
            => _sign(data, requireTimeStamp, cancellationToken);

        public Task<byte[]> VerifyInternalAndExtractAsync(byte[] signedContainer, CancellationToken cancellationToken)
            => _verify(signedContainer, cancellationToken);
    }
}
