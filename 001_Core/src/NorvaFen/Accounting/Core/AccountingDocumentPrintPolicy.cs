/*
 * Validates and names printed PDF forms and hashes both their content and their source data.
 * DemandArtifact checks a draft's ids, template, source hash format, PDF size, header and page
 * count, then writes the checked file name back onto the draft. OutputFileName derives a default
 * name from the document type and number, and SafeOutputFileName is the check every stored name
 * must pass. Sha256 yields lowercase hex, the format DemandArtifact demands for source hashes. The
 * fingerprint builder feeds every detail and attachment field through a length-prefixed encoding
 * into that hash, so any change to printed data changes the source hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingDocumentPrintPolicy
    {
        /// <summary>
        /// 10 MiB, that is 10 × 1024 × 1024 = 10,485,760 bytes; a PDF of exactly this size is
        /// allowed.
        /// </summary>
        public const long MaximumPdfBytes = 10L * 1024L * 1024L;

        public static void DemandArtifact(AccountingDocumentPrintArtifactDraft value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (value.OrganizationId <= 0L || value.AccountingDocumentId <= 0L)
                throw new InvalidOperationException("Організація та документ друкованої форми є обов’язковими.");
            // Only one template is accepted: code GeneralUa, compared case-sensitively, at version
            // 1.
            if (!string.Equals(value.TemplateCode, "GeneralUa", StringComparison.Ordinal) || value.TemplateVersion != 1)
                throw new InvalidOperationException("Непідтримуваний шаблон друкованої форми.");
            // The source hash must be 64 characters with no uppercase letters, which is the shape
            // produced by Sha256 below.
            if (string.IsNullOrWhiteSpace(value.SourceSha256) || value.SourceSha256.Length != 64
                || !string.Equals(value.SourceSha256, value.SourceSha256.ToLowerInvariant(), StringComparison.Ordinal))
                throw new InvalidOperationException("Некоректний SHA-256 джерела друкованої форми.");
            // The 8-byte floor rejects empty content and guarantees that the signature check below
            // can read its first five bytes without going out of range.
            if (value.PdfBytes == null || value.PdfBytes.Length < 8 || value.PdfBytes.Length > MaximumPdfBytes)
                throw new InvalidOperationException("PDF має бути непорожнім і не перевищувати 10 МБ.");
            // Compares the five leading bytes with the PDF file header signature; the content is
            // not parsed any further.
            if (value.PdfBytes[0] != 0x25 || value.PdfBytes[1] != 0x50 || value.PdfBytes[2] != 0x44 || value.PdfBytes[3] != 0x46 || value.PdfBytes[4] != 0x2D)
                throw new InvalidOperationException("Друкована форма не має сигнатури PDF.");
            // The page count comes from the caller and must be between 1 and 1000; it is not
            // compared with the PDF bytes.
            if (value.PageCount <= 0 || value.PageCount > 1000)
                throw new InvalidOperationException("Некоректна кількість сторінок PDF.");
            // Mutates the draft: the trimmed name replaces the caller's value, so the name must be
            // read from the draft after this call. An invalid name throws here, after every other
            // check has passed.
            value.OutputFileName = SafeOutputFileName(value.OutputFileName);
        }

        public static string SafeOutputFileName(string value)
        {
            value = (value ?? string.Empty).Trim();
            // Rejects empty names, names over 180 characters and any character the platform
            // forbids in file names. Both slashes are also rejected explicitly, so an accepted
            // name cannot carry a directory part.
            if (value.Length == 0 || value.Length > 180 || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || value.IndexOf('\\') >= 0 || value.IndexOf('/') >= 0)
                throw new InvalidOperationException("Некоректна назва PDF-файла.");
            // The extension test ignores case, so Report.PDF is accepted and returned with its
            // case unchanged.
            if (!value.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Назва друкованої форми повинна завершуватися на .pdf.");
            return value;
        }

        /// <summary>
        /// Builds the default name from the type and number. Example: type Invoice and number 12/A
        /// give Invoice-12/A, the slash becomes a dash, and the result is Invoice-12-A.pdf.
        /// </summary>
        public static string OutputFileName(AccountingDocumentDetail detail)
        {
            if (detail == null) throw new ArgumentNullException("detail");
            string stem = (detail.DocumentType + "-" + detail.DocumentNumber).Replace('/', '-').Replace('\\', '-').Replace(':', '-');
            StringBuilder safe = new StringBuilder();
            foreach (char c in stem)
                safe.Append(Path.GetInvalidFileNameChars().Contains(c) ? '-' : c);
            // Trims spaces, dots and dashes from both ends. If the type and number are both null
            // or empty, the stem is just "-", which trims to empty, so the name falls back to
            // AccountingDocument-42.pdf for Id 42.
            string normalized = safe.ToString().Trim(' ', '.', '-');
            if (normalized.Length == 0) normalized = "AccountingDocument-" + detail.Id.ToString(CultureInfo.InvariantCulture);
            // Capping the stem at 170 characters keeps the full name at most 174 characters,
            // inside the 180-character limit of SafeOutputFileName.
            if (normalized.Length > 170) normalized = normalized.Substring(0, 170);
            return normalized + ".pdf";
        }

        /// <summary>
        /// Returns the hash as 64 lowercase hex characters, with the dashes that BitConverter
        /// inserts removed.
        /// </summary>
        public static string Sha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    public static class AccountingDocumentPrintSourceFingerprint
    {
        /// <summary>
        /// Builds a deterministic fingerprint of the printable finance document with
        /// its exact detail and attachment metadata that were read for a PDF snapshot.
        /// Order is fixed; variable-length text is length-prefixed, so a record cannot
        /// alias adjacent values.
        /// </summary>
        public static string Build(AccountingDocumentDetail d, IEnumerable<AccountingDocumentAttachment> attachmentItems)
        {
            // Fields are appended in a fixed order. Adding, removing or reordering any Add call
            // changes every fingerprint, so stored source hashes would no longer match newly built
            // ones.
            if (d == null) throw new ArgumentNullException("d");
            StringBuilder v = new StringBuilder();
            Add(v, d.Id);
            Add(v, d.StableUid);
            Add(v, d.OrganizationId);
            Add(v, d.OrganizationName);
            Add(v, d.OrganizationLegalName);
            Add(v, d.OrganizationLegalForm);
            Add(v, d.OrganizationTaxId);
            Add(v, d.OrganizationVatNumber);
            Add(v, d.OrganizationLegalAddress);
            Add(v, d.OrganizationDirectorName);
            Add(v, d.OrganizationAccountantName);
            Add(v, d.DocumentType);
            Add(v, d.DocumentNumber);
            // The round-trip format keeps full time precision and the DateTime kind marker, so
            // equal clock times of different kinds encode differently.
            Add(v, d.DocumentDateLocal.ToString("o"));
            Add(v, d.AccountingDateLocal.ToString("o"));
            Add(v, d.Status);
            Add(v, d.CurrencyCode);
            Add(v, d.TotalMinor);
            Add(v, d.CounterpartyId);
            Add(v, d.CounterpartyName);
            Add(v, d.CounterpartyLegalName);
            Add(v, d.CounterpartyTaxId);
            Add(v, d.ContractNumber);
            Add(v, d.SourceKind);
            Add(v, d.WarehouseStableUid);
            Add(v, d.Memo);
            Add(v, d.PostingRuleRevisionId);
            // Each collection is sorted by a stable key before encoding, so the hash does not
            // depend on the order rows were read. Each record begins with a one-letter tag, so
            // records from different collections cannot be confused.
            foreach (AccountingDocumentDetailLine item in d.Lines.OrderBy(x => x.LineNo))
            {
                Add(v, "L");
                Add(v, item.LineNo);
                Add(v, item.ExternalProductKey);
                Add(v, item.ProductName);
                Add(v, item.UnitCode);
                Add(v, item.QuantityDecimal);
                Add(v, item.UnitPriceMinor);
                Add(v, item.LineTotalMinor);
                Add(v, item.CostTotalMinor);
                Add(v, item.Memo);
            }
            foreach (AccountingDocumentDetailPayment item in d.Payments.OrderBy(x => x.LineNo))
            {
                Add(v, "P");
                Add(v, item.LineNo);
                Add(v, item.PaymentType);
                Add(v, item.AmountMinor);
                Add(v, item.DimensionTypeCode);
                Add(v, item.DimensionValueStableUid);
                Add(v, item.Memo);
            }
            foreach (AccountingDocumentDetailComponent item in d.Components.OrderBy(x => x.Code, StringComparer.Ordinal))
            {
                Add(v, "C");
                Add(v, item.Code);
                Add(v, item.AmountMinor);
                Add(v, item.DimensionTypeCode);
                Add(v, item.DimensionValueStableUid);
                Add(v, item.Memo);
            }
            foreach (AccountingDocumentDirectLineDetail item in d.DirectLines.OrderBy(x => x.LineNo))
            {
                Add(v, "D");
                Add(v, item.LineNo);
                Add(v, item.AccountCode);
                Add(v, item.AccountName);
                Add(v, item.DebitMinor);
                Add(v, item.CreditMinor);
                // Dimension keys are sorted ordinally, so the dictionary's enumeration order does
                // not affect the hash.
                foreach (KeyValuePair<string, string> pair in item.Dimensions.OrderBy(z => z.Key, StringComparer.Ordinal))
                {
                    Add(v, pair.Key);
                    Add(v, pair.Value);
                }
                Add(v, item.Memo);
            }
            foreach (AccountingJournalEntryDetail entry in d.JournalEntries.OrderBy(x => x.Id))
            {
                Add(v, "J");
                Add(v, entry.Id);
                Add(v, entry.StableUid);
                Add(v, entry.State);
                Add(v, entry.EntryDateLocal.ToString("o"));
                Add(v, entry.ReversesEntryId);
                foreach (AccountingJournalLineDetail item in entry.Lines.OrderBy(x => x.LineNo))
                {
                    // Journal lines follow their entry's fields directly, with no tag of their
                    // own.
                    Add(v, item.LineNo);
                    Add(v, item.AccountCode);
                    Add(v, item.AccountName);
                    Add(v, item.DebitMinor);
                    Add(v, item.CreditMinor);
                    Add(v, item.CurrencyCode);
                    foreach (KeyValuePair<string, string> pair in item.Dimensions.OrderBy(z => z.Key, StringComparer.Ordinal))
                    {
                        Add(v, pair.Key);
                        Add(v, pair.Value);
                    }
                    Add(v, item.Memo);
                }
            }
            // The source and application evidence sections are written only when present. Their
            // tags make a missing section distinguishable from one whose fields are empty.
            if (d.Source != null)
            {
                Add(v, "S");
                Add(v, d.Source.SourceSystem);
                Add(v, d.Source.SourceInstallationId);
                Add(v, d.Source.SourceEntityType);
                Add(v, d.Source.SourceEntityId);
                Add(v, d.Source.SourceEntityVersion);
                Add(v, d.Source.SourceEventId);
                // Converted to UTC first, so local and UTC values of the same instant encode the
                // same text.
                Add(v, d.Source.OccurredAtUtc.ToUniversalTime().ToString("o"));
                Add(v, d.Source.PayloadSha256);
            }
            if (d.ApplicationEvidence != null)
            {
                Add(v, "E");
                Add(v, d.ApplicationEvidence.IntegrationInboxId);
                Add(v, d.ApplicationEvidence.ProjectedDocumentType);
                Add(v, d.ApplicationEvidence.ProjectedDocumentSha256);
                Add(v, d.ApplicationEvidence.PostingRuleRevisionId);
                Add(v, d.ApplicationEvidence.JournalEntryId);
                Add(v, d.ApplicationEvidence.AppliedAtUtc.ToUniversalTime().ToString("o"));
            }
            // A null attachment list counts as empty; attachments are ordered by Id.
            foreach (AccountingDocumentAttachment a in (attachmentItems ?? Enumerable.Empty<AccountingDocumentAttachment>()).OrderBy(x => x.Id))
            {
                Add(v, "A");
                Add(v, a.Id);
                Add(v, a.StableUid);
                Add(v, a.OriginalFileName);
                Add(v, a.ContentSizeBytes);
                Add(v, a.ContentSha256);
                Add(v, a.State);
                Add(v, a.RetentionKind);
                // Only the calendar date is kept, in invariant yyyy-MM-dd form; a null date writes
                // an empty field.
                Add(v, a.RetainUntilDateLocal == null ? null : a.RetainUntilDateLocal.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
            // The encoded text is converted to UTF-8 bytes and hashed with the same Sha256 helper
            // that is used for PDFs.
            return AccountingDocumentPrintPolicy.Sha256(Encoding.UTF8.GetBytes(v.ToString()));
        }

        /// <summary>
        /// Writes each value as length, colon, text, bar. Example: ab becomes 2:ab|, and a value
        /// containing | stays unambiguous because the length marks where it ends. Null and the
        /// empty string both write 0:|, so they fingerprint the same. Numbers use the invariant
        /// culture, so the hash does not depend on the machine's locale.
        /// </summary>
        private static void Add(StringBuilder b, object value)
        {
            string text = value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            b.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text).Append('|');
        }
    }
}
