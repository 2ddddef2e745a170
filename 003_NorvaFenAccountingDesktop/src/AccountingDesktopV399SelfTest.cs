/*
 * Checks document attachments end to end, after first confirming the build checkpoint and help
 * detail. It starts with two file names the name policy must reject, then works against a
 * throwaway SQLite database in a fresh temp folder. It creates a draft document and attaches
 * content, then checks the stored hash, size and verification result. Verified read-back, a
 * rejected duplicate, a second attachment with dated retention, and organization-wide and system
 * health checks follow. It then withdraws one attachment and confirms that raw UPDATE and DELETE
 * statements on attachment rows fail. Any mismatch throws InvalidOperationException, and the
 * finally block tries to remove the database.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop;

/// <summary>Cold durable v0.399 verification of immutable verified document
/// artifacts, malicious-name boundaries, append-only withdrawal/retention and
/// attachment health.</summary>
public static class AccountingDesktopV399SelfTest
{
    public static void Run()
    {
        if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.399"))
            throw new InvalidOperationException("Document-attachment checkpoint identity is missing.");
        var topic = AccountingHelpCatalog.Create().SingleOrDefault(x => x.Key == "document-attachments");
        // Help steps and bullets are summed across sections, so at least 18 entries in total must
        // exist.
        if (topic == null || topic.Sections.Sum(x => x.Steps.Count + x.Bullets.Count) < 18)
            throw new InvalidOperationException("Detailed document-attachment help is missing.");

        // Only an InvalidOperationException counts as a rejection. Any other exception escapes and
        // fails the run.
        var rejected = false;
        try { AccountingDocumentAttachmentPolicy.NormalizeFileName("..\\unsafe.pdf"); }
        catch (InvalidOperationException) { rejected = true; }
        if (!rejected) throw new InvalidOperationException("Attachment path traversal was accepted.");
        rejected = false;
        try { AccountingDocumentAttachmentPolicy.NormalizeFileName("unsafe.exe"); }
        catch (InvalidOperationException) { rejected = true; }
        if (!rejected) throw new InvalidOperationException("Executable attachment was accepted.");

        var dataDirectory = Path.Combine(Path.GetTempPath(),
            "NorvaFen-Accounting-V399SelfTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDirectory);
        try
        {
            var occurred = new DateTime(2026, 8, 31, 15, 0, 0, DateTimeKind.Utc);
            var runtime = AccountingRuntimeComposition.Create(Path.Combine(dataDirectory, "Accounting.db"));
            // Migration ids are compared ordinally, so the newest applied id must sort at or after
            // the named one.
            if (string.CompareOrdinal(runtime.Migrations.ApplyPending(occurred).LatestMigrationId, "0322_v0.401.sql") < 0)
                throw new InvalidOperationException("Document-attachment migration is not present.");
            var organizationId = runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft
            {
                DisplayName = "Attachment v0.399",
                LegalForm = "FOP",
                DefaultCurrencyCode = "UAH",
            }, "v0.399 attachment self-test", null, occurred);
            // A zero-total manual draft exists only to own the attachments below.
            var document = runtime.Documents.CreateDraft(new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = "ManualOperation",
                DocumentDateLocal = occurred.Date,
                AccountingDateLocal = occurred.Date,
                CurrencyCode = "UAH",
                TotalMinor = 0,
                SourceKind = "Manual",
                Memo = "Evidence owner",
            }, null, occurred);

            var content = System.Text.Encoding.UTF8.GetBytes("NorvaFen immutable attachment v0.399");
            var added = runtime.DocumentAttachments.Add(new AccountingDocumentAttachmentDraft
            {
                AccountingDocumentId = document.Id,
                OriginalFileName = "акт-звірки.pdf",
                Content = content,
                Memo = "Підписана первинка",
                RetentionKind = "Indefinite",
            }, null, occurred.AddSeconds(1));
            // The stored hash is compared with the policy's own SHA-256 of the same bytes, and the
            // initial verification must already report Match.
            if (added.ContentSha256 != AccountingDocumentAttachmentPolicy.Sha256(content) ||
                added.ContentSizeBytes != content.Length || added.State != "Active" ||
                added.LatestVerificationStatus != "Match")
                throw new InvalidOperationException("Initial immutable attachment evidence is incomplete.");
            var verifiedRead = runtime.DocumentAttachments.ReadVerified(added.Id, null, occurred.AddSeconds(2));
            if (!verifiedRead.Content.SequenceEqual(content))
                throw new InvalidOperationException("Verified attachment read changed the bytes.");
            var verification = runtime.DocumentAttachments.Verify(added.Id, null, occurred.AddSeconds(3));
            if (!verification.Passed || verification.ExpectedSha256 != verification.ActualSha256)
                throw new InvalidOperationException("SHA-256 verification did not match.");

            // The content here is the same as the first attachment but the file name differs.
            // Rejection shows duplicates are detected by content within one document, not by name.
            var duplicateRejected = false;
            try
            {
                runtime.DocumentAttachments.Add(new AccountingDocumentAttachmentDraft
                {
                    AccountingDocumentId = document.Id,
                    OriginalFileName = "duplicate.pdf",
                    Content = content,
                    RetentionKind = "Indefinite",
                }, null, occurred.AddSeconds(4));
            }
            catch (InvalidOperationException) { duplicateRejected = true; }
            if (!duplicateRejected)
                throw new InvalidOperationException("Duplicate attachment content was accepted for one document.");

            // The second attachment uses different bytes and a retention end date, so both
            // retention kinds are present.
            var second = runtime.DocumentAttachments.Add(new AccountingDocumentAttachmentDraft
            {
                AccountingDocumentId = document.Id,
                OriginalFileName = "рахунок.xml",
                Content = System.Text.Encoding.UTF8.GetBytes("<invoice id=\"399\" />"),
                RetentionKind = "UntilDate",
                RetainUntilDateLocal = new DateTime(2036, 8, 31),
            }, null, occurred.AddSeconds(5));
            // Both attachments must be checked and both must match.
            var healthReport = runtime.DocumentAttachments.VerifyOrganization(organizationId, null, occurred.AddSeconds(6));
            if (!healthReport.Passed || healthReport.Items.Count != 2 || healthReport.MatchCount != 2)
                throw new InvalidOperationException("Organization attachment integrity check failed.");
            var accountingHealth = runtime.AccountingHealth.Run(false, null, occurred.AddSeconds(6));
            if (accountingHealth.AttachmentIntegrityMismatches != 0 ||
                !accountingHealth.Items.Any(x => x.Code == "DOCUMENT_ATTACHMENT_INTEGRITY" && x.Passed))
                throw new InvalidOperationException("System health did not include clean attachment integrity.");

            // Withdrawal is checked through List, which must still return both attachments, with
            // the first now marked Withdrawn.
            runtime.DocumentAttachments.Withdraw(added.Id, "Замінено коректним підписаним примірником", null, occurred.AddSeconds(7));
            var listed = runtime.DocumentAttachments.List(document.Id);
            if (listed.Count != 2 || listed.Single(x => x.Id == added.Id).State != "Withdrawn" ||
                listed.Single(x => x.Id == second.Id).RetentionKind != "UntilDate")
                throw new InvalidOperationException("Attachment withdrawal/retention state is incorrect.");
            // The audit trail must hold at least seven events for this document's attachment
            // history.
            if (runtime.DocumentAttachments.ListEvents(document.Id).Count < 7)
                throw new InvalidOperationException("Attachment audit trail is incomplete.");

            // The update targets the active second attachment and the delete targets the withdrawn
            // first one. Both must fail with a SqliteException, so withdrawn rows cannot be
            // deleted either.
            var updateRejected = false;
            try
            {
                using var connection = runtime.Connections.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "UPDATE accounting_document_attachments SET original_file_name='changed.pdf' WHERE id=@id;";
                command.Parameters.AddWithValue("@id", second.Id);
                command.ExecuteNonQuery();
            }
            catch (SqliteException) { updateRejected = true; }
            if (!updateRejected) throw new InvalidOperationException("Immutable attachment metadata accepted an update.");
            var deleteRejected = false;
            try
            {
                using var connection = runtime.Connections.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM accounting_document_attachments WHERE id=@id;";
                command.Parameters.AddWithValue("@id", added.Id);
                command.ExecuteNonQuery();
            }
            catch (SqliteException) { deleteRejected = true; }
            if (!deleteRejected) throw new InvalidOperationException("Immutable attachment accepted deletion.");
        }
        finally
        {
            // Pooled connections can keep the database file open, so pools are cleared before
            // deletion. Cleanup errors are swallowed so they do not hide the test's own outcome.
            try { SqliteConnection.ClearAllPools(); } catch { }
            try { if (Directory.Exists(dataDirectory)) Directory.Delete(dataDirectory, recursive: true); } catch { }
        }
    }
}
