/*
 * Checks attachment drafts and derives a file's content type and SHA-256 text. NormalizeFileName
 * is the one name check, and ContentType and DemandDraft both go through it, so any name that
 * passes has a content type in the map. DemandDraft applies its rules in a fixed order, so only
 * the first failing rule's message is thrown. The only shared state is the read-only extension
 * map, and Sha256 needs no earlier call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// What a document attachment may be: one plain file name with an allowed extension (PDF,
    /// images, TXT/CSV/XML, DOC/DOCX, XLS/XLSX/ODS, P7S, ASiC-E), non-empty content up to 25 MB,
    /// and either indefinite retention or a retain-until date.
    /// </summary>
    public static class AccountingDocumentAttachmentPolicy
    {
        /// <summary>
        /// 25 × 1024 × 1024 = 26,214,400 bytes; content of exactly this length still passes.
        /// </summary>
        public const long MaxContentBytes = 25L * 1024 * 1024;

        /// <summary>
        /// Lookups ignore case, so "SCAN.PDF" matches ".pdf".
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".pdf", "application/pdf" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" },
            { ".gif", "image/gif" }, { ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" },
            { ".txt", "text/plain" }, { ".csv", "text/csv" }, { ".xml", "application/xml" },
            { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xls", "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".ods", "application/vnd.oasis.opendocument.spreadsheet" },
            { ".p7s", "application/pkcs7-signature" },
            { ".asice", "application/vnd.etsi.asic-e+zip" }
        };

        /// <summary>
        /// Returns the trimmed name. A path, a parent reference, characters a file name cannot
        /// hold or an extension outside the allowed list throw.
        /// </summary>
        public static string NormalizeFileName(string fileName)
        {
            string name = (fileName ?? string.Empty).Trim();
            // Any "..", even inside a name such as "a..pdf", is refused along with separators and
            // drive colons.
            if (name.Length == 0 || name == "." || name.Contains("..")
                || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException("Назва файла вкладення недопустима.");
            // A name with no extension gets "" from GetExtension, which is not a key, so it throws
            // here.
            if (!ContentTypes.ContainsKey(Path.GetExtension(name)))
                throw new InvalidOperationException("Тип файла вкладення не дозволено.");
            return name;
        }

        public static string ContentType(string fileName)
        {
            // The name is checked first, so a bad name throws InvalidOperationException and the
            // indexer never misses.
            return ContentTypes[Path.GetExtension(NormalizeFileName(fileName))];
        }

        public static void DemandDraft(AccountingDocumentAttachmentDraft draft)
        {
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            if (draft.AccountingDocumentId <= 0) throw new InvalidOperationException("Документ для вкладення не вказано.");
            // Called only for its throws; the trimmed name is not kept.
            NormalizeFileName(draft.OriginalFileName);
            if (draft.Content == null || draft.Content.Length == 0) throw new InvalidOperationException("Файл вкладення порожній.");
            if (draft.Content.LongLength > MaxContentBytes) throw new InvalidOperationException("Файл вкладення більший за 25 МБ.");
            // "Indefinite" fails with a date; any other kind fails unless it is "UntilDate" with a
            // date, so "Indefinite" plus a date, or "UntilDate" without one, throws.
            if (draft.RetentionKind == "Indefinite" ? draft.RetainUntilDateLocal.HasValue
                : draft.RetentionKind != "UntilDate" || !draft.RetainUntilDateLocal.HasValue)
                throw new InvalidOperationException("Оберіть безстрокове зберігання або дату, до якої файл зберігається.");
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the bytes.
        /// </summary>
        public static string Sha256(byte[] content)
        {
            // Null content hashes as an empty array.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(content ?? new byte[0])).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
