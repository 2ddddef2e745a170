/*
 * Keeps rendered PDF copies of accounting documents in SQLite along with their SHA-256 and byte
 * size, and rechecks both whenever a copy is read or verified. Archive works in one transaction:
 * it reuses a matching artifact, confirms the source document has not changed, inserts the PDF,
 * and records an initial verification run. Reads and checks go through LoadContent, then
 * VerifyLoaded, then InsertVerification, so each one adds a verification run and can add a
 * numbered event. The metadata queries share the SelectMetadata text and ReadMetadata, and both
 * depend on the same column order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingDocumentPrintArtifactService
    {
        private readonly IAccountingConnectionFactory _connections;
        /// <summary>
        /// The two correlated subqueries pick the verification run with the highest id for each
        /// artifact and return it as columns 14 and 15. Both are NULL when an artifact has no runs
        /// yet. ReadMetadata reads every column by position, so adding or reordering columns here
        /// means changing it too.
        /// </summary>
        private const string SelectMetadata = "SELECT a.id,a.stable_uid,a.organization_id,a.accounting_document_id,a.template_code,a.template_version,a.source_sha256,a.source_document_status,a.output_file_name,a.page_count,a.pdf_size_bytes,a.pdf_sha256,a.created_at_utc,a.created_by_user_id,\n(SELECT v.status FROM accounting_document_print_verification_runs v WHERE v.artifact_id=a.id ORDER BY v.id DESC LIMIT 1),\n(SELECT v.verified_at_utc FROM accounting_document_print_verification_runs v WHERE v.artifact_id=a.id ORDER BY v.id DESC LIMIT 1)\nFROM accounting_document_print_artifacts a";
        public SqliteAccountingDocumentPrintArtifactService(IAccountingConnectionFactory connections) { _connections = connections ?? throw new ArgumentNullException(nameof(connections)); }
        /// <summary>
        /// Returns an existing artifact when one matches, and otherwise stores a new one. Any
        /// mismatch with the current document throws before commit, and disposing the uncommitted
        /// transaction drops the partial work.
        /// </summary>
        public AccountingDocumentPrintArtifact Archive(AccountingDocumentPrintArtifactDraft draft, long? userId, DateTime nowUtc) {
            AccountingDocumentPrintPolicy.DemandArtifact(draft);
            // The hash is computed once and used three times: as the stored pdf_sha256, and as
            // both the expected and actual value of the initial verification run.
            var sha=AccountingDocumentPrintPolicy.Sha256(draft.PdfBytes);
            long id; using (var c=_connections.Open()) using (var t=SqliteAccountingConnectionFactory.BeginImmediate(c)) {
                // The reuse key is document, template code, template version and source hash, the
                // same key Find uses. On a match the transaction commits with nothing written, so
                // the new PdfBytes are discarded and no verification run is recorded.
                using (var reuse=c.CreateCommand()) { reuse.Transaction=t; reuse.CommandText="SELECT id FROM accounting_document_print_artifacts\nWHERE accounting_document_id=@doc AND template_code=@code AND template_version=@version AND source_sha256=@source LIMIT 1;"; reuse.Parameters.AddWithValue("@doc",draft.AccountingDocumentId); reuse.Parameters.AddWithValue("@code",draft.TemplateCode); reuse.Parameters.AddWithValue("@version",draft.TemplateVersion); reuse.Parameters.AddWithValue("@source",draft.SourceSha256); var existing=reuse.ExecuteScalar(); if(existing!=null && existing!=DBNull.Value){id=Convert.ToInt64(existing);t.Commit();return Get(id);} }
                // The document row must still have the organization and status the draft was
                // rendered from. For example, a draft built while the document was in one status
                // fails here if the document has since moved to another status.
                using (var cur=c.CreateCommand()) { cur.Transaction=t; cur.CommandText="SELECT organization_id,status FROM accounting_documents WHERE id=@doc LIMIT 1;"; cur.Parameters.AddWithValue("@doc",draft.AccountingDocumentId); using var r=cur.ExecuteReader(); if(!r.Read())throw new InvalidOperationException("Документ для друкованої форми не знайдено."); if(r.GetInt64(0)!=draft.OrganizationId || r.GetString(1)!=draft.SourceDocumentStatus)throw new InvalidOperationException("Документ змінився під час формування PDF. Оновіть картку й сформуйте форму повторно."); }
                // Timestamps are stored as round-trip "o" strings in UTC, and a null user becomes
                // DBNull. last_insert_rowid runs on the same connection, so it returns this row's
                // id.
                using (var ins=c.CreateCommand()) { ins.Transaction=t; ins.CommandText="INSERT INTO accounting_document_print_artifacts(\nstable_uid,organization_id,accounting_document_id,template_code,template_version,source_sha256,source_document_status,output_file_name,page_count,pdf_size_bytes,pdf_sha256,pdf_blob,created_at_utc,created_by_user_id)\nVALUES(@uid,@org,@doc,@code,@version,@source,@status,@name,@pages,@size,@pdfSha,@blob,@now,@user);SELECT last_insert_rowid();"; ins.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant()); ins.Parameters.AddWithValue("@org",draft.OrganizationId); ins.Parameters.AddWithValue("@doc",draft.AccountingDocumentId); ins.Parameters.AddWithValue("@code",draft.TemplateCode); ins.Parameters.AddWithValue("@version",draft.TemplateVersion); ins.Parameters.AddWithValue("@source",draft.SourceSha256); ins.Parameters.AddWithValue("@status",draft.SourceDocumentStatus); ins.Parameters.AddWithValue("@name",draft.OutputFileName); ins.Parameters.AddWithValue("@pages",draft.PageCount); ins.Parameters.AddWithValue("@size",(long)draft.PdfBytes.Length); ins.Parameters.AddWithValue("@pdfSha",sha); ins.Parameters.Add("@blob",SqliteType.Blob).Value=draft.PdfBytes; ins.Parameters.AddWithValue("@now",nowUtc.ToUniversalTime().ToString("o")); ins.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value); id=Convert.ToInt64(ins.ExecuteScalar()); }
                // Expected and actual values are identical here, so the initial run is always
                // recorded as Match.
                InsertVerification(c,t,id,sha,sha,draft.PdfBytes.Length,draft.PdfBytes.Length,"Initial",userId,nowUtc); t.Commit();
            }
            // Reads back through a fresh connection only after the transaction has committed and
            // the connection has been disposed.
            return Get(id);
        }
        /// <summary>
        /// Throws InvalidOperationException when no row has this id, while Find returns null
        /// instead.
        /// </summary>
        public AccountingDocumentPrintArtifact Get(long artifactId) { using var c=_connections.Open(); using var cmd=c.CreateCommand(); cmd.CommandText=SelectMetadata+" WHERE a.id=@id LIMIT 1;"; cmd.Parameters.AddWithValue("@id",artifactId); using var r=cmd.ExecuteReader(); if(!r.Read())throw new InvalidOperationException("Друковану форму не знайдено."); return ReadMetadata(r); }
        public AccountingDocumentPrintArtifact? Find(long documentId,string templateCode,int templateVersion,string sourceSha256) { using var c=_connections.Open(); using var cmd=c.CreateCommand(); cmd.CommandText=SelectMetadata+" WHERE a.accounting_document_id=@doc AND a.template_code=@code AND a.template_version=@version AND a.source_sha256=@source LIMIT 1;"; cmd.Parameters.AddWithValue("@doc",documentId); cmd.Parameters.AddWithValue("@code",templateCode); cmd.Parameters.AddWithValue("@version",templateVersion); cmd.Parameters.AddWithValue("@source",sourceSha256); using var r=cmd.ExecuteReader(); return r.Read()?ReadMetadata(r):null; }
        /// <summary>
        /// Newest first. Every stored timestamp is a UTC "o" string of fixed width, so text order
        /// matches time order, and the id breaks ties.
        /// </summary>
        public IReadOnlyList<AccountingDocumentPrintArtifact> List(long documentId) { var items=new List<AccountingDocumentPrintArtifact>(); using var c=_connections.Open(); using var cmd=c.CreateCommand(); cmd.CommandText=SelectMetadata+" WHERE a.accounting_document_id=@doc ORDER BY a.created_at_utc DESC,a.id DESC;"; cmd.Parameters.AddWithValue("@doc",documentId); using var r=cmd.ExecuteReader(); while(r.Read())items.Add(ReadMetadata(r)); return items; }
        /// <summary>
        /// Logs an "Accessed" event on success and a blocked-access event on failure, and throws
        /// afterwards if the check failed.
        /// </summary>
        public AccountingDocumentPrintArtifactContent ReadVerified(long artifactId,long? userId,DateTime nowUtc) { return ReadAndVerify(artifactId,"Access","Accessed","Перевірену PDF-копію підготовлено для перегляду.",userId,nowUtc); }
        /// <summary>
        /// Passes no event kind, so only the verification run is written. The export itself is
        /// logged separately through RecordExport.
        /// </summary>
        public AccountingDocumentPrintArtifactContent ReadVerifiedForExport(long artifactId,long? userId,DateTime nowUtc) { return ReadAndVerify(artifactId,"Export",null,null,userId,nowUtc); }
        /// <summary>
        /// Unlike ReadAndVerify, this never throws on a mismatch. It always records a "Verified"
        /// event whose message reflects the result.
        /// </summary>
        public AccountingDocumentPrintVerification Verify(long artifactId,long? userId,DateTime nowUtc) { using var c=_connections.Open(); using var t=SqliteAccountingConnectionFactory.BeginImmediate(c); var loaded=LoadContent(c,t,artifactId); var v=VerifyLoaded(c,t,loaded,"Manual",userId,nowUtc); InsertEvent(c,t,artifactId,"Verified",v.Passed?"SHA-256 і розмір PDF збігаються.":"Виявлено невідповідність SHA-256 або розміру PDF.",userId,nowUtc); t.Commit(); return v; }
        /// <summary>
        /// The ids are collected and that connection closed before verifying. Each Verify then
        /// commits in its own transaction, so an exception partway through keeps the runs already
        /// recorded.
        /// </summary>
        public IReadOnlyList<AccountingDocumentPrintVerification> VerifyOrganization(long organizationId,long? userId,DateTime nowUtc) { var ids=new List<long>(); using(var c=_connections.Open())using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id FROM accounting_document_print_artifacts WHERE organization_id=@org ORDER BY id;";cmd.Parameters.AddWithValue("@org",organizationId);using var r=cmd.ExecuteReader();while(r.Read())ids.Add(r.GetInt64(0));} var results=new List<AccountingDocumentPrintVerification>(); foreach(var id in ids)results.Add(Verify(id,userId,nowUtc)); return results; }
        /// <summary>
        /// Path.GetFileName drops any directory part before SafeOutputFileName runs, so only a bare
        /// name goes into the event message.
        /// </summary>
        public void RecordExport(long artifactId,string targetFileName,long? userId,DateTime nowUtc) { targetFileName=AccountingDocumentPrintPolicy.SafeOutputFileName(Path.GetFileName(targetFileName)); using var c=_connections.Open(); using var t=SqliteAccountingConnectionFactory.BeginImmediate(c); InsertEvent(c,t,artifactId,"Exported","Перевірену копію збережено як "+targetFileName+".",userId,nowUtc); t.Commit(); }
        /// <summary>
        /// Joins through the artifacts table so that events from every artifact of the document
        /// come back together, newest first.
        /// </summary>
        public IReadOnlyList<AccountingDocumentPrintEvent> ListEvents(long documentId) { var r2=new List<AccountingDocumentPrintEvent>(); using var c=_connections.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT e.id,e.artifact_id,e.event_kind,e.message,e.created_at_utc,e.created_by_user_id\nFROM accounting_document_print_events e JOIN accounting_document_print_artifacts a ON a.id=e.artifact_id\nWHERE a.accounting_document_id=@doc ORDER BY e.created_at_utc DESC,e.id DESC;"; cmd.Parameters.AddWithValue("@doc",documentId); using var r=cmd.ExecuteReader(); while(r.Read())r2.Add(new AccountingDocumentPrintEvent{Id=r.GetInt64(0),ArtifactId=r.GetInt64(1),EventKind=r.GetString(2),Message=r.IsDBNull(3)?null:r.GetString(3),CreatedAtUtc=Utc(r.GetString(4)),CreatedByUserId=r.IsDBNull(5)?(long?)null:r.GetInt64(5)}); return r2; }
        /// <summary>
        /// Commits before throwing, so the Mismatch run and the blocked-access event are kept even
        /// though the caller receives an exception. A failed check replaces eventMessage with the
        /// blocked-access text.
        /// </summary>
        private AccountingDocumentPrintArtifactContent ReadAndVerify(long id,string source,string? eventKind,string? eventMessage,long? userId,DateTime nowUtc) { using var c=_connections.Open(); using var t=SqliteAccountingConnectionFactory.BeginImmediate(c); var loaded=LoadContent(c,t,id); var verification=VerifyLoaded(c,t,loaded,source,userId,nowUtc); if(eventKind!=null)InsertEvent(c,t,id,eventKind,verification.Passed?eventMessage!:"Доступ заблоковано: PDF не відповідає незмінним метаданим.",userId,nowUtc); t.Commit(); if(!verification.Passed)throw new InvalidDataException("Цілісність PDF порушено. Перегляд та експорт заблоковано; відновіть БД із перевіреної резервної копії."); return loaded; }
        /// <summary>
        /// The expected values come from the stored metadata and the actual values from hashing and
        /// measuring the loaded bytes.
        /// </summary>
        private static AccountingDocumentPrintVerification VerifyLoaded(SqliteConnection connection,SqliteTransaction transaction,AccountingDocumentPrintArtifactContent loaded,string source,long? userId,DateTime nowUtc) { var sha=AccountingDocumentPrintPolicy.Sha256(loaded.PdfBytes); return InsertVerification(connection,transaction,loaded.Artifact.Id,loaded.Artifact.PdfSha256,sha,loaded.Artifact.PdfSizeBytes,loaded.PdfBytes.Length,source,userId,nowUtc); }
        /// <summary>
        /// Metadata and blob are read in separate queries inside the caller's transaction. A
        /// missing row or a blob that is not a byte array throws, and the caller's transaction is
        /// then left uncommitted.
        /// </summary>
        private AccountingDocumentPrintArtifactContent LoadContent(SqliteConnection connection,SqliteTransaction transaction,long id) { AccountingDocumentPrintArtifact artifact; using(var cmd=connection.CreateCommand()){cmd.Transaction=transaction;cmd.CommandText=SelectMetadata+" WHERE a.id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",id);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Друковану форму не знайдено.");artifact=ReadMetadata(r);} using(var cmd=connection.CreateCommand()){cmd.Transaction=transaction;cmd.CommandText="SELECT pdf_blob FROM accounting_document_print_artifacts WHERE id=@id;";cmd.Parameters.AddWithValue("@id",id);var bytes=cmd.ExecuteScalar() as byte[];if(bytes==null)throw new InvalidDataException("PDF-вміст відсутній.");return new AccountingDocumentPrintArtifactContent{Artifact=artifact,PdfBytes=bytes};}}
        /// <summary>
        /// Match requires exact string equality of the hashes and equal sizes. For example, a
        /// stored size of 1024 against 1000 actual bytes gives Mismatch even when the hashes agree.
        /// The returned object carries VerifiedAtUtc as a DateTime rather than the stored string.
        /// </summary>
        private static AccountingDocumentPrintVerification InsertVerification(SqliteConnection connection,SqliteTransaction transaction,long id,string expectedSha,string actualSha,long expectedSize,long actualSize,string source,long? userId,DateTime nowUtc) { var status=expectedSha==actualSha && expectedSize==actualSize ? "Match":"Mismatch"; long runId; using(var cmd=connection.CreateCommand()){cmd.Transaction=transaction;cmd.CommandText="INSERT INTO accounting_document_print_verification_runs(stable_uid,artifact_id,status,expected_sha256,actual_sha256,expected_size_bytes,actual_size_bytes,verification_source,verified_at_utc,verified_by_user_id)\nVALUES(@uid,@id,@status,@expected,@actual,@expectedSize,@actualSize,@source,@now,@user);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@expected",expectedSha);cmd.Parameters.AddWithValue("@actual",actualSha);cmd.Parameters.AddWithValue("@expectedSize",expectedSize);cmd.Parameters.AddWithValue("@actualSize",actualSize);cmd.Parameters.AddWithValue("@source",source);cmd.Parameters.AddWithValue("@now",nowUtc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);runId=Convert.ToInt64(cmd.ExecuteScalar());} return new AccountingDocumentPrintVerification{RunId=runId,ArtifactId=id,Status=status,ExpectedSha256=expectedSha,ActualSha256=actualSha,ExpectedSizeBytes=expectedSize,ActualSizeBytes=actualSize,VerifiedAtUtc=nowUtc.ToUniversalTime()}; }
        /// <summary>
        /// event_no counts per artifact, starting at 1 when the artifact has no events. With events
        /// 1 and 2 already present, the next one gets 3. The subquery and the insert run inside the
        /// caller's transaction.
        /// </summary>
        private static void InsertEvent(SqliteConnection connection,SqliteTransaction transaction,long id,string kind,string? message,long? userId,DateTime nowUtc) { using var cmd=connection.CreateCommand(); cmd.Transaction=transaction; cmd.CommandText="INSERT INTO accounting_document_print_events(artifact_id,event_no,event_kind,message,created_at_utc,created_by_user_id)\nVALUES(@id,COALESCE((SELECT MAX(event_no) FROM accounting_document_print_events WHERE artifact_id=@id),0)+1,@kind,@message,@now,@user);"; cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@kind",kind);cmd.Parameters.AddWithValue("@message",(object?)message??DBNull.Value);cmd.Parameters.AddWithValue("@now",nowUtc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);cmd.ExecuteNonQuery(); }
        /// <summary>
        /// The ordinals follow the SelectMetadata column order. Columns 13 to 15 may be NULL: no
        /// user, or no verification run yet.
        /// </summary>
        private static AccountingDocumentPrintArtifact ReadMetadata(SqliteDataReader r) { return new AccountingDocumentPrintArtifact{Id=r.GetInt64(0),StableUid=r.GetString(1),OrganizationId=r.GetInt64(2),AccountingDocumentId=r.GetInt64(3),TemplateCode=r.GetString(4),TemplateVersion=r.GetInt32(5),SourceSha256=r.GetString(6),SourceDocumentStatus=r.GetString(7),OutputFileName=r.GetString(8),PageCount=r.GetInt32(9),PdfSizeBytes=r.GetInt64(10),PdfSha256=r.GetString(11),CreatedAtUtc=Utc(r.GetString(12)),CreatedByUserId=r.IsDBNull(13)?(long?)null:r.GetInt64(13),LatestVerificationStatus=r.IsDBNull(14)?null:r.GetString(14),LatestVerifiedAtUtc=r.IsDBNull(15)?(DateTime?)null:Utc(r.GetString(15))}; }
        /// <summary>
        /// RoundtripKind keeps a trailing "Z" as DateTimeKind.Utc, so ToUniversalTime leaves such
        /// values unchanged instead of shifting them by the local offset.
        /// </summary>
        private static DateTime Utc(string value) { return DateTime.Parse(value,null,DateTimeStyles.RoundtripKind).ToUniversalTime(); }
    }
}
