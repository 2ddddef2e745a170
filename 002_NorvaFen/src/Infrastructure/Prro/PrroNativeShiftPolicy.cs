/*
 * Models the durable native PRRO shift as a small state machine and decides whether the next
 * fiscal step may be prepared. The gate methods read a PrroNativeShiftSnapshot and return a
 * PrroNativeShiftGate with a reason instead of throwing. DemandPreparedTransition throws on any
 * change outside the Closed, OpeningPrepared, Open, ClosingPrepared cycle, except a move into
 * NeedsReview. State strings are compared ordinally and case-sensitively throughout.
 */
using System;
namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroNativeShiftStates
    {
        public const string Closed = "Closed";
        public const string OpeningPrepared = "OpeningPrepared";
        public const string Open = "Open";
        public const string ClosingPrepared = "ClosingPrepared";
        public const string NeedsReview = "NeedsReview";
        /// <summary>
        /// Requires an exact, case-sensitive match on one of the five state names; null is unknown.
        /// </summary>
        public static bool IsKnown(string value)
        {
            return value == Closed || value == OpeningPrepared || value == Open || value == ClosingPrepared || value == NeedsReview;
        }
    }

    public sealed class PrroNativeShiftSnapshot
    {
        public long FiscalProfileId { get; set; }
        public string State { get; set; }
        public DateTime? OpenedAtUtc { get; set; }
        public string OpeningDocumentUid { get; set; }
        public string OpeningXmlSha256 { get; set; }
        public int? LastAcceptedLocalNumber { get; set; }
        public string LastAcceptedXmlSha256 { get; set; }
        public string PendingDocumentUid { get; set; }
        public string PendingDocumentKind { get; set; }
        public string PendingXmlSha256 { get; set; }
        public string LastError { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public bool IsOpen { get { return string.Equals(State, PrroNativeShiftStates.Open, StringComparison.Ordinal); } }
        public bool HasPreparedMutation { get { return string.Equals(State, PrroNativeShiftStates.OpeningPrepared, StringComparison.Ordinal) || string.Equals(State, PrroNativeShiftStates.ClosingPrepared, StringComparison.Ordinal); } }
        /// <summary>
        /// Shallow copy; every member is a string, number or date, so changing the copy's
        /// properties leaves the original untouched.
        /// </summary>
        public PrroNativeShiftSnapshot Clone() { return (PrroNativeShiftSnapshot)MemberwiseClone(); }
    }

    public sealed class PrroNativeShiftGate
    {
        public bool Allowed { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Set only by CanPrepareFiscalReceipt, when the shift is 24 hours old or more.
        /// </summary>
        public bool Warning24Hours { get; set; }
    }

    public sealed class PrroOpenShiftCandidate
    {
        public long FiscalProfileId { get; set; }
        public PrroFiscalXmlCoreArtifact HeadOnlyArtifact { get; set; }
        public string SafetyStatus { get; set; }
    }

    public static class PrroNativeShiftPolicy
    {
        public static readonly TimeSpan MaximumShiftAge = TimeSpan.FromHours(24);
        public static PrroNativeShiftGate CanPrepareOpen(PrroNativeShiftSnapshot shift)
        {
            // A missing row may prepare an opening, the same as Closed.
            if (shift == null) return Allow("No durable shift row exists; treat as Closed for preparation only.");
            if (!PrroNativeShiftStates.IsKnown(shift.State)) return Block("Unknown durable PRRO shift state.");
            if (shift.State == PrroNativeShiftStates.Closed) return Allow("Shift is Closed.");
            if (shift.State == PrroNativeShiftStates.NeedsReview) return Block("Shift requires reconciliation before a new opening document.");
            // Reaching this line means OpeningPrepared, Open or ClosingPrepared, and each of these
            // blocks a new opening.
            return Block("Shift is not Closed: " + shift.State + ".");
        }

        public static PrroNativeShiftGate CanPrepareFiscalReceipt(PrroNativeShiftSnapshot shift, DateTime utcNow)
        {
            if (shift == null || shift.State != PrroNativeShiftStates.Open) return Block("Native PRRO shift is not Open.");
            if (!shift.OpenedAtUtc.HasValue) return Block("Open shift has no durable opened_at timestamp.");
            // For a shift opened at 08:00 UTC, receipts are blocked from 08:00 the next day,
            // because an age of exactly 24 hours meets the limit; at 07:59 they are still allowed.
            var age = utcNow - shift.OpenedAtUtc.Value;
            // A negative age means opened_at lies after utcNow, which also blocks.
            if (age < TimeSpan.Zero) return Block("Shift opened_at is in the future.");
            if (age >= MaximumShiftAge) return new PrroNativeShiftGate{Allowed=false,Warning24Hours=true,Reason="Native PRRO shift reached/exceeded 24 hours; new fiscal receipts are blocked until shift closure/reconciliation."};
            return Allow("Native PRRO shift is Open and younger than 24 hours.");
        }

        public static PrroNativeShiftGate CanPrepareClose(PrroNativeShiftSnapshot shift, bool hasUncertainFiscalJobs)
        {
            if (shift == null || shift.State != PrroNativeShiftStates.Open) return Block("Only an Open shift can prepare closure.");
            // The caller decides what counts as uncertain; this method only reads the flag.
            if (hasUncertainFiscalJobs) return Block("Uncertain/NeedsReview fiscal jobs exist; close preparation is blocked.");
            return Allow("Open shift has no reported uncertain fiscal jobs.");
        }

        /// <summary>
        /// Checks only the pair of names and reads no snapshot. Any known state, NeedsReview
        /// included, may move to NeedsReview; no pair leads out of NeedsReview, and an unknown or
        /// null from-state is always rejected.
        /// </summary>
        public static void DemandPreparedTransition(string from, string to)
        {
            var valid = (from == PrroNativeShiftStates.Closed && to == PrroNativeShiftStates.OpeningPrepared)
                || (from == PrroNativeShiftStates.OpeningPrepared && to == PrroNativeShiftStates.Open)
                || (from == PrroNativeShiftStates.Open && to == PrroNativeShiftStates.ClosingPrepared)
                || (from == PrroNativeShiftStates.ClosingPrepared && to == PrroNativeShiftStates.Closed)
                || (PrroNativeShiftStates.IsKnown(from) && to == PrroNativeShiftStates.NeedsReview);
            if (!valid) throw new InvalidOperationException("Illegal Native PRRO shift transition: " + from + " -> " + to + ".");
        }

        private static PrroNativeShiftGate Allow(string reason) { return new PrroNativeShiftGate{Allowed=true,Reason=reason}; }
        private static PrroNativeShiftGate Block(string reason) { return new PrroNativeShiftGate{Allowed=false,Reason=reason}; }
    }
}
