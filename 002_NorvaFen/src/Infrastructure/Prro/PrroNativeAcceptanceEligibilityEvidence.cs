using System;
using System.Text;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Registry publication barrier. A rendered evidence report is NOT approval.
    /// Publication runs inside the SAME artifact-hash StoreRevision transaction
    /// that proposes the signer binding; verification test passes are re-checked
    /// from the exclusive locked store immediately before commit and rollback clears
    /// both the binding and this review state. CredentialCommitted remains false
    /// until a later independent persisted credential proof commits the same review
    /// generation and signer. TransportEligible remains always false.
    /// </summary>
    public sealed class PrroNativeAcceptanceEligibilityEvidence
    {
        /// <summary>
        /// Each flag is paired with a free-text status string; the renderer prints both, so a flag
        /// and its status can disagree and the report will show both as given.
        /// </summary>
        public bool ReviewEvidenceGenerated { get; set; }
        public string ReviewEvidenceStatus { get; set; }
        public bool Signer227kbl1PublishedForReview { get; set; }
        public string Signer227kbl1PublicationStatus { get; set; }
        public bool CredentialCommitted { get; set; }
        public string CredentialCommitStatus { get; set; }
        public bool SigningBackendCheckedUnopened { get; set; }
        public string SigningBackendCheckedStatus { get; set; }
        public bool TransportEligible { get; set; }
        public string TransportIneligibleReason { get; set; }
        public int OpenQuestionCount { get; set; }
    }

    public static class PrroNativeAcceptanceEligibilityEvidenceRenderer
    {
        /// <summary>
        /// Renders a fixed-order, one-line-per-field text report; null status strings render as
        /// empty values rather than failing, and trailing whitespace is trimmed from the result.
        /// </summary>
        public static string Render(PrroNativeAcceptanceEligibilityEvidence value, string apiAction)
        {
            if (value == null) throw new ArgumentNullException("value");
            var builder = new StringBuilder();
            builder.AppendLine("Review evidence: "
                + (value.ReviewEvidenceGenerated ? "GENERATED" : "NOT GENERATED"));
            builder.AppendLine("Evidence status: " + Clean(value.ReviewEvidenceStatus));
            builder.AppendLine("Signer 227kbl1 EVIDENCE/PUBLICATION: "
                + (value.Signer227kbl1PublishedForReview ? "PUBLISHED" : "NOT PUBLISHED"));
            builder.AppendLine("Publication status: " + Clean(value.Signer227kbl1PublicationStatus));
            builder.AppendLine("Credential/binding commit: "
                + (value.CredentialCommitted ? "COMMITTED" : "NOT COMMITTED"));
            builder.AppendLine("Commit status: " + Clean(value.CredentialCommitStatus));
            builder.AppendLine("Hardware key/API state: "
                + (value.SigningBackendCheckedUnopened
                    ? "CHECKED/OPEN/CLOSED OR PRIOR ATTEMPT BOUND"
                    : "UNCHECKED"));
            builder.AppendLine("Key/API status: " + Clean(value.SigningBackendCheckedStatus));
            builder.AppendLine("TEST transport eligible: "
                + (value.TransportEligible ? "YES" : "NO / REMAINS BLOCKED"));
            builder.AppendLine("Reason: " + Clean(value.TransportIneligibleReason));
            // Negative counts are shown as 0, so a bad count never renders as a negative number of
            // open questions.
            builder.AppendLine("Open prerequisite questions: "
                + Math.Max(0, value.OpenQuestionCount));
            builder.AppendLine("API action: " + Clean(apiAction));
            return builder.ToString().TrimEnd();
        }
        /// <summary>
        /// Null becomes empty, every occurrence of the two-character sequence backtick-zero is
        /// removed, then surrounding whitespace is trimmed.
        /// </summary>
        static string Clean(string value)
        {
            return (value ?? string.Empty).Replace("`0", string.Empty).Trim();
        }
    }
}
