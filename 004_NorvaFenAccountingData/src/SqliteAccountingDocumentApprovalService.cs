/*
 * Manages approval requests for accounting documents stored in SQLite. It decides whether an
 * organization's policy requires approval, and handles submitting a draft, approving, rejecting or
 * withdrawing a request, and checking a document before posting. Each request stores a fingerprint
 * of the document and its attachments taken at submission. Deciding and posting compare that
 * fingerprint with a freshly computed one, so any edit after submission makes the request stale.
 * Writes run in a transaction and re-check state there, and decisions only update rows that are
 * still Submitted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingDocumentApprovalService
    {
        /// <summary>
        /// The connection factory serves the approval tables. The other three services supply
        /// document details, the attachments used in the fingerprint, and permission and policy
        /// checks.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteAccountingDocumentDetailRepository _details;
        private readonly SqliteAccountingDocumentAttachmentService _attachments;
        private readonly SqliteAccountingUserAccessService _access;
        public SqliteAccountingDocumentApprovalService(IAccountingConnectionFactory connections,
            SqliteAccountingDocumentDetailRepository details,
            SqliteAccountingDocumentAttachmentService attachments,
            SqliteAccountingUserAccessService access)
        { _connections=connections??throw new ArgumentNullException("connections"); _details=details??throw new ArgumentNullException("details"); _attachments=attachments??throw new ArgumentNullException("attachments"); _access=access??throw new ArgumentNullException("access"); }
        /// <summary>
        /// Reports the most recent request for a document, which is the one with the highest id. It
        /// adds whether approval is currently required and the document's current fingerprint.
        /// </summary>
        public AccountingDocumentApprovalStatus GetStatus(long documentId)
        {
            var d=_details.Get(documentId); bool required=IsRequired(_access.GetApprovalPolicy(d.OrganizationId),d); var sha=SourceSha(d);
            AccountingDocumentApprovalStatus result=null;
            using(var c=_connections.Open()) using(var cmd=c.CreateCommand()){
                // The reason column shows the decision reason once a decision exists, and
                // otherwise the submission reason.
                cmd.CommandText="SELECT id,state,source_sha256,submitted_by_user_id,submitted_at_utc,decided_by_user_id,decided_at_utc,COALESCE(decision_reason,submission_reason)\nFROM accounting_document_approval_requests WHERE accounting_document_id=@doc ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@doc",documentId);
                using(var r=cmd.ExecuteReader()) if(r.Read()) result=ReadStatus(documentId,required,sha,r);
            }
            // With no request on record, the state is NotSubmitted or NotRequired depending on
            // policy. SourceMatches is true because there is nothing to compare.
            return result??new AccountingDocumentApprovalStatus{AccountingDocumentId=documentId,ApprovalRequired=required,State=required?"NotSubmitted":"NotRequired",SourceSha256=sha,SourceMatches=true};
        }
        /// <summary>
        /// Creates a Submitted request and returns its new row id. It throws unless the document is
        /// a draft, the actor holds SubmitDocument, and the policy requires approval for this
        /// document.
        /// </summary>
        public long Submit(long documentId,long actorUserId,string reason,DateTime nowUtc)
        {
            var d=_details.Get(documentId); DemandDraft(d); _access.DemandPermission(d.OrganizationId,actorUserId,"SubmitDocument");
            if(!IsRequired(_access.GetApprovalPolicy(d.OrganizationId),d))throw new InvalidOperationException("Для цього документа погодження не вимагається політикою організації.");
            var sha=SourceSha(d);
            using(var c=_connections.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                // Repeats the draft check inside the transaction, because DemandDraft checked the
                // detail that was read before the transaction began.
                DemandStillDraft(c,tx,documentId);
                long id;
                // A blank reason is stored as NULL and any other reason is trimmed. The stable uid
                // is a new uppercase hyphenated GUID. A constraint violation on insert (SQLite
                // code 19) is reported as the document already having a pending request.
                try{using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accounting_document_approval_requests(stable_uid,organization_id,accounting_document_id,source_sha256,state,submitted_at_utc,submitted_by_user_id,submission_reason)\nVALUES(@uid,@org,@doc,@sha,'Submitted',@now,@user,@reason);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@org",d.OrganizationId);cmd.Parameters.AddWithValue("@doc",documentId);cmd.Parameters.AddWithValue("@sha",sha);cmd.Parameters.AddWithValue("@now",Utc(nowUtc));cmd.Parameters.AddWithValue("@user",actorUserId);cmd.Parameters.AddWithValue("@reason",string.IsNullOrWhiteSpace(reason)?(object)DBNull.Value:reason.Trim());id=Convert.ToInt64(cmd.ExecuteScalar());}}
                catch(SqliteException ex) when(ex.SqliteErrorCode==19){throw new InvalidOperationException("Документ уже подано на погодження. Спочатку завершіть поточний запит.",ex);}
                tx.Commit();return id;
            }
        }
        /// <summary>
        /// Approve and Reject differ only in the state that Decide writes.
        /// </summary>
        public void Approve(long requestId,long actorUserId,string reason,DateTime nowUtc){Decide(requestId,actorUserId,"Approved",reason,nowUtc);}
        /// <summary>
        /// Withdraw works only while the request is Submitted, and only for the user who submitted
        /// it. It skips the permission, policy and fingerprint checks that Decide makes.
        /// </summary>
        public void Reject(long requestId,long actorUserId,string reason,DateTime nowUtc){Decide(requestId,actorUserId,"Rejected",reason,nowUtc);}        public void Withdraw(long requestId,long actorUserId,string reason,DateTime nowUtc)
        {
            if(string.IsNullOrWhiteSpace(reason)||reason.Trim().Length<5)throw new InvalidOperationException("Укажіть причину відкликання (щонайменше 5 символів).");
            using(var c=_connections.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                var r=LoadRequest(c,tx,requestId);if(r.State!="Submitted")throw new InvalidOperationException("Відкликати можна лише активний запит.");if(r.SubmittedBy!=actorUserId)throw new InvalidOperationException("Відкликати запит може лише автор подання.");
                UpdateDecision(c,tx,requestId,"Withdrawn",actorUserId,reason,nowUtc);tx.Commit();
            }
        }
        /// <summary>
        /// Throws unless the document may be posted now. With no users configured, only the draft
        /// check applies. Otherwise a signed-in actor with PostDocument is needed, and when policy
        /// requires approval there must be an Approved request whose fingerprint equals the current
        /// one.
        /// </summary>
        public void DemandCanPost(long documentId,long? actorUserId)
        {
            var d=_details.Get(documentId);DemandDraft(d);if(!_access.HasUsers())return;if(actorUserId==null)throw new InvalidOperationException("Проведення потребує входу користувача.");_access.DemandPermission(d.OrganizationId,actorUserId.Value,"PostDocument");if(!IsRequired(_access.GetApprovalPolicy(d.OrganizationId),d))return;
            // Because the match is on source_sha256, an approval granted before a later edit no
            // longer counts. The edited document has to be submitted and approved again.
            var sha=SourceSha(d);using(var c=_connections.Open()) using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id FROM accounting_document_approval_requests WHERE accounting_document_id=@doc AND source_sha256=@sha AND state='Approved' ORDER BY id DESC LIMIT 1;";cmd.Parameters.AddWithValue("@doc",documentId);cmd.Parameters.AddWithValue("@sha",sha);if(cmd.ExecuteScalar()==null)throw new InvalidOperationException("Документ потребує погодження. Подайте його, дочекайтеся рішення іншого уповноваженого користувача і не змінюйте після погодження.");}
        }
        /// <summary>
        /// Lists approval events across all of the document's requests, newest event id first. The
        /// message and the author may be null.
        /// </summary>
        public IReadOnlyList<AccountingDocumentApprovalEventRow> ListEvents(long documentId)
        {var result=new List<AccountingDocumentApprovalEventRow>();using(var c=_connections.Open()) using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT e.id,e.request_id,e.event_kind,e.message,e.created_at_utc,e.created_by_user_id FROM accounting_document_approval_events e JOIN accounting_document_approval_requests r ON r.id=e.request_id WHERE r.accounting_document_id=@doc ORDER BY e.id DESC;";cmd.Parameters.AddWithValue("@doc",documentId);using(var r=cmd.ExecuteReader())while(r.Read())result.Add(new AccountingDocumentApprovalEventRow{Id=r.GetInt64(0),RequestId=r.GetInt64(1),EventKind=r.GetString(2),Message=r.IsDBNull(3)?null:r.GetString(3),CreatedAtUtc=ParseUtc(r.GetString(4)),CreatedByUserId=r.IsDBNull(5)?(long?)null:r.GetInt64(5)});}return result;}
        /// <summary>
        /// This is the shared path for Approve and Reject. Inside the transaction it checks that
        /// the request is still Submitted, the actor holds ApproveDocument, and self-approval is
        /// allowed if the actor is the submitter. It also checks that the document is still a draft
        /// and that its fingerprint matches the one stored at submission.
        /// </summary>
        private void Decide(long requestId,long actorUserId,string state,string reason,DateTime nowUtc)
        {
            // The trimmed reason must be at least five characters long, so "  ok  " (2) fails and
            // "wrong" (5) passes.
            if(string.IsNullOrWhiteSpace(reason)||reason.Trim().Length<5)throw new InvalidOperationException("Укажіть змістовну причину рішення (щонайменше 5 символів).");
            using(var c=_connections.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                var r=LoadRequest(c,tx,requestId);if(r.State!="Submitted")throw new InvalidOperationException("Рішення за цим запитом уже прийнято.");
                _access.DemandPermission(r.OrganizationId,actorUserId,"ApproveDocument");
                // Self-approval is blocked only when the policy's ProhibitSelfApproval flag is
                // set. Otherwise the submitter may decide their own request.
                if(_access.GetApprovalPolicy(r.OrganizationId).ProhibitSelfApproval&&r.SubmittedBy==actorUserId)throw new InvalidOperationException("Самопогодження заборонено. Рішення має прийняти інший користувач.");
                var d=_details.Get(r.DocumentId);DemandDraft(d);if(!string.Equals(SourceSha(d),r.SourceSha,StringComparison.Ordinal))throw new InvalidOperationException("Документ змінено після подання. Відхиліть або відкличте застарілий запит і подайте документ повторно.");
                UpdateDecision(c,tx,requestId,state,actorUserId,reason,nowUtc);tx.Commit();
            }
        }
        /// <summary>
        /// Builds the fingerprint from the document together with its current attachment list.
        /// Every comparison against a stored fingerprint uses ordinal string equality.
        /// </summary>
        private string SourceSha(AccountingDocumentDetail document)=>AccountingDocumentPrintSourceFingerprint.Build(document,_attachments.List(document.Id));
        /// <summary>
        /// Approval applies only when the policy exists, is enabled and the total is at or above
        /// the threshold, e.g. threshold 100000 and total 100000 requires it while 99999 does not.
        /// A null source kind counts as Manual; kinds other than Manual, NorvaFen or Import never
        /// require approval.
        /// </summary>
        private static bool IsRequired(AccountingDocumentApprovalPolicy p,AccountingDocumentDetail d)
        {if(p==null||!p.Enabled||d.TotalMinor<p.ThresholdMinor)return false;var k=(d.SourceKind??"Manual").Trim();if(k=="Manual")return p.RequireManual;if(k=="NorvaFen")return p.RequireNorvafen;return k=="Import"&&p.RequireImport;}
        /// <summary>
        /// The status comparison is ordinal and case-sensitive, so only the exact value Draft
        /// passes.
        /// </summary>
        private static void DemandDraft(AccountingDocumentDetail d){if(!string.Equals(d.Status,"Draft",StringComparison.Ordinal))throw new InvalidOperationException("Погодження і проведення доступні лише для документа у стані Draft.");}
        /// <summary>
        /// A missing document fails this check just as any non-draft status does.
        /// </summary>
        private static void DemandStillDraft(SqliteConnection c,SqliteTransaction tx,long id){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT status FROM accounting_documents WHERE id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",id);if(Convert.ToString(cmd.ExecuteScalar())!="Draft")throw new InvalidOperationException("Документ уже не є чернеткою.");}}
        /// <summary>
        /// Throws when no request has the given id.
        /// </summary>
        private static RequestRow LoadRequest(SqliteConnection c,SqliteTransaction tx,long id){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT organization_id,accounting_document_id,source_sha256,state,submitted_by_user_id FROM accounting_document_approval_requests WHERE id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",id);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Запит погодження не знайдено.");return new RequestRow{OrganizationId=r.GetInt64(0),DocumentId=r.GetInt64(1),SourceSha=r.GetString(2),State=r.GetString(3),SubmittedBy=r.GetInt64(4)};}}}
        /// <summary>
        /// The state='Submitted' condition lets the update apply at most once. If another decision
        /// or a withdrawal has already changed the row, no row is affected and this throws instead
        /// of overwriting.
        /// </summary>
        private static void UpdateDecision(SqliteConnection c,SqliteTransaction tx,long id,string state,long actor,string reason,DateTime now){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE accounting_document_approval_requests SET state=@state,decided_at_utc=@now,decided_by_user_id=@actor,decision_reason=@reason WHERE id=@id AND state='Submitted';";cmd.Parameters.AddWithValue("@state",state);cmd.Parameters.AddWithValue("@now",Utc(now));cmd.Parameters.AddWithValue("@actor",actor);cmd.Parameters.AddWithValue("@reason",reason.Trim());cmd.Parameters.AddWithValue("@id",id);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Запит погодження вже змінено іншим користувачем.");}}
        /// <summary>
        /// SourceMatches is false when the document's current fingerprint differs from the one
        /// stored with the request, meaning the document changed after submission.
        /// </summary>
        private static AccountingDocumentApprovalStatus ReadStatus(long doc,bool required,string current,SqliteDataReader r){var sha=r.GetString(2);return new AccountingDocumentApprovalStatus{AccountingDocumentId=doc,ApprovalRequired=required,RequestId=r.GetInt64(0),State=r.GetString(1),SourceSha256=sha,SubmittedByUserId=r.GetInt64(3),SubmittedAtUtc=ParseUtc(r.GetString(4)),DecidedByUserId=r.IsDBNull(5)?(long?)null:r.GetInt64(5),DecidedAtUtc=r.IsDBNull(6)?(DateTime?)null:ParseUtc(r.GetString(6)),Reason=r.IsDBNull(7)?null:r.GetString(7),SourceMatches=string.Equals(sha,current,StringComparison.Ordinal)};}
        /// <summary>
        /// Times are stored as round-trip ISO 8601 text in UTC. Unspecified inputs are treated as
        /// local by ToUniversalTime, and parsing with RoundtripKind then converting keeps read
        /// values in UTC.
        /// </summary>
        private static string Utc(DateTime value)=>value.ToUniversalTime().ToString("o");private static DateTime ParseUtc(string value)=>DateTime.Parse(value,(IFormatProvider)null,DateTimeStyles.RoundtripKind).ToUniversalTime();
        /// <summary>
        /// Holds only the request columns that Decide and Withdraw need.
        /// </summary>
        private sealed class RequestRow{public long OrganizationId;public long DocumentId;public string SourceSha;public string State;public long SubmittedBy;}
    }
}
