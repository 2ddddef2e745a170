/*
 * Projects a job's final or uncertain submission outcome onto its chain reservation and onto the
 * shift state kept per fiscal profile. Project loads both records and requires a submission state
 * of Accepted, Rejected, TransportUnknown or NeedsReview plus matching identity. It then runs one
 * chain step and one shift step picked by that state. Accepted confirms the chain and opens or
 * advances the shift, Rejected marks the chain NotAccepted and can close the shift, and the
 * uncertain states mark the chain NeedsReview. Each step reports whether it wrote, and shift steps
 * flag NeedsReview when the stored shift cannot take the outcome.
 */
using System;

using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Outcome of one Project call. The Changed flags say whether a chain or shift write happened,
    /// NeedsReview says local shift state could not absorb the outcome, and the state fields are
    /// re-read after the writes.
    /// </summary>
    public sealed class PrroNativeOutcomeProjectionResult
    {
        public long FiscalJobId { get; set; }
        public string SubmissionState { get; set; }
        public string ChainState { get; set; }
        public string ShiftState { get; set; }
        public bool ChainChanged { get; set; }
        public bool ShiftChanged { get; set; }
        public bool NeedsReview { get; set; }
        public string Message { get; set; }
    }

    public static class PrroNativeOutcomeProjectionPolicy
    {
        /// <summary>
        /// An opening document means DocumentTypeCode 108 with LocalNumber 0. For example, type 108
        /// with LocalNumber 3 is neither opening nor receipt, so its Accepted projection only flags
        /// NeedsReview.
        /// </summary>
        public static bool IsOpeningDocument(PrroNativeSubmissionSnapshot submission)
        {
            return submission != null
                && submission.DocumentTypeCode == 108
                && submission.LocalNumber == 0;
        }

        /// <summary>
        /// Any submission with DocumentTypeCode 0 counts as a receipt, whatever its LocalNumber.
        /// </summary>
        public static bool IsReceiptDocument(PrroNativeSubmissionSnapshot submission)
        {
            return submission != null
                && submission.DocumentTypeCode == 0;
        }

        public static void DemandSubmissionTerminalOrUncertain(PrroNativeSubmissionSnapshot submission)
        {
            if (submission == null) throw new ArgumentNullException("submission");

            // Prepared, Signed, Sending, null or any other state throws, so projection never runs
            // for a submission still in flight.
            if (submission.State != "Accepted" &&
                submission.State != "Rejected" &&
                submission.State != "TransportUnknown" &&
                submission.State != "NeedsReview")
            {
                throw new InvalidOperationException(
                    "Outcome projection requires Accepted/Rejected/TransportUnknown/NeedsReview submission.");
            }
        }

        /// <summary>
        /// Returns true when either side is null or the shift has no pending identity. Each
        /// non-blank pending field must equal the submission's value, ignoring case; for example,
        /// PendingDocumentUid "A" against DocumentUid "B" gives false.
        /// </summary>
        public static bool PendingIdentityCompatible(
            PrroNativeShiftSnapshot shift,
            PrroNativeSubmissionSnapshot submission)
        {
            if (shift == null || submission == null) return true;

            if (!string.IsNullOrWhiteSpace(shift.PendingDocumentUid) &&
                !string.Equals(
                    shift.PendingDocumentUid,
                    submission.DocumentUid,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(shift.PendingXmlSha256) &&
                !string.Equals(
                    shift.PendingXmlSha256,
                    submission.XmlSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
    }

    public sealed class PrroNativeOutcomeProjectionService
    {
        private readonly PrroNativeSubmissionRepository _submissions;
        private readonly PrroNativeChainRepository _chain;
        private readonly PrroNativeShiftStateRepository _shifts;

        public PrroNativeOutcomeProjectionService(
            PrroNativeSubmissionRepository submissions,
            PrroNativeChainRepository chain,
            PrroNativeShiftStateRepository shifts)
        {
            _submissions = submissions ?? throw new ArgumentNullException("submissions");
            _chain = chain ?? throw new ArgumentNullException("chain");
            _shifts = shifts ?? throw new ArgumentNullException("shifts");
        }

        /// <summary>
        /// The job id is not range-checked here; a job with no submission throws before any other
        /// read.
        /// </summary>
        public PrroNativeOutcomeProjectionResult Project(long fiscalJobId, DateTime utcNow)
        {
            PrroNativeSubmissionSnapshot submission = _submissions.GetByJob(fiscalJobId)
                ?? throw new InvalidOperationException("Durable Native PRRO submission was not found.");

            PrroNativeOutcomeProjectionPolicy.DemandSubmissionTerminalOrUncertain(submission);

            PrroNativeChainReservation reservation = _chain.GetByJob(fiscalJobId)
                ?? throw new InvalidOperationException("Native PRRO chain reservation was not found.");

            // Identity is verified before any write, so a mismatched reservation leaves chain and
            // shift untouched.
            DemandIdentity(submission, reservation);

            PrroNativeOutcomeProjectionResult result =
                new PrroNativeOutcomeProjectionResult
                {
                    FiscalJobId = fiscalJobId,
                    SubmissionState = submission.State
                };

            // Chain is handled before shift in every branch, so a shift step that flags review
            // still leaves the chain write in place, as the Accepted and Rejected messages report.
            if (submission.State == "Accepted")
            {
                result.ChainChanged = EnsureChainAccepted(submission, reservation, utcNow);
                result.ShiftChanged = ProjectAcceptedShift(submission, utcNow, result);

                result.Message = result.NeedsReview
                    ? "Submission Accepted and chain advanced, but local shift projection needs review."
                    : "Accepted submission projected to exact XML chain and Native PRRO shift state.";
            }
            else if (submission.State == "Rejected")
            {
                result.ChainChanged = EnsureChainNotAccepted(submission, reservation, utcNow);
                result.ShiftChanged = ProjectRejectedShift(submission, utcNow, result);

                result.Message = result.NeedsReview
                    ? "Rejected submission finalized in chain; shift projection needs review."
                    : "Rejected submission finalized without advancing accepted XML chain.";
            }
            else
            {
                // TransportUnknown and NeedsReview land here. NeedsReview is set on the result
                // unconditionally because the outcome itself is unknown.
                result.ChainChanged = EnsureChainNeedsReview(submission, reservation, utcNow);
                result.ShiftChanged = ProjectUncertainShift(submission, utcNow);
                result.NeedsReview = true;
                result.Message =
                    "Uncertain submission projected to NeedsReview; next chain document remains blocked.";
            }

            // Both records are read again after projection, so the result shows what is stored
            // now; the shift is looked up by profile, not by job.
            PrroNativeChainReservation finalChain = _chain.GetByJob(fiscalJobId);
            PrroNativeShiftSnapshot finalShift = _shifts.Get(submission.FiscalProfileId);
            result.ChainState = finalChain == null ? null : finalChain.State;
            result.ShiftState = finalShift == null ? null : finalShift.State;
            return result;
        }

        /// <summary>
        /// Repeat calls are no-ops once the reservation is Accepted with the same XML SHA. An
        /// Accepted reservation with another SHA, or a NotAccepted one, is a conflict and throws.
        /// </summary>
        private bool EnsureChainAccepted(
            PrroNativeSubmissionSnapshot submission,
            PrroNativeChainReservation reservation,
            DateTime utcNow)
        {
            if (reservation.State == "Accepted")
            {
                if (!string.Equals(
                    reservation.PreparedXmlSha256,
                    submission.XmlSha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Already-Accepted chain reservation has a different XML SHA.");
                }

                return false;
            }

            if (reservation.State == "NotAccepted")
            {
                throw new InvalidOperationException(
                    "Durable submission is Accepted but chain reservation is already NotAccepted.");
            }

            // A reservation still Reserved is first marked Prepared with the submission's SHA,
            // then confirmed. Prepared, NeedsReview or any other state goes straight to
            // ConfirmAccepted.
            if (reservation.State == "Reserved")
            {
                reservation = _chain.MarkPrepared(
                    submission.FiscalJobId,
                    submission.XmlSha256,
                    utcNow);
            }

            _chain.ConfirmAccepted(
                submission.FiscalJobId,
                submission.XmlSha256,
                "Projected from durable submission Accepted.",
                utcNow);

            return true;
        }

        /// <summary>
        /// Already NotAccepted returns false and Accepted throws. Every other state, Reserved
        /// included, goes directly to ConfirmNotAccepted without a Prepared step.
        /// </summary>
        private bool EnsureChainNotAccepted(
            PrroNativeSubmissionSnapshot submission,
            PrroNativeChainReservation reservation,
            DateTime utcNow)
        {
            if (reservation.State == "NotAccepted")
            {
                return false;
            }

            if (reservation.State == "Accepted")
            {
                throw new InvalidOperationException(
                    "Durable submission is Rejected but chain reservation is already Accepted.");
            }

            _chain.ConfirmNotAccepted(
                submission.FiscalJobId,
                "Projected from durable deterministic Rejected outcome.",
                utcNow);

            return true;
        }

        /// <summary>
        /// Already NeedsReview returns false and either final state throws. Reserved is first
        /// marked Prepared so the SHA is recorded before the review mark, whose reason names the
        /// submission state.
        /// </summary>
        private bool EnsureChainNeedsReview(
            PrroNativeSubmissionSnapshot submission,
            PrroNativeChainReservation reservation,
            DateTime utcNow)
        {
            if (reservation.State == "NeedsReview")
            {
                return false;
            }

            if (reservation.State == "Accepted" ||
                reservation.State == "NotAccepted")
            {
                throw new InvalidOperationException(
                    "Uncertain submission conflicts with already-final chain reservation.");
            }

            if (reservation.State == "Reserved")
            {
                reservation = _chain.MarkPrepared(
                    submission.FiscalJobId,
                    submission.XmlSha256,
                    utcNow);
            }

            _chain.MarkNeedsReview(
                submission.FiscalJobId,
                "Projected from durable " + submission.State + "; reconcile before any next document.",
                utcNow);

            return true;
        }

        /// <summary>
        /// Shift handling for an Accepted outcome splits on document kind: an opening document
        /// opens the shift, a receipt advances its last accepted number, and anything else only
        /// flags review.
        /// </summary>
        private bool ProjectAcceptedShift(
            PrroNativeSubmissionSnapshot submission,
            DateTime utcNow,
            PrroNativeOutcomeProjectionResult result)
        {
            PrroNativeShiftSnapshot shift = _shifts.Get(submission.FiscalProfileId);

            if (PrroNativeOutcomeProjectionPolicy.IsOpeningDocument(submission))
            {
                // Re-projecting the same opening is a no-op: an Open shift whose OpeningXmlSha256
                // already equals this submission's SHA returns false.
                if (shift != null &&
                    shift.State == "Open" &&
                    string.Equals(
                        shift.OpeningXmlSha256,
                        submission.XmlSha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Opening is allowed only from Closed, OpeningPrepared or NeedsReview, or when no
                // shift is stored. For example, an Open shift opened by a different document is
                // left alone and flagged for review.
                if (shift != null &&
                    shift.State != "Closed" &&
                    shift.State != "OpeningPrepared" &&
                    shift.State != "NeedsReview")
                {
                    result.NeedsReview = true;
                    return false;
                }

                // A shift left in NeedsReview by an uncertain opening holds that document's UID
                // and SHA as pending, so only the same document can now open it.
                if (!PrroNativeOutcomeProjectionPolicy.PendingIdentityCompatible(shift, submission))
                {
                    result.NeedsReview = true;
                    return false;
                }

                // Starts from Clone() of the stored shift, or a new snapshot for the profile when
                // none exists, then overwrites the opening, last accepted and pending fields.
                PrroNativeShiftSnapshot open = shift == null
                    ? new PrroNativeShiftSnapshot
                    {
                        FiscalProfileId = submission.FiscalProfileId
                    }
                    : shift.Clone();

                open.State = "Open";
                // The submission's TerminalAtUtc is preferred; utcNow is used only when that is
                // null.
                open.OpenedAtUtc = submission.TerminalAtUtc ?? utcNow.ToUniversalTime();
                open.OpeningDocumentUid = submission.DocumentUid;
                open.OpeningXmlSha256 = submission.XmlSha256;
                open.LastAcceptedLocalNumber = submission.LocalNumber;
                open.LastAcceptedXmlSha256 = submission.XmlSha256;
                open.PendingDocumentUid = null;
                open.PendingDocumentKind = null;
                open.PendingXmlSha256 = null;
                open.LastError = null;
                _shifts.Save(open);
                return true;
            }

            if (PrroNativeOutcomeProjectionPolicy.IsReceiptDocument(submission))
            {
                // A receipt needs an Open shift; with no shift or any other state it is flagged
                // for review and nothing is saved.
                if (shift == null || shift.State != "Open")
                {
                    result.NeedsReview = true;
                    return false;
                }

                // A receipt at or below the last accepted number is already reflected in the shift.
                if (shift.LastAcceptedLocalNumber >= submission.LocalNumber)
                {
                    return false;
                }

                // For example, LastAcceptedLocalNumber 5 and receipt 6 saves 6 with the receipt's
                // SHA and clears LastError, leaving the opening fields as they were.
                PrroNativeShiftSnapshot advanced = shift.Clone();
                advanced.LastAcceptedLocalNumber = submission.LocalNumber;
                advanced.LastAcceptedXmlSha256 = submission.XmlSha256;
                advanced.LastError = null;
                _shifts.Save(advanced);
                return true;
            }

            result.NeedsReview = true;
            return false;
        }

        /// <summary>
        /// Only a rejected opening document touches the shift; a rejected receipt returns false and
        /// leaves the shift as stored.
        /// </summary>
        private bool ProjectRejectedShift(
            PrroNativeSubmissionSnapshot submission,
            DateTime utcNow,
            PrroNativeOutcomeProjectionResult result)
        {
            if (!PrroNativeOutcomeProjectionPolicy.IsOpeningDocument(submission))
            {
                return false;
            }

            PrroNativeShiftSnapshot shift = _shifts.Get(submission.FiscalProfileId);

            // A rejected opening cannot close a shift that is already Open, so that case is
            // flagged for review instead.
            if (shift != null && shift.State == "Open")
            {
                result.NeedsReview = true;
                return false;
            }

            if (!PrroNativeOutcomeProjectionPolicy.PendingIdentityCompatible(shift, submission))
            {
                result.NeedsReview = true;
                return false;
            }

            // Any other state, or no shift, is saved as Closed with opening and pending fields
            // cleared. LastAcceptedLocalNumber is kept, and the save happens on every call, so a
            // repeat call returns true again.
            PrroNativeShiftSnapshot closed = shift == null
                ? new PrroNativeShiftSnapshot
                {
                    FiscalProfileId = submission.FiscalProfileId
                }
                : shift.Clone();

            closed.State = "Closed";
            closed.OpenedAtUtc = null;
            closed.OpeningDocumentUid = null;
            closed.OpeningXmlSha256 = null;
            closed.PendingDocumentUid = null;
            closed.PendingDocumentKind = null;
            closed.PendingXmlSha256 = null;
            closed.LastError = "Opening service was deterministically Rejected; local shift remains Closed.";
            _shifts.Save(closed);
            return true;
        }

        /// <summary>
        /// For an uncertain opening, the shift becomes NeedsReview with this document recorded as
        /// pending. For other documents, only LastError changes on an existing shift, and with no
        /// shift nothing is saved.
        /// </summary>
        private bool ProjectUncertainShift(
            PrroNativeSubmissionSnapshot submission,
            DateTime utcNow)
        {
            PrroNativeShiftSnapshot shift = _shifts.Get(submission.FiscalProfileId);

            if (PrroNativeOutcomeProjectionPolicy.IsOpeningDocument(submission))
            {
                PrroNativeShiftSnapshot review = shift == null
                    ? new PrroNativeShiftSnapshot
                    {
                        FiscalProfileId = submission.FiscalProfileId
                    }
                    : shift.Clone();

                review.State = "NeedsReview";
                // Recording the pending UID and SHA lets PendingIdentityCompatible match a later
                // Accepted or Rejected projection of this same opening document.
                review.PendingDocumentUid = submission.DocumentUid;
                review.PendingDocumentKind = "OpenShift";
                review.PendingXmlSha256 = submission.XmlSha256;
                review.LastError =
                    "Opening service outcome is uncertain (" + submission.State +
                    "); reconcile DPS state.";
                _shifts.Save(review);
                return true;
            }

            if (shift != null)
            {
                PrroNativeShiftSnapshot review = shift.Clone();
                review.LastError =
                    "Fiscal document outcome is uncertain (" + submission.State +
                    "); chain is blocked until reconciliation.";
                _shifts.Save(review);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Profile, job and local number must agree, and the submission SHA must pass
        /// PrroTransportHandoffPolicy.IsSha256. The reservation's prepared SHA is compared only
        /// when it is not blank; a reservation with a blank PreparedXmlSha256 skips that
        /// comparison.
        /// </summary>
        private static void DemandIdentity(
            PrroNativeSubmissionSnapshot submission,
            PrroNativeChainReservation reservation)
        {
            if (submission.FiscalProfileId != reservation.FiscalProfileId ||
                submission.FiscalJobId != reservation.FiscalJobId ||
                submission.LocalNumber != reservation.LocalNumber ||
                !PrroTransportHandoffPolicy.IsSha256(submission.XmlSha256))
            {
                throw new InvalidOperationException("Submission/chain identity mismatch.");
            }

            if (!string.IsNullOrWhiteSpace(reservation.PreparedXmlSha256) &&
                !string.Equals(
                    reservation.PreparedXmlSha256,
                    submission.XmlSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Submission XML SHA differs from chain Prepared SHA.");
            }
        }
    }
}
