/*
 * Defines the native submission state vocabulary and the rules for moving between those states.
 * The automatic transition guard allows only forward moves: Prepared, then Signed, then Sending,
 * then a terminal or uncertain state. Uncertain submissions are resolved only through evidence
 * comparison, which yields Accepted, Rejected or NeedsReview. A send lease carries the signed
 * container bytes for one transport attempt and clears them on Dispose.
 */
using System;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Native-side submission identity states. These are intentionally distinct
    /// from the legacy COM submission lifecycle: Native QUEUED_FILE/PROCESSING/
    /// ACCEPTED and equivalent future strings must not drive native transitions.
    /// </summary>
    public static class PrroNativeSubmissionStates
    {
        public const string Prepared = "Prepared";
        public const string Signed = "Signed";
        public const string Sending = "Sending";
        public const string Accepted = "Accepted";
        public const string Rejected = "Rejected";
        public const string TransportUnknown = "TransportUnknown";
        public const string NeedsReview = "NeedsReview";
        /// <summary>
        /// Comparison is ordinal and case-sensitive, so "accepted" is not a known state.
        /// </summary>
        public static bool IsKnown(string value) { return value == Prepared || value == Signed || value == Sending || value == Accepted || value == Rejected || value == TransportUnknown || value == NeedsReview; }
        /// <summary>
        /// Only Accepted and Rejected are terminal. TransportUnknown and NeedsReview remain open
        /// for evidence resolution.
        /// </summary>
        public static bool IsTerminal(string value) { return value == Accepted || value == Rejected; }
    }

    public sealed class PrroNativeSubmissionSnapshot
    {
        public long Id { get; set; }
        public long FiscalJobId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string SourceKind { get; set; }
        public long SourceId { get; set; }
        public string DocumentUid { get; set; }
        public int LocalNumber { get; set; }
        public int DocumentTypeCode { get; set; }
        public string FiscalNumber { get; set; }
        public string XmlSha256 { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public string SignedContainerSha256 { get; set; }
        public string State { get; set; }
        public int SendAttemptCount { get; set; }
        public long? HandoffId { get; set; }
        public long? TransportResultId { get; set; }
        public int? DpsStatusCode { get; set; }
        public string DpsId { get; set; }
        public string ResolutionKind { get; set; }
        public string LastError { get; set; }
        public DateTime PreparedAtUtc { get; set; }
        public DateTime? SignedAtUtc { get; set; }
        public DateTime? SendingStartedAtUtc { get; set; }
        public DateTime? TerminalAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    public sealed class PrroNativeSubmissionSendLease : IDisposable
    {
        /// <summary>
        /// Snapshot of the submission identity and hashes for one send attempt, held together with
        /// the signed bytes.
        /// </summary>
        public long SubmissionId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public int LocalNumber { get; set; }
        public string FiscalNumber { get; set; }
        public string XmlSha256 { get; set; }
        public string SignedContainerSha256 { get; set; }
        /// <summary>
        /// Valid ONLY while this durable Sending lease is active. Caller must
        /// transmit immediately and then Dispose/zero this copied array.
        /// </summary>
        public byte[] SignedContainer { get; set; }
        public int AttemptNumber { get; set; }
        /// <summary>
        /// Passes the container to the zeroing helper and then drops the reference, so later
        /// readers see null.
        /// </summary>
        public void Dispose() { PrroTestCheckRequestMaterial.Zero(SignedContainer); SignedContainer = null; }
    }

    public static class PrroNativeSubmissionPolicy
    {
        public static void DemandAutomaticTransition(string from, string to)
        {
            // Unknown state strings on either side are rejected before the transition table is
            // consulted.
            if (!PrroNativeSubmissionStates.IsKnown(from) || !PrroNativeSubmissionStates.IsKnown(to)) throw new InvalidOperationException("Unknown Native PRRO submission state.");
            // The allowed moves are: Prepared to Signed or NeedsReview, Signed to Sending or
            // NeedsReview, and Sending to Accepted, Rejected, TransportUnknown or NeedsReview. Any
            // other pair throws. For example, Sending back to Signed throws, and nothing may leave
            // Accepted, Rejected, TransportUnknown or NeedsReview automatically.
            var allowed = (from == PrroNativeSubmissionStates.Prepared && (to == PrroNativeSubmissionStates.Signed || to == PrroNativeSubmissionStates.NeedsReview))
                || (from == PrroNativeSubmissionStates.Signed && (to == PrroNativeSubmissionStates.Sending || to == PrroNativeSubmissionStates.NeedsReview))
                || (from == PrroNativeSubmissionStates.Sending && (to == PrroNativeSubmissionStates.Accepted || to == PrroNativeSubmissionStates.Rejected || to == PrroNativeSubmissionStates.TransportUnknown || to == PrroNativeSubmissionStates.NeedsReview));
            if (!allowed) throw new InvalidOperationException("Forbidden automatic Native PRRO submission transition: " + from + " -> " + to + ".");
        }

        /// <summary>
        /// Evidence-only resolver. It may create terminal Native PRRO vocabulary,
        /// but never returns a transition merely because an ordinary XML file exists.
        /// </summary>
        public static string ResolveUncertain(int expectedLocalNumber, string expectedXmlSha256, NorvaFen.Models.PrroReconciliationEvidence evidence)
        {
            // Without a well-formed expected hash, no evidence can be matched, so the result is
            // always NeedsReview.
            if (!PrroTransportHandoffPolicy.IsSha256(expectedXmlSha256)) return PrroNativeSubmissionStates.NeedsReview;
            // The evaluated model is compared as a string. Only "ConfirmedAccepted" and
            // "ConfirmedNotSaved" lead to a terminal state.
            var model = PrroTransportReconciliationPolicy.Evaluate(expectedLocalNumber, evidence);
            if (model == "ConfirmedAccepted")
            {
                // Acceptance also requires the observed XML hash to be valid and equal to the
                // expected one, ignoring case. Matching local numbers with a differing hash
                // therefore still gives NeedsReview.
                if (evidence == null || !PrroTransportHandoffPolicy.IsSha256(evidence.ObservedXmlSha256) || !string.Equals(expectedXmlSha256, evidence.ObservedXmlSha256, StringComparison.OrdinalIgnoreCase)) return PrroNativeSubmissionStates.NeedsReview;
                return PrroNativeSubmissionStates.Accepted;
            }
            return model == "ConfirmedNotSaved" ? PrroNativeSubmissionStates.Rejected : PrroNativeSubmissionStates.NeedsReview;
        }

        /// <summary>
        /// Transport may start only from Signed, using an ordinal comparison.
        /// </summary>
        public static bool MayBeginTransport(string state) { return string.Equals(state, PrroNativeSubmissionStates.Signed, StringComparison.Ordinal); }
        public static bool MayResolveByEvidence(string state) { return state == PrroNativeSubmissionStates.TransportUnknown || state == PrroNativeSubmissionStates.NeedsReview; }
    }
}
