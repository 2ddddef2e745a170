/*
 * Runs an end-to-end check of controlled PDF generation against a throwaway SQLite database in a
 * fresh temp folder. It first checks static prerequisites: build checkpoint, help topic size and
 * output file-name policy. It then composes a runtime, applies migrations, creates an organization
 * and a draft document, and drives the print services through generation, repeat generation,
 * verified read, file export, a source change and organization-wide verification. The first unmet
 * expectation throws InvalidOperationException naming it, and the finally block clears connection
 * pools before deleting the folder.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV400SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.400"))
                throw new InvalidOperationException("Controlled-document-PDF checkpoint identity is missing.");

            var help = AccountingHelpCatalog.Create().SingleOrDefault(
                x => x.Key == "document-print-pdf");
            // The topic must exist, and the steps plus bullets across all its sections must total
            // at least 25; for example, sections with 10+3 and 8+4 give 25 and pass, while one
            // item fewer fails.
            if (help == null || help.Sections.Sum(x => x.Steps.Count + x.Bullets.Count) < 25)
                throw new InvalidOperationException("Detailed controlled-PDF help is missing.");

            // Only an InvalidOperationException from a parent-directory name sets the flag. Any
            // other exception type escapes and fails the run, and a normal return leaves the flag
            // false.
            var unsafePathRejected = false;
            try { AccountingDocumentPrintPolicy.SafeOutputFileName(@"..\unsafe.pdf"); }
            catch (InvalidOperationException) { unsafePathRejected = true; }
            if (!unsafePathRejected) throw new InvalidOperationException("PDF path traversal was accepted.");

            // The GUID in "N" format, 32 hex digits with no hyphens, keeps repeated or parallel
            // runs from sharing a database file.
            var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "NorvaFen-Accounting-V400SelfTest-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            try
            {
                // A fixed UTC instant keeps the run deterministic, and each later call adds a few
                // more seconds so recorded events stay strictly ordered.
                var now = new DateTime(2026, 9, 1, 9, 0, 0, DateTimeKind.Utc);
                var runtime = AccountingRuntimeComposition.Create(System.IO.Path.Combine(directory, "Accounting.db"));
                var migration = runtime.Migrations.ApplyPending(now);
                // Ordinal comparison treats migration ids as ordered text, so a latest id that
                // sorts before the named file fails the check.
                if (string.CompareOrdinal(migration.LatestMigrationId, "0322_v0.401.sql") < 0)
                    throw new InvalidOperationException("Controlled-PDF migration is not present.");

                var organizationId = runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft
                { DisplayName = "PDF v0.400", LegalForm = "FOP",
                  DefaultCurrencyCode = "UAH" }, "v0.400 controlled PDF self-test", null, now);
                var document = runtime.Documents.CreateDraft(new AccountingDocumentDraft
                {
                    OrganizationId = organizationId,
                    DocumentType = "ManualOperation",
                    DocumentDateLocal = now.Date,
                    AccountingDateLocal = now.Date,
                    CurrencyCode = "UAH",
                    TotalMinor = 0,
                    SourceKind = "Manual",
                    Memo = "Контрольована PDF-форма — український текст"
                }, null, now);

                // The fingerprint is captured before any PDF exists, so it can be compared with
                // the first artifact and later with the fingerprint after the attachment.
                var sourceHash = runtime.DocumentPrint.CurrentSourceSha256(document.Id);
                var first = runtime.DocumentPrint.GenerateOrGet(document.Id, null,
                    now.AddSeconds(1));
                // The first artifact must carry that fingerprint, the Draft status, at least one
                // page, a 64-character hash (the hex length of SHA-256) and a Match verification
                // result.
                if (first.SourceSha256 != sourceHash || first.SourceDocumentStatus != "Draft"
                    || first.PageCount < 1 || first.PdfSha256.Length != 64
                    || first.LatestVerificationStatus != "Match")
                    throw new InvalidOperationException("Initial controlled PDF metadata is incomplete.");
                // Generating again with an unchanged source is expected to return the same
                // artifact id and leave exactly one stored artifact.
                var repeated = runtime.DocumentPrint.GenerateOrGet(document.Id, null,
                    now.AddSeconds(2));
                if (repeated.Id != first.Id || runtime.DocumentPrintArtifacts.List(document.Id).Count != 1)
                    throw new InvalidOperationException("Unchanged PDF generation was not idempotent.");

                var loaded = runtime.DocumentPrintArtifacts.ReadVerified(first.Id, null,
                    now.AddSeconds(3));
                // The bytes must be at least 8 long and start with '%' and 'P', as the standard
                // "%PDF" header does, and rehashing them must reproduce the stored hash.
                if (loaded.PdfBytes.Length < 8 || loaded.PdfBytes[0] != '%' || loaded.PdfBytes[1] != 'P'
                    || AccountingDocumentPrintPolicy.Sha256(loaded.PdfBytes) != first.PdfSha256)
                    throw new InvalidOperationException("Verified PDF bytes do not match immutable metadata.");

                var path = System.IO.Path.Combine(directory, first.OutputFileName);
                // The second write to the same path must also succeed, which shows that an
                // existing target file is replaced without an error.
                AccountingVerifiedPdfFileWriter.Write(path, loaded.PdfBytes, first.PdfSha256);
                AccountingVerifiedPdfFileWriter.Write(path, loaded.PdfBytes, first.PdfSha256);
                if (!System.IO.File.Exists(path) || AccountingDocumentPrintPolicy.Sha256(
                    System.IO.File.ReadAllBytes(path)) != first.PdfSha256)
                    throw new InvalidOperationException("Atomic verified PDF export failed.");
                // Only the file name is recorded for the export, not the temporary directory.
                runtime.DocumentPrintArtifacts.RecordExport(first.Id,
                    System.IO.Path.GetFileName(path), null, now.AddSeconds(4));

                // The attachment changes the document's evidence without touching its own fields,
                // so the next fingerprint must differ for this reason alone.
                runtime.DocumentAttachments.Add(new AccountingDocumentAttachmentDraft
                { AccountingDocumentId = document.Id, OriginalFileName = "первинний-доказ.txt",
                  Content = System.Text.Encoding.UTF8.GetBytes("PDF source fingerprint attachment"),
                  Memo = "Змінює склад доказів", RetentionKind = "Indefinite" },
                    null, now.AddSeconds(5));
                var changedHash = runtime.DocumentPrint.CurrentSourceSha256(document.Id);
                if (changedHash == sourceHash)
                    throw new InvalidOperationException("Attachment metadata did not change the PDF source fingerprint.");
                // A changed fingerprint must produce a new artifact id while the first artifact is
                // kept, giving two entries in the list.
                var second = runtime.DocumentPrint.GenerateOrGet(document.Id, null,
                    now.AddSeconds(6));
                if (second.Id == first.Id || second.SourceSha256 != changedHash
                    || runtime.DocumentPrintArtifacts.List(document.Id).Count != 2)
                    throw new InvalidOperationException("Changed source did not create a new historical PDF version.");

                var verifications = runtime.DocumentPrintArtifacts.VerifyOrganization(
                    organizationId, null, now.AddSeconds(7));
                // Both artifacts, the current one and the historical one, must be checked and must
                // pass.
                if (verifications.Count != 2 || verifications.Any(x => !x.Passed))
                    throw new InvalidOperationException("Organization PDF integrity verification failed.");
                // The event count is only a lower bound, so extra events do not fail this check.
                if (runtime.DocumentPrintArtifacts.ListEvents(document.Id).Count < 7)
                    throw new InvalidOperationException("Controlled PDF audit trail is incomplete.");

                var health = runtime.AccountingHealth.Run(false, null, now.AddSeconds(8));
                if (health.PrintArtifactIntegrityMismatches != 0 || !health.Items.Any(
                    x => x.Code == "DOCUMENT_PRINT_ARTIFACT_INTEGRITY" && x.Passed))
                    throw new InvalidOperationException("System health did not include clean PDF artifact integrity.");

                // Updating an artifact row directly must be refused by the database and surface as
                // SqliteException. A successful update or any other exception type fails the test.
                var updateRejected = false;
                try
                {
                    using (var connection = runtime.Connections.Open())
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText =
                            "UPDATE accounting_document_print_artifacts SET output_file_name='changed.pdf' WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", second.Id);
                        command.ExecuteNonQuery();
                    }
                }
                catch (SqliteException) { updateRejected = true; }
                if (!updateRejected)
                    throw new InvalidOperationException("Immutable PDF artifact accepted an update.");

                // The delete targets the first, historical artifact, so older versions are shown
                // to be protected as well as the current one.
                var deleteRejected = false;
                try
                {
                    using (var connection = runtime.Connections.Open())
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText =
                            "DELETE FROM accounting_document_print_artifacts WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", first.Id);
                        command.ExecuteNonQuery();
                    }
                }
                catch (SqliteException) { deleteRejected = true; }
                if (!deleteRejected)
                    throw new InvalidOperationException("Immutable PDF artifact accepted deletion.");
            }
            finally
            {
                // Pooled connections can keep the database file open, so the pools are cleared
                // before the folder is deleted. Both steps swallow their errors so they never hide
                // the test's own exception.
                try { SqliteConnection.ClearAllPools(); } catch { /* SQLite cleanup is best-effort. */ }
                try { if (System.IO.Directory.Exists(directory)) System.IO.Directory.Delete(directory, true); }
                catch { /* Self-test cleanup is best-effort. */ }
            }
        }
    }
}
