/*
 * Stores file attachments for accounting documents in SQLite, keeping each file's bytes as a blob
 * next to its SHA-256 hash and size, and records an audit trail of verification runs and events.
 * Add writes the attachment row and a first verification run in one transaction. ReadVerified and
 * Verify both go through LoadContent, then VerifyLoaded and InsertVerification to re-hash the
 * stored bytes, then InsertEvent to log the result, and commit. Metadata reads share the
 * AttachmentSelect query and ReadAttachment, whose column positions must stay aligned. Withdraw
 * changes the state of a row and never deletes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
 /// <summary>
 /// Each public method opens its own connection from the injected factory, so the service keeps no
 /// connection state between calls.
 /// </summary>
 public sealed class SqliteAccountingDocumentAttachmentService{private readonly IAccountingConnectionFactory _connections;public SqliteAccountingDocumentAttachmentService(IAccountingConnectionFactory connections){_connections=connections??throw new ArgumentNullException("connections");}
 /// <summary>
 /// The draft is validated and hashed before any connection is opened. The organization id is
 /// copied from the parent document and not taken from the draft. The count check, insert and first
 /// verification run share one transaction, so they are committed together. The limit rejects only
 /// when 50 rows already exist, so the 50th attachment is accepted and the 51st is refused. SQLite
 /// error 19 is the constraint-violation code, and it is rethrown as InvalidOperationException. The
 /// first run passes the same hash and length as both expected and actual, so it always records
 /// Match. The result is re-read through Get after commit.
 /// </summary>
 public AccountingDocumentAttachment Add(AccountingDocumentAttachmentDraft draft,long? userId,DateTime nowUtc){AccountingDocumentAttachmentPolicy.DemandDraft(draft);var hash=AccountingDocumentAttachmentPolicy.Sha256(draft.Content);using(var c=_connections.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(c)){long org;using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT organization_id FROM accounting_documents WHERE id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",draft.AccountingDocumentId);var r=q.ExecuteScalar();if(r==null||r==DBNull.Value)throw new InvalidOperationException("Документ для вкладення не знайдено.");org=Convert.ToInt64(r);}using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT COUNT(*) FROM accounting_document_attachments WHERE accounting_document_id=@id;";q.Parameters.AddWithValue("@id",draft.AccountingDocumentId);if(Convert.ToInt32(q.ExecuteScalar())>=50)throw new InvalidOperationException("Документ уже має максимально дозволені 50 вкладень.");}long id;try{using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="INSERT INTO accounting_document_attachments(\nstable_uid,organization_id,accounting_document_id,original_file_name,content_type,content_size_bytes,content_sha256,content_blob,memo,retention_kind,retain_until_date_local,state,created_at_utc,created_by_user_id)\nVALUES(@uid,@org,@doc,@name,@type,@size,@sha,@content,@memo,@retention,@until,'Active',@now,@user);\nSELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",System.Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@org",org);q.Parameters.AddWithValue("@doc",draft.AccountingDocumentId);q.Parameters.AddWithValue("@name",draft.OriginalFileName);q.Parameters.AddWithValue("@type",AccountingDocumentAttachmentPolicy.ContentType(draft.OriginalFileName));q.Parameters.AddWithValue("@size",(long)draft.Content.Length);q.Parameters.AddWithValue("@sha",hash);q.Parameters.Add("@content",SqliteType.Blob).Value=draft.Content;q.Parameters.AddWithValue("@memo",(object)draft.Memo??DBNull.Value);q.Parameters.AddWithValue("@retention",draft.RetentionKind);q.Parameters.AddWithValue("@until",draft.RetainUntilDateLocal.HasValue?(object)draft.RetainUntilDateLocal.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);q.Parameters.AddWithValue("@now",nowUtc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);id=Convert.ToInt64(q.ExecuteScalar());}}catch(SqliteException ex) when(ex.SqliteErrorCode==19){throw new InvalidOperationException("Цей самий файл уже доданий до документа або дані вкладення порушують політику зберігання.",ex);}InsertVerification(c,t,id,hash,hash,draft.Content.Length,draft.Content.Length,"Initial",userId,nowUtc);t.Commit();return Get(id);}}
 /// <summary>
 /// Active rows sort first and every other state after them. Within each group, rows are ordered by
 /// newest created_at_utc, then highest id. For example, Active rows from 10:00 and 09:00 come
 /// before a Withdrawn row from 11:00.
 /// </summary>
 public IReadOnlyList<AccountingDocumentAttachment> List(long documentId){if(documentId<=0)throw new ArgumentOutOfRangeException("documentId");var items=new List<AccountingDocumentAttachment>();using(var c=_connections.Open())using(var q=c.CreateCommand()){q.CommandText=AttachmentSelect+"\nWHERE a.accounting_document_id=@id\nORDER BY CASE a.state WHEN 'Active' THEN 0 ELSE 1 END,a.created_at_utc DESC,a.id DESC;";q.Parameters.AddWithValue("@id",documentId);using(var r=q.ExecuteReader())while(r.Read())items.Add(ReadAttachment(r));}return items;}
 /// <summary>
 /// Throws InvalidOperationException rather than returning null when no row matches.
 /// </summary>
 public AccountingDocumentAttachment Get(long attachmentId){if(attachmentId<=0)throw new ArgumentOutOfRangeException("attachmentId");using(var c=_connections.Open())using(var q=c.CreateCommand()){q.CommandText=AttachmentSelect+" WHERE a.id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",attachmentId);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Вкладення не знайдено.");return ReadAttachment(r);}}}
 /// <summary>
 /// The verification run and the Accessed event are committed before the integrity check is acted
 /// on. A blocked access therefore stays logged even though the caller receives
 /// InvalidDataException instead of the content.
 /// </summary>
 public AccountingDocumentAttachmentContent ReadVerified(long attachmentId,long? userId,DateTime nowUtc){using(var c=_connections.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(c)){var loaded=LoadContent(c,t,attachmentId);var verification=VerifyLoaded(c,t,loaded,"Access",userId,nowUtc);InsertEvent(c,t,attachmentId,"Accessed",verification.Passed?"Цілісність підтверджено; підготовлено перевірену копію.":"Доступ заблоковано: SHA-256 або розмір не відповідає метаданим.",userId,nowUtc);t.Commit();if(!verification.Passed)throw new InvalidDataException("Цілісність вкладення порушено. Відкриття й експорт заблоковано; запустіть перевірку та відновіть БД із перевіреної резервної копії.");return loaded;}}
 /// <summary>
 /// Unlike ReadVerified, a mismatch does not throw. It is returned to the caller and logged with a
 /// Verified event.
 /// </summary>
 public AccountingDocumentAttachmentVerification Verify(long attachmentId,long? userId,DateTime nowUtc){using(var c=_connections.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(c)){var loaded=LoadContent(c,t,attachmentId);var result=VerifyLoaded(c,t,loaded,"Manual",userId,nowUtc);InsertEvent(c,t,attachmentId,"Verified",result.Passed?"SHA-256 і розмір збігаються.":"Виявлено невідповідність SHA-256 або розміру.",userId,nowUtc);t.Commit();return result;}}
 /// <summary>
 /// Ids are gathered first on a separate connection, with no filter on state, so withdrawn
 /// attachments are checked too. Each one is then checked through Verify, which opens its own
 /// transaction. If one of those calls throws, the runs already committed remain and no report is
 /// returned.
 /// </summary>
 public AccountingDocumentAttachmentHealthReport VerifyOrganization(long organizationId,long? userId,DateTime nowUtc){if(organizationId<=0)throw new ArgumentOutOfRangeException("organizationId");var ids=new List<long>();using(var c=_connections.Open())using(var q=c.CreateCommand()){q.CommandText="SELECT id FROM accounting_document_attachments WHERE organization_id=@org ORDER BY id;";q.Parameters.AddWithValue("@org",organizationId);using(var r=q.ExecuteReader())while(r.Read())ids.Add(r.GetInt64(0));}var report=new AccountingDocumentAttachmentHealthReport();foreach(var id in ids)report.Items.Add(Verify(id,userId,nowUtc));return report;}
 /// <summary>
 /// The reason is trimmed before its length is checked, so "  ok  " becomes "ok" with length 2 and
 /// is rejected. The update matches only Active rows. Zero affected rows, whether the id is missing
 /// or already withdrawn, raises an exception and the transaction is never committed. No event row
 /// is written here.
 /// </summary>
 public void Withdraw(long attachmentId,string reason,long? userId,DateTime nowUtc){if(attachmentId<=0)throw new ArgumentOutOfRangeException("attachmentId");reason=(reason??string.Empty).Trim();if(reason.Length<5)throw new InvalidOperationException("Причина відкликання має містити щонайменше 5 символів.");if(reason.Length>1000)throw new InvalidOperationException("Причина відкликання не може перевищувати 1000 символів.");using(var c=_connections.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(c)){using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="UPDATE accounting_document_attachments\nSET state='Withdrawn',withdrawn_at_utc=@now,withdrawn_by_user_id=@user,withdrawal_reason=@reason\nWHERE id=@id AND state='Active';";q.Parameters.AddWithValue("@now",nowUtc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);q.Parameters.AddWithValue("@reason",reason);q.Parameters.AddWithValue("@id",attachmentId);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Активне вкладення для відкликання не знайдено.");}t.Commit();}}
 /// <summary>
 /// The join limits results to events of attachments that belong to the given document. Newest
 /// events come first, with ties broken by the higher event id.
 /// </summary>
 public IReadOnlyList<AccountingDocumentAttachmentEvent> ListEvents(long documentId){var items=new List<AccountingDocumentAttachmentEvent>();using(var c=_connections.Open())using(var q=c.CreateCommand()){q.CommandText="SELECT e.id,e.attachment_id,e.event_kind,e.message,e.created_at_utc,e.created_by_user_id\nFROM accounting_document_attachment_events e JOIN accounting_document_attachments a ON a.id=e.attachment_id\nWHERE a.accounting_document_id=@doc ORDER BY e.created_at_utc DESC,e.id DESC;";q.Parameters.AddWithValue("@doc",documentId);using(var r=q.ExecuteReader())while(r.Read())items.Add(new AccountingDocumentAttachmentEvent{Id=r.GetInt64(0),AttachmentId=r.GetInt64(1),EventKind=r.GetString(2),Message=r.IsDBNull(3)?null:r.GetString(3),CreatedAtUtc=Utc(r.GetString(4)),CreatedByUserId=r.IsDBNull(5)?(long?)null:r.GetInt64(5)});}return items;}
 /// <summary>
 /// Metadata and blob are read in two queries inside the caller's transaction. The expected hash
 /// and the actual bytes are therefore read within one transaction. A blob that is NULL or not a
 /// byte array makes the cast yield null, which raises InvalidDataException.
 /// </summary>
 private AccountingDocumentAttachmentContent LoadContent(SqliteConnection connection,SqliteTransaction transaction,long id){AccountingDocumentAttachment attachment;using(var q=connection.CreateCommand()){q.Transaction=transaction;q.CommandText=AttachmentSelect+" WHERE a.id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",id);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Вкладення не знайдено.");attachment=ReadAttachment(r);}}using(var q=connection.CreateCommand()){q.Transaction=transaction;q.CommandText="SELECT content_blob FROM accounting_document_attachments WHERE id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",id);var content=q.ExecuteScalar() as byte[];if(content==null)throw new InvalidDataException("Вміст вкладення відсутній.");return new AccountingDocumentAttachmentContent{Attachment=attachment,Content=content};}}
 /// <summary>
 /// Expected values come from the stored metadata columns, while actual values are recomputed from
 /// the loaded bytes. This is how tampering with either side is detected.
 /// </summary>
 private static AccountingDocumentAttachmentVerification VerifyLoaded(SqliteConnection connection,SqliteTransaction transaction,AccountingDocumentAttachmentContent loaded,string source,long? userId,DateTime nowUtc){var actualSha=AccountingDocumentAttachmentPolicy.Sha256(loaded.Content);var actualSize=(long)loaded.Content.Length;return InsertVerification(connection,transaction,loaded.Attachment.Id,loaded.Attachment.ContentSha256,actualSha,loaded.Attachment.ContentSizeBytes,actualSize,source,userId,nowUtc);}
 /// <summary>
 /// Both conditions must hold for Match. The hash comparison is ordinal, so hashes differing only
 /// in letter case count as a mismatch. An expected size of 1024 against an actual 1023 is a
 /// Mismatch even when the hashes agree. The row id comes from last_insert_rowid in the same
 /// command batch.
 /// </summary>
 private static AccountingDocumentAttachmentVerification InsertVerification(SqliteConnection connection,SqliteTransaction transaction,long attachmentId,string expectedSha,string actualSha,long expectedSize,long actualSize,string source,long? userId,DateTime nowUtc){var passed=string.Equals(expectedSha,actualSha,StringComparison.Ordinal)&&expectedSize==actualSize;var status=passed?"Match":"Mismatch";long id;using(var q=connection.CreateCommand()){q.Transaction=transaction;q.CommandText="INSERT INTO accounting_document_attachment_verification_runs(\nstable_uid,attachment_id,status,expected_sha256,actual_sha256,expected_size_bytes,actual_size_bytes,verification_source,verified_at_utc,verified_by_user_id)\nVALUES(@uid,@attachment,@status,@expected,@actual,@expectedSize,@actualSize,@source,@now,@user);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",System.Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@attachment",attachmentId);q.Parameters.AddWithValue("@status",status);q.Parameters.AddWithValue("@expected",expectedSha);q.Parameters.AddWithValue("@actual",actualSha);q.Parameters.AddWithValue("@expectedSize",expectedSize);q.Parameters.AddWithValue("@actualSize",actualSize);q.Parameters.AddWithValue("@source",source);q.Parameters.AddWithValue("@now",nowUtc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);id=Convert.ToInt64(q.ExecuteScalar());}return new AccountingDocumentAttachmentVerification{RunId=id,AttachmentId=attachmentId,Status=status,ExpectedSha256=expectedSha,ActualSha256=actualSha,ExpectedSizeBytes=expectedSize,ActualSizeBytes=actualSize,VerifiedAtUtc=nowUtc.ToUniversalTime()};}
 /// <summary>
 /// event_no is numbered per attachment as the current maximum plus one. COALESCE turns the missing
 /// maximum for a first event into 0, so that event gets 1, and one with events 1 to 3 gets 4. The
 /// number is computed inside the caller's transaction.
 /// </summary>
 private static void InsertEvent(SqliteConnection connection,SqliteTransaction transaction,long attachmentId,string kind,string message,long? userId,DateTime nowUtc){using(var q=connection.CreateCommand()){q.Transaction=transaction;q.CommandText="INSERT INTO accounting_document_attachment_events(attachment_id,event_no,event_kind,message,created_at_utc,created_by_user_id)\nVALUES(@attachment,COALESCE((SELECT MAX(event_no) FROM accounting_document_attachment_events WHERE attachment_id=@attachment),0)+1,@kind,@message,@now,@user);";q.Parameters.AddWithValue("@attachment",attachmentId);q.Parameters.AddWithValue("@kind",kind);q.Parameters.AddWithValue("@message",(object)message??DBNull.Value);q.Parameters.AddWithValue("@now",nowUtc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);q.ExecuteNonQuery();}}
 /// <summary>
 /// Ordinals 0 to 17 follow the column order of AttachmentSelect, so adding or moving a column
 /// there requires changing this mapping too. The retention date is written as yyyy-MM-dd by Add
 /// and is reduced to its date part here. Columns 16 and 17 are null when no verification run
 /// exists.
 /// </summary>
 private static AccountingDocumentAttachment ReadAttachment(SqliteDataReader reader){return new AccountingDocumentAttachment{Id=reader.GetInt64(0),StableUid=reader.GetString(1),OrganizationId=reader.GetInt64(2),AccountingDocumentId=reader.GetInt64(3),OriginalFileName=reader.GetString(4),ContentType=reader.GetString(5),ContentSizeBytes=reader.GetInt64(6),ContentSha256=reader.GetString(7),Memo=reader.IsDBNull(8)?null:reader.GetString(8),RetentionKind=reader.GetString(9),RetainUntilDateLocal=reader.IsDBNull(10)?(DateTime?)null:DateTime.Parse(reader.GetString(10)).Date,State=reader.GetString(11),CreatedAtUtc=Utc(reader.GetString(12)),CreatedByUserId=reader.IsDBNull(13)?(long?)null:reader.GetInt64(13),WithdrawnAtUtc=reader.IsDBNull(14)?(DateTime?)null:Utc(reader.GetString(14)),WithdrawalReason=reader.IsDBNull(15)?null:reader.GetString(15),LatestVerificationStatus=reader.IsDBNull(16)?null:reader.GetString(16),LatestVerifiedAtUtc=reader.IsDBNull(17)?(DateTime?)null:Utc(reader.GetString(17))};}
 /// <summary>
 /// RoundtripKind keeps the offset or Z marker written by the "o" format. For example, a timestamp
 /// stored from a UTC value ends in Z and comes back as the same UTC instant.
 /// </summary>
 private static DateTime Utc(string value){return System.DateTime.Parse(value,null,DateTimeStyles.RoundtripKind).ToUniversalTime();}
 /// <summary>
 /// The two correlated subqueries pick the latest verification run by highest id, not by
 /// verified_at_utc. Callers then append a WHERE clause directly after the alias a.
 /// </summary>
 private const string AttachmentSelect="SELECT a.id,a.stable_uid,a.organization_id,a.accounting_document_id,a.original_file_name,a.content_type,a.content_size_bytes,a.content_sha256,a.memo,a.retention_kind,a.retain_until_date_local,a.state,a.created_at_utc,a.created_by_user_id,a.withdrawn_at_utc,a.withdrawal_reason,\n(SELECT v.status FROM accounting_document_attachment_verification_runs v WHERE v.attachment_id=a.id ORDER BY v.id DESC LIMIT 1),\n(SELECT v.verified_at_utc FROM accounting_document_attachment_verification_runs v WHERE v.attachment_id=a.id ORDER BY v.id DESC LIMIT 1)\nFROM accounting_document_attachments a";
}}
