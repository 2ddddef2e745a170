/*
 * Holds two desktop self-tests. The v0.401 test builds a throwaway SQLite-backed runtime and
 * exercises access control and document approval end to end: password policy, bootstrap
 * administrator, login, users and roles, password change and reset, then a strict approval policy,
 * a submit/approve cycle, loss of approval after an edit, re-approval and posting, and finally
 * audit, health and immutability checks. The v0.402 test touches no database. It checks layout
 * breakpoints, sidebar widths, navigation glyphs and sections, design resources, and named
 * elements of a newly built main window. Every failed expectation throws
 * InvalidOperationException.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV401SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.401"))
                throw new InvalidOperationException(
                    "Access-and-approval checkpoint identity is missing.");
            // Checks the role matrix in both directions: one grant that must exist and one that
            // must be absent.
            if (!AccountingRolePermissionPolicy.Grants("Approver", "ApproveDocument")
                || AccountingRolePermissionPolicy.Grants("Auditor", "PostDocument"))
                throw new InvalidOperationException("Role permission matrix is invalid.");
            var help = AccountingHelpCatalog.Create().SingleOrDefault(
                x => x.Key == "access-approval");
            // The steps plus bullets across all sections of this topic must total at least 28.
            if (help == null || help.Sections.Sum(x => x.Steps.Count + x.Bullets.Count) < 28)
                throw new InvalidOperationException("Detailed access-and-approval help is missing.");

            var weakPasswordRejected = false;
            // The policy must reject this password by throwing InvalidOperationException; any
            // other exception type escapes the catch.
            try { AccountingPasswordPolicy.DemandValid("password"); }
            catch (InvalidOperationException) { weakPasswordRejected = true; }
            if (!weakPasswordRejected) throw new InvalidOperationException("Weak password was accepted.");

            var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "NorvaFen-Accounting-V401SelfTest-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            try
            {
                // A fixed UTC instant makes the run deterministic, and later calls step forward by
                // seconds or milliseconds to keep recorded events ordered.
                var now = new DateTime(2026, 9, 1, 10, 0, 0, DateTimeKind.Utc);
                var runtime = AccountingRuntimeComposition.Create(System.IO.Path.Combine(directory, "Accounting.db"));
                var migration = runtime.Migrations.ApplyPending(now);
                if (string.CompareOrdinal(migration.LatestMigrationId, "0322_v0.401.sql") < 0)
                    throw new InvalidOperationException("Access-control migration is not present.");
                var organizationId = runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft
                { DisplayName = "Access v0.401", LegalForm = "FOP", DefaultCurrencyCode = "UAH" },
                    "v0.401 access self-test", null, now);
                // The administrator is created after the organization, so the check below shows
                // that the bootstrap account also gets ManageAccess in an organization that
                // already exists.
                var admin = runtime.Access.CreateInitialAdministrator("admin401", "Головний адміністратор",
                    "AdminPass401!", now.AddSeconds(1));
                if (!runtime.Access.HasPermission(organizationId, admin.UserId, "ManageAccess"))
                    throw new InvalidOperationException("Bootstrap administrator was not assigned to the existing organization.");

                var badPasswordRejected = false;
                try { runtime.Access.Authenticate("admin401", "WrongPass401!", now.AddSeconds(2)); }
                catch (InvalidOperationException) { badPasswordRejected = true; }
                if (!badPasswordRejected) throw new InvalidOperationException("Wrong password was accepted.");
                // The login name in upper case must resolve to the same user id, so login names
                // are expected to compare without regard to case.
                var loginAlias = runtime.Access.Authenticate("ADMIN401",
                    "AdminPass401!", now.AddSeconds(3));
                if (loginAlias.UserId != admin.UserId)
                    throw new InvalidOperationException("Case-insensitive authentication failed.");
                var accountant = runtime.Access.CreateUser(organizationId, "accountant401",
                    "Бухгалтер перевірки", "AccountPass401!", "Accountant",
                    admin.UserId, now.AddSeconds(4));
                // The accountant also receives the Approver role, so a later refusal of
                // self-approval comes from the self-approval rule rather than from a missing
                // permission.
                runtime.Access.AssignRole(organizationId, accountant.Id, "Approver",
                    admin.UserId, now.AddSeconds(5));
                var approver = runtime.Access.CreateUser(organizationId, "approver401",
                    "Незалежний погоджувач", "ApprovePass401!", "Approver",
                    admin.UserId, now.AddSeconds(6));
                // The millisecond offsets 6500 to 6800 fall between the whole-second steps at 6
                // and 7, so every timestamp still increases.
                runtime.Access.ChangeOwnPassword(admin.UserId, "AdminPass401!",
                    "NewAdminPass401!", now.AddMilliseconds(6500));
                var ownChange = runtime.Access.Authenticate("admin401", "NewAdminPass401!",
                    now.AddMilliseconds(6600));
                if (ownChange.UserId != admin.UserId)
                    throw new InvalidOperationException("Own password change failed.");
                // The administrator resets the accountant's password, and the login that follows
                // must succeed with the new value.
                runtime.Access.ResetPassword(organizationId, accountant.Id, "ResetAccount401!",
                    admin.UserId, now.AddMilliseconds(6700));
                var reset = runtime.Access.Authenticate("accountant401", "ResetAccount401!",
                    now.AddMilliseconds(6800));
                if (reset.UserId != accountant.Id) throw new InvalidOperationException("Administrator password reset failed.");

                // A zero threshold with every source flag on makes this organization's manual
                // document need approval, and ProhibitSelfApproval is the rule that the
                // self-approval attempt below must trip.
                runtime.Access.SaveApprovalPolicy(new AccountingDocumentApprovalPolicy
                { OrganizationId = organizationId, Enabled = true, ThresholdMinor = 0,
                    RequireManual = true, RequireImport = true, RequireNorvafen = true,
                    ProhibitSelfApproval = true }, admin.UserId, now.AddSeconds(7));
                // The retail starter supplies the accounts that the query below picks for the test
                // posting.
                runtime.StarterConfiguration.ApplyRetailStarter(organizationId, now.Date,
                    "Основна каса", admin.UserId, now.AddSeconds(8));
                long debit, credit;
                using (var connection = runtime.Connections.Open())
                using (var command = connection.CreateCommand())
                {
                    // Takes the two lowest-id active accounts that allow manual posting as debit
                    // and credit. If fewer than two such rows exist, the test stops with a
                    // specific message.
                    command.CommandText = @"
SELECT id FROM accounts WHERE is_active=1 AND allow_manual_posting=1 ORDER BY id LIMIT 2;";
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("No manual debit account.");
                        debit = reader.GetInt64(0);
                        if (!reader.Read()) throw new InvalidOperationException("No manual credit account.");
                        credit = reader.GetInt64(0);
                    }
                }
                // Builds a balanced two-line entry: 10_000 minor units debited and the same
                // credited, which is 100.00 in a currency with two decimal places.
                var draft = ManualAccountingDocumentFactory.ManualOperation(organizationId, now.Date,
                    "UAH", "Контроль погодження",
                    new[] { new AccountingDirectPostingLineDraft { AccountId = debit,
                                DebitMinor = 10_000, Memo = "Дебет" },
                            new AccountingDirectPostingLineDraft { AccountId = credit,
                                CreditMinor = 10_000, Memo = "Кредит" } });
                var document = runtime.Documents.CreateDraft(draft, accountant.Id, now.AddSeconds(9));
                var unapprovedRejected = false;
                // Right after creation, with nothing submitted, posting must be refused.
                try { runtime.DocumentApprovals.DemandCanPost(document.Id, accountant.Id); }
                catch (InvalidOperationException) { unapprovedRejected = true; }
                if (!unapprovedRejected) throw new InvalidOperationException("Unapproved document was authorized for posting.");
                var approvalId = runtime.DocumentApprovals.Submit(document.Id, accountant.Id,
                    "Перевірити ручну операцію", now.AddSeconds(10));
                var selfApproved = false;
                // Counts as refused only if the exception message contains the expected
                // self-approval text. Any other refusal reason leaves the flag false and fails the
                // test.
                try { runtime.DocumentApprovals.Approve(approvalId, accountant.Id,
                        "Самостійне рішення заборонене", now.AddSeconds(11)); }
                catch (InvalidOperationException ex) { selfApproved = ex.Message.Contains("Самопогодження"); }
                if (!selfApproved) throw new InvalidOperationException("Self-approval was accepted.");
                runtime.DocumentApprovals.Approve(approvalId, approver.Id,
                    "Суми та рахунки перевірено", now.AddSeconds(12));
                // After approval by a different user, this call must no longer throw.
                runtime.DocumentApprovals.DemandCanPost(document.Id, accountant.Id);
                // Editing the memo after approval must stop the existing approval from authorizing
                // posting.
                draft.Memo = "Контроль погодження — змінено";
                runtime.Documents.UpdateManualDraft(document.Id, draft, accountant.Id,
                    "Уточнення призначення операції", now.AddSeconds(13));
                var staleRejected = false;
                try { runtime.DocumentApprovals.DemandCanPost(document.Id, accountant.Id); }
                catch (InvalidOperationException) { staleRejected = true; }
                if (!staleRejected) throw new InvalidOperationException("Changed document retained stale approval.");
                // A fresh submission and approval are needed before the changed document can be
                // posted.
                var freshId = runtime.DocumentApprovals.Submit(document.Id, accountant.Id,
                    "Повторна перевірка після зміни", now.AddSeconds(14));
                runtime.DocumentApprovals.Approve(freshId, approver.Id,
                    "Повторно перевірено після зміни", now.AddSeconds(15));
                var posted = runtime.Posting.Post(document.Id, accountant.Id, now.AddSeconds(16));
                // Posting must return a positive journal entry id and leave the document in Posted
                // status.
                if (posted.JournalEntryId <= 0 || runtime.DocumentDetails.Get(document.Id).Status != "Posted")
                    throw new InvalidOperationException("Approved document was not posted.");
                var events = runtime.DocumentApprovals.ListEvents(document.Id);
                // This exact sequence must leave exactly four approval events; one more or one
                // fewer fails.
                if (events.Count != 4)
                    throw new InvalidOperationException("Approval audit trail is incomplete.");
                var health = runtime.AccountingHealth.Run(false, admin.UserId, now.AddSeconds(17));
                // Three users are expected: the administrator, the accountant and the approver. No
                // approvals may remain pending.
                if (health.UserCount != 3 || health.OrganizationsWithoutAdministrator != 0
                    || health.PendingDocumentApprovals != 0
                    || !health.Items.Any(x => x.Code == "DOCUMENT_APPROVAL_QUEUE" && x.Passed))
                    throw new InvalidOperationException("Access/approval health checks are incomplete.");
                var deleteRejected = false;
                // Deleting every access event must be refused by the database with
                // SqliteException; any other outcome fails.
                try { using (var connection = runtime.Connections.Open())
                    using (var command = connection.CreateCommand())
                    { command.CommandText = "DELETE FROM accounting_access_events;"; command.ExecuteNonQuery(); } }
                catch (SqliteException) { deleteRejected = true; }
                if (!deleteRejected) throw new InvalidOperationException("Immutable access audit accepted deletion.");
                // At least four roles must be active in this organization.
                if (runtime.Access.ListRoles(organizationId).Count(x => x.IsActive) < 4)
                    throw new InvalidOperationException("Organization role register is incomplete.");
            }
            finally
            {
                try { SqliteConnection.ClearAllPools(); } catch { /* Best-effort. */ }
                try { if (System.IO.Directory.Exists(directory)) System.IO.Directory.Delete(directory, true); }
                catch { /* Best-effort. */ }
            }
        }
    }

    public static class AccountingDesktopV402SelfTest
    {
        public static void Run()
        {
            // The automatic-import self-test runs first, so a failure there stops this test before
            // the design checks.
            AccountingAutomaticImportSelfTest.Run();
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.402"))
                throw new InvalidOperationException(
                    "Approved-design checkpoint identity is missing.");
            // Checks each breakpoint from both sides. Below 1100 is Compact, from 1100 to below
            // 1440 is Standard, and 1440 or more is Wide; for example, 1439.99 gives Standard.
            if (AccountingResponsiveLayoutPolicy.Resolve(1099.99) !=
                    AccountingWorkspaceLayoutMode.Compact
                || AccountingResponsiveLayoutPolicy.Resolve(1100) !=
                    AccountingWorkspaceLayoutMode.Standard
                || AccountingResponsiveLayoutPolicy.Resolve(1439.99) !=
                    AccountingWorkspaceLayoutMode.Standard
                || AccountingResponsiveLayoutPolicy.Resolve(1440) !=
                    AccountingWorkspaceLayoutMode.Wide)
                throw new InvalidOperationException("Responsive breakpoints do not match the approved design contract.");
            // At 1600 the sidebar is 224 wide when the second argument is false and 60 when it is
            // true. At 1000 it is 60 either way.
            if (AccountingResponsiveLayoutPolicy.SidebarWidth(1600, false) != 224
                || AccountingResponsiveLayoutPolicy.SidebarWidth(1000, false) != 60
                || AccountingResponsiveLayoutPolicy.SidebarWidth(1600, true) != 60)
                throw new InvalidOperationException("Sidebar behavior does not match the approved design contract.");
            var navigation = AccountingNavigationRegistry.CreateDefault();
            // An empty registry fails, and so does any entry with a blank glyph or a key that has
            // no dedicated glyph.
            if (navigation.Count == 0 || navigation.Any(
                    x => string.IsNullOrWhiteSpace(x.IconGlyph)
                        || !AccountingNavigationVisualPolicy.HasDedicatedGlyph(x.Key)))
                throw new InvalidOperationException("Every accounting screen must have a vector-rendered navigation glyph.");
            // Grouping by section makes a blank section key show up as a group key and fail the
            // check.
            if (navigation.GroupBy(x => x.Section).Any(g => string.IsNullOrWhiteSpace(g.Key)))
                throw new InvalidOperationException("Every navigation entry must belong to a visible section.");
            if (AccountingDesignContract.RequiredSemanticBrushes.Length < 10)
                throw new InvalidOperationException("Semantic design contract is incomplete.");
            // The preview flag must parse as enabled, and the user's personal documents folder
            // must never count as a disposable root.
            if (!AccountingDesignPreviewCommandLine.Parse(new[] { "--design-preview" }).Enabled
                || AccountingDesignPreviewRunner.IsDisposableRoot(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal)))
                throw new InvalidOperationException("Safe design-preview command-line boundary is invalid.");
            // Checks the design resources of the running WPF application, then the import layout.
            AccountingDesignResourceVerifier.DemandCurrent(System.Windows.Application.Current);
            AccountingAutomaticImportSelfTest.VerifyLayout();

            // Builds the main window with null arguments and looks up each named element with
            // FindName. A null lookup fails the test with that element's name.
            var window = new MainWindow(null, null, null);
            foreach (var name in new[] { "ShellGrid", "SidebarColumn", "NavigationList",
                "StartupStatusText", "OrganizationCombo", "AccountingDatePicker",
                "ScreenTitle", "ContextText", "ScreenContent", "CurrentUserText" })
            {
                if (window.FindName(name) == null)
                    throw new InvalidOperationException("Critical shell element is missing: " + name);
            }
        }
    }
}
