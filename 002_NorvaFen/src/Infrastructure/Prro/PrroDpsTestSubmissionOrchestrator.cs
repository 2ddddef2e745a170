/*
 * Runs one TEST send of a stored signed submission and records the transport outcome in the
 * repository. Preview runs only the gate. ExecuteOnceAsync demands permission, reloads the
 * submission, runs the gate again and encodes the date value, all before anything durable changes.
 * It then takes a Sending lease, builds the request from the lease, calls the adapter once and
 * records the normalized outcome. Once Sending is committed, failures are recorded as
 * TransportUnknown; a cancellation is rethrown after recording, and any other exception returns
 * the reloaded snapshot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroDpsTestSubmissionOrchestrator
    {
        private readonly PrroNativeSubmissionRepository _submissions;
        private readonly IPrroDpsTestSendAdapter _adapter;
        private readonly IPrroDpsDateTimeWireProvider _dateTime;

        /// <summary>
        /// A missing date-time provider is replaced by an unconfigured one, so the gate blocks with
        /// its message instead of a null reference occurring later.
        /// </summary>
        public PrroDpsTestSubmissionOrchestrator(PrroNativeSubmissionRepository submissions, IPrroDpsTestSendAdapter adapter, IPrroDpsDateTimeWireProvider dateTime)
        {
            _submissions = submissions ?? throw new ArgumentNullException("submissions");
            _adapter = adapter ?? throw new ArgumentNullException("adapter");
            _dateTime = dateTime ?? new UnconfiguredPrroDpsDateTimeWireProvider();
        }

        /// <summary>
        /// Side-effect free: the permission is only looked up, and nothing is read from or written
        /// to the repository.
        /// </summary>
        public PrroDpsTestSendExecutionPlan Preview(User user, PrroNativeSubmissionSnapshot submission, PrroNativeShiftSnapshot shift, DateTime utcNow)
        {
            if (user == null) throw new ArgumentNullException("user");
            return PrroDpsTestSendExecutionGate.Assess(PermissionService.Has(user, "prro.manage"), submission, shift, utcNow, _adapter, _dateTime);
        }

        /// <summary>
        /// The order keeps every check ahead of BeginSending, so a blocked gate or a bad date value
        /// throws while the submission is still untouched.
        /// </summary>
        public async Task<PrroNativeSubmissionSnapshot> ExecuteOnceAsync(User user, long fiscalJobId, DateTime documentLocalTime, PrroNativeShiftSnapshot shift, DateTime utcNow, CancellationToken cancellationToken)
        {
            if (user == null) throw new ArgumentNullException("user");
            PermissionService.Demand(user, "prro.manage", "реальний TEST-only sendChkV2");
            PrroNativeSubmissionSnapshot submission = _submissions.GetByJob(fiscalJobId) ?? throw new InvalidOperationException("Native PRRO durable submission was not found.");
            // true is passed for the permission flag because Demand has already run for this user.
            PrroDpsTestSendExecutionPlan plan = PrroDpsTestSendExecutionGate.Assess(true, submission, shift, utcNow, _adapter, _dateTime);
            if (!plan.CanExecute)
                throw new InvalidOperationException("DPS TEST send BLOCKED before durable Sending: " + plan.Reason);
            // Encoded before BeginSending so that a provider failure or a value of zero or below
            // leaves no durable Sending state behind.
            long dateTimeWireValue = _dateTime.EncodeReviewedWireValue(documentLocalTime);
            if (dateTimeWireValue <= 0L)
                throw new InvalidOperationException("Reviewed DPS date_time provider returned a non-positive value.");
            PrroNativeSubmissionSendLease lease = null;
            // Separates failures that happen before the durable Sending step from those after it;
            // only the latter are written back as TransportUnknown.
            bool sendingCommitted = false;
            try
            {
                lease = _submissions.BeginSending(fiscalJobId, utcNow);
                sendingCommitted = true;
                PrroDpsTestSendRequest request = new PrroDpsTestSendRequest
                {
                    FiscalProfileId = lease.FiscalProfileId,
                    FiscalNumber = lease.FiscalNumber,
                    DateTimeWireValue = dateTimeWireValue,
                    SignedContainer = lease.SignedContainer,
                    SignedContainerSha256 = lease.SignedContainerSha256,
                    LocalNumber = lease.LocalNumber,
                    CheckType = plan.CheckType
                };
                PrroDpsTestSendResult result = await _adapter.SendOnceAsync(request, cancellationToken).ConfigureAwait(false);
                if (result == null) throw new InvalidOperationException("DPS TEST adapter returned no result.");
                // The outcome time is taken fresh from DateTime.UtcNow, not from the utcNow
                // argument used by the gate.
                return _submissions.RecordTransportOutcome(fiscalJobId, NormalizeClassification(result.Classification), result.StatusCode, result.DpsId, null, null, result.ErrorMessage, DateTime.UtcNow);
            }
            catch (OperationCanceledException cancellation)
            {
                // Cancellation after Sending is recorded as unknown and then rethrown.
                // Cancellation before Sending is only rethrown.
                if (sendingCommitted) SafeRecordUnknown(fiscalJobId, "Cancellation after durable Sending: " + cancellation.Message);
                throw;
            }
            catch (Exception exception)
            {
                // After Sending, any failure, including a null adapter result, is recorded as
                // unknown, and the current snapshot is returned instead of the exception.
                if (sendingCommitted)
                {
                    SafeRecordUnknown(fiscalJobId, "Exception after durable Sending: " + exception.Message);
                    return _submissions.GetByJob(fiscalJobId);
                }
                throw;
            }
            finally
            {
                // The lease is released on every path once BeginSending has returned it.
                if (lease != null) lease.Dispose();
            }
        }

        /// <summary>
        /// Swallows any exception from recording so the caller's cancellation or exception handling
        /// continues.
        /// </summary>
        private void SafeRecordUnknown(long fiscalJobId, string message)
        {
            try { _submissions.RecordTransportOutcome(fiscalJobId, "TransportUnknown", null, null, null, null, message, DateTime.UtcNow); }
            catch { }
        }

        /// <summary>
        /// Only the four exact, case-sensitive values pass through. "accepted", null or anything
        /// else becomes NeedsReview.
        /// </summary>
        private static string NormalizeClassification(string value)
        {
            if (value == "Accepted" || value == "Rejected" || value == "TransportUnknown" || value == "NeedsReview") return value;
            return "NeedsReview";
        }
    }
}
