/*
 * Opens a TEST shift and sends a TEST ping. Each operation builds an XML service document through
 * the document factory, signs it with the KEP signer and sends it through the transport. Opening a
 * shift first asks statusRro whether a shift is already open. It records each send attempt as an
 * exchange in the state repository. The repository keeps per-profile runtime state, such as the
 * chain hash, status snapshot and shift-open marks, and that state is handed to the factory when
 * the next document is built. While PrroDpsTestSendContract.TransportCompiledEnabled is false,
 * both public methods throw before any of this work starts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// TEST-only shift operations: open shift (SERVICECHK T=108 via sendChkV2) and ping (SERVICECHK T=111).
    /// </summary>
    public sealed class PrroDpsShiftService
    {
        private readonly IPrroDpsTransport _transport;
        private readonly IPrroKepSigner _signer;
        private readonly IPrroServiceDocumentFactory _documents;
        /// <summary>
        /// Per-profile state store. The public constructor makes a new one, and the internal
        /// constructor lets a caller pass in a shared one.
        /// </summary>
        private readonly PrroDpsStateRepository _state;

        public PrroDpsShiftService(IPrroDpsTransport transport, IPrroKepSigner signer, IPrroServiceDocumentFactory documents)
            : this(transport, signer, documents, new PrroDpsStateRepository())
        {
        }

        /// <summary>
        /// Rejects null dependencies and runs the TEST-only endpoint check on the transport
        /// settings at construction. EnsureConfigured runs the same check again before each
        /// operation.
        /// </summary>
        internal PrroDpsShiftService(IPrroDpsTransport transport, IPrroKepSigner signer, IPrroServiceDocumentFactory documents, PrroDpsStateRepository state)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _signer = signer ?? throw new ArgumentNullException(nameof(signer));
            _documents = documents ?? throw new ArgumentNullException(nameof(documents));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            PrroDpsEndpointPolicy.ValidateTestOnly(_transport.Settings);
        }

        /// <summary>
        /// Failures before BeginExchange propagate as exceptions, and this includes a thrown first
        /// statusRro call. After the exchange row exists, any non-cancellation failure becomes a
        /// result instead.
        /// </summary>
        public async Task<PrroShiftActionResult> OpenShiftAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken)
        {
            // Sending stays hard-disabled in source until the TEST enablement is reviewed.
            if (!PrroDpsTestSendContract.TransportCompiledEnabled) throw new InvalidOperationException(PrroDpsTestSendContract.DisabledReason);
            // EnsureConfigured has already rejected a null or blank number, so the Trim below
            // cannot fail.
            EnsureConfigured(fiscalNumber);
            var number = fiscalNumber.Trim();
            // The runtime entry is passed to the factory. Its LastCheckHash is reused when the
            // server already shows an open shift.
            var runtime = _state.GetOrCreateTestState(fiscalProfileId);

            // statusRro takes the signed fiscal number, not a document. A status reply with
            // IsSuccess false does not stop the open; it only skips the already-open check.
            var statusSignature = await _signer.SignFiscalNumberAsync(number, cancellationToken).ConfigureAwait(false);
            ValidateSignature(statusSignature);
            var status = await _transport.StatusRroAsync(statusSignature.SignedData, cancellationToken).ConfigureAwait(false);
            if (status.IsSuccess)
            {
                _state.UpdateStatusSnapshot(fiscalProfileId, status);
                if (status.OpenShift)
                {
                    // A server-side open shift counts as ours unless both the server's last signer
                    // and our key id are non-blank and differ, ignoring case. For example,
                    // LastSigner "ab12" with PublicKeyId "AB12" counts as the same signer, so the
                    // shift is recorded as already open.
                    bool otherSigner = !string.IsNullOrWhiteSpace(status.LastSigner)
                        && !string.IsNullOrWhiteSpace(_signer.PublicKeyId)
                        && !string.Equals(status.LastSigner, _signer.PublicKeyId, StringComparison.OrdinalIgnoreCase);
                    if (otherSigner)
                        return new PrroShiftActionResult { Success = false, DpsStatusCode = status.StatusCode, Message = "На тестовому ПРРО вже відкрита зміна іншим підписантом." };
                    // Nothing is sent in this case, so the chain hash stays the locally held
                    // LastCheckHash and no DPS id is stored.
                    _state.MarkShiftOpened(fiscalProfileId, _signer.PublicKeyId, null, runtime.LastCheckHash);
                    return new PrroShiftActionResult { Success = true, AlreadyOpen = true, DpsStatusCode = status.StatusCode, Message = "Тестова зміна вже відкрита на сервері ДПС." };
                }
            }

            // Reached only when statusRro failed or showed no open shift.
            var prepared = await _documents.BuildOpenShiftAsync(number, runtime, _signer.PublicKeyId, cancellationToken).ConfigureAwait(false);
            // The document is checked for local number 0, check type 3 and service type 108 before
            // anything is signed.
            ValidateOpenShiftDocument(prepared);
            var signed = await _signer.SignFiscalDocumentAsync(prepared.XmlBytes, true, cancellationToken).ConfigureAwait(false);
            ValidateSignature(signed);

            // The exchange row is written before the network call. It carries SHA-256 hex of both
            // the unsigned XML and the signed container, so a send that is cut off still leaves a
            // record to reconcile.
            long exchangeId = _state.BeginExchange(null, fiscalProfileId, 1, "OpenShift", prepared.LocalNumber,
                PrroHashing.Sha256Hex(prepared.XmlBytes), PrroHashing.Sha256Hex(signed.SignedData));
            try
            {
                // The exchange moves to the sending state right before the call.
                // MarkExchangeResponse then stores the response whether it is a success or not.
                _state.MarkExchangeSending(exchangeId);
                var envelope = new PrroDpsCheckEnvelope
                {
                    FiscalNumber = number,
                    DateTimeValue = prepared.DateTimeValue,
                    SignedCheck = signed.SignedData,
                    LocalNumber = prepared.LocalNumber,
                    CheckType = prepared.CheckType,
                    OfflineId = prepared.OfflineId,
                    CancelId = prepared.CancelId
                };
                var response = await _transport.SendCheckV2Async(envelope, cancellationToken).ConfigureAwait(false);
                _state.MarkExchangeResponse(exchangeId, response);
                if (response.IsSuccess)
                {
                    // On success, the next document's chain hash comes from the prepared document
                    // and the DPS id comes from the response.
                    _state.MarkShiftOpened(fiscalProfileId, signed.PublicKeyId, response.Id, prepared.ChainHashForNextDocument);
                    return new PrroShiftActionResult { Success = true, DpsId = response.Id, DpsStatusCode = response.StatusCode, Message = "Тестову зміну відкрито через DPS sendChkV2." };
                }
                // A DPS rejection is an ordinary failed result: the shift is not marked, and the
                // classifier builds the message.
                return new PrroShiftActionResult { Success = false, DpsId = response.Id, DpsStatusCode = response.StatusCode, Message = PrroDpsResponseClassifier.BuildError(response) };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Any non-cancellation failure after the exchange began marks it unknown, because
                // the server may or may not have accepted the document. Cancellation skips this
                // step and propagates.
                _state.MarkExchangeUnknown(exchangeId, SafeError(ex));
                try
                {
                    // The send outcome is unknown: ask statusRro whether the shift is open under our signer.
                    var recheckSignature = await _signer.SignFiscalNumberAsync(number, cancellationToken).ConfigureAwait(false);
                    ValidateSignature(recheckSignature);
                    var recheck = await _transport.StatusRroAsync(recheckSignature.SignedData, cancellationToken).ConfigureAwait(false);
                    if (recheck.IsSuccess && recheck.OpenShift)
                    {
                        // Uses the same match rule as the pre-send check: a blank value on either
                        // side, or equal ids ignoring case, counts as our shift.
                        bool ownSigner = string.IsNullOrWhiteSpace(recheck.LastSigner)
                            || string.IsNullOrWhiteSpace(_signer.PublicKeyId)
                            || string.Equals(recheck.LastSigner, _signer.PublicKeyId, StringComparison.OrdinalIgnoreCase);
                        if (ownSigner)
                        {
                            _state.UpdateStatusSnapshot(fiscalProfileId, recheck);
                            // The reconciled shift is taken to be the one just sent, so it gets
                            // the prepared document's chain hash and no DPS id.
                            _state.MarkShiftOpened(fiscalProfileId, _signer.PublicKeyId, null, prepared.ChainHashForNextDocument);
                            return new PrroShiftActionResult { Success = true, ReconciledAfterUncertainTransport = true, DpsStatusCode = recheck.StatusCode, Message = "Після невизначеного transport result сервер ДПС підтвердив відкриту тестову зміну." };
                        }
                    }
                }
                catch
                {
                    // Best-effort recheck only; the uncertain result below is returned instead.
                }
                // Reached when the recheck throws, fails, finds no open shift or finds a different
                // signer. In every one of these cases the shift stays unmarked.
                return new PrroShiftActionResult { Success = false, Message = "Результат відкриття тестової зміни невизначений. Повторна відправка заблокована до statusRro звірки: " + SafeError(ex) };
            }
        }

        /// <summary>
        /// Sends a ping without recording an exchange or marking any shift state. Its only use of
        /// the repository is GetOrCreateTestState.
        /// </summary>
        public async Task<PrroPingResult> PingAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken)
        {
            // Sending stays hard-disabled in source until the TEST enablement is reviewed.
            if (!PrroDpsTestSendContract.TransportCompiledEnabled) throw new InvalidOperationException(PrroDpsTestSendContract.DisabledReason);
            EnsureConfigured(fiscalNumber);
            var number = fiscalNumber.Trim();
            var runtime = _state.GetOrCreateTestState(fiscalProfileId);
            var prepared = await _documents.BuildPingAsync(number, runtime, cancellationToken).ConfigureAwait(false);
            if (prepared == null || prepared.XmlBytes == null || prepared.XmlBytes.Length == 0)
                throw new InvalidOperationException("Ping XML factory returned an empty document.");
            // A ping must carry local number int.MaxValue, check type 3 and service type 111. A
            // null ServiceDocumentType reads as 0 and fails this check.
            if (prepared.LocalNumber != int.MaxValue || prepared.CheckType != 3 || prepared.ServiceDocumentType.GetValueOrDefault() != 111)
                throw new InvalidOperationException("Ping document must be SERVICECHK T=111 with local_number=0x7FFFFFFF.");
            var signed = await _signer.SignFiscalDocumentAsync(prepared.XmlBytes, prepared.RequireTimeStamp, cancellationToken).ConfigureAwait(false);
            ValidateSignature(signed);
            // Unlike the open-shift envelope, this one carries no OfflineId or CancelId. Transport
            // exceptions are not caught and reach the caller.
            var response = await _transport.PingAsync(new PrroDpsCheckEnvelope
            {
                FiscalNumber = number,
                DateTimeValue = prepared.DateTimeValue,
                SignedCheck = signed.SignedData,
                LocalNumber = prepared.LocalNumber,
                CheckType = prepared.CheckType
            }, cancellationToken).ConfigureAwait(false);
            return new PrroPingResult
            {
                Success = response.IsSuccess,
                DpsStatusCode = response.StatusCode,
                DpsId = response.Id,
                Message = response.IsSuccess ? "DPS TEST ping OK." : PrroDpsResponseClassifier.BuildError(response)
            };
        }

        /// <summary>
        /// Checks run in a fixed order: endpoint policy, signer, factory, then fiscal number. The
        /// first failing check decides the exception message.
        /// </summary>
        private void EnsureConfigured(string fiscalNumber)
        {
            PrroDpsEndpointPolicy.ValidateTestOnly(_transport.Settings);
            if (!_signer.IsConfigured) throw new InvalidOperationException("КЕП adapter не налаштований.");
            if (!_documents.IsConfigured) throw new InvalidOperationException("DPS service XML factory не налаштований.");
            if (string.IsNullOrWhiteSpace(fiscalNumber)) throw new InvalidOperationException("Фіскальний номер ПРРО не заданий.");
        }

        private static void ValidateOpenShiftDocument(PrroPreparedFiscalDocument prepared)
        {
            if (prepared == null || prepared.XmlBytes == null || prepared.XmlBytes.Length == 0)
                throw new InvalidOperationException("Open-shift XML factory returned an empty document.");
            if (prepared.LocalNumber != 0)
                throw new InvalidOperationException("Open shift must use local_number=0.");
            if (prepared.CheckType != 3 || prepared.ServiceDocumentType.GetValueOrDefault() != 108)
                throw new InvalidOperationException("Open shift must be SERVICECHK with sendChkV2 service T=108.");
        }

        /// <summary>
        /// A null result, null data and zero-length data are all rejected the same way.
        /// </summary>
        private static void ValidateSignature(PrroKepSignatureResult value)
        {
            if (value == null || value.SignedData == null || value.SignedData.Length == 0)
                throw new InvalidOperationException("KEP adapter returned an empty signature container.");
        }

        /// <summary>
        /// Uses the exception message, falling back to the type name, and cuts it to 1000
        /// characters. For example, a 1500-character message keeps only its first 1000 characters.
        /// </summary>
        private static string SafeError(Exception ex)
        {
            var value = ex?.Message ?? ex?.GetType().Name ?? "unknown error";
            return value.Length > 1000 ? value.Substring(0, 1000) : value;
        }
    }
}
