/*
 * Sends one fiscal check to the DPS test endpoint and later tries to settle an uncertain send
 * through lastChk. SendAsync checks configuration and the profile's runtime state, has the
 * document factory build the exact XML, signs those bytes, and records an exchange fingerprint in
 * the state repository. That fingerprint holds SHA-256 hashes of the XML and of the signed
 * container. It then sends the envelope and marks the exchange with the response, or marks it
 * unknown if any exception escapes. ReconcileAsync signs the fiscal number, fetches DPS's last
 * check, extracts its signed payload and compares that payload's hash with the latest local
 * exchange for the job. The repository is the shared state: attempt numbers, signer identity and
 * accepted-document chain data all pass through it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// First native implementation of the NorvaFen PRRO provider.
    ///
    /// The provider itself owns job state, dedup, response classification, lastChk reconcile and
    /// DPS command routing. The only pluggable parts are a transport to the DPS method set,
    /// a KEP signer and an exact fiscal-XML factory.
    /// </summary>
    public sealed class DpsTestNorvaFenPrroProvider : INorvaFenPrroProvider
    {
        private readonly IPrroDpsTransport _transport;
        private readonly IPrroKepSigner _signer;
        private readonly IPrroFiscalDocumentFactory _documents;
        private readonly IPrroSignedContainerReader _signedContainerReader;
        /// <summary>
        /// Holds per-profile runtime state and exchange records. The two public constructors each
        /// give the provider a repository instance of its own.
        /// </summary>
        private readonly PrroDpsStateRepository _state;

        /// <summary>
        /// Uses the placeholder container reader. With this constructor, ReconcileAsync returns
        /// StillUnknown instead of FoundSuccess even when lastChk succeeds and a local exchange
        /// exists.
        /// </summary>
        public DpsTestNorvaFenPrroProvider(
            IPrroDpsTransport transport,
            IPrroKepSigner signer,
            IPrroFiscalDocumentFactory documents)
            : this(transport, signer, documents, new UnconfiguredPrroSignedContainerReader(), new PrroDpsStateRepository())
        {
        }

        public DpsTestNorvaFenPrroProvider(
            IPrroDpsTransport transport,
            IPrroKepSigner signer,
            IPrroFiscalDocumentFactory documents,
            IPrroSignedContainerReader signedContainerReader)
            : this(transport, signer, documents, signedContainerReader, new PrroDpsStateRepository())
        {
        }

        /// <summary>
        /// A null container reader is replaced by the unconfigured placeholder instead of throwing,
        /// unlike the other dependencies. Any exception from the endpoint policy below aborts
        /// construction, so an instance only exists with settings that passed the test-only check.
        /// </summary>
        internal DpsTestNorvaFenPrroProvider(
            IPrroDpsTransport transport,
            IPrroKepSigner signer,
            IPrroFiscalDocumentFactory documents,
            IPrroSignedContainerReader signedContainerReader,
            PrroDpsStateRepository state)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _signer = signer ?? throw new ArgumentNullException(nameof(signer));
            _documents = documents ?? throw new ArgumentNullException(nameof(documents));
            _signedContainerReader = signedContainerReader ?? new UnconfiguredPrroSignedContainerReader();
            _state = state ?? throw new ArgumentNullException(nameof(state));
            PrroDpsEndpointPolicy.ValidateTestOnly(_transport.Settings);
        }

        public string ProviderType => "NorvaFenPRRO";

        /// <summary>
        /// Reports false instead of throwing. It swallows any exception from the endpoint policy.
        /// Only the signer and the document factory are checked here; the container reader matters
        /// only to ReconcileAsync.
        /// </summary>
        public bool IsConfigured(PrroProviderRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.FiscalNumber))
                return false;

            try
            {
                PrroDpsEndpointPolicy.ValidateTestOnly(_transport.Settings);
            }
            catch
            {
                return false;
            }

            return _signer.IsConfigured && _documents.IsConfigured;
        }

        public async Task<PrroProviderSendResult> SendAsync(PrroProviderRequest request, CancellationToken cancellationToken)
        {
            // Returns a NotConfigured result before anything touches the state repository, so a
            // misconfigured send leaves no exchange record.
            if (!IsConfigured(request))
                return PrroProviderSendResult.NotConfigured("DPS TEST provider потребує валідований KЕП adapter та точний DPS XML factory.");

            var runtime = _state.GetOrCreateTestState(request.FiscalProfileId);
            // Throws, without a result object, if the shift is not open or the selected signer
            // differs from the shift's signer.
            ValidateRuntimeBeforeFiscalJob(runtime);

            var prepared = await _documents.BuildAsync(request, runtime, cancellationToken).ConfigureAwait(false);
            ValidatePrepared(request, prepared);

            var signature = await _signer.SignFiscalDocumentAsync(prepared.XmlBytes, prepared.RequireTimeStamp, cancellationToken).ConfigureAwait(false);
            ValidateSignature(signature);

            // Records the signing key for the profile before any network call, so it is stored
            // even if the send later fails.
            _state.SetSigner(request.FiscalProfileId, signature.PublicKeyId);

            // requestSha256 hashes the unsigned XML. ReconcileAsync later compares it with the
            // payload DPS returns. signedSha256 hashes the signed container.
            var requestSha256 = PrroHashing.Sha256Hex(prepared.XmlBytes);
            var signedSha256 = PrroHashing.Sha256Hex(signature.SignedData);
            // The exchange is opened before sending. Its attempt number comes from the job's
            // latest exchange: none gives 1, and a latest attempt of 2 gives 3.
            var exchangeId = _state.BeginExchange(
                jobId: request.JobId,
                fiscalProfileId: request.FiscalProfileId,
                attemptNumber: GetAttemptNumber(request.JobId),
                operationName: request.OperationType,
                localNumber: prepared.LocalNumber,
                requestSha256: requestSha256,
                signedSha256: signedSha256);

            // DPS receives the signed container, not the raw XML. Local number, type and
            // offline/cancel ids travel alongside it.
            var envelope = new PrroDpsCheckEnvelope
            {
                FiscalNumber = request.FiscalNumber,
                DateTimeValue = prepared.DateTimeValue,
                SignedCheck = signature.SignedData,
                LocalNumber = prepared.LocalNumber,
                CheckType = prepared.CheckType,
                OfflineId = prepared.OfflineId,
                CancelId = prepared.CancelId
            };

            try
            {
                // Order matters: the exchange is marked sending before the call and the response
                // is stored before classification. An exception thrown by the classifier therefore
                // still reaches the catch with the raw response already recorded.
                _state.MarkExchangeSending(exchangeId);
                var response = await _transport.SendCheckV2Async(envelope, cancellationToken).ConfigureAwait(false);
                _state.MarkExchangeResponse(exchangeId, response);

                var classified = PrroDpsResponseClassifier.ToProviderResult(response);
                // Only a Success result advances the profile's document state with the DPS id, the
                // chain hash for the next document and the signer. Every other kind is returned
                // without touching it.
                if (classified.ResultKind == "Success")
                {
                    _state.MarkDocumentAccepted(
                        request.FiscalProfileId,
                        prepared.LocalNumber,
                        response.Id,
                        prepared.ChainHashForNextDocument,
                        signature.PublicKeyId);
                }

                return classified;
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, leaves the exchange marked unknown with a
                // truncated message and is then rethrown to the caller.
                _state.MarkExchangeUnknown(exchangeId, SafeError(ex));
                throw;
            }
        }

        public async Task<PrroProviderReconcileResult> ReconcileAsync(PrroProviderRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Only the signer is required here; the document factory is not used by reconcile.
            if (!_signer.IsConfigured)
                return PrroProviderReconcileResult.NotConfigured("КЕП adapter не налаштований; lastChk reconcile неможливий.");

            PrroDpsEndpointPolicy.ValidateTestOnly(_transport.Settings);

            // The signed fiscal number is the lastChk request body.
            var signature = await _signer.SignFiscalNumberAsync(request.FiscalNumber, cancellationToken).ConfigureAwait(false);
            ValidateSignature(signature);

            // The latest local exchange is read before the network call and is the only attempt
            // compared. Earlier attempts for the job are never checked.
            var latest = _state.GetLatestExchangeForJob(request.JobId);
            var last = await _transport.LastCheckAsync(signature.SignedData, cancellationToken).ConfigureAwait(false);
            // A lastChk status other than 1 yields StillUnknown before the local exchange is even
            // examined.
            if (last.StatusCode != 1)
            {
                return new PrroProviderReconcileResult
                {
                    ResultKind = "StillUnknown",
                    Error = "lastChk did not return OK: " + PrroDpsResponseClassifier.BuildError(last)
                };
            }

            // DPS reported a last check, but there is no local fingerprint to compare it against.
            if (latest == null)
            {
                return new PrroProviderReconcileResult
                {
                    ResultKind = "StillUnknown",
                    ExternalRequestId = last.Id,
                    Error = "DPS lastChk returned a document, but no local exchange fingerprint exists. Manual review required."
                };
            }

            // Without a configured reader or a non-empty DataSign the payload cannot be extracted,
            // so the outcome stays unknown.
            if (!_signedContainerReader.IsConfigured || last.DataSign == null || last.DataSign.Length == 0)
            {
                return new PrroProviderReconcileResult
                {
                    ResultKind = "StillUnknown",
                    ExternalRequestId = last.Id,
                    Error = "DPS lastChk returned a document, but exact signed-container payload extraction is unavailable. Manual review required."
                };
            }

            try
            {
                var lastPayload = await _signedContainerReader.ExtractPayloadAsync(last.DataSign, cancellationToken).ConfigureAwait(false);
                var lastPayloadSha256 = PrroHashing.Sha256Hex(lastPayload);
                // An empty stored hash never matches. Hex digests are compared case-insensitively,
                // so "AB12" equals "ab12".
                if (!string.IsNullOrWhiteSpace(latest.RequestSha256) &&
                    string.Equals(lastPayloadSha256, latest.RequestSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return new PrroProviderReconcileResult
                    {
                        ResultKind = "FoundSuccess",
                        ExternalRequestId = last.Id
                    };
                }

                // A mismatch means DPS's last check is some other document. The result stays
                // StillUnknown, not failure.
                return new PrroProviderReconcileResult
                {
                    ResultKind = "StillUnknown",
                    ExternalRequestId = last.Id,
                    Error = "DPS lastChk payload does not match the exact XML SHA-256 of this local attempt. Blind retry remains blocked."
                };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return new PrroProviderReconcileResult
                {
                    ResultKind = "StillUnknown",
                    ExternalRequestId = last.Id,
                    Error = "Could not verify DPS signed container: " + SafeError(ex)
                };
            }
        }

        /// <summary>
        /// Derives the next attempt number from the repository: no prior exchange gives 1,
        /// otherwise latest plus one.
        /// </summary>
        private int GetAttemptNumber(long jobId)
        {
            var latest = _state.GetLatestExchangeForJob(jobId);
            return latest == null ? 1 : latest.AttemptNumber + 1;
        }

        /// <summary>
        /// Enforces two rules before a sale or return: the shift must be confirmed open, and one
        /// signer per open shift. The key comparison is case-insensitive. It only applies when both
        /// the stored key and the current signer's key are non-blank, so a blank id on either side
        /// skips it.
        /// </summary>
        private void ValidateRuntimeBeforeFiscalJob(PrroDpsProfileRuntimeState runtime)
        {
            if (runtime == null) throw new InvalidOperationException("PRRO runtime state is missing.");
            if (!runtime.ShiftOpen)
                throw new InvalidOperationException("Native NorvaFen PRRO sale/return is blocked: the DPS TEST shift is not confirmed open.");
            if (!string.IsNullOrWhiteSpace(runtime.SignerPublicKeyId) &&
                !string.IsNullOrWhiteSpace(_signer.PublicKeyId) &&
                !string.Equals(runtime.SignerPublicKeyId, _signer.PublicKeyId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("DPS requires one signer within an open shift. Selected KEP differs from the signer that opened this test shift.");
            }
        }

        /// <summary>
        /// Accepts only check types 1, 2 or 3. A local number of 0 is allowed; only negatives are
        /// rejected.
        /// </summary>
        private static void ValidatePrepared(PrroProviderRequest request, PrroPreparedFiscalDocument prepared)
        {
            if (prepared == null) throw new InvalidOperationException("Fiscal document factory returned null.");
            if (prepared.XmlBytes == null || prepared.XmlBytes.Length == 0) throw new InvalidOperationException("Fiscal XML is empty.");
            if (prepared.CheckType != 1 && prepared.CheckType != 2 && prepared.CheckType != 3) throw new InvalidOperationException("Unsupported DPS check type.");
            if (prepared.LocalNumber < 0) throw new InvalidOperationException("Negative local check number is forbidden.");
            if (string.IsNullOrWhiteSpace(request.FiscalNumber)) throw new InvalidOperationException("Fiscal number is empty.");
        }

        private static void ValidateSignature(PrroKepSignatureResult signature)
        {
            // A null result, a null container or a zero-length container all count as empty.
            if (signature == null || signature.SignedData == null || signature.SignedData.Length == 0)
                throw new InvalidOperationException("KEP signer returned empty signed data.");
        }

        private static string SafeError(Exception ex)
        {
            // A null exception gives "unknown transport error". Messages longer than 1000
            // characters are cut: a 1500-character message keeps its first 1000.
            var raw = ex?.Message ?? ex?.GetType().Name ?? "unknown transport error";
            return raw.Length <= 1000 ? raw : raw.Substring(0, 1000);
        }
    }
}
