/*
 * Exercises the SQLite accounting data layer against a freshly migrated database file per test
 * instance: the integration inbox (idempotent receive, collision logging, processing claims and
 * recovery), user access and document approval, account role resolution, reporting and close
 * services, attachments, provisions and financing evidence. Each test seeds rows with raw SQL
 * through Exec, calls one service, then asserts on the returned object or on counts read back
 * through Exec. xUnit builds a new instance for every test, so the constructor's directory and
 * migration run give each test an isolated database, and Dispose removes it afterwards. Two tests
 * switch the thread culture to show that stored and compared dates stay culture-independent text.
 */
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
        /// <summary>
        /// Fixed UTC instant used as the clock for every call, so received times, lockout windows
        /// and stamped rows are the same on every run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 9, 1, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A fresh "N"-format GUID in the directory name keeps each test instance on its own
        /// database file, even when test classes run in parallel.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "NorvaFen-DataInboxTests-" + Guid.NewGuid().ToString("N"));
        private readonly SqliteAccountingConnectionFactory _connections;

        /// <summary>
        /// Applies every pending migration at Now before any test body runs, so the schema exists
        /// but holds no seeded business rows.
        /// </summary>
        public DataInboxTests()
        {
            Directory.CreateDirectory(_directory);
            _connections = new SqliteAccountingConnectionFactory(Path.Combine(_directory, "Accounting.db"));
            new AccountingMigrationRunner(_connections).ApplyPending(Now);
        }

        public void Dispose()
        {
            // Pooled SQLite connections keep the file open; clearing the pools first lets
            // Directory.Delete remove it, and an IOException during cleanup is swallowed so
            // teardown never fails a test.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(_directory, true); } catch (IOException) { }
        }

        /// <summary>
        /// Opens a new connection per call and returns the first column of the first row as a long;
        /// statements that yield no row, such as plain INSERT or UPDATE batches, come back as 0.
        /// </summary>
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
            // Adds 1234567 ticks, which is 123.4567 ms; the assertion on the stored row below
            // expects 123 ms, so the inbox keeps the document's local time only to whole
            // milliseconds.
            envelope.DocumentLocalTime = envelope.DocumentLocalTime.Value.AddTicks(1234567);
            var first = inbox.Receive(1, envelope, Now);
            // The replay arrives one second later with the identical envelope; a different receive
            // time must not make it a new event.
            var replay = inbox.Receive(1, envelope, Now.AddSeconds(1));
            Assert.True(first.Inserted);
            Assert.False(replay.Inserted);
            Assert.True(replay.DuplicateSameEvent);
            // The replay resolves to the row written by the first receive rather than a second
            // row.
            Assert.Equal(first.InboxId, replay.InboxId);
            var stored = inbox.Get(first.InboxId);
            Assert.Equal("Received", stored.State);
            Assert.Equal(new DateTime(2026, 8, 25, 10, 0, 0, 123), stored.DocumentLocalTime);
            Assert.Equal(envelope.PayloadJson, stored.PayloadJson);
        }

        /// <summary>
        /// Covers the three ways a receive is refused: same event id with a different payload, a
        /// second event for an already stored source version, and a payload that no longer matches
        /// its declared hash.
        /// </summary>
        [Fact]
        public void InboxCollisionsAreLoggedAndRefusedAndATamperedPayloadNeverStored()
        {
            var inbox = new SqliteIntegrationInboxRepository(_connections);
            var envelope = IntegrationTests.Envelope();
            inbox.Receive(1, envelope, Now);
            // Reuses the stored event's id but carries a different payload, so it must be refused
            // as a collision rather than treated as a replay.
            var changed = IntegrationTests.Envelope("{\"saleId\":10,\"x\":1}");
            changed.EventId = envelope.EventId;
            Assert.Throws<InvalidOperationException>(() => inbox.Receive(1, changed, Now));
            // A second default envelope from the helper; it is refused, and the failure count
            // below counts it among the logged collisions.
            var sameVersion = IntegrationTests.Envelope();
            Assert.Throws<InvalidOperationException>(() => inbox.Receive(1, sameVersion, Now));
            // Both refusals above are expected to leave a row in integration_failures, two in
            // total across the two collision codes.
            Assert.Equal(2, Exec("SELECT COUNT(*) FROM integration_failures WHERE error_code IN ('EVENT_ID_COLLISION','SOURCE_VERSION_COLLISION');"));
            var tampered = IntegrationTests.Envelope(entityId: "11");
            // The payload text is replaced after the envelope was built, so its declared SHA-256
            // no longer describes it and the receive must refuse it.
            tampered.PayloadJson = "{\"saleId\":11}";
            Assert.Throws<InvalidOperationException>(() => inbox.Receive(1, tampered, Now));
            // Only the first envelope is stored; neither collision nor the tampered event adds an
            // inbox row.
            Assert.Equal(1, Exec("SELECT COUNT(*) FROM integration_inbox;"));
        }

        [Fact]
        public void ProcessingIsClaimedOnceAndRecoveryFollowsTheLinkedDocument()
        {
            var inbox = new SqliteIntegrationInboxRepository(_connections);
            long unlinked = inbox.Receive(1, IntegrationTests.Envelope(entityId: "1"), Now).InboxId;
            var postedEnvelope = IntegrationTests.Envelope(entityId: "2");
            long posted = inbox.Receive(1, postedEnvelope, Now).InboxId;
            // Claims the event: Received to Processing is a legal transition in
            // IntegrationInboxStatePolicy.
            Assert.Equal("Processing", inbox.BeginProcessing(unlinked).State);
            // A second claim fails because Processing to Processing is not in the legal transition
            // set, which is what makes a claim exclusive.
            Assert.Throws<InvalidOperationException>(() => inbox.BeginProcessing(unlinked));
            inbox.BeginProcessing(posted);
            // Marking applied is refused while no posted accounting document is linked to the
            // event.
            Assert.Throws<InvalidOperationException>(() => inbox.MarkApplied(posted, Now));
            // Links posted document 5 to the second event through source_document_links, keyed by
            // source system, installation id and event id in upper-case "D" GUID form; recovery
            // finds the link by these values.
            Exec("INSERT INTO organizations(id) VALUES(1);INSERT INTO accounting_documents(id,organization_id,status) VALUES(5,1,'Posted');INSERT INTO source_document_links(accounting_document_id,source_system,source_installation_id,source_event_id) VALUES(5,'NorvaFen','"
                + postedEnvelope.SourceInstallationId.ToString("D").ToUpperInvariant() + "','" + postedEnvelope.EventId.ToString("D").ToUpperInvariant() + "');");
            // Recovery looks at both Processing rows of connection 1: the unlinked one goes back
            // to Received, the linked one to Applied.
            var report = inbox.RecoverInterruptedProcessing(1, Now);
            Assert.Equal(2, report.ProcessingRows);
            Assert.Equal(1, report.ReturnedToReceived);
            Assert.Equal(1, report.MarkedApplied);
            Assert.Equal("Received", inbox.Get(unlinked).State);
            Assert.Equal("Applied", inbox.Get(posted).State);
            // Applied is final in the transition table, so moving it to NeedsReview must throw.
            Assert.Throws<InvalidOperationException>(() => inbox.MarkNeedsReview(posted, "late review", Now));
        }

        [Fact]
        public void InitialAdministratorSignsInAndAdministersEveryExistingOrganization()
        {
            // Both organizations exist before the administrator is created; the role count at the
            // end expects an active Administrator role in each of them.
            Exec("INSERT INTO organizations(id) VALUES(1),(2);");
            var access = new SqliteAccountingUserAccessService(_connections);
            Assert.False(access.HasUsers());
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            Assert.True(access.HasUsers());
            Assert.True(admin.IsBootstrapAdministrator);
            Assert.True(access.HasPermission(2, admin.UserId, "ManageAccess"));
            // Signing in with the login in upper case succeeds, so login matching ignores case.
            Assert.Equal(admin.UserId, access.Authenticate("ADMIN", "AdminPass401!", Now).UserId);
            // Once any user exists, a second initial administrator is refused.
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
            // The Accountant role grants PostDocument in its own organization but not
            // ApproveDocument, and nothing at all in organization 2.
            Assert.True(access.HasPermission(1, accountant.Id, "PostDocument"));
            Assert.False(access.HasPermission(1, accountant.Id, "ApproveDocument"));
            Assert.False(access.HasPermission(2, accountant.Id, "View"));
            // Missing permissions surface as UnauthorizedAccessException, both from
            // DemandPermission and from CreateUser called by a non-administrator.
            Assert.Throws<UnauthorizedAccessException>(() => access.DemandPermission(1, accountant.Id, "ManageAccess"));
            Assert.Throws<UnauthorizedAccessException>(() => access.CreateUser(1, "x", "X", "XxxxPass401!", "Auditor", accountant.Id, Now));
            // "ACC" clashes with the existing "acc"; this is a validation failure
            // (InvalidOperationException), not a permission failure.
            Assert.Throws<InvalidOperationException>(() => access.CreateUser(1, "ACC", "Дубль", "AccountPass401!", "Auditor", admin.UserId, Now));
            access.AssignRole(1, accountant.Id, "Approver", admin.UserId, Now);
            // Assigning a role the user already holds actively is refused.
            Assert.Throws<InvalidOperationException>(() => access.AssignRole(1, accountant.Id, "Approver", admin.UserId, Now));
            Assert.True(access.HasPermission(1, accountant.Id, "ApproveDocument"));
            // Three active roles in organization 1: the administrator's Administrator role and the
            // accountant's Accountant and Approver roles.
            Assert.Equal(3, access.ListRoles(1).Count(x => x.IsActive));
        }

        [Fact]
        public void FiveWrongPasswordsLockTheUserUntilAnAdministratorResetsThePassword()
        {
            Exec("INSERT INTO organizations(id) VALUES(1);");
            var access = new SqliteAccountingUserAccessService(_connections);
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            var user = access.CreateUser(1, "acc", "Бухгалтер", "AccountPass401!", "Accountant", admin.UserId, Now);
            // Five consecutive wrong passwords; each attempt throws.
            for (int i = 0; i < 5; i++) Assert.Throws<InvalidOperationException>(() => access.Authenticate("acc", "WrongPass401!", Now));
            // One minute after the failures even the correct password is refused, so the account
            // is locked.
            Assert.Throws<InvalidOperationException>(() => access.Authenticate("acc", "AccountPass401!", Now.AddMinutes(1)));
            // Sixteen minutes after the failures the correct password works again without any
            // reset, so the lock lapses with time somewhere in that window.
            Assert.Equal(user.Id, access.Authenticate("acc", "AccountPass401!", Now.AddMinutes(16)).UserId);
            // The administrator's reset replaces the password; the next sign-in uses the new one.
            access.ResetPassword(1, user.Id, "ResetAccount401!", admin.UserId, Now.AddMinutes(17));
            Assert.Equal(user.Id, access.Authenticate("acc", "ResetAccount401!", Now.AddMinutes(18)).UserId);
            // Changing one's own password requires the current password; the pre-reset one is
            // refused.
            Assert.Throws<InvalidOperationException>(() => access.ChangeOwnPassword(user.Id, "AccountPass401!", "NewAccount401!", Now));
            access.ChangeOwnPassword(user.Id, "ResetAccount401!", "NewAccount401!", Now);
            Assert.Equal(user.Id, access.Authenticate("acc", "NewAccount401!", Now.AddMinutes(19)).UserId);
        }

        [Fact]
        public void ApprovalPolicyIsOffUntilAnAdministratorSavesIt()
        {
            Exec("INSERT INTO organizations(id) VALUES(1);");
            var access = new SqliteAccountingUserAccessService(_connections);
            // Before any policy row or user exists, the organization's approval policy reads as
            // disabled.
            Assert.False(access.GetApprovalPolicy(1).Enabled);
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            var policy = new AccountingDocumentApprovalPolicy { OrganizationId = 1, Enabled = true, ThresholdMinor = 500, RequireManual = true, ProhibitSelfApproval = true };
            access.SaveApprovalPolicy(policy, admin.UserId, Now);
            var saved = access.GetApprovalPolicy(1);
            // The saved flags round-trip, and RequireImport stays false because the draft never
            // set it.
            Assert.True(saved.Enabled && saved.RequireManual && saved.ProhibitSelfApproval && !saved.RequireImport);
            Assert.Equal(500, saved.ThresholdMinor);
            var auditor = access.CreateUser(1, "aud", "Аудитор", "AuditPass401!", "Auditor", admin.UserId, Now);
            // An Auditor may not change the policy; saving needs administrative permission.
            Assert.Throws<UnauthorizedAccessException>(() => access.SaveApprovalPolicy(policy, auditor.Id, Now));
        }

        [Fact]
        public void ApprovalRequiredByPolicyLetsOnlyAnotherApproverClearPosting()
        {
            // Seeds draft manual operation 5 with a total of 10000 minor units; its Manual source
            // kind is what RequireManual catches.
            Exec(@"INSERT INTO organizations(id,display_name) VALUES(1,'Org');
INSERT INTO accounting_documents(id,stable_uid,organization_id,document_type,document_number,document_date_local,accounting_date_local,status,currency_code,total_minor,source_kind)
VALUES(5,'D-5',1,'ManualOperation','MO-1','2026-09-01T00:00:00.000','2026-09-01T00:00:00.000','Draft','UAH',10000,'Manual');");
            var access = new SqliteAccountingUserAccessService(_connections);
            var admin = access.CreateInitialAdministrator("admin", "Адміністратор", "AdminPass401!", Now);
            var accountant = access.CreateUser(1, "acc", "Бухгалтер", "AccountPass401!", "Accountant", admin.UserId, Now);
            // Giving the accountant the Approver role makes the self-approval check the only thing
            // that can stop the accountant approving their own request.
            access.AssignRole(1, accountant.Id, "Approver", admin.UserId, Now);
            var approver = access.CreateUser(1, "appr", "Погоджувач", "ApprovePass401!", "Approver", admin.UserId, Now);
            var auditor = access.CreateUser(1, "aud", "Аудитор", "AuditPass401!", "Auditor", admin.UserId, Now);
            access.SaveApprovalPolicy(new AccountingDocumentApprovalPolicy { OrganizationId = 1, Enabled = true, RequireManual = true, ProhibitSelfApproval = true }, admin.UserId, Now);
            var approvals = new SqliteAccountingDocumentApprovalService(_connections, new SqliteAccountingDocumentDetailRepository(_connections), new SqliteAccountingDocumentAttachmentService(_connections), access);
            // With the policy active and no approval yet, posting document 5 is refused.
            Assert.Throws<InvalidOperationException>(() => approvals.DemandCanPost(5, accountant.Id));
            long request = approvals.Submit(5, accountant.Id, "Перевірити операцію", Now);
            // The submitter is refused as approver of their own request, and the message is
            // checked for the expected wording.
            Assert.Contains("Самопогодження", Assert.Throws<InvalidOperationException>(() => approvals.Approve(request, accountant.Id, "Власне рішення", Now)).Message);
            approvals.Approve(request, approver.Id, "Суми перевірено", Now);
            // After a different approver accepts the request, the submitter may post.
            approvals.DemandCanPost(5, accountant.Id);
            // An approval does not lend posting rights: the Auditor is still refused with
            // UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => approvals.DemandCanPost(5, auditor.Id));
        }

        [Fact]
        public void RoleResolverFindsTheOneBindingValidOnTheDate()
        {
            // Cash has two consecutive bindings (account 10 with an end date, then 11 open-ended),
            // Bank points at inactive account 12, and Stock has two overlapping open-ended
            // bindings.
            Exec(@"INSERT INTO accounts(id,is_active) VALUES(10,1),(11,1),(12,0);
INSERT INTO account_role_bindings(organization_id,role_code,account_id,effective_from,effective_to) VALUES
(1,'Cash',10,'2026-01-01','2026-06-30'),(1,'Cash',11,'2026-07-01',NULL),(1,'Bank',12,'2026-01-01',NULL),(1,'Stock',10,'2026-01-01',NULL),(1,'Stock',11,'2026-01-01',NULL);");
            var resolver = new SqliteAccountRoleResolver(_connections);
            // The last day of the first Cash range is still inside it, so the end date is
            // inclusive.
            Assert.Equal(10, resolver.Resolve(1, "Cash", new DateTime(2026, 6, 30)).AccountId);
            // A time of day on the first day of the second range still resolves to account 11, so
            // only the date part is compared.
            Assert.Equal(11, resolver.Resolve(1, "Cash", new DateTime(2026, 7, 1, 15, 0, 0)).AccountId);
            // A binding to an inactive account is refused rather than returned.
            Assert.Throws<InvalidOperationException>(() => resolver.Resolve(1, "Bank", new DateTime(2026, 7, 1)));
            // Two bindings valid on the same date are ambiguous and refused.
            Assert.Throws<InvalidOperationException>(() => resolver.Resolve(1, "Stock", new DateTime(2026, 7, 1)));
        }

        [Fact]
        public void PeriodRegisterShowsTheStateOfTheLatestCloseRun()
        {
            // Two close runs for the same period: run 1 Completed and run 2 Blocked.
            Exec(@"INSERT INTO accounting_periods(id,organization_id,year,month,status) VALUES(1,1,2026,8,'Open');
INSERT INTO period_close_runs(id,organization_id,year,month,state) VALUES(1,1,2026,8,'Completed'),(2,1,2026,8,'Blocked');");
            var row = new SqliteAccountingPeriodRegisterService(_connections).List(1).Periods.Single();
            // Both runs are counted, and the state shown is that of run 2, the higher id, even
            // though run 1 completed.
            Assert.Equal(2, row.CloseRunCount);
            Assert.Equal("Blocked", row.LastCloseRunState);
        }

        [Fact]
        public void ProvisionReversalNegatesEachOriginalMovementOnce()
        {
            // Document 7 has one Recognition movement of 1500 and document 8 one of 900.
            Exec(@"INSERT INTO provision_movements(organization_id,policy_id,movement_date_local,movement_kind,delta_minor,currency_code,accounting_document_id,journal_entry_id,movement_sha256)
VALUES(1,3,'2026-08-31','Recognition',1500,'UAH',7,20,'abc'),(1,3,'2026-08-31','Recognition',900,'UAH',8,21,'def');");
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // Only document 7's movement qualifies, so one Reversal row with delta -1500 and
                // journal 30 is inserted.
                Assert.Equal(1, SqliteProvisionReversalAwarenessService.CaptureWithin(c, tx, 7, 30, null, Now));
                // Inside the same transaction the new reversal is already visible to the NOT
                // EXISTS filter, so the second call inserts nothing.
                Assert.Equal(0, SqliteProvisionReversalAwarenessService.CaptureWithin(c, tx, 7, 30, null, Now));
                tx.Commit();
            }
            // 1500 + 900 - 1500 = 900: document 8's movement is untouched and document 7 nets to
            // zero.
            Assert.Equal(900, Exec("SELECT SUM(delta_minor) FROM provision_movements;"));
            // The reversal row carries the reversal journal passed in, not the original's journal
            // 20; a single matching row also shows only one reversal exists.
            Assert.Equal(30, Exec("SELECT journal_entry_id FROM provision_movements WHERE movement_kind='Reversal';"));
        }

        [Fact]
        public void AttachmentIsStoredOnceWithItsHashAndVerifiedOnRead()
        {
            Exec("INSERT INTO organizations(id) VALUES(1);INSERT INTO accounting_documents(id,organization_id,status) VALUES(5,1,'Draft');");
            var attachments = new SqliteAccountingDocumentAttachmentService(_connections);
            byte[] content = System.Text.Encoding.UTF8.GetBytes("акт звірки");
            var added = attachments.Add(new AccountingDocumentAttachmentDraft { AccountingDocumentId = 5, OriginalFileName = "акт.pdf", Content = content }, null, Now);
            // The stored hash equals the policy's SHA-256 of the exact bytes added.
            Assert.Equal(AccountingDocumentAttachmentPolicy.Sha256(content), added.ContentSha256);
            Assert.Equal("application/pdf", added.ContentType);
            // Adding verifies the stored content at once and records a Match.
            Assert.Equal("Match", added.LatestVerificationStatus);
            Assert.Equal(content, attachments.ReadVerified(added.Id, null, Now).Content);
            // The same bytes under another name are refused for the same document.
            Assert.Throws<InvalidOperationException>(() => attachments.Add(new AccountingDocumentAttachmentDraft { AccountingDocumentId = 5, OriginalFileName = "copy.pdf", Content = content }, null, Now));
            // An executable extension is refused whatever the content.
            Assert.Throws<InvalidOperationException>(() => attachments.Add(new AccountingDocumentAttachmentDraft { AccountingDocumentId = 5, OriginalFileName = "run.exe", Content = new byte[] { 1 } }, null, Now));
            // After the two refusals the document still has exactly one attachment.
            Assert.Single(attachments.List(5));
        }

        [Fact]
        public void AttachmentNamesAndDraftsFollowThePolicy()
        {
            // Surrounding spaces are trimmed from the file name.
            Assert.Equal("акт.pdf", AccountingDocumentAttachmentPolicy.NormalizeFileName(" акт.pdf "));
            // The content type follows the extension regardless of its case.
            Assert.Equal("application/xml", AccountingDocumentAttachmentPolicy.ContentType("рахунок.XML"));
            // Path parts, separators, executable or macro-enabled extensions and an empty name are
            // all refused.
            foreach (string bad in new[] { "..\\unsafe.pdf", "dir/a.pdf", "unsafe.exe", "macro.xlsm", "" })
                Assert.Throws<InvalidOperationException>(() => AccountingDocumentAttachmentPolicy.NormalizeFileName(bad));
            var draft = new AccountingDocumentAttachmentDraft { AccountingDocumentId = 1, OriginalFileName = "a.pdf", Content = new byte[] { 1 } };
            AccountingDocumentAttachmentPolicy.DemandDraft(draft);
            // UntilDate retention without a retain-until date is refused; setting the date makes
            // the draft valid again.
            draft.RetentionKind = "UntilDate";
            Assert.Throws<InvalidOperationException>(() => AccountingDocumentAttachmentPolicy.DemandDraft(draft));
            draft.RetainUntilDateLocal = new DateTime(2036, 1, 1);
            AccountingDocumentAttachmentPolicy.DemandDraft(draft);
            // An empty content array is refused even when everything else is valid.
            draft.Content = new byte[0];
            Assert.Throws<InvalidOperationException>(() => AccountingDocumentAttachmentPolicy.DemandDraft(draft));
        }

        /// <summary>
        /// Entry 1 is posted late on the last day of month 3 (Dr 361 1000, Cr 631 300, Cr 702 700);
        /// entry 2 is posted on the first day of month 4 (Dr 301 500, Cr 702 500); entry 3 is a
        /// month-3 draft (Dr 301 900, Cr 702 900).
        /// </summary>
        private void Ledger()
        {
            Exec(@"INSERT INTO accounts(id,code,name,account_type,is_active) VALUES(10,'301','Каса','Asset',1),(11,'702','Дохід','Revenue',1),(20,'361','Покупці','Asset',1),(21,'631','Постачальники','Liability',1);
INSERT INTO journal_entries(id,organization_id,state,entry_date_local) VALUES(1,1,'Posted','2026-03-31T15:00:00.000'),(2,1,'Posted','2026-04-01T00:00:00.000'),(3,1,'Draft','2026-03-10T00:00:00.000');
INSERT INTO journal_entry_lines(id,journal_entry_id,line_no,account_id,debit_minor,credit_minor) VALUES
(1,1,1,20,1000,0),(2,1,2,21,0,300),(3,1,3,11,0,700),(4,2,1,10,500,0),(5,2,2,11,0,500),(6,3,1,10,900,0),(7,3,2,11,0,900);");
        }

        [Fact]
        public void TrialBalanceSnapshotTakesPostedEntriesUpToTheLastSecondOfTheMonth()
        {
            Ledger();
            // Month 3 takes only entry 1: entry 2 falls in the next month and entry 3 is a draft.
            var snapshot = new SqliteTrialBalanceSnapshotService(_connections).Capture(1, 2026, 3, null, Now);
            // Debit 1000 from 361 balances credit 300 + 700; the 15:00 time on the month's last
            // day is still inside the month.
            Assert.Equal(1000, snapshot.TotalDebitMinor);
            Assert.Equal(1000, snapshot.TotalCreditMinor);
            // Rows come in account-code order and only for accounts that moved.
            Assert.Equal(new[] { "361", "631", "702" }, snapshot.Rows.Select(x => x.AccountCode).ToArray());
        }

        [Fact]
        public void CounterpartySettlementNetsReceivableAgainstPayable()
        {
            Ledger();
            // Tags entry 1's 361 and 631 lines with counterparty CP-1 and binds 361 and 631 to the
            // receivable and payable roles.
            Exec(@"INSERT INTO analytic_dimension_types(id,code,is_active) VALUES(1,'Counterparty',1);
INSERT INTO analytic_dimension_values(id,dimension_type_id,stable_uid,display_name,is_active) VALUES(1,1,'CP-1','ТОВ Партнер',1);
INSERT INTO account_role_bindings(organization_id,role_code,account_id,effective_from) VALUES(1,'CustomerReceivable',20,'2026-01-01'),(1,'SupplierPayable',21,'2026-01-01');
INSERT INTO journal_line_dimensions(journal_entry_line_id,dimension_type_id,dimension_value_id) VALUES(1,1,1),(2,1,1);");
            var report = new SqliteCounterpartySettlementReportRepository(_connections).Build(1, new DateTime(2026, 3, 31));
            var row = Assert.Single(report.Rows);
            // 1000 receivable minus 300 payable leaves the counterparty a net receivable of 700
            // and no net payable.
            Assert.Equal(700, row.NetReceivableMinor);
            Assert.Equal(0, row.NetPayableMinor);
            Assert.Equal(700, report.TotalReceivableMinor);
        }

        [Fact]
        public void EquityStatementClosingKeepsThePriorResultThatOpeningIncludes()
        {
            Ledger();
            var report = new SqliteEquityStatementService(_connections).Build(1, 2026, 4);
            // Opening equity 700 is month 3's posted result from entry 1; the draft's 900 is left
            // out.
            Assert.Equal(700, report.OpeningEquityMinor);
            // Closing adds month 4's posted 500 of revenue to the opening 700.
            Assert.Equal(1200, report.ClosingEquityIncludingResultMinor);
        }

        [Fact]
        public void CashEvidenceDateStaysIsoTextUnderTheMachineCulture()
        {
            // One posted entry at 10:15 on a cash account line tagged with cash dimension value
            // CASH-1.
            Exec(@"INSERT INTO accounts(id,code,account_type,is_active) VALUES(10,'301','Asset',1);
INSERT INTO analytic_dimension_types(id,code,is_active) VALUES(1,'CashAccount',1);
INSERT INTO analytic_dimension_values(id,dimension_type_id,stable_uid,is_active) VALUES(1,1,'CASH-1',1);
INSERT INTO cash_accounts(id,stable_uid,organization_id,is_active) VALUES(1,'CASH-1',1,1);
INSERT INTO organizations(id) VALUES(1);INSERT INTO accounting_documents(id,organization_id,status) VALUES(5,1,'Posted');
INSERT INTO journal_entries(id,organization_id,accounting_document_id,state,entry_date_local) VALUES(1,1,5,'Posted','2026-08-25T10:15:00.000');
INSERT INTO journal_entry_lines(id,journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code) VALUES(1,1,1,10,250,0,'UAH');
INSERT INTO journal_line_dimensions(journal_entry_line_id,dimension_type_id,dimension_value_id) VALUES(1,1,1);");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The fi-FI culture uses a period as time separator, so culture-dependent formatting
            // would store text SQLite's datetime() cannot parse.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fi-FI");
            try
            {
                using (var c = _connections.Open())
                using (var tx = c.BeginTransaction()) { Assert.Equal(1, new SqliteCashLedgerEvidenceWriter().InsertForPostedEntry(c, tx, 1, Now)); tx.Commit(); }
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            // datetime() returns the expected value only when the stored text is ISO-formatted, so
            // a count of 1 shows the culture did not leak into the row.
            Assert.Equal(1, Exec("SELECT COUNT(*) FROM cash_ledger_evidence WHERE datetime(entry_date_local)='2026-08-25 10:15:00';"));
        }

        [Fact]
        public void OlderDraftPostedInTheActualWindowStalesTheForecastAndIsCapturedAnew()
        {
            Exec(@"INSERT INTO accounts(id,code,account_type,is_active) VALUES(11,'702','Revenue',1),(12,'703','Revenue',1);
INSERT INTO budget_scenarios(id,organization_id,fiscal_year,currency_code,state,content_sha256) VALUES(1,1,2026,'UAH','Approved','S');
INSERT INTO budget_lines(id,stable_uid,scenario_id,account_id,month,plan_minor) VALUES(1,'B-1',1,11,2,1000);
INSERT INTO journal_entries(id,organization_id,state,entry_date_local) VALUES(1,1,'Draft','2026-02-10T00:00:00.000'),(2,1,'Posted','2026-02-11T00:00:00.000');
INSERT INTO journal_entry_lines(id,journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code) VALUES(1,1,1,12,0,300,'UAH'),(2,2,1,11,0,500,'UAH');");
            var forecast = new SqliteBudgetForecastService(_connections);
            var first = forecast.Capture(1, 2, null, Now);
            // Posts the older draft one minute after the forecast was captured, giving it a
            // posting time later than the capture.
            Exec("UPDATE journal_entries SET state='Posted',posted_at_utc='" + Now.AddMinutes(1).ToString("o") + "' WHERE id=1;");
            // That late posting lands in the captured month, so the first forecast must now read
            // as stale.
            Assert.False(new SqliteBudgetFreshnessService(_connections).Check(first.Id, null, Now.AddMinutes(2)).IsFresh);
            // A new capture produces a new forecast row instead of returning the stale one.
            Assert.NotEqual(first.Id, forecast.Capture(1, 2, null, Now.AddMinutes(2)).Id);
        }

        [Fact]
        public void QuarterlyBankMatchIsCurrentForEachMonthItCovers()
        {
            // A Match reconciliation run spanning months 1 to 3 holds both statement lines.
            Exec(@"INSERT INTO bank_accounts(id,stable_uid,organization_id,bank_name,iban,currency_code) VALUES(1,'BA-1',1,'Банк','UA00','UAH');
INSERT INTO bank_statement_imports(id,organization_id,bank_account_id,source_name,source_file_sha256,imported_at_utc) VALUES(1,1,1,'bank','x','2026-04-01T00:00:00.0000000Z');
INSERT INTO bank_statement_lines(id,import_id,state,transaction_date_local,direction,amount_minor,currency_code) VALUES(1,1,'Posted','2026-01-10T00:00:00.000','Income',100,'UAH'),(2,1,'Posted','2026-02-10T00:00:00.000','Income',200,'UAH');
INSERT INTO bank_application_evidence(bank_statement_line_id,bank_debit_minor,bank_credit_minor) VALUES(1,100,0),(2,200,0);
INSERT INTO bank_reconciliation_runs(id,organization_id,bank_account_id,statement_from_local,statement_to_local,line_count,unresolved_line_count,statement_signed_minor,verified_signed_minor,ledger_signed_minor,difference_minor,status,created_at_utc)
VALUES(1,1,1,'2026-01-01','2026-03-31',2,0,300,300,300,0,'Match','2026-04-01T00:00:00.0000000Z');
INSERT INTO bank_reconciliation_items(bank_reconciliation_run_id,bank_statement_line_id) VALUES(1,1),(1,2);");
            // Loading month 1 finds the quarterly run current for that month even though the run
            // covers more than the month.
            Assert.True(new SqliteBankReconciliationWorkbenchService(_connections).Load(1, 1, 2026, 1).LatestReconciliationIsCurrent);
        }

        [Fact]
        public void InstallmentsCancelledFromAFutureMonthAreNotOverdue()
        {
            // Three installments of 100 in months 1 to 3; only installment 1 has recognition
            // evidence.
            Exec(@"INSERT INTO accrual_schedules(id,organization_id,code,name,kind,currency_code,state,total_minor) VALUES(1,1,'A-1','Оренда','AccruedExpense','UAH','Active',300);
INSERT INTO accrual_schedule_installments(id,schedule_id,installment_no,year,month,planned_minor) VALUES(1,1,1,2026,1,100),(2,1,2,2026,2,100),(3,1,3,2026,3,100);
INSERT INTO accrual_recognition_evidence(installment_id,schedule_id,amount_minor) VALUES(1,1,100);");
            // Cancels installments from month 2 onward, which would otherwise be unrecognised and
            // past due.
            new SqliteAccrualScheduleRevisionService(_connections).CancelFuture(1, 2026, 2, "Договір розірвано", null, Now);
            // On a later date neither the workbench nor the outstanding reader counts the
            // cancelled installments as overdue.
            Assert.Equal(0, new SqliteAccrualWorkbenchService(_connections).Load(1, new DateTime(2026, 4, 15)).Single().OverdueInstallments);
            Assert.Equal(0, new SqliteAccrualOutstandingService(_connections).Read(1, "UAH", new DateTime(2026, 4, 15)).OverdueInstallments);
        }

        [Fact]
        public void EquityAndAccrualDateBoundsIgnoreAThaiCalendarCulture()
        {
            Ledger();
            Exec(@"INSERT INTO accrual_schedules(id,organization_id,code,name,kind,currency_code,state,total_minor) VALUES(1,1,'A-1','Оренда','AccruedExpense','UAH','Active',100);
INSERT INTO accrual_schedule_installments(id,schedule_id,installment_no,year,month,planned_minor) VALUES(1,1,1,2026,5,100);");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Buddhist calendar with years 543 higher, so date bounds built through
            // the current culture would land in the wrong year.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            try
            {
                // Same 700 opening equity as under the invariant setup.
                Assert.Equal(700, new SqliteEquityStatementService(_connections).Build(1, 2026, 4).OpeningEquityMinor);
                // The single installment falls in month 5, after the mid-April date, so none is
                // overdue.
                Assert.Equal(0, new SqliteAccrualWorkbenchService(_connections).Load(1, new DateTime(2026, 4, 15)).Single().OverdueInstallments);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void AccountCannotBeMovedUnderItsOwnChild()
        {
            // Account 2 is a child of account 1.
            Exec("INSERT INTO accounts(id,code,name,is_active) VALUES(1,'20','Parent',1);INSERT INTO accounts(id,code,name,is_active,parent_account_id) VALUES(2,'201','Child',1,1);");
            var accounts = new SqliteChartOfAccountsWorkbenchService(_connections);
            // Moving account 1 under account 2 would form a cycle and is refused.
            Assert.Throws<InvalidOperationException>(() => accounts.UpdateAccountPresentation(1, "Parent", 2, true, true, "regroup", null, Now));
            // Account 1 still has no parent, so the refused update wrote nothing.
            Assert.Equal(0, Exec("SELECT COUNT(*) FROM accounts WHERE parent_account_id IS NOT NULL AND id=1;"));
        }

        [Fact]
        public void RepeatedPrincipalCaptureReturnsTheFirstEvidence()
        {
            // Drawdown document 1 of 600 is linked to instrument FI-1 through its component row;
            // the committed 1000 is not itself drawn.
            Exec(@"INSERT INTO organizations(id,display_name) VALUES(1,'O');
INSERT INTO financing_instruments(id,state,kind,stable_uid,organization_id,currency_code,committed_principal_minor) VALUES(1,'Active','Borrowing','FI-1',1,'UAH',1000);
INSERT INTO accounting_documents(id,organization_id,document_type,status,total_minor,currency_code,accounting_date_local) VALUES(1,1,'BorrowingDrawdown','Posted',600,'UAH','2026-09-01');
INSERT INTO accounting_document_components(accounting_document_id,component_code,dimension_type_code,dimension_value_stable_uid,amount_minor) VALUES(1,'FinancingInstrument','FinancingInstrument','FI-1',600);");
            var principal = new SqliteFinancingPrincipalEvidenceService(_connections);
            long first = principal.Capture(1, null, Now);
            // Capturing the same document again returns the first evidence id rather than a new
            // row.
            Assert.Equal(first, principal.Capture(1, null, Now));
            // Outstanding principal is the drawn 600, not the committed 1000.
            Assert.Equal(600, principal.Position(1, new DateTime(2026, 9, 30)).OutstandingPrincipalMinor);
        }

        [Fact]
        public void AllocationDriverWithUnknownDimensionIsRefusedOnAReusedConnection()
        {
            Exec("INSERT INTO analytic_dimension_types(id,code,is_active) VALUES(1,'CostCenter',1);");
            var drivers = new SqliteManagementAllocationDriverService(_connections);
            // CostCenter exists as a dimension type, so the first driver is accepted.
            drivers.Create(new ManagementAllocationDriverDraft { OrganizationId = 1, Code = "HEADCOUNT", Name = "Headcount", TargetDimensionTypeCode = "CostCenter" }, null, Now);
            // Project has no dimension type row, so this driver is refused.
            Assert.Throws<InvalidOperationException>(() => drivers.Create(new ManagementAllocationDriverDraft { OrganizationId = 1, Code = "AREA", Name = "Area", TargetDimensionTypeCode = "Project" }, null, Now));
            Assert.Equal(1, Exec("SELECT COUNT(*) FROM management_allocation_drivers;"));
        }

        /// <summary>
        /// Connection factory that, on every open after the first, tries to slip a posted journal
        /// entry into the period before handing out a normal connection.
        /// </summary>
        private sealed class PostingOnEachLaterOpen : IAccountingConnectionFactory
        {
            private readonly SqliteAccountingConnectionFactory _inner; private int _opens;
            public PostingOnEachLaterOpen(SqliteAccountingConnectionFactory inner) { _inner = inner; }
            public SqliteConnection Open()
            {
                // busy_timeout 0 makes the injected INSERT fail at once if another connection
                // holds the write lock; the SqliteException is swallowed so the run under test
                // still gets its connection.
                if (_opens++ > 0)
                    try { using (var c = _inner.Open()) using (var q = c.CreateCommand()) { q.CommandTimeout = 1; q.CommandText = "PRAGMA busy_timeout=0;INSERT INTO journal_entries(organization_id,state,entry_date_local) VALUES(1,'Posted','2026-08-15');"; q.ExecuteNonQuery(); } }
                    catch (SqliteException) { }
                return _inner.Open();
            }
        }

        [Fact]
        public void FinancialCloseRunHoldsOffABackDatedPostingUntilItCommits()
        {
            // One posted entry in month 8 and a sealed statement pack whose source maximum is
            // entry 1.
            Exec(@"INSERT INTO journal_entries(id,organization_id,state,entry_date_local) VALUES(1,1,'Posted','2026-08-10');
INSERT INTO financial_statement_packs(id,organization_id,year,month,state,source_max_journal_entry_id,source_max_journal_line_id,cash_unclassified_net_minor) VALUES(1,1,2026,8,'Sealed',1,0,0);
INSERT INTO financial_statement_seals(pack_id) VALUES(1);");
            var factory = new PostingOnEachLaterOpen(_connections);
            // Creates and finalizes the close run through the injecting factory for both services.
            long run = new SqliteFinancialCloseRunService(factory, new SqliteFinancialCloseHealthService(factory)).CreateAndFinalize(1, 2026, 8, 1, null, Now);
            // A count of 1 means every injected back-dated posting failed, so none slipped in
            // during the run.
            Assert.Equal(1, Exec("SELECT COUNT(*) FROM journal_entries;"));
            Assert.Equal(1, Exec("SELECT COUNT(*) FROM financial_close_runs WHERE state='Finalized' AND id=" + run + ";"));
        }

        [Fact]
        public void ProvisionWorkbenchFreshnessComesFromTheNewestReconciliationRun()
        {
            // Both runs are Match, but only run 1 has a freshness row.
            Exec(@"INSERT INTO provision_policies(id,organization_id,code,provision_kind,currency_code) VALUES(1,1,'P1','ExpenseProvision','UAH');
INSERT INTO provision_reconciliation_runs(id,policy_id,status) VALUES(1,1,'Match'),(2,1,'Match');
INSERT INTO provision_reconciliation_freshness(run_id,is_fresh) VALUES(1,1);");
            // Freshness is read from run 2, the newest, which has no freshness row, so the policy
            // is not fresh.
            Assert.False(new SqliteProvisionWorkbenchService(_connections).Get(1, new DateTime(2026, 8, 31)).Single().IsFresh);
        }

        [Fact]
        public void IntercompanyHealthBlocksCloseWhenTheNewestRunOnPeriodEndDiffers()
        {
            // Two runs for the same partner and period-end date: run 1 Match, then run 2
            // Difference.
            Exec(@"INSERT INTO intercompany_partners(id,organization_id) VALUES(1,1);
INSERT INTO intercompany_posting_evidence(id,organization_id,partner_id,currency_code) VALUES(1,1,1,'UAH');
INSERT INTO intercompany_reconciliation_runs(id,organization_id,partner_id,currency_code,as_of_date_local,status,source_max_posting_evidence_id,source_max_opening_evidence_id,source_max_reversal_event_id,source_max_journal_line_id)
VALUES(1,1,1,'UAH','2026-08-31','Match',0,0,0,0),(2,1,1,'UAH','2026-08-31','Difference',0,0,0,0);");
            // The newest run's Difference counts once, and the earlier Match does not cancel it.
            Assert.Equal(1, new SqliteIntercompanyHealthService(_connections).Check(1, 2026, 8).Items.Single(x => x.Code == "RECONCILIATION").Count);
        }

        [Fact]
        public void PeriodCloseIsBlockedWhenTheNewestIntercompanyRunOnPeriodEndDiffers()
        {
            Exec(@"INSERT INTO accounting_periods(organization_id,year,month,status) VALUES(1,2026,8,'Open');
INSERT INTO intercompany_partners(id,organization_id) VALUES(1,1);
INSERT INTO intercompany_posting_evidence(id,organization_id,partner_id,currency_code) VALUES(1,1,1,'UAH');
INSERT INTO intercompany_reconciliation_runs(id,organization_id,partner_id,currency_code,as_of_date_local,status,source_max_posting_evidence_id,source_max_opening_evidence_id,source_max_reversal_event_id,source_max_journal_line_id)
VALUES(1,1,1,'UAH','2026-08-31','Match',0,0,0,0),(2,1,1,'UAH','2026-08-31','Difference',0,0,0,0);");
            // Same intercompany setup with an open period: the close's INTERCOMPANY_CLOSE check
            // must fail.
            Assert.False(new SqlitePeriodCloseService(_connections).Close(1, 2026, 8, null, Now).Checks.Single(x => x.Code == "INTERCOMPANY_CLOSE").Passed);
        }
    }
}
