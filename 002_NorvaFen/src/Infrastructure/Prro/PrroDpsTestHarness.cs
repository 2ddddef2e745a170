/*
 * Runs a fixed sequence of DPS TEST calls for one fiscal profile and records each outcome as a
 * named step. Status and info are always requested. lastChk and ping run only when the options ask
 * for them, and open shift runs only when AllowOpenShift is set and the earlier status did not
 * show an open shift. A successful lastChk with a configured container reader also writes the
 * server's last document hash into the state repository. Any non-cancellation exception becomes a
 * final failed "harness" step instead of propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// v0.24.20 safe TEST API evidence runner. Read-only methods are executed first; OpenShift is
    /// gated by explicit AllowOpenShift because it changes the remote TEST state.
    /// </summary>
    public sealed class PrroDpsTestHarness
    {
        private readonly PrroDpsDiagnosticService _diagnostics;
        private readonly PrroDpsShiftService _shift;
        private readonly IPrroSignedContainerReader _reader;
        private readonly PrroDpsStateRepository _state;
        /// <summary>
        /// A null reader falls back to an unconfigured reader, which only turns off lastChk
        /// extraction. Transport, signer and documents are required.
        /// </summary>
        public PrroDpsTestHarness(IPrroDpsTransport transport, IPrroKepSigner signer, IPrroServiceDocumentFactory documents, IPrroSignedContainerReader reader)
        {
            if (transport == null) throw new ArgumentNullException(nameof(transport));
            PrroDpsEndpointPolicy.ValidateTestOnly(transport.Settings);
            _diagnostics = new PrroDpsDiagnosticService(transport, signer ?? throw new ArgumentNullException(nameof(signer)));
            _shift = new PrroDpsShiftService(transport, signer, documents ?? throw new ArgumentNullException(nameof(documents)));
            _reader = reader ?? new UnconfiguredPrroSignedContainerReader();
            // This repository object is separate from the one the shift service creates for
            // itself.
            _state = new PrroDpsStateRepository();
        }
        public async Task<PrroDpsTestHarnessResult> RunAsync(long fiscalProfileId, string fiscalNumber, PrroDpsTestHarnessOptions options, CancellationToken cancellationToken)
        {
            // Null options mean the defaults of PrroDpsTestHarnessOptions.
            options = options ?? new PrroDpsTestHarnessOptions();
            var result = new PrroDpsTestHarnessResult();
            try
            {
                // The status result is kept for the open-shift decision later. A failed status
                // still lets open shift run.
                result.Status = await _diagnostics.GetStatusAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                result.Steps.Add(Step("statusRro", result.Status.IsSuccess, result.Status.IsSuccess ? "OK" : result.Status.ErrorMessage));
                result.Info = await _diagnostics.GetInfoAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                result.Steps.Add(Step("infoRro", result.Info.IsSuccess, result.Info.IsSuccess ? "OK" : result.Info.ErrorMessage));
                if (options.ReadLastCheck)
                {
                    var last = await _diagnostics.GetLastCheckAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                    // Extraction needs a successful lastChk, a non-null and non-empty DataSign,
                    // and a configured reader. Without all of these, the step records why nothing
                    // was extracted.
                    if (last.IsSuccess && last.DataSign != null && last.DataSign.Length > 0 && _reader.IsConfigured)
                    {
                        var payload = await _reader.ExtractPayloadAsync(last.DataSign, cancellationToken).ConfigureAwait(false);
                        result.LastDocument = PrroElectronicCabinetXmlInspector.Inspect(payload);
                        // Sets the local previous-chain hash to the SHA-256 of the extracted
                        // unsigned XML.
                        _state.SetLastCheckHashFromServer(fiscalProfileId, result.LastDocument.XmlSha256);
                        result.Steps.Add(Step("lastChk", true, "Unsigned XML extracted; previous-chain SHA-256 synchronized."));
                    }
                    else result.Steps.Add(Step("lastChk", last.IsSuccess, last.IsSuccess ? "Returned, but signed-container extraction is not configured or data_sign is empty." : last.ErrorMessage));
                }
                if (options.RunPing)
                {
                    result.Ping = await _shift.PingAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                    // A ping that returns failure only fails this step. A ping that throws skips
                    // every later step, including open shift.
                    result.Steps.Add(Step("ping T=111", result.Ping.Success, result.Ping.Message));
                }
                if (options.AllowOpenShift)
                {
                    // The skip relies on the status read at the start of this run. OpenShiftAsync
                    // asks statusRro again on its own.
                    if (result.Status != null && result.Status.IsSuccess && result.Status.OpenShift)
                    {
                        result.Steps.Add(Step("open shift T=108", true, "Skipped: TEST shift is already open."));
                    }
                    else
                    {
                        result.OpenShift = await _shift.OpenShiftAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                        result.Steps.Add(Step("open shift T=108", result.OpenShift.Success, result.OpenShift.Message));
                    }
                }
                else result.Steps.Add(Step("open shift T=108", true, "Not executed: explicit AllowOpenShift=false."));
                // A skipped or not-run open shift counts as success. For example, status OK, info
                // OK and AllowOpenShift false give Success true.
                result.Success = result.Steps.TrueForAll(x => x.Success);
                return result;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Steps finished before the exception stay in the list, and Success is forced to
                // false.
                result.Steps.Add(Step("harness", false, Safe(ex)));
                result.Success = false;
                return result;
            }
        }
        private static PrroDpsTestHarnessStep Step(string name, bool success, string details) { return new PrroDpsTestHarnessStep { Name = name, Success = success, Details = details ?? string.Empty }; }
        /// <summary>
        /// Same rule as the shift service's SafeError: the message, else the type name, capped at
        /// 1000 characters.
        /// </summary>
        private static string Safe(Exception ex) { var value = ex?.Message ?? ex?.GetType().Name ?? "unknown"; return value.Length > 1000 ? value.Substring(0, 1000) : value; }
    }
}
