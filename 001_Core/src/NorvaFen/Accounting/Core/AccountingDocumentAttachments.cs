/*
 * Holds plain data for document attachments. A draft carries the raw upload, the stored record
 * adds size, SHA-256 and state metadata, and each verification compares expected against actual
 * hash and size. The health report aggregates verifications, and its counts are recomputed from
 * Items on every read, with nothing cached.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingDocumentAttachmentDraft
    {
        public long AccountingDocumentId { get; set; }
        public string OriginalFileName { get; set; }
        public byte[] Content { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// New drafts default to "Indefinite" retention. RetainUntilDateLocal is nullable and stays
        /// null unless a caller sets it.
        /// </summary>
        public string RetentionKind { get; set; } = "Indefinite";
        public DateTime? RetainUntilDateLocal { get; set; }
    }

    public sealed class AccountingDocumentAttachment
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public long AccountingDocumentId { get; set; }
        public string OriginalFileName { get; set; }
        public string ContentType { get; set; }
        public long ContentSizeBytes { get; set; }
        public string ContentSha256 { get; set; }
        public string Memo { get; set; }
        public string RetentionKind { get; set; }
        public DateTime? RetainUntilDateLocal { get; set; }
        public string State { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public long? CreatedByUserId { get; set; }
        public DateTime? WithdrawnAtUtc { get; set; }
        public string WithdrawalReason { get; set; }
        public string LatestVerificationStatus { get; set; }
        public DateTime? LatestVerifiedAtUtc { get; set; }
    }

    public sealed class AccountingDocumentAttachmentContent
    {
        public AccountingDocumentAttachment Attachment { get; set; }
        public byte[] Content { get; set; }
    }

    public sealed class AccountingDocumentAttachmentVerification
    {
        public long RunId { get; set; }
        public long AttachmentId { get; set; }
        public string Status { get; set; }
        public string ExpectedSha256 { get; set; }
        public string ActualSha256 { get; set; }
        public long ExpectedSizeBytes { get; set; }
        public long ActualSizeBytes { get; set; }
        public DateTime VerifiedAtUtc { get; set; }
        /// <summary>
        /// Only the exact, case-sensitive status "Match" counts as passed. Any other value,
        /// including null or "match", counts as not passed.
        /// </summary>
        public bool Passed { get { return Status == "Match"; } }
    }

    public sealed class AccountingDocumentAttachmentEvent
    {
        public long Id { get; set; }
        public long AttachmentId { get; set; }
        public string EventKind { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public long? CreatedByUserId { get; set; }
    }

    public sealed class AccountingDocumentAttachmentHealthReport
    {
        public List<AccountingDocumentAttachmentVerification> Items { get; set; } = new List<AccountingDocumentAttachmentVerification>();
        /// <summary>
        /// Each read enumerates Items again. Setting Items to null makes these counts throw
        /// ArgumentNullException. MatchCount plus MismatchCount always equals Items.Count.
        /// </summary>
        public int MatchCount { get { return System.Linq.Enumerable.Count(Items, x => x.Passed); } }
        public int MismatchCount { get { return System.Linq.Enumerable.Count(Items, x => !x.Passed); } }
        /// <summary>
        /// An empty report has no mismatches and so reports Passed as true. One failed item out of,
        /// say, ten makes it false.
        /// </summary>
        public bool Passed { get { return MismatchCount == 0; } }
    }
}
