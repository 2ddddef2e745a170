/*
 * Sends one signed fiscal check to the DPS TEST endpoint over gRPC and turns the reply into a
 * PrroDpsTestSendResult. SendOnceAsync first validates the request through DemandRequest and
 * checks the compiled transport flag. It then encodes the check fields with DpsGrpcProtoCodec,
 * opens a fresh TLS channel with retries switched off and makes one unary sendChkV2 call with raw
 * byte marshalling. A transport RpcException becomes a non-completed result, while a decoded reply
 * is classified and its signatures are reduced to SHA-256 hex digests. Request and response
 * buffers are passed to PrroTestCheckRequestMaterial.Zero, and the channel is shut down, whichever
 * way the method exits.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using NorvaFen.Models;
using NorvaFen.Services;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>DPS TEST sendChkV2 gRPC adapter; performs a single call without automatic retry.</summary>
    public sealed class DpsTestGrpcSendChkV2Adapter : IPrroDpsTestSendAdapter
    {
        public const string Version = "DPS-GRPC-SENDCHK-V2-TEST-v0.42";
        private const int DefaultTimeoutSeconds = 15;
        private const string EndpointAddress = "cabinet.tax.gov.ua:9443";
        private const string ServiceName = "com.programika.rro.ws.chk.ChkIncomeService";
        /// <summary>
        /// Deadline length in seconds, fixed at construction and measured from the start of each
        /// SendOnceAsync RPC.
        /// </summary>
        private readonly int _timeoutSeconds;

        public DpsTestGrpcSendChkV2Adapter(int timeoutSeconds = DefaultTimeoutSeconds)
        {
            // Accepts 3 to 60 inclusive: 3 and 60 pass, while 2 or 61 throw before the field is
            // set.
            if (timeoutSeconds < 3 ||
                timeoutSeconds > 60)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
            }
            _timeoutSeconds = timeoutSeconds;
        }

        public bool IsConfigured
        {
            // Always true, because the endpoint and service name are constants with nothing to
            // configure at runtime.
            get { return true; }
        }

        public bool IsTransportEnabled
        {
            // Reflects the same compile-time flag that SendOnceAsync checks; when it is false, a
            // send throws instead of returning a result.
            get { return PrroDpsTestSendContract.TransportCompiledEnabled; }
        }

        public string AdapterId
        {
            get { return Version; }
        }

        public string EndpointDisplay
        {
            get { return EndpointAddress; }
        }

        public async Task<PrroDpsTestSendResult> SendOnceAsync(PrroDpsTestSendRequest request, CancellationToken cancellationToken)
        {
            // Validation runs before the transport flag check, so a malformed request is reported
            // as malformed even when transport is disabled.
            DemandRequest(request);
            if (!PrroDpsTestSendContract.TransportCompiledEnabled)
            {
                throw new InvalidOperationException(PrroDpsTestSendContract.DisabledReason);
            }

            // These are declared outside the try so the outer finally can zero them and shut the
            // channel down. That cleanup also runs when encoding, decoding or the size check
            // throws.
            byte[] requestBytes = null;
            byte[] responseBytes = null;
            Channel channel = null;

            try
            {
                requestBytes = DpsGrpcProtoCodec.EncodeCheck(new DpsGrpcProtoCodec.CheckWireInput
                {
                    RroFiscalNumber = request.FiscalNumber,
                    DateTimeWireValue = request.DateTimeWireValue,
                    CheckSign = request.SignedContainer,
                    LocalNumber = request.LocalNumber,
                    CheckType = request.CheckType,
                    OfflineId = request.OfflineId,
                    CancelId = request.CancelId
                });

                // A new channel is opened for each send and shut down in the outer finally, so no
                // connection outlives the call.
                channel = CreateTestOnlyChannel();
                var invoker = channel.CreateCallInvoker();
                var started = Stopwatch.StartNew();
                try
                {
                    // The deadline is absolute and taken just before the call, so the timeout
                    // covers the whole round trip; cancelling the token also ends the call.
                    var deadline = DateTime.UtcNow.AddSeconds(_timeoutSeconds);
                    using (var call = invoker.AsyncUnaryCall(SendRpc, null, new CallOptions(deadline: deadline, cancellationToken: cancellationToken), requestBytes))
                    {
                        responseBytes = await call.ResponseAsync.ConfigureAwait(false);
                    }
                }
                catch (RpcException ex)
                {
                    // A gRPC failure is returned as a non-completed result classified
                    // TransportUnknown, because the request may already have reached the server.
                    // Only RpcException is caught here, so encoding, decoding and size failures
                    // still propagate to the caller.
                    return new PrroDpsTestSendResult
                    {
                        CallCompleted = false,
                        EndpointDisplay = EndpointDisplay,
                        AdapterId = AdapterId,
                        Classification = "TransportUnknown",
                        ErrorMessage = "DPS TEST gRPC sendChkV2 transport failed: " + ex.StatusCode + " · " + ex.Status.Detail,
                        ElapsedMs = started.ElapsedMilliseconds,
                        SafetyMessage = "Transport failed after send attempt began; never retry blindly. Reconcile lastChk/statusRro first."
                    };
                }

                if (responseBytes == null)
                    throw new InvalidOperationException("DPS TEST sendChkV2 returned null protobuf payload.");
                // This is the same 16 MiB figure as the channel's receive option: 16 * 1024 * 1024
                // = 16,777,216 bytes.
                if (responseBytes.Length > 16 * 1024 * 1024)
                    throw new InvalidOperationException("DPS TEST sendChkV2 response exceeds safety limit.");

                // Decoding sits outside the RpcException handler, so a malformed reply throws to
                // the caller instead of producing a result.
                DpsGrpcProtoCodec.CheckResponseWire response = DpsGrpcProtoCodec.DecodeCheckResponse(responseBytes);
                try
                {
                    // Classification and the safety text both depend on the DPS status code: 1 is
                    // treated as OK and any other value as non-OK.
                    return new PrroDpsTestSendResult
                    {
                        CallCompleted = true,
                        EndpointDisplay = EndpointDisplay,
                        AdapterId = AdapterId,
                        Classification = PrroDpsCheckResponseClassifier.Classify(response.Status, response.ErrorMessage),
                        StatusCode = response.Status,
                        DpsId = response.Id,
                        ErrorMessage = JoinStatus(response.Status, response.ErrorMessage),
                        IdSignSha256 = Sha256OrNull(response.IdSign),
                        DataSignSha256 = Sha256OrNull(response.DataSign),
                        ElapsedMs = started.ElapsedMilliseconds,
                        SafetyMessage = response.Status == 1
                            ? "DPS returned OK. Durable state may become Accepted only through v0.41 compare-and-set."
                            : "DPS returned non-OK. Follow conservative classification; no automatic retry."
                    };
                }
                finally
                {
                    // The signature buffers are needed only to compute the digests above, and the
                    // finally zeroes them even if building the result throws.
                    PrroTestCheckRequestMaterial.Zero(response.IdSign);
                    PrroTestCheckRequestMaterial.Zero(response.DataSign);
                }
            }
            finally
            {
                PrroTestCheckRequestMaterial.Zero(requestBytes);
                PrroTestCheckRequestMaterial.Zero(responseBytes);
                if (channel != null)
                {
                    try { await channel.ShutdownAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A send requires a profile id above zero and a signed container of at least 32 bytes. The
        /// container's SHA-256 hex must match SignedContainerSha256 (case-insensitive), and the
        /// date_time wire value must be positive. Each failed check throws before any network work
        /// starts.
        /// </summary>
        private static void DemandRequest(PrroDpsTestSendRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (request.FiscalProfileId <= 0)
                throw new InvalidOperationException("FiscalProfileId is invalid.");
            // The 32-byte minimum also ensures Sha256OrNull returns a digest rather than null for
            // the comparison below.
            if (request.SignedContainer == null || request.SignedContainer.Length < 32)
                throw new InvalidOperationException("Durable signed container is missing.");
            string digest = Sha256OrNull(request.SignedContainer);
            if (!PrroTransportHandoffPolicy.IsSha256(request.SignedContainerSha256) ||
                !string.Equals(digest, request.SignedContainerSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Signed-container SHA does not match exact bytes.");
            }
            if (request.DateTimeWireValue <= 0L)
                throw new InvalidOperationException("DPS date_time wire semantics are not configured/reviewed.");
        }

        private static Channel CreateTestOnlyChannel()
        {
            // grpc.enable_retries = 0 stops the gRPC runtime from resending sendChkV2 by itself,
            // so each SendOnceAsync is at most one attempt. SecureSsl means TLS with the default
            // root certificates.
            return new Channel(
                EndpointAddress,
                ChannelCredentials.SecureSsl,
                new[]
                {
                    new ChannelOption("grpc.enable_retries", 0),
                    new ChannelOption("grpc.max_receive_message_length", 16 * 1024 * 1024),
                    new ChannelOption("grpc.max_send_message_length", 16 * 1024 * 1024)
                });
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the bytes, or null for null or empty input. A
        /// 32-byte hash becomes a 64-character string, with byte 0x0A written as "0a". The raw hash
        /// is zeroed once the string is built.
        /// </summary>
        private static string Sha256OrNull(byte[] value)
        {
            if (value == null || value.Length == 0)
                return null;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(value);
                try
                {
                    var builder = new System.Text.StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++)
                        builder.Append(hash[i].ToString("x2"));
                    return builder.ToString();
                }
                finally { PrroTestCheckRequestMaterial.Zero(hash); }
            }
        }

        /// <summary>
        /// Returns the classifier's status name, followed by " · " and the trimmed message when the
        /// message is not blank; a message of only spaces yields just the name.
        /// </summary>
        private static string JoinStatus(int status, string message)
        {
            string name = PrroDpsCheckResponseClassifier.StatusName(status);
            return string.IsNullOrWhiteSpace(message) ? name : name + " · " + message.Trim();
        }
        /// <summary>
        /// Bytes pass through unchanged in both directions, and a null value is sent or received as
        /// an empty array.
        /// </summary>
        private static readonly Marshaller<byte[]> RawMarshaller = Marshallers.Create(
            value => value ?? Array.Empty<byte>(),
            payload => payload ?? Array.Empty<byte>());
        /// <summary>
        /// Unary method descriptor with raw byte payloads, so all protobuf encoding and decoding
        /// stays in DpsGrpcProtoCodec.
        /// </summary>
        private static readonly Method<byte[], byte[]> SendRpc = new Method<byte[], byte[]>(
            MethodType.Unary, ServiceName, "sendChkV2", RawMarshaller, RawMarshaller);
    }
}
