/*
 * Produces the archived PDF print form of an accounting document and writes such a PDF to disk.
 * The coordinator loads the document detail and attachments and builds a fingerprint from them. It
 * then either verifies and returns the archived artifact already stored for that fingerprint, or
 * renders a new PDF and archives it under the same fingerprint, template code and version. The
 * static writer takes the PDF bytes and an expected SHA-256. It stages the bytes in a temporary
 * file beside the target, checks the hash, moves the file into place and checks the hash again.
 */
using System;
using System.IO;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Єдиний ін'єктивний сценарій PDF-форми: fingerprint -> verified cache або
    /// новий render -> immutable archive.
    /// </summary>
    public sealed class AccountingDocumentPrintCoordinator
    {
        /// <summary>
        /// Every collaborator is required; the constructor rejects null for each one, so no method
        /// checks these fields again.
        /// </summary>
        private readonly SqliteAccountingDocumentDetailRepository _details;
        private readonly SqliteAccountingDocumentAttachmentService _attachments;
        private readonly SqliteAccountingDocumentPrintArtifactService _artifacts;
        private readonly AccountingDocumentPdfRenderer _renderer;

        public AccountingDocumentPrintCoordinator(
            SqliteAccountingDocumentDetailRepository details,
            SqliteAccountingDocumentAttachmentService attachments,
            SqliteAccountingDocumentPrintArtifactService artifacts,
            AccountingDocumentPdfRenderer renderer)
        {
            _details = details ?? throw new ArgumentNullException("details");
            _attachments = attachments ?? throw new ArgumentNullException("attachments");
            _artifacts = artifacts ?? throw new ArgumentNullException("artifacts");
            _renderer = renderer ?? throw new ArgumentNullException("renderer");
        }

        /// <summary>
        /// Uses the same inputs and the same Build call as GenerateOrGet, so the result can be
        /// compared with the SourceSha256 stored on an archived artifact to tell whether the
        /// document or its attachments changed since that artifact was made.
        /// </summary>
        public string CurrentSourceSha256(long documentId)
        {
            var detail = _details.Get(documentId);
            var attachments = _attachments.List(documentId);
            return AccountingDocumentPrintSourceFingerprint.Build(detail, attachments);
        }

        /// <summary>
        /// Якщо той самий fingerprint уже є чинним, рендер не виконується взагалі.
        /// </summary>
        public AccountingDocumentPrintArtifact GenerateOrGet(
            long documentId,
            long? userId,
            DateTime nowUtc)
        {
            var detail = _details.Get(documentId);
            var attachments = _attachments.List(documentId);
            var fingerprint = AccountingDocumentPrintSourceFingerprint.Build(detail, attachments);
            // The template code and version here must stay equal to the values passed to Archive
            // below; otherwise Find never locates the artifact archived earlier, and each call
            // renders and archives a new one.
            var existing = _artifacts.Find(
                documentId,
                "GeneralUa",
                1,
                fingerprint);
            if (existing != null)
            {
                // An existing artifact is verified before it is returned. A failed check throws
                // instead of falling through to a new render, so one fingerprint never gets a
                // second artifact that would hide the damaged one.
                var verify = _artifacts.Verify(existing.Id, userId, nowUtc);
                if (!verify.Passed)
                    throw new InvalidDataException(
                        "Чинна архівна PDF-форма пошкоджена. Нову форму для тих самих даних не створено; відновіть БД із перевіреної копії.");
                return existing;
            }

            var source = new AccountingDocumentPrintSnapshot
            {
                Document = detail,
                Attachments = attachments,
                SourceSha256 = fingerprint
            };
            // Rendering happens only when no artifact matches this fingerprint. The artifact takes
            // its file name, page count and bytes from the render, and its organization, id and
            // status from the same detail that fed the fingerprint.
            var rendered = _renderer.Render(source, nowUtc);
            return _artifacts.Archive(new AccountingDocumentPrintArtifactDraft
            {
                OrganizationId = detail.OrganizationId,
                AccountingDocumentId = detail.Id,
                TemplateCode = "GeneralUa",
                TemplateVersion = 1,
                SourceSha256 = fingerprint,
                SourceDocumentStatus = detail.Status,
                OutputFileName = rendered.OutputFileName,
                PageCount = rendered.PageCount,
                PdfBytes = rendered.Bytes
            }, userId, nowUtc);
        }
    }

    /// <summary>
    /// Holds no state; Write is the only member.
    /// </summary>
    public static class AccountingVerifiedPdfFileWriter
    {
        /// <summary>
        /// Тонкий desktop-adapter: отримує лише байти і вже обраний шлях.
        /// Тимчасовий файл прибирається при помилці.
        /// </summary>
        public static void Write(string targetPath, byte[] bytes, string expectedSha256)
        {
            // Every check on the path, the name and the bytes runs before any directory or file is
            // created.
            if (string.IsNullOrWhiteSpace(targetPath))
                throw new ArgumentException("PDF output path is required.", "targetPath");
            // Only the file-name part of the target goes through the print policy's file-name
            // check.
            AccountingDocumentPrintPolicy.SafeOutputFileName(Path.GetFileName(targetPath));
            if (bytes == null || bytes.Length == 0)
                throw new InvalidOperationException("PDF content is empty.");
            var fullTarget = Path.GetFullPath(targetPath);
            var directoryPath = Path.GetDirectoryName(fullTarget);
            if (string.IsNullOrWhiteSpace(directoryPath))
                throw new InvalidOperationException("PDF output directory is invalid.");
            // Creates the target directory, and any missing parents, when they do not exist.
            Directory.CreateDirectory(directoryPath);
            // The staging file sits in the target's own directory, so the later Move or Replace
            // stays within one directory. It has a dot prefix, the target name and a 32-hex-digit
            // GUID. With FileMode.CreateNew, a name that already exists fails rather than being
            // overwritten.
            var temp = Path.Combine(directoryPath,
                "." + Path.GetFileName(fullTarget) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the data through to the disk, on top of WriteThrough,
                    // before the file is read back.
                    stream.Flush(true);
                }
                // The comparison is ordinal and case-sensitive, so expectedSha256 must be in the
                // same text form that AccountingDocumentPrintPolicy.Sha256 returns.
                if (AccountingDocumentPrintPolicy.Sha256(File.ReadAllBytes(temp)) != expectedSha256)
                    throw new InvalidDataException(
                        "SHA-256 staged PDF does not match immutable artifact.");
                // An existing target is swapped in place with File.Replace, with no backup file
                // and with metadata errors ignored. A new target is simply moved into place.
                if (File.Exists(fullTarget)) File.Replace(temp, fullTarget, null, true);
                else File.Move(temp, fullTarget);
                // The check runs again on the final path, reading the file that actually ended up
                // there.
                if (AccountingDocumentPrintPolicy.Sha256(File.ReadAllBytes(fullTarget)) != expectedSha256)
                    throw new InvalidDataException(
                        "SHA-256 exported PDF does not match immutable artifact.");
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone, so this step only
                // clears leftovers from a failed write. Errors from the delete are swallowed so
                // they cannot replace the exception that is already in flight.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }
    }
}
