using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;
using Xunit;

namespace NorvaFen.Tests
{
    public class DataInboxTests : IDisposable
    {
        // Only the tables these tests touch, until the accounting schema lands.
        private const string Tables = @"
CREATE TABLE organizations(id INTEGER PRIMARY KEY);
CREATE TABLE accounting_documents(id INTEGER PRIMARY KEY,status TEXT NOT NULL);
CREATE TABLE source_document_links(id INTEGER PRIMARY KEY,accounting_document_id INTEGER,source_system TEXT,source_installation_id TEXT,source_event_id TEXT);
CREATE TABLE integration_inbox(id INTEGER PRIMARY KEY,connection_id INTEGER,event_id TEXT,event_type TEXT,schema_version INTEGER,source_system TEXT,
 source_installation_id TEXT,source_entity_type TEXT,source_entity_id TEXT,source_entity_version INTEGER,organization_external_key TEXT,occurred_at_utc TEXT,
 document_local_time TEXT,payload_json TEXT,payload_sha256 TEXT,state TEXT,received_at_utc TEXT,applied_at_utc TEXT,last_error TEXT);
CREATE TABLE integration_failures(id INTEGER PRIMARY KEY,integration_inbox_id INTEGER,error_code TEXT,error_message TEXT,created_at_utc TEXT);
CREATE TABLE accounting_users(id INTEGER PRIMARY KEY,login TEXT,display_name TEXT,password_hash TEXT,password_salt TEXT,is_active INTEGER,
 is_bootstrap_administrator INTEGER,failed_login_count INTEGER,locked_until_utc TEXT,last_login_utc TEXT,created_at_utc TEXT);
CREATE TABLE organization_user_roles(id INTEGER PRIMARY KEY,organization_id INTEGER,user_id INTEGER,role_code TEXT,is_active INTEGER,assigned_at_utc TEXT,assigned_by_user_id INTEGER);
CREATE TABLE accounting_access_events(id INTEGER PRIMARY KEY,organization_id INTEGER,user_id INTEGER,actor_user_id INTEGER,event_kind TEXT,message TEXT,created_at_utc TEXT);
CREATE TABLE accounting_document_approval_policies(organization_id INTEGER PRIMARY KEY,enabled INTEGER,threshold_minor INTEGER,require_manual INTEGER,
 require_import INTEGER,require_norvafen INTEGER,prohibit_self_approval INTEGER,updated_at_utc TEXT,updated_by_user_id INTEGER);
CREATE TABLE accounts(id INTEGER PRIMARY KEY,is_active INTEGER);
CREATE TABLE account_role_bindings(id INTEGER PRIMARY KEY,organization_id INTEGER,role_code TEXT,account_id INTEGER,effective_from TEXT,effective_to TEXT);
CREATE TABLE provision_movements(id INTEGER PRIMARY KEY,stable_uid TEXT,organization_id INTEGER,policy_id INTEGER,movement_date_local TEXT,movement_kind TEXT,
 delta_minor INTEGER,currency_code TEXT,accounting_document_id INTEGER,journal_entry_id INTEGER,reverses_movement_id INTEGER UNIQUE,movement_sha256 TEXT,created_at_utc TEXT,created_by_user_id INTEGER);";

        private static readonly DateTime Now = new DateTime(2026, 9, 1, 10, 0, 0, DateTimeKind.Utc);
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "NorvaFen-DataInboxTests-" + Guid.NewGuid().ToString("N"));
        private readonly SqliteAccountingConnectionFactory _connections;

