/*
 * Reads DPS TEST state for one fiscal profile through two read-only gRPC calls, lastChk then
 * statusRro, and gathers the answers into a PrroTestReconciliationProbeResult. ProbeAsync
 * validates the request and gets signed request material from the injected crypto provider. It
 * encodes that material's rro_fn_sign once and sends the same bytes to both calls over a fresh TLS
 * channel with retries off. A successful lastChk that carries a data_sign goes back to the
 * provider for signature and chain inspection. A failed call is recorded in its own evidence
 * object instead of stopping the probe, except cancellation, which propagates.
 * DpsTestGrpcReconciliationProbeFactory builds the probe with the registry's provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using NorvaFen.Models;
using NorvaFen.Services;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Read-only DPS TEST reconciliation probe.
    ///
    /// This layer asks DPS for read-only lastChk/statusRro state and verifies the
    /// returned data_sign through the configured KEP query crypto provider.
    /// It is not SendCHK.
    /// </summary>
    public sealed class DpsTestGrpcReconciliationProbe : IPrroTestReconciliationProbe
    {
        public const string AdapterVersion = "DPS-GRPC-TEST-v0.29";
        private const int DefaultTimeoutSeconds = 12;
        private const string ServiceName = "com.programika.rro.ws.chk.ChkIncomeService";
        /// <summary>
        /// The provider both supplies the signed request material and verifies the returned
        /// data_sign; the probe refuses to run while it reports itself unconfigured.
        /// </summary>
        private readonly IPrroTestQueryCryptoProvider _crypto;
        /// <summary>
        /// The deadline is applied separately to each of the two calls, so a full probe can take up
        /// to twice this many seconds.
        /// </summary>
        private readonly int _timeoutSeconds;

        public DpsTestGrpcReconciliationProbe(IPrroTestQueryCryptoProvider crypto, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            _crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
            // Accepts 3 to 60 inclusive; anything outside that range throws before either field is
            // stored.
            if (timeoutSeconds < 3 || timeoutSeconds > 60)
                throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
            _timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// Configuration depends entirely on the crypto provider, because the endpoint is fixed.
        /// </summary>
        public bool IsConfigured => _crypto.IsConfigured;
        public bool IsTestOnlyBoundaryVerified => true;
        /// <summary>
        /// Combines the adapter version with the provider id, using UNKNOWN-KEP when the provider
        /// gives none.
        /// </summary>
        public string AdapterId => AdapterVersion + "/" + (_crypto.ProviderId ?? "UNKNOWN-KEP");
        public string EndpointDisplay => "cabinet.tax.gov.ua:9443";

        public string ConfigurationMessage
        {
            get
            {
                // Both branches append the provider's own message, or nothing when that message is
                // null.
                if (!IsConfigured)
                    return "TEST gRPC transport is present, but KEP query crypto is UNCONFIGURED. " + (_crypto.ConfigurationMessage ?? string.Empty);
                return "TEST gRPC lastChk/statusRro transport is wired; sendChk is not exposed. " + (_crypto.ConfigurationMessage ?? string.Empty);
            }
        }

        public async Task<PrroTestReconciliationProbeResult> ProbeAsync(PrroTestReconciliationProbeRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Rejects non-positive ids or local numbers, a local number of int.MaxValue, and an
            // expected previous-XML hash that is not SHA-256 shaped. All of this is checked before
            // any crypto or network work.
            if (request.FiscalProfileId <= 0 || request.HandoffId <= 0 || request.ExpectedLocalNumber <= 0 ||
                request.ExpectedLocalNumber == int.MaxValue || !PrroTransportHandoffPolicy.IsSha256(request.ExpectedPreviousXmlSha256))
            {
                throw new InvalidOperationException("Invalid reconciliation request for DPS TEST probe.");
            }
            // Throws with ConfigurationMessage so the caller sees the provider's own explanation.
            if (!_crypto.IsConfigured)
                throw new InvalidOperationException(ConfigurationMessage);

            // Both evidence objects exist from the start, so a failed call still has a non-null
            // LastChk or StatusRro in which to record its error.
            var result = new PrroTestReconciliationProbeResult
            {
                AdapterId = AdapterId,
                EndpointDisplay = EndpointDisplay,
                TestOnlyBoundaryVerified = true,
                LastChk = new PrroTestLastChkProbeEvidence(),
                StatusRro = new PrroTestStatusRroProbeEvidence()
            };

            // Declared outside the try so the finally can release whatever had been acquired by
            // the point the probe stopped.
            PrroTestCheckRequestMaterial material = null;
            byte[] requestBytes = null;
            Channel channel = null;
            RawCallResult lastRaw = null;
            RawCallResult statusRaw = null;
            try
            {
                // The material is fetched per fiscal profile and must carry a non-empty
                // rro_fn_sign, which forms the entire request body for both calls.
                material = await _crypto.CreateCheckRequestMaterialAsync(request.FiscalProfileId, cancellationToken).ConfigureAwait(false);
                if (material == null || material.RroFnSign == null || material.RroFnSign.Length == 0)
                    throw new InvalidOperationException("KEP provider returned empty CheckRequest.rro_fn_sign.");
                requestBytes = DpsGrpcProtoCodec.EncodeCheckRequest(material.RroFnSign);
                channel = CreateTestOnlyChannel();
                var invoker = channel.CreateCallInvoker();

                // lastChk has its own handler so that its failure does not stop the statusRro call
                // below.
                try
                {
                    lastRaw = await InvokeOnceAsync(invoker, LastChkRpc, requestBytes, cancellationToken).ConfigureAwait(false);
                    DpsGrpcProtoCodec.CheckResponseWire lastChk;
                    // The raw payload is zeroed and its reference cleared straight after decoding,
                    // even if decoding throws.
                    try { lastChk = DpsGrpcProtoCodec.DecodeCheckResponse(lastRaw.Payload); }
                    finally { PrroTestCheckRequestMaterial.Zero(lastRaw.Payload); lastRaw.Payload = null; }

                    result.LastChk.CallCompleted = true;
                    result.LastChk.StatusCode = lastChk.Status;
                    result.LastChk.DpsId = lastChk.Id;
                    result.LastChk.DataSignPresent = lastChk.DataSign != null && lastChk.DataSign.Length > 0;
                    result.LastChk.ErrorMessage = lastChk.ErrorMessage;
                    try
                    {
                        // Inspection is attempted only for status 1 with a non-empty data_sign;
                        // any other answer keeps just the status, id and error text.
                        if (lastChk.Status == 1 && result.LastChk.DataSignPresent)
                        {
                            try
                            {
                                var inspection = await _crypto.VerifyAndInspectLastChkAsync(
                                    request.FiscalProfileId,
                                    lastChk.DataSign,
                                    request.ExpectedPreviousXmlSha256,
                                    cancellationToken).ConfigureAwait(false);
                                if (inspection != null)
                                {
                                    result.LastChk.DataSignSignatureVerified = inspection.SignatureVerified;
                                    result.LastChk.ObservedLocalNumber = inspection.LocalNumber;
                                    result.LastChk.ObservedXmlSha256 = inspection.XmlSha256;
                                    result.LastChk.DocumentIdentityVerified = inspection.DocumentIdentityVerified;
                                    result.LastChk.ObservedFiscalNumber = inspection.ObservedFiscalNumber;
                                    result.LastChk.ObservedPreviousXmlSha256 = inspection.ObservedPreviousXmlSha256;
                                    result.LastChk.ObservedDocumentType = inspection.DocumentType;
                                    result.LastChk.ObservedFiscalDocumentNumber = inspection.FiscalDocumentNumber;
                                    result.LastChk.ChainProofVerified = inspection.ChainProofVerified;
                                    // True only when the signature and document identity both
                                    // verified and the observed local number equals the expected
                                    // one. With ExpectedLocalNumber 42, an observed 41 or a
                                    // missing number gives false.
                                    result.LastChk.RemoteDocumentFound = inspection.SignatureVerified &&
                                        inspection.DocumentIdentityVerified &&
                                        inspection.LocalNumber.HasValue &&
                                        inspection.LocalNumber.Value == request.ExpectedLocalNumber;
                                    result.LastChk.ErrorMessage = Join(result.LastChk.ErrorMessage, inspection.Message);
                                }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                // A verification failure is appended to the DPS error text rather
                                // than thrown, so CallCompleted stays true because the call itself
                                // succeeded.
                                result.LastChk.ErrorMessage = Join(result.LastChk.ErrorMessage, "data_sign verification failed: " + ex.Message);
                            }
                        }
                    }
                    finally
                    {
                        // The decoded signature buffers are zeroed whether inspection was skipped,
                        // succeeded or failed.
                        PrroTestCheckRequestMaterial.Zero(lastChk.DataSign);
                        PrroTestCheckRequestMaterial.Zero(lastChk.IdSign);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any non-cancellation failure in the call, size check, decode or recording
                    // marks lastChk as not completed and replaces its error text.
                    result.LastChk.CallCompleted = false;
                    result.LastChk.ErrorMessage = "lastChk observation failed: " + ex.Message;
                }

                try
                {
                    // Sends the same request bytes as lastChk, and runs whether lastChk succeeded
                    // or not.
                    statusRaw = await InvokeOnceAsync(invoker, StatusRroRpc, requestBytes, cancellationToken).ConfigureAwait(false);
                    DpsGrpcProtoCodec.StatusResponseWire status;
                    try { status = DpsGrpcProtoCodec.DecodeStatusResponse(statusRaw.Payload); }
                    finally { PrroTestCheckRequestMaterial.Zero(statusRaw.Payload); statusRaw.Payload = null; }

                    result.StatusRro.CallCompleted = true;
                    result.StatusRro.StatusCode = status.Status;
                    result.StatusRro.OpenShift = status.OpenShift;
                    result.StatusRro.Online = status.Online;
                    result.StatusRro.LastSigner = status.LastSigner;
                    result.StatusRro.ErrorMessage = status.ErrorMessage;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    result.StatusRro.CallCompleted = false;
                    result.StatusRro.ErrorMessage = "statusRro observation failed: " + ex.Message;
                }

                // FormatCall reports elapsed time whenever the raw call returned, even if decoding
                // failed afterwards; a typical message reads "lastChk=120ms; statusRro=failed".
                result.Message = "DPS TEST read-only gRPC probe finished; lastChk=" + FormatCall(lastRaw) +
                    "; statusRro=" + FormatCall(statusRaw) + "; retries=disabled; no fiscal mutation.";
                return result;
            }
            finally
            {
                if (lastRaw != null && lastRaw.Payload != null) PrroTestCheckRequestMaterial.Zero(lastRaw.Payload);
                if (statusRaw != null && statusRaw.Payload != null) PrroTestCheckRequestMaterial.Zero(statusRaw.Payload);
                if (requestBytes != null) PrroTestCheckRequestMaterial.Zero(requestBytes);
                // The material is disposed only after both calls, since both use request bytes
                // encoded from it.
                if (material != null) material.Dispose();
                if (channel != null)
                {
                    try { await channel.ShutdownAsync().ConfigureAwait(false); }
                    catch { /* transport diagnostics must not hide the observation result */ }
                }
            }
        }


        /// <summary>
        /// Retries are disabled so each probe call is a single attempt. Replies may be up to 16
        /// MiB, but outgoing requests are capped at 1 MiB.
        /// </summary>
        private Channel CreateTestOnlyChannel()
        {
            return new Channel(
                EndpointDisplay,
                ChannelCredentials.SecureSsl,
                new[]
                {
                    new ChannelOption("grpc.enable_retries", 0),
                    new ChannelOption("grpc.max_receive_message_length", 16 * 1024 * 1024),
                    new ChannelOption("grpc.max_send_message_length", 1 * 1024 * 1024)
                });
        }

        /// <summary>
        /// Makes one unary call with an absolute deadline taken at call start and returns the
        /// payload together with its elapsed milliseconds. A null or oversized payload throws
        /// InvalidOperationException directly. An RpcException is wrapped in
        /// InvalidOperationException with the method name, status code and detail, keeping the
        /// original as the inner exception.
        /// </summary>
        private async Task<RawCallResult> InvokeOnceAsync(
            CallInvoker invoker,
            Method<byte[], byte[]> method,
            byte[] request,
            CancellationToken cancellationToken)
        {
            var started = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var deadline = DateTime.UtcNow.AddSeconds(_timeoutSeconds);
                using (var call = invoker.AsyncUnaryCall(method, null, new CallOptions(deadline: deadline, cancellationToken: cancellationToken), request))
                {
                    var payload = await call.ResponseAsync.ConfigureAwait(false);
                    if (payload == null)
                        throw new InvalidOperationException(method.Name + " returned null payload.");
                    if (payload.Length > 16 * 1024 * 1024)
                        throw new InvalidOperationException(method.Name + " response is too large.");
                    return new RawCallResult { Payload = payload, ElapsedMs = started.ElapsedMilliseconds };
                }
            }
            catch (RpcException ex)
            {
                throw new InvalidOperationException("DPS TEST gRPC " + method.Name + " failed: " + ex.StatusCode + " · " + ex.Status.Detail, ex);
            }
        }

        /// <summary>
        /// A null result means the call never returned a payload; otherwise the text is its elapsed
        /// time, such as "85ms".
        /// </summary>
        private static string FormatCall(RawCallResult call)
        {
            return call == null ? "failed" : call.ElapsedMs + "ms";
        }

        /// <summary>
        /// Joins two messages with " | " after trimming, or returns one side alone when the other
        /// is blank: "a " and " b" give "a | b".
        /// </summary>
        private static string Join(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left)) return right;
            if (string.IsNullOrWhiteSpace(right)) return left;
            return left.Trim() + " | " + right.Trim();
        }
        /// <summary>
        /// Bytes pass through unchanged in both directions, with null mapped to an empty array, so
        /// the codec does all protobuf work.
        /// </summary>
        private static readonly Marshaller<byte[]> RawMarshaller = Marshallers.Create(
            value => value ?? Array.Empty<byte>(),
            payload => payload ?? Array.Empty<byte>());
        /// <summary>
        /// Both descriptors use the same service name and differ only in the method name.
        /// </summary>
        private static readonly Method<byte[], byte[]> LastChkRpc = new Method<byte[], byte[]>(
            MethodType.Unary, ServiceName, "lastChk", RawMarshaller, RawMarshaller);
        private static readonly Method<byte[], byte[]> StatusRroRpc = new Method<byte[], byte[]>(
            MethodType.Unary, ServiceName, "statusRro", RawMarshaller, RawMarshaller);

        /// <summary>
        /// Payload is settable so the probe can drop its reference after the bytes have been
        /// zeroed.
        /// </summary>
        private sealed class RawCallResult
        {
            public byte[] Payload { get; set; }
            public long ElapsedMs { get; set; }
        }
    }

    public static class DpsTestGrpcReconciliationProbeFactory
    {
        /// <summary>
        /// Uses the default 12-second timeout and whatever provider the registry creates; the
        /// constructor throws if that provider is null.
        /// </summary>
        public static IPrroTestReconciliationProbe CreateDefault()
        {
            return new DpsTestGrpcReconciliationProbe(PrroTestQueryCryptoProviderRegistry.Create());
        }
    }
}
