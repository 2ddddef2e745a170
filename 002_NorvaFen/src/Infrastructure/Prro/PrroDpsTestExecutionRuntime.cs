/*
 * Holds a pure open-shift decision table and a thin runtime that exposes diagnostics and shift
 * operations through the TEST execution interfaces. PrroDpsTestExecutionPolicy does no I/O: it
 * maps a send outcome and an optional remote statusRro reading to a final state.
 * PrroDpsTestExecutionRuntime builds one diagnostic service and one shift service over the same
 * transport and signer, and forwards each call to one of them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Pure post-response open-shift decision. Kept static/testable.
    /// </summary>
    public static class PrroDpsTestExecutionPolicy
    {
        public static bool IsSupportedRemoteServiceOperation(string operationType)
        {
            // Only the exact, case-sensitive string "OpenShift" passes, so "openshift" or null
            // returns false.
            return string.Equals(operationType, "OpenShift", StringComparison.Ordinal);
        }

        public static bool SignerMatches(string serverLastSigner, string localPublicKeyId)
        {
            // A blank value on either side counts as a match. Otherwise both ids are trimmed and
            // compared ignoring case, so " AB12 " matches "ab12".
            if (string.IsNullOrWhiteSpace(serverLastSigner) || string.IsNullOrWhiteSpace(localPublicKeyId)) return true;
            return string.Equals(serverLastSigner.Trim(), localPublicKeyId.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks run in this order: a remote open reading, then provider success, then a remote
        /// closed reading, then a missing status code or -3, and anything left is Error. For
        /// example, (false, null, null, any) gives NeedsReview, while (false, 5, null, any) gives
        /// Error.
        /// </summary>
        public static PrroDpsOpenShiftDecision ClassifyOpenShiftResult(bool providerSuccess, int? dpsStatusCode, bool? remoteOpenShift, bool signerMatches)
        {
            // Treat a verified remote OpenShift=1 as authoritative even when the caller lost the
            // original transport response.
            if (remoteOpenShift == true)
            {
                if (!signerMatches) return new PrroDpsOpenShiftDecision { FinalState = "NeedsReview" };
                return new PrroDpsOpenShiftDecision { FinalState = "Done", MarkShiftOpen = true };
            }
            // Provider success wins over a remote reading of false, so (true, any, false, any)
            // gives Done with the shift marked open.
            if (providerSuccess) return new PrroDpsOpenShiftDecision { FinalState = "Done", MarkShiftOpen = true };
            // The send failed and the server confirms no open shift, so the shift is marked closed
            // as well as Error.
            if (remoteOpenShift == false) return new PrroDpsOpenShiftDecision { FinalState = "Error", MarkShiftClosed = true };
            if (!dpsStatusCode.HasValue || dpsStatusCode.Value == -3) return new PrroDpsOpenShiftDecision { FinalState = "NeedsReview" };
            return new PrroDpsOpenShiftDecision { FinalState = "Error" };
        }
    }

    /// <summary>
    /// v0.24.42 native adapter over the same transport/shift services used by diagnostics.
    /// This is still TEST-only.
    /// </summary>
    public sealed class PrroDpsTestExecutionRuntime : IPrroDpsTestExecutionRuntime, IPrroDpsTestEndpointBoundRuntime
    {
        private readonly IPrroKepSigner _signer;
        private readonly PrroDpsDiagnosticService _diagnostics;
        private readonly PrroDpsShiftService _shift;
        /// <summary>
        /// Transport and documents are only null-checked and passed on. The TEST endpoint check
        /// runs here and again in the shift service constructor.
        /// </summary>
        public PrroDpsTestExecutionRuntime(IPrroDpsTransport transport, IPrroKepSigner signer, IPrroServiceDocumentFactory documents)
        {
            if (transport == null) throw new ArgumentNullException(nameof(transport));
            _signer = signer ?? throw new ArgumentNullException(nameof(signer));
            if (documents == null) throw new ArgumentNullException(nameof(documents));
            PrroDpsEndpointPolicy.ValidateTestOnly(transport.Settings);
            _diagnostics = new PrroDpsDiagnosticService(transport, signer);
            _shift = new PrroDpsShiftService(transport, signer, documents);
        }
        /// <summary>
        /// Readiness depends only on the signer. The shift service checks the document factory's
        /// configuration later, on each call.
        /// </summary>
        public bool IsConfigured => _signer.IsConfigured;
        public string ConfigurationMessage => IsConfigured ? "DPS TEST runtime готовий; endpoint дозволений тільки TEST policy." : "KEP signer не налаштований. Мережеве виконання заблоковано.";
        public string SignerPublicKeyId => _signer.PublicKeyId ?? string.Empty;
        /// <summary>
        /// Constant true, because an instance only exists after ValidateTestOnly has passed in the
        /// constructor.
        /// </summary>
        public bool IsTestOnlyBoundaryVerified => true;
        public string EndpointDisplay => "DPS developer TEST · PrroDpsEndpointPolicy.ValidateTestOnly";
        /// <summary>
        /// These members forward without extra checks. The shift service applies its own gates.
        /// </summary>
        public Task<PrroDpsStatusResponse> GetStatusAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken) => _diagnostics.GetStatusAsync(fiscalProfileId, fiscalNumber, cancellationToken);
        public Task<PrroDpsRroInfoResponse> GetInfoAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken) => _diagnostics.GetInfoAsync(fiscalProfileId, fiscalNumber, cancellationToken);
        public Task<PrroDpsCheckResponse> GetLastCheckAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken) => _diagnostics.GetLastCheckAsync(fiscalProfileId, fiscalNumber, cancellationToken);
        public Task<PrroPingResult> PingAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken) => _shift.PingAsync(fiscalProfileId, fiscalNumber, cancellationToken);
        public Task<PrroShiftActionResult> OpenShiftAsync(long fiscalProfileId, string fiscalNumber, CancellationToken cancellationToken) => _shift.OpenShiftAsync(fiscalProfileId, fiscalNumber, cancellationToken);
    }
}
