/*
 * Runs DPS TEST operations for one fiscal profile: reporting whether the runtime may be used,
 * queuing an OpenShift service job, running diagnostics against the remote side, and executing a
 * queued OpenShift job. Preparing, diagnosing and executing each first demand a runtime whose
 * test-only boundary is verified and configured, a profile present in the readiness snapshot, and
 * a non-blank fiscal number. Execution holds a per-profile lease, moves the job through Preparing
 * and Sending, brackets the OpenShift call with status queries, and lets
 * PrroDpsTestExecutionPolicy classify the outcome as Done, Error or NeedsReview. Diagnostics and
 * execution both write the observed remote shift state back through the readiness repository.
 */
using System;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroDpsTestExecutionService
    {
        /// <summary>
        /// Supplies the store snapshot that DemandProfile reads and the per-profile execution lease
        /// taken in ExecuteNextOpenShiftAsync.
        /// </summary>
        private readonly PrroExecutionReadinessService _readiness = new PrroExecutionReadinessService();
        /// <summary>
        /// Holds the local shift state and the service-job queue that PrepareOpenShift adds to and
        /// the reconcile paths update.
        /// </summary>
        private readonly PrroExecutionReadinessRepository _readinessRepo = new PrroExecutionReadinessRepository();
        /// <summary>
        /// Stores the test-job transitions, the attempt log and the saved diagnostics probe.
        /// </summary>
        private readonly PrroDpsTestExecutionRepository _repo = new PrroDpsTestExecutionRepository();

        /// <summary>
        /// Builds a fresh runtime on each call and reports it configured only when the runtime says
        /// so and its test-only boundary is verified. An unverified runtime has its own message
        /// replaced by the blocked notice. A runtime that does not expose an endpoint shows a dash.
        /// </summary>
        public PrroDpsTestRuntimeAvailability GetAvailability()
        {
            var runtime = PrroDpsTestRuntimeRegistry.Create();
            var verified = PrroProtocolContractRegistry.IsTestOnlyRuntimeVerified(runtime);
            var endpoint = runtime as IPrroDpsTestEndpointBoundRuntime;
            return new PrroDpsTestRuntimeAvailability
            {
                IsConfigured = runtime.IsConfigured && verified,
                Message = verified ? runtime.ConfigurationMessage : "DPS TEST runtime не має підтвердженого TEST-only endpoint marker. Remote execution заблоковано.",
                SignerPublicKeyId = runtime.SignerPublicKeyId,
                TestOnlyBoundaryVerified = verified,
                EndpointDisplay = endpoint == null ? "—" : endpoint.EndpointDisplay
            };
        }

        public PrroDpsTestProfileSnapshot GetProfileState(long storeId, long profileId)
        {
            return _repo.GetProfileState(storeId, profileId);
        }

        /// <summary>
        /// Queues an OpenShift job only when the local shift is Closed, no fiscal job needs
        /// attention, and no service job is in Pending, Preparing, Sending or NeedsReview. Any
        /// other service-job status does not block a new job. Returns the id the readiness
        /// repository gives the queued job.
        /// </summary>
        public long PrepareOpenShift(long storeId, long profileId)
        {
            var runtime = DemandRuntime();
            var row = DemandProfile(storeId, profileId);
            DemandFiscalNumber(row);
            // This is an exact ordinal match, so any other status, such as Open, Opening or
            // NeedsReview, blocks preparation.
            if (row.Shift.Status != "Closed")
                throw new InvalidOperationException("DPS TEST OpenShift можна підготувати лише зі стану Closed.");
            if (row.Fiscal.Attention > 0)
                throw new InvalidOperationException("Спочатку розберіть Sending/Error/NeedsReview fiscal jobs цього ПРРО.");
            if (row.ServiceJob != null && (row.ServiceJob.Status == "Pending" || row.ServiceJob.Status == "Preparing" || row.ServiceJob.Status == "Sending" || row.ServiceJob.Status == "NeedsReview"))
                throw new InvalidOperationException("Для цього ПРРО вже є активний service job: " + row.ServiceJob.OperationDisplay + " / " + row.ServiceJob.Status + ".");
            if (!runtime.IsConfigured)
                throw new InvalidOperationException(runtime.ConfigurationMessage);
            return _readinessRepo.EnqueueServiceJob(storeId, profileId, "OpenShift", false);
        }

        /// <summary>
        /// Calls statusRro, infoRro, lastChk and ping in that order, each in its own try, so one
        /// failure does not stop the later calls. Each call adds one line to result.Steps, and
        /// exception texts are joined into a single error string. The probe is saved even when
        /// every call throws.
        /// </summary>
        public async System.Threading.Tasks.Task<PrroDpsTestProbeResult> RunDiagnosticsAsync(long storeId, long profileId, System.Threading.CancellationToken cancellationToken)
        {
            var runtime = DemandRuntime();
            var row = DemandProfile(storeId, profileId);
            DemandFiscalNumber(row);
            var result = new PrroDpsTestProbeResult { FiscalProfileId = profileId };
            PrroDpsStatusResponse status = null; PrroDpsRroInfoResponse info = null; PrroDpsCheckResponse last = null; PrroPingResult ping = null; string error = null;
            try { status = await runtime.GetStatusAsync(profileId, row.Shift.FiscalNumber, cancellationToken).ConfigureAwait(false); result.Steps.Add("statusRro: " + (status.IsSuccess ? "OK" : "ERR " + status.StatusCode.ToString() + " " + status.ErrorMessage)); }
            catch (Exception ex) { error = Merge(error, "statusRro: " + ex.Message); result.Steps.Add("statusRro: exception"); }
            try { info = await runtime.GetInfoAsync(profileId, row.Shift.FiscalNumber, cancellationToken).ConfigureAwait(false); result.Steps.Add("infoRro: " + (info.IsSuccess ? "OK" : "ERR " + info.StatusCode.ToString() + " " + info.ErrorMessage)); }
            catch (Exception ex) { error = Merge(error, "infoRro: " + ex.Message); result.Steps.Add("infoRro: exception"); }
            try { last = await runtime.GetLastCheckAsync(profileId, row.Shift.FiscalNumber, cancellationToken).ConfigureAwait(false); result.Steps.Add("lastChk: " + (last.IsSuccess ? "OK" : "ERR " + last.StatusCode.ToString() + " " + last.ErrorMessage)); }
            catch (Exception ex) { error = Merge(error, "lastChk: " + ex.Message); result.Steps.Add("lastChk: exception"); }
            try { ping = await runtime.PingAsync(profileId, row.Shift.FiscalNumber, cancellationToken).ConfigureAwait(false); result.Steps.Add("ping T=111: " + (ping.Success ? "OK" : "ERR " + ping.DpsStatusCode.ToString() + " " + ping.Message)); }
            catch (Exception ex) { error = Merge(error, "ping: " + ex.Message); result.Steps.Add("ping: exception"); }
            // A call that threw is stored as nulls. The ping success flag is stored as false, not
            // null, when ping threw.
            _repo.SaveProbe(storeId, profileId, status == null ? (int?)null : status.StatusCode, status == null ? (bool?)null : status.OpenShift, status == null ? (bool?)null : status.Online, status == null ? null : status.LastSigner, info == null ? (int?)null : info.StatusCode, last == null ? (int?)null : last.StatusCode, ping == null ? (int?)null : ping.DpsStatusCode, ping != null && ping.Success, error);
            // Local shift and job state change only on a successful status response; a failed or
            // missing status leaves them as they are.
            if (status != null && status.IsSuccess)
            {
                // force is false here, so a closed remote shift is not written over a service job
                // that is still in Sending.
                result.ShiftReconciled = ApplyRemoteShiftObservation(storeId, row, status, runtime.SignerPublicKeyId, false);
                result.JobReconciled = ReconcileUncertainOpenJob(storeId, row, status, runtime.SignerPublicKeyId);
            }
            // lastChk is not part of the pass condition. For example, status, info and ping all OK
            // with lastChk ERR still yields PASS.
            result.Success = status != null && status.IsSuccess && info != null && info.IsSuccess && ping != null && ping.Success;
            result.Message = (result.Success ? "DPS TEST diagnostics PASS." : "DPS TEST diagnostics завершено з попередженнями.") + (string.IsNullOrWhiteSpace(error) ? string.Empty : " " + error);
            return result;
        }

        /// <summary>
        /// Executes the single Pending OpenShift job under a profile lease. A statusRro preflight
        /// comes first and may end the job without sending anything. Otherwise the job is marked
        /// Sending, OpenShift is sent, and status is read again. The transport result, response
        /// code, observed remote shift and signer then decide the final job and shift state.
        /// </summary>
        public async System.Threading.Tasks.Task<PrroDpsTestServiceExecutionResult> ExecuteNextOpenShiftAsync(long storeId, long profileId, System.Threading.CancellationToken cancellationToken)
        {
            var runtime = DemandRuntime();
            var row = DemandProfile(storeId, profileId);
            DemandFiscalNumber(row);
            var maybeJob = _repo.GetPendingTestOpenShiftJob(storeId, profileId);
            if (!maybeJob.HasValue) throw new InvalidOperationException("Немає Pending DPS TEST OpenShift job для цього ПРРО.");
            // The owner tag joins the job id with a fresh GUID, so two runs never share a lease
            // owner. An example tag is dps-test-open:42: followed by 32 hex digits.
            var job = maybeJob.Value; var owner = "dps-test-open:" + job.ToString() + ":" + Guid.NewGuid().ToString("N");
            // The lease is taken before any job transition, and the finally block below releases
            // it on every exit, including throws.
            if (!_readiness.TryAcquireProfile(storeId, profileId, owner)) throw new InvalidOperationException("ПРРО зайнятий іншим execution lease.");
            try
            {
                // A false result means the job has already left the state it was read in. Throwing
                // here leaves the job untouched, and the lease is still released.
                if (!_repo.TryMarkPreparing(job)) throw new InvalidOperationException("OpenShift job уже змінив стан. Оновіть список.");
                PrroDpsStatusResponse preStatus;
                try
                {
                    // The preflight read happens before anything is sent. A throw or a rejected
                    // response marks the job Error with RemoteCallStarted false, because OpenShift
                    // was never attempted.
                    preStatus = await runtime.GetStatusAsync(profileId, row.Shift.FiscalNumber, cancellationToken).ConfigureAwait(false);
                    _repo.LogAttempt(job, profileId, "preflight-status", preStatus.IsSuccess, preStatus.StatusCode, null, preStatus.ErrorMessage);
                }
                catch (Exception ex)
                {
                    _repo.TryMarkError(job, "statusRro preflight failed before transport: " + ex.Message);
                    return Finish(job, profileId, "Error", false, false, null, null, "OpenShift не відправлявся: statusRro preflight failed. " + ex.Message);
                }
                if (!preStatus.IsSuccess)
                {
                    _repo.TryMarkError(job, "statusRro preflight rejected: " + preStatus.ErrorMessage);
                    return Finish(job, profileId, "Error", false, false, preStatus.StatusCode, null, "OpenShift не відправлявся: DPS statusRro не підтвердив готовність.");
                }
                // An already-open remote shift is reconciled rather than opened again. If the
                // signer matches, the job becomes Done with no send. If another signer holds it,
                // both the job and the shift go to NeedsReview.
                if (preStatus.OpenShift)
                {
                    if (PrroDpsTestExecutionPolicy.SignerMatches(preStatus.LastSigner, runtime.SignerPublicKeyId))
                    {
                        _repo.TryMarkDone(job, "Remote TEST shift was already open; reconciled without sendChkV2.");
                        _readinessRepo.SetShiftState(storeId, profileId, "Open", null, null);
                        _repo.MarkOpenShiftObserved(storeId, profileId);
                        return Finish(job, profileId, "Done", true, false, preStatus.StatusCode, null, "TEST зміна вже була відкрита; job завершено без повторного OpenShift.");
                    }
                    _repo.TryMarkNeedsReview(job, "Remote shift is open by another signer.");
                    _readinessRepo.SetShiftState(storeId, profileId, "NeedsReview", null, "DPS TEST shift is open by another signer.");
                    return Finish(job, profileId, "NeedsReview", false, false, preStatus.StatusCode, null, "На DPS TEST зміна відкрита іншим підписантом. Потрібна звірка.");
                }
                // Sending is recorded before the transport call, so an interruption after this
                // point leaves a Sending job instead of one that looks unsent.
                // ApplyRemoteShiftObservation also will not overwrite a Sending job as Closed.
                if (!_repo.TryMarkSending(job)) throw new InvalidOperationException("Не вдалося зафіксувати Sending boundary.");
                _readinessRepo.SetShiftState(storeId, profileId, "Opening", null, null);
                PrroShiftActionResult sendResult = null; Exception transportError = null;
                // Transport exceptions are captured, not rethrown, so the post-status read still
                // runs and the outcome is judged from the observed remote state.
                try { sendResult = await runtime.OpenShiftAsync(profileId, row.Shift.FiscalNumber, cancellationToken).ConfigureAwait(false); _repo.LogAttempt(job, profileId, "open-shift", sendResult.Success, sendResult.DpsStatusCode, sendResult.DpsId, sendResult.Message); }
                catch (Exception ex) { transportError = ex; _repo.LogAttempt(job, profileId, "open-shift-exception", false, null, null, ex.Message); }
                PrroDpsStatusResponse post = null;
                try { post = await runtime.GetStatusAsync(profileId, row.Shift.FiscalNumber, cancellationToken).ConfigureAwait(false); _repo.LogAttempt(job, profileId, "post-status", post.IsSuccess, post.StatusCode, null, post.ErrorMessage); }
                catch (Exception ex) { _repo.LogAttempt(job, profileId, "post-status-exception", false, null, null, ex.Message); }
                var transportSucceeded = sendResult != null && sendResult.Success;
                var responseCode = sendResult == null ? (int?)null : sendResult.DpsStatusCode;
                // remoteOpen is null when post-status threw or failed, which means unknown rather
                // than closed.
                var remoteOpen = post == null || !post.IsSuccess ? (bool?)null : post.OpenShift;
                // With no post-status at all this is true; otherwise the reported last signer is
                // compared with the local key id.
                var observedSigner = post == null || PrroDpsTestExecutionPolicy.SignerMatches(post.LastSigner, runtime.SignerPublicKeyId);
                var decision = PrroDpsTestExecutionPolicy.ClassifyOpenShiftResult(transportSucceeded, responseCode, remoteOpen, observedSigner);
                // Prefers the send result's message. If that is null, it falls back to the
                // exception text, or to a fixed note when neither exists.
                var message = (sendResult == null ? null : sendResult.Message) ?? (transportError == null ? "OpenShift returned no result." : transportError.Message);
                if (decision.FinalState == "Done")
                {
                    _repo.TryMarkDone(job, message);
                    // Only the Done path records the DPS id returned by the send on the shift.
                    _readinessRepo.SetShiftState(storeId, profileId, "Open", sendResult == null ? null : sendResult.DpsId, null);
                    _repo.MarkOpenShiftObserved(storeId, profileId);
                    return Finish(job, profileId, decision.FinalState, true, true, responseCode, sendResult == null ? null : sendResult.DpsId, message);
                }
                if (decision.FinalState == "Error")
                {
                    _repo.TryMarkError(job, message);
                    if (decision.MarkShiftClosed) _readinessRepo.SetShiftState(storeId, profileId, "Closed", null, message); else _readinessRepo.SetShiftState(storeId, profileId, "Closed", null, message);
                    return Finish(job, profileId, decision.FinalState, false, true, responseCode, sendResult == null ? null : sendResult.DpsId, message);
                }
                // Any decision other than Done or Error, including an unrecognised FinalState,
                // ends here as NeedsReview.
                _repo.TryMarkNeedsReview(job, message);
                _readinessRepo.SetShiftState(storeId, profileId, "NeedsReview", null, message);
                return Finish(job, profileId, "NeedsReview", false, true, responseCode, sendResult == null ? null : sendResult.DpsId, message);
            }
            finally { _readiness.ReleaseProfile(profileId, owner); }
        }

        /// <summary>
        /// Settles a non-simulator OpenShift job stuck in NeedsReview from a successful status
        /// response. If the shift is open by the local signer, the job becomes Done and the shift
        /// Open. If the shift is closed, the job becomes Error, so a retry needs a new job. If
        /// another signer holds the shift, the job stays unresolved and the shift is flagged.
        /// Returns true only when a job transition succeeded.
        /// </summary>
        private bool ReconcileUncertainOpenJob(long storeId, PrroNativeProfileExecutionRow row, PrroDpsStatusResponse status, string localSigner)
        {
            var job = row.ServiceJob;
            if (job == null || job.OperationType != "OpenShift" || job.SimulatorOnly || job.Status != "NeedsReview") return false;
            if (status.OpenShift)
            {
                if (!PrroDpsTestExecutionPolicy.SignerMatches(status.LastSigner, localSigner)) { _readinessRepo.SetShiftState(storeId, row.FiscalProfileId, "NeedsReview", null, "Remote TEST shift belongs to another signer."); return false; }
                if (_repo.TryMarkDone(job.Id, "Manual statusRro reconciliation confirmed open TEST shift.")) { _readinessRepo.SetShiftState(storeId, row.FiscalProfileId, "Open", null, null); _repo.MarkOpenShiftObserved(storeId, row.FiscalProfileId); return true; }
            }
            else if (_repo.TryMarkError(job.Id, "Manual statusRro reconciliation confirmed shift is closed; create a NEW job to retry.")) { _readinessRepo.SetShiftState(storeId, row.FiscalProfileId, "Closed", null, "Previous uncertain OpenShift confirmed closed by manual statusRro."); return true; }
            return false;
        }

        /// <summary>
        /// Mirrors the remote shift into local state and returns whether anything was written. An
        /// open shift is written as Open, or as NeedsReview for a foreign signer. A closed shift is
        /// written as Closed unless a service job is in Sending and force is false, so a send in
        /// flight is not recorded as closed before its outcome is known.
        /// </summary>
        private bool ApplyRemoteShiftObservation(long storeId, PrroNativeProfileExecutionRow row, PrroDpsStatusResponse status, string localSigner, bool force)
        {
            if (!status.IsSuccess) return false;
            if (status.OpenShift)
            {
                if (!PrroDpsTestExecutionPolicy.SignerMatches(status.LastSigner, localSigner)) { _readinessRepo.SetShiftState(storeId, row.FiscalProfileId, "NeedsReview", null, "Remote TEST shift is open by another signer."); return true; }
                _readinessRepo.SetShiftState(storeId, row.FiscalProfileId, "Open", null, null);
                return true;
            }
            if (force || row.ServiceJob == null || row.ServiceJob.Status != "Sending")
            {
                _readinessRepo.SetShiftState(storeId, row.FiscalProfileId, "Closed", null, null);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The NeedsReview flag is derived from the state string by ordinal match. The operation
        /// type is fixed as OpenShift because only the OpenShift path builds results here.
        /// </summary>
        private static PrroDpsTestServiceExecutionResult Finish(long job, long profile, string state, bool success, bool remote, int? code, string dpsId, string message)
        {
            return new PrroDpsTestServiceExecutionResult { ServiceJobId = job, FiscalProfileId = profile, OperationType = "OpenShift", FinalState = state, Success = success, NeedsReview = string.Equals(state, "NeedsReview", StringComparison.Ordinal), RemoteCallStarted = remote, DpsStatusCode = code, DpsId = dpsId, Message = message };
        }
        /// <summary>
        /// Applies the same checks as GetAvailability but throws instead of reporting. The verified
        /// boundary is checked first, then configuration.
        /// </summary>
        private IPrroDpsTestExecutionRuntime DemandRuntime() { var runtime = PrroDpsTestRuntimeRegistry.Create(); if (!PrroProtocolContractRegistry.IsTestOnlyRuntimeVerified(runtime)) throw new InvalidOperationException("DPS TEST runtime не має підтвердженого TEST-only endpoint marker. Remote execution заблоковано."); if (!runtime.IsConfigured) throw new InvalidOperationException(runtime.ConfigurationMessage); return runtime; }
        /// <summary>
        /// A missing profile gets its own error. SingleOrDefault throws if the snapshot lists the
        /// same profile id twice.
        /// </summary>
        private PrroNativeProfileExecutionRow DemandProfile(long store, long profile) { var row = _readiness.GetSnapshot(store).Profiles.SingleOrDefault(x => x.FiscalProfileId == profile); if (row == null) throw new InvalidOperationException("Операційний Native ПРРО profile не знайдено."); return row; }
        private static void DemandFiscalNumber(PrroNativeProfileExecutionRow row) { if (string.IsNullOrWhiteSpace(row.Shift.FiscalNumber)) throw new InvalidOperationException("Для Native ПРРО не задано fiscal_number. DPS TEST виклик заблоковано."); }
        /// <summary>
        /// Merge(null, "infoRro: x") gives "infoRro: x"; merging "ping: y" into that gives
        /// "infoRro: x | ping: y".
        /// </summary>
        private static string Merge(string a, string b) { return string.IsNullOrWhiteSpace(a) ? b : a + " | " + b; }
    }
}
