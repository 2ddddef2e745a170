/*
 * Implements the DPS transport over a gRPC channel. It turns internal request envelopes and signed
 * fiscal numbers into protobuf messages, and protobuf replies back into internal response models.
 * The constructor validates the settings as TEST-only before opening a channel, and every call
 * gets a deadline of DeadlineSeconds from the moment it starts. Check submission and ping are also
 * gated by a compiled-in switch and a full envelope check, while the three read queries need only
 * a non-empty signed fiscal number. After Dispose the channel is shut down and further calls
 * throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Com.Programika.Rro.Ws.Chk;
using Google.Protobuf;
using Grpc.Core;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroDpsGrpcClient : IPrroDpsTransport, IDisposable
    {
        private readonly Channel _channel;
        private readonly ChkIncomeService.ChkIncomeServiceClient _client;
        /// <summary>
        /// Makes Dispose run its shutdown once and makes later calls that reach ThrowIfDisposed
        /// fail with ObjectDisposedException.
        /// </summary>
        private bool _disposed;

        public PrroDpsGrpcClient(PrroDpsSettings settings)
        {
            PrroDpsEndpointPolicy.ValidateTestOnly(settings);
            Settings = settings;
            // TLS uses the default root certificates from SslCredentials, with no extra pinning at
            // this layer.
            // The setting NORVAFEN_DPS_TEST_ENDPOINT (host:port) points the TEST channel at a
            // local replacement of the tax service, which speaks plain gRPC.
            string replacement = Environment.GetEnvironmentVariable("NORVAFEN_DPS_TEST_ENDPOINT");
            // When the variable is set, the channel ignores settings.Host and settings.Port and
            // connects to the trimmed host:port string with insecure credentials; Settings still
            // holds the validated TEST values, and Deadline reads from it.
            _channel = string.IsNullOrWhiteSpace(replacement)
                ? new Channel(settings.Host, settings.Port, new SslCredentials())
                : new Channel(replacement.Trim(), ChannelCredentials.Insecure);
            _client = new ChkIncomeService.ChkIncomeServiceClient(_channel);
        }

        public PrroDpsSettings Settings { get; }

        public async Task<PrroDpsCheckResponse> SendCheckV2Async(PrroDpsCheckEnvelope request, CancellationToken cancellationToken)
        {
            // Sending stays hard-disabled in source until the TEST enablement is reviewed.
            if (!PrroDpsTestSendContract.TransportCompiledEnabled) throw new InvalidOperationException(PrroDpsTestSendContract.DisabledReason);
            ThrowIfDisposed();
            // The envelope is checked before conversion, so an empty fiscal number, an empty
            // signed payload or a type outside 1..3 fails locally without a network call.
            ValidateEnvelope(request);
            var response = await _client.sendChkV2Async(ToProtoCheck(request), null, Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false);
            return Map(response);
        }

        public async Task<PrroDpsCheckResponse> PingAsync(PrroDpsCheckEnvelope request, CancellationToken cancellationToken)
        {
            // Sending stays hard-disabled in source until the TEST enablement is reviewed.
            if (!PrroDpsTestSendContract.TransportCompiledEnabled) throw new InvalidOperationException(PrroDpsTestSendContract.DisabledReason);
            ThrowIfDisposed();
            ValidateEnvelope(request);
            // 0x7FFFFFFF equals int.MaxValue; a ping with any other local number is refused
            // locally.
            if (request.LocalNumber != int.MaxValue)
                throw new InvalidOperationException("DPS ping requires local_number=0x7FFFFFFF.");
            var response = await _client.pingAsync(ToProtoCheck(request), null, Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false);
            return Map(response);
        }

        public async Task<PrroDpsCheckResponse> LastCheckAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            // Read queries are not behind the compiled send switch; ToCheckRequest throws
            // ArgumentException for a null or empty signature before the call is made.
            var response = await _client.lastChkAsync(ToCheckRequest(signedFiscalNumber), null, Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false);
            return Map(response);
        }

        public async Task<PrroDpsStatusResponse> StatusRroAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            var response = await _client.statusRroAsync(ToCheckRequest(signedFiscalNumber), null, Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false);
            // The protobuf status enum is cast to int so callers can classify it by the same
            // integer codes; null strings become empty.
            return new PrroDpsStatusResponse
            {
                OpenShift = response.OpenShift,
                Online = response.Online,
                LastSigner = response.LastSigner ?? string.Empty,
                StatusCode = (int)response.Status,
                ErrorMessage = response.ErrorMessage ?? string.Empty
            };
        }

        public async Task<PrroDpsRroInfoResponse> InfoRroAsync(byte[] signedFiscalNumber, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            var response = await _client.infoRroAsync(ToCheckRequest(signedFiscalNumber), null, Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false);
            var result = new PrroDpsRroInfoResponse
            {
                StatusCode = (int)response.Status,
                RroStatus = response.StatusRro,
                OpenShift = response.OpenShift,
                Online = response.Online,
                LastSigner = response.LastSigner ?? string.Empty,
                Name = response.Name ?? string.Empty,
                TradeObjectName = response.NameTo ?? string.Empty,
                Address = response.Addr ?? string.Empty,
                SingleTax = response.SingleTax,
                OfflineAllowed = response.OfflineAllowed,
                AdditionalOfflineNumbers = response.AddNum,
                VatNumber = response.Pn ?? string.Empty,
                TaxNumber = response.Tins ?? string.Empty,
                LocalCashRegisterNumber = response.Lnum,
                TaxpayerName = response.NamePay ?? string.Empty,
                ErrorMessage = string.Empty
            };
            // Each operator entry is copied one-to-one, with Isname mapped to Name.
            foreach (var item in response.Operators)
            {
                result.Operators.Add(new PrroDpsOperatorInfo
                {
                    Serial = item.Serial ?? string.Empty,
                    Status = item.Status,
                    Senior = item.Senior,
                    Name = item.Isname ?? string.Empty
                });
            }
            return result;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The flag is set first, so a second Dispose returns immediately; ShutdownAsync is
            // waited on synchronously and any exception is swallowed, so Dispose itself does not
            // throw.
            try { _channel.ShutdownAsync().GetAwaiter().GetResult(); } catch { /* best-effort local diagnostic channel */ }
        }

        /// <summary>
        /// Computed per call in UTC: with DeadlineSeconds = 20, a call started at 10:00:00 UTC must
        /// finish by 10:00:20.
        /// </summary>
        private DateTime Deadline() => DateTime.UtcNow.AddSeconds(Settings.DeadlineSeconds);

        /// <summary>
        /// Null envelope fields become empty strings or an empty ByteString; CopyFrom copies the
        /// signed bytes into the message.
        /// </summary>
        private static Check ToProtoCheck(PrroDpsCheckEnvelope request)
        {
            return new Check
            {
                RroFn = request.FiscalNumber ?? string.Empty,
                DateTime = request.DateTimeValue,
                CheckSign = ByteString.CopyFrom(request.SignedCheck ?? Array.Empty<byte>()),
                LocalNumber = request.LocalNumber,
                CheckType = ToProtoCheckType(request.CheckType),
                IdOffline = request.OfflineId ?? string.Empty,
                IdCancel = request.CancelId ?? string.Empty
            };
        }

        private static Check.Types.Type ToProtoCheckType(int checkType)
        {
            // Integers 1 to 3 are cast straight to the protobuf enum, which relies on its numeric
            // values matching; anything else becomes Unknown.
            if (checkType < 1 || checkType > 3) return Check.Types.Type.Unknown;
            return (Check.Types.Type)checkType;
        }

        private static CheckRequest ToCheckRequest(byte[] signedFiscalNumber)
        {
            if (signedFiscalNumber == null || signedFiscalNumber.Length == 0)
                throw new ArgumentException("Signed fiscal number is empty.", nameof(signedFiscalNumber));
            return new CheckRequest { RroFnSign = ByteString.CopyFrom(signedFiscalNumber) };
        }

        /// <summary>
        /// Null id and signature fields map to an empty string and empty arrays, so these
        /// properties on the result are never null.
        /// </summary>
        private static PrroDpsCheckResponse Map(CheckResponse response)
        {
            return new PrroDpsCheckResponse
            {
                Id = response.Id ?? string.Empty,
                StatusCode = (int)response.Status,
                IdSign = response.IdSign?.ToByteArray() ?? Array.Empty<byte>(),
                DataSign = response.DataSign?.ToByteArray() ?? Array.Empty<byte>(),
                ErrorMessage = response.ErrorMessage ?? string.Empty
            };
        }

        private static void ValidateEnvelope(PrroDpsCheckEnvelope request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.FiscalNumber)) throw new InvalidOperationException("Fiscal number is required.");
            if (request.SignedCheck == null || request.SignedCheck.Length == 0) throw new InvalidOperationException("Signed check payload is required.");
            // Only check types 1 to 3 are accepted, the same range that ToProtoCheckType casts
            // directly.
            if (request.CheckType < 1 || request.CheckType > 3) throw new InvalidOperationException("Unsupported DPS Check.type.");
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PrroDpsGrpcClient));
        }
    }
}