        public DataInboxTests()
        {
            Directory.CreateDirectory(_directory);
            _connections = new SqliteAccountingConnectionFactory(Path.Combine(_directory, "Accounting.db"));
            Exec(Tables);
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(_directory, true); } catch (IOException) { }
        }

        private long Exec(string sql)
        {
            using (var c = _connections.Open())
            using (var q = c.CreateCommand()) { q.CommandText = sql; return Convert.ToInt64(q.ExecuteScalar() ?? 0L); }
        }

        [Fact]
        public void InboxStoresOnceAndAnswersAnExactReplayIdempotently()
        {
            var inbox = new SqliteIntegrationInboxRepository(_connections);
            var envelope = IntegrationTests.Envelope();
            var first = inbox.Receive(1, envelope, Now);
            var replay = inbox.Receive(1, envelope, Now.AddSeconds(1));
            Assert.True(first.Inserted);
            Assert.False(replay.Inserted);
            Assert.True(replay.DuplicateSameEvent);
            Assert.Equal(first.InboxId, replay.InboxId);
            var stored = inbox.Get(first.InboxId);
            Assert.Equal("Received", stored.State);
            Assert.Equal(envelope.DocumentLocalTime, stored.DocumentLocalTime);
            Assert.Equal(envelope.PayloadJson, stored.PayloadJson);
        }

        [Fact]
        public void InboxCollisionsAreLoggedAndRefusedAndATamperedPayloadNeverStored()
        {
            var inbox = new SqliteIntegrationInboxRepository(_connections);
            var envelope = IntegrationTests.Envelope();
            inbox.Receive(1, envelope, Now);
            var changed = IntegrationTests.Envelope("{\"saleId\":10,\"x\":1}");
            changed.EventId = envelope.EventId;
            Assert.Throws<InvalidOperationException>(() => inbox.Receive(1, changed, Now));
            var sameVersion = IntegrationTests.Envelope();
            Assert.Throws<InvalidOperationException>(() => inbox.Receive(1, sameVersion, Now));
            Assert.Equal(2, Exec("SELECT COUNT(*) FROM integration_failures WHERE error_code IN ('EVENT_ID_COLLISION','SOURCE_VERSION_COLLISION');"));
            var tampered = IntegrationTests.Envelope(entityId: "11");
            tampered.PayloadJson = "{\"saleId\":11}";
            Assert.Throws<InvalidOperationException>(() => inbox.Receive(1, tampered, Now));
            Assert.Equal(1, Exec("SELECT COUNT(*) FROM integration_inbox;"));
        }

        [Fact]
        public void ProcessingIsClaimedOnceAndRecoveryFollowsTheLinkedDocument()
        {
            var inbox = new SqliteIntegrationInboxRepository(_connections);
            long unlinked = inbox.Receive(1, IntegrationTests.Envelope(entityId: "1"), Now).InboxId;
            var postedEnvelope = IntegrationTests.Envelope(entityId: "2");
            long posted = inbox.Receive(1, postedEnvelope, Now).InboxId;
            Assert.Equal("Processing", inbox.BeginProcessing(unlinked).State);
            Assert.Throws<InvalidOperationException>(() => inbox.BeginProcessing(unlinked));
            inbox.BeginProcessing(posted);
            Assert.Throws<InvalidOperationException>(() => inbox.MarkApplied(posted, Now));
            Exec("INSERT INTO accounting_documents(id,status) VALUES(5,'Posted');INSERT INTO source_document_links(accounting_document_id,source_system,source_installation_id,source_event_id) VALUES(5,'NorvaFen','"
                + postedEnvelope.SourceInstallationId.ToString("D").ToUpperInvariant() + "','" + postedEnvelope.EventId.ToString("D").ToUpperInvariant() + "');");
            var report = inbox.RecoverInterruptedProcessing(1, Now);
            Assert.Equal(2, report.ProcessingRows);
            Assert.Equal(1, report.ReturnedToReceived);
            Assert.Equal(1, report.MarkedApplied);
            Assert.Equal("Received", inbox.Get(unlinked).State);
            Assert.Equal("Applied", inbox.Get(posted).State);
            Assert.Throws<InvalidOperationException>(() => inbox.MarkNeedsReview(posted, "late review", Now));
        }

        [Fact]
        public void InitialAdministratorSignsInAndAdministersEveryExistingOrganization()
        {
            Exec("INSERT INTO organizations(id) VALUES(1),(2);");
            var access = new SqliteAccountingUserAccessService(_connections);
            Assert.False(access.HasUsers());
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            Assert.True(access.HasUsers());
            Assert.True(admin.IsBootstrapAdministrator);
            Assert.True(access.HasPermission(2, admin.UserId, "ManageAccess"));
            Assert.Equal(admin.UserId, access.Authenticate("ADMIN", "AdminPass401!", Now).UserId);
            Assert.Throws<InvalidOperationException>(() => access.CreateInitialAdministrator("other", "Інший", "OtherPass401!", Now));
            Assert.Equal(2, Exec("SELECT COUNT(*) FROM organization_user_roles WHERE role_code='Administrator' AND is_active=1;"));
        }

        [Fact]
        public void RolesGrantOnlyTheirPermissionsAndAdministratorsManageUsers()
        {
            Exec("INSERT INTO organizations(id) VALUES(1),(2);");
            var access = new SqliteAccountingUserAccessService(_connections);
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            var accountant = access.CreateUser(1, "acc", "Бухгалтер", "AccountPass401!", "Accountant", admin.UserId, Now);
            Assert.True(access.HasPermission(1, accountant.Id, "PostDocument"));
            Assert.False(access.HasPermission(1, accountant.Id, "ApproveDocument"));
            Assert.False(access.HasPermission(2, accountant.Id, "View"));
            Assert.Throws<UnauthorizedAccessException>(() => access.DemandPermission(1, accountant.Id, "ManageAccess"));
            Assert.Throws<UnauthorizedAccessException>(() => access.CreateUser(1, "x", "X", "XxxxPass401!", "Auditor", accountant.Id, Now));
            Assert.Throws<InvalidOperationException>(() => access.CreateUser(1, "ACC", "Дубль", "AccountPass401!", "Auditor", admin.UserId, Now));
            access.AssignRole(1, accountant.Id, "Approver", admin.UserId, Now);
            Assert.Throws<InvalidOperationException>(() => access.AssignRole(1, accountant.Id, "Approver", admin.UserId, Now));
            Assert.True(access.HasPermission(1, accountant.Id, "ApproveDocument"));
            Assert.Equal(3, access.ListRoles(1).Count(x => x.IsActive));
        }

        [Fact]
        public void FiveWrongPasswordsLockTheUserUntilAnAdministratorResetsThePassword()
        {
            Exec("INSERT INTO organizations(id) VALUES(1);");
            var access = new SqliteAccountingUserAccessService(_connections);
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            var user = access.CreateUser(1, "acc", "Бухгалтер", "AccountPass401!", "Accountant", admin.UserId, Now);
            for (int i = 0; i < 5; i++) Assert.Throws<InvalidOperationException>(() => access.Authenticate("acc", "WrongPass401!", Now));
            Assert.Throws<InvalidOperationException>(() => access.Authenticate("acc", "AccountPass401!", Now.AddMinutes(1)));
            Assert.Equal(user.Id, access.Authenticate("acc", "AccountPass401!", Now.AddMinutes(16)).UserId);
            access.ResetPassword(1, user.Id, "ResetAccount401!", admin.UserId, Now.AddMinutes(17));
            Assert.Equal(user.Id, access.Authenticate("acc", "ResetAccount401!", Now.AddMinutes(18)).UserId);
            Assert.Throws<InvalidOperationException>(() => access.ChangeOwnPassword(user.Id, "AccountPass401!", "NewAccount401!", Now));
            access.ChangeOwnPassword(user.Id, "ResetAccount401!", "NewAccount401!", Now);
            Assert.Equal(user.Id, access.Authenticate("acc", "NewAccount401!", Now.AddMinutes(19)).UserId);
        }

        [Fact]
        public void ApprovalPolicyIsOffUntilAnAdministratorSavesIt()
        {
            Exec("INSERT INTO organizations(id) VALUES(1);");
            var access = new SqliteAccountingUserAccessService(_connections);
            Assert.False(access.GetApprovalPolicy(1).Enabled);
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            var policy = new AccountingDocumentApprovalPolicy { OrganizationId = 1, Enabled = true, ThresholdMinor = 500, RequireManual = true, ProhibitSelfApproval = true };
            access.SaveApprovalPolicy(policy, admin.UserId, Now);
            var saved = access.GetApprovalPolicy(1);
            Assert.True(saved.Enabled && saved.RequireManual && saved.ProhibitSelfApproval && !saved.RequireImport);
            Assert.Equal(500, saved.ThresholdMinor);
            var auditor = access.CreateUser(1, "aud", "Аудитор", "AuditPass401!", "Auditor", admin.UserId, Now);
            Assert.Throws<UnauthorizedAccessException>(() => access.SaveApprovalPolicy(policy, auditor.Id, Now));
        }

        [Fact]
        public void RoleResolverFindsTheOneBindingValidOnTheDate()
        {
            Exec(@"INSERT INTO accounts(id,is_active) VALUES(10,1),(11,1),(12,0);
INSERT INTO account_role_bindings(organization_id,role_code,account_id,effective_from,effective_to) VALUES
(1,'Cash',10,'2026-01-01','2026-06-30'),(1,'Cash',11,'2026-07-01',NULL),(1,'Bank',12,'2026-01-01',NULL),(1,'Stock',10,'2026-01-01',NULL),(1,'Stock',11,'2026-01-01',NULL);");
            var resolver = new SqliteAccountRoleResolver(_connections);
            Assert.Equal(10, resolver.Resolve(1, "Cash", new DateTime(2026, 6, 30)).AccountId);
            Assert.Equal(11, resolver.Resolve(1, "Cash", new DateTime(2026, 7, 1, 15, 0, 0)).AccountId);
            Assert.Throws<InvalidOperationException>(() => resolver.Resolve(1, "Bank", new DateTime(2026, 7, 1)));
            Assert.Throws<InvalidOperationException>(() => resolver.Resolve(1, "Stock", new DateTime(2026, 7, 1)));
        }

        [Fact]
        public void ProvisionReversalNegatesEachOriginalMovementOnce()
        {
            Exec(@"INSERT INTO provision_movements(organization_id,policy_id,movement_date_local,movement_kind,delta_minor,currency_code,accounting_document_id,journal_entry_id,movement_sha256)
VALUES(1,3,'2026-08-31','Recognition',1500,'UAH',7,20,'abc'),(1,3,'2026-08-31','Recognition',900,'UAH',8,21,'def');");
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                Assert.Equal(1, SqliteProvisionReversalAwarenessService.CaptureWithin(c, tx, 7, 30, null, Now));
                Assert.Equal(0, SqliteProvisionReversalAwarenessService.CaptureWithin(c, tx, 7, 30, null, Now));
                tx.Commit();
            }
            Assert.Equal(900, Exec("SELECT SUM(delta_minor) FROM provision_movements;"));
            Assert.Equal(30, Exec("SELECT journal_entry_id FROM provision_movements WHERE movement_kind='Reversal';"));
        }

        [Fact]
        public void AttachmentNamesAndDraftsFollowThePolicy()
        {
            Assert.Equal("акт.pdf", AccountingDocumentAttachmentPolicy.NormalizeFileName(" акт.pdf "));
            Assert.Equal("application/xml", AccountingDocumentAttachmentPolicy.ContentType("рахунок.XML"));
            foreach (string bad in new[] { "..\\unsafe.pdf", "dir/a.pdf", "unsafe.exe", "macro.xlsm", "" })
                Assert.Throws<InvalidOperationException>(() => AccountingDocumentAttachmentPolicy.NormalizeFileName(bad));
            var draft = new AccountingDocumentAttachmentDraft { AccountingDocumentId = 1, OriginalFileName = "a.pdf", Content = new byte[] { 1 } };
            AccountingDocumentAttachmentPolicy.DemandDraft(draft);
            draft.RetentionKind = "UntilDate";
            Assert.Throws<InvalidOperationException>(() => AccountingDocumentAttachmentPolicy.DemandDraft(draft));
            draft.RetainUntilDateLocal = new DateTime(2036, 1, 1);
            AccountingDocumentAttachmentPolicy.DemandDraft(draft);
            draft.Content = new byte[0];
            Assert.Throws<InvalidOperationException>(() => AccountingDocumentAttachmentPolicy.DemandDraft(draft));
        }

        [Fact]
        public void RelationalRangeEndsRightAfterTheInclusiveEndSecond()
        {
            Assert.Equal("2026-04-01T00:00:00.000Z", RelationalDateRangePolicy.ToRelationalHalfOpenUtc(new DateTime(2026, 3, 31, 23, 59, 59, 500)).EndExclusiveUtc);
        }
    }
}
