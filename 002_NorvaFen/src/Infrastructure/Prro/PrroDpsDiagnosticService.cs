/*
 * Runs diagnostic queries (status, info, last check) against the DPS TEST endpoint and forwards an
 * already signed ping. Each query first re-checks the transport settings, the signer and the
 * fiscal number, and makes sure a state record exists for the profile. It then signs the trimmed
 * fiscal number, rejects an empty signature and sends the signed bytes through the transport. The
 * state repository records which public key signed, and for status calls it also records a
 * snapshot of a successful response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// TEST-only DPS diagnostic service: signs the fiscal number with the КЕП adapter and queries the DPS TEST endpoint.
    /// </summary>
    public sealed class PrroDpsDiagnosticService
    {
        private readonly IPrroDpsTransport _transport;
        private readonly IPrroKepSigner _signer;
        private readonly PrroDpsStateRepository _state;

        public PrroDpsDiagnosticService(IPrroDpsTransport transport, IPrroKepSigner signer)
            : this(transport, signer, new PrroDpsStateRepository())
        {
        }

        /// <summary>
        /// Settings are checked at construction, so a service is never built over a non-TEST
        /// transport; the public constructor supplies a fresh state repository, while this one lets
        /// a caller inject one.
        /// </summary>
        internal PrroDpsDiagnosticService(IPrroDpsTransport transport, IPrroKepSigner signer, PrroDpsStateRepository state)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _signer = signer ?? throw new ArgumentNullException(nameof(signer));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            PrroDpsEndpointPolicy.ValidateTestOnly(_transport.Settings);
        }

        public async Task<PrroDpsStatusResponse> GetStatusAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken)
        {
            EnsureSignerAndNumber(fiscalNumber);
            _state.GetOrCreateTestState(fiscalProfileId);
            var signature = await _signer.SignFiscalNumberAsync(fiscalNumber.Trim(), cancellationToken).ConfigureAwait(false);
            ValidateSignature(signature);
            var response = await _transport.StatusRroAsync(signature.SignedData, cancellationToken).ConfigureAwait(false);
            // Only a successful status response updates the snapshot, and the signer is recorded
            // after the call, so nothing is recorded here if the transport throws; GetInfoAsync
            // and GetLastCheckAsync record the signer before their call instead.
            if (response.IsSuccess) _state.UpdateStatusSnapshot(fiscalProfileId, response);
            _state.SetSigner(fiscalProfileId, signature.PublicKeyId);
            return response;
        }

        public async Task<PrroDpsRroInfoResponse> GetInfoAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken)
        {
            EnsureSignerAndNumber(fiscalNumber);
            _state.GetOrCreateTestState(fiscalProfileId);
            var signature = await _signer.SignFiscalNumberAsync(fiscalNumber.Trim(), cancellationToken).ConfigureAwait(false);
            ValidateSignature(signature);
            _state.SetSigner(fiscalProfileId, signature.PublicKeyId);
            return await _transport.InfoRroAsync(signature.SignedData, cancellationToken).ConfigureAwait(false);
        }

        public async Task<PrroDpsCheckResponse> GetLastCheckAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken)
        {
            EnsureSignerAndNumber(fiscalNumber);
            _state.GetOrCreateTestState(fiscalProfileId);
            var signature = await _signer.SignFiscalNumberAsync(fiscalNumber.Trim(), cancellationToken).ConfigureAwait(false);
            ValidateSignature(signature);
            _state.SetSigner(fiscalProfileId, signature.PublicKeyId);
            return await _transport.LastCheckAsync(signature.SignedData, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends only an already prepared signed ping check.
        /// </summary>
        public Task<PrroDpsCheckResponse> PingPreparedAsync(PrroDpsCheckEnvelope preparedSignedPing, CancellationToken cancellationToken)
        {
            if (preparedSignedPing == null) throw new ArgumentNullException(nameof(preparedSignedPing));
            // int.MaxValue is 0x7FFFFFFF; this path skips EnsureSignerAndNumber, so only the
            // envelope and its local number are checked here before it goes to the transport.
            if (preparedSignedPing.LocalNumber != int.MaxValue)
                throw new InvalidOperationException("Prepared DPS ping must use local number 0x7FFFFFFF.");
            return _transport.PingAsync(preparedSignedPing, cancellationToken);
        }

        private void EnsureSignerAndNumber(string fiscalNumber)
        {
            // Repeated on every call because PrroDpsSettings has settable properties, so a change
            // made after construction is still caught.
            PrroDpsEndpointPolicy.ValidateTestOnly(_transport.Settings);
            if (!_signer.IsConfigured) throw new InvalidOperationException("КЕП adapter не налаштований.");
            if (string.IsNullOrWhiteSpace(fiscalNumber)) throw new InvalidOperationException("Фіскальний номер ПРРО не заданий.");
        }

        private static void ValidateSignature(PrroKepSignatureResult signature)
        {
            if (signature == null || signature.SignedData == null || signature.SignedData.Length == 0)
                throw new InvalidOperationException("КЕП adapter повернув порожній підпис.");
        }
    }
}
