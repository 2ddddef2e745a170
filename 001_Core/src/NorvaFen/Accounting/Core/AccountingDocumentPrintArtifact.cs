/*
 * Carries the data of a printed PDF form for an accounting document through its stages. A snapshot
 * holds the document detail and attachments that were read, together with their source
 * fingerprint. A rendered PDF holds the output bytes, and the draft bundles those for validation
 * and storage. The stored artifact records a hash and size in place of the bytes, and verification
 * and event records track later checks against it. None of these types has logic beyond the
 * verification pass flag.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingDocumentPrintSnapshot
    {
        public AccountingDocumentDetail Document { get; set; }
        public IReadOnlyList<AccountingDocumentAttachment> Attachments { get; set; }
        public string SourceSha256 { get; set; }
    }

    public sealed class AccountingDocumentRenderedPdf
    {
        public byte[] Bytes { get; set; }
        public int PageCount { get; set; }
        public string OutputFileName { get; set; }
    }

    /// <summary>
    /// Validated by AccountingDocumentPrintPolicy.DemandArtifact, which also replaces
    /// OutputFileName with its checked form.
    /// </summary>
    public sealed class AccountingDocumentPrintArtifactDraft
    {
        public long OrganizationId { get; set; }
        public long AccountingDocumentId { get; set; }
        public string TemplateCode { get; set; }
        public int TemplateVersion { get; set; }
        public string SourceSha256 { get; set; }
        public string SourceDocumentStatus { get; set; }
        public string OutputFileName { get; set; }
        public int PageCount { get; set; }
        public byte[] PdfBytes { get; set; }
    }

    /// <summary>
    /// Keeps the PDF size and hash rather than the bytes; the content type pairs an artifact with
    /// its bytes when they are loaded.
    /// </summary>
    public sealed class AccountingDocumentPrintArtifact
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public long AccountingDocumentId { get; set; }
        public string TemplateCode { get; set; }
        public int TemplateVersion { get; set; }
        public string SourceSha256 { get; set; }
        public string SourceDocumentStatus { get; set; }
        public string OutputFileName { get; set; }
        public int PageCount { get; set; }
        public long PdfSizeBytes { get; set; }
        public string PdfSha256 { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public long? CreatedByUserId { get; set; }
        public string LatestVerificationStatus { get; set; }
        public DateTime? LatestVerifiedAtUtc { get; set; }
    }

    public sealed class AccountingDocumentPrintArtifactContent
    {
        public AccountingDocumentPrintArtifact Artifact { get; set; }
        public byte[] PdfBytes { get; set; }
    }

    public sealed class AccountingDocumentPrintVerification
    {
        public long RunId { get; set; }
        public long ArtifactId { get; set; }
        public string Status { get; set; }
        public string ExpectedSha256 { get; set; }
        public string ActualSha256 { get; set; }
        public long ExpectedSizeBytes { get; set; }
        public long ActualSizeBytes { get; set; }
        public DateTime VerifiedAtUtc { get; set; }
        /// <summary>
        /// Only the exact, case-sensitive status Match counts as passed; any other status,
        /// including null, is a failure.
        /// </summary>
        public bool Passed { get { return string.Equals(Status, "Match", StringComparison.Ordinal); } }
    }

    public sealed class AccountingDocumentPrintEvent
    {
        public long Id { get; set; }
        public long ArtifactId { get; set; }
        public string EventKind { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public long? CreatedByUserId { get; set; }
    }
}
