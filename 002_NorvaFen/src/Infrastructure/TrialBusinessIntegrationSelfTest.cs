/*
 * Runs an end-to-end check of how the desktop trial entitlement gates business work, using a
 * throwaway SQLite database in a fresh temp folder. Run points the QA data directory variable at
 * that folder and installs a QA entitlement decision read from a local variable. It then reassigns
 * that variable to move through active, blocked and licensed states. While active it posts a
 * purchase, a sale and a customer. While blocked it checks that login, reads, backup and a single
 * shift close still work, and that every write throws and leaves row counts unchanged.
 */
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure;

/// <summary>
/// The only state it keeps is AssertionCount, and each Run resets it to zero before counting.
/// </summary>
internal static class TrialBusinessIntegrationSelfTest
{
    /// <summary>
    /// Number of Require calls made by the latest Run, including those made through Reject and
    /// RejectBeforeSideEffect. After a failure it includes the failed check.
    /// </summary>
    internal static int AssertionCount { get; private set; }

    /// <summary>
    /// The counter is incremented before the test, so a failing check is counted too. The prefixed
    /// message lets the caller tell which reason broke.
    /// </summary>
    private static void Require(bool value, string reason)
    {
        AssertionCount += 1;
        if (!value) throw new InvalidOperationException($"Trial business QA: {reason}");
    }

    /// <summary>
    /// Any exception type counts as a rejection, whatever its cause. RejectBeforeSideEffect is the
    /// stricter form that also checks why the call stopped.
    /// </summary>
    private static void Reject(Action action, string reason)
    {
        var rejected = false;
        try { action(); } catch { rejected = true; }
        Require(rejected, reason);
    }

    /// <summary>
    /// Passes only when the action throws InvalidOperationException carrying the entitlement
    /// message for the current decision. That shows the call stopped at the entitlement check
    /// rather than failing later, for example on a null argument or a missing file. Other exception
    /// types are not caught here and propagate out of Run.
    /// </summary>
    private static void RejectBeforeSideEffect(Action action, string reason)
    {
        var stopped = false;
        try { action(); }
        catch (InvalidOperationException exception)
        {
            // The decision is read again here, so the expected text follows whatever value the
            // decision variable in Run holds at that moment.
            stopped = exception.Message == DesktopEntitlement.Message(DesktopEntitlement.GetDecision());
        }
        Require(stopped, $"side effect did not stop at entitlement boundary: {reason}");
    }

    /// <summary>
    /// Opens a new connection on each call and returns the row count. Run compares snapshots of
    /// these counts from before and after the blocked section.
    /// </summary>
    private static long Count(string table)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT count(*) FROM {table};";
        return Convert.ToInt64(command.ExecuteScalar());
    }

    internal static void Run()
    {
        // Reset so a repeated Run counts only its own checks.
        AssertionCount = 0;
        // Captured to verify at the end that disposing the QA decision scope put the override flag
        // back.
        var previousOverride = DesktopEntitlement.HasQaOverride;
        // The GUID in "N" format gives 32 hex digits without hyphens, so each run gets its own
        // folder and database.
        var root = Path.Combine(Path.GetTempPath(), $"NorvaFen-trial-business-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        // Saved so the finally block can restore it. Setting an environment variable to null
        // removes it, so a variable that was unset stays unset.
        var previousDataDirectory = Environment.GetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY");
        try
        {
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", root);
            // Disposed when the try block ends, which happens before finally restores the
            // environment variable.
            using var generation = Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(root, "qa.db"));
            // The lambda below captures this variable itself, not its value. Later reassignments
            // of decision therefore change what DesktopEntitlement sees without installing a new
            // scope.
            var decision = new TrialAccessDecision
            {
                State = TrialAccessState.TrialActive,
                ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(7),
                Remaining = TimeSpan.FromDays(7),
            };
            // Disposing this scope at its closing brace is expected to restore the previous
            // override; the check after the block verifies that.
            using (DesktopEntitlement.UseQaDecision(() => decision))
            {
                var license = new LicenseService();
                // GetStatus is queried twice, and both calls must report an active trial that
                // allows purchase writes.
                Require(license.GetStatus().IsTrialActive && license.GetStatus().CanWritePurchases, "old purchase-only demo still used");
                Require(NativePrroLicensePolicy.IsLicensed(), "full local trial excludes optional native module");

                // A cashier without super-admin rights or explicit permissions. It is reused after
                // expiry to show that the trial never grants it prro.manage.
                var chiefUser = new NorvaFen.Models.User { Id = 1, RoleCode = "Cashier", IsSuperAdmin = false };
                Require(!chiefUser.IsSuperAdmin && chiefUser.Permissions.Count == 0, "trial grants chief-admin rights");

                var products = new NorvaFen.Data.ProductRepository();
                // A Guest user with PIN "1234". Its id is kept so that logins under blocked states
                // can be matched back to it.
                var loginId = new NorvaFen.Data.UserRepository().Save(new NorvaFen.Models.User
                {
                    Login = "qa_trial_login",
                    DisplayName = "QA trial login",
                    RoleCode = "Guest",
                    IsActive = true,
                }, "1234", PermissionKeys.GuestPermissions(), 1);

                // Purchase price 10 and retail 20. The same internal code is used on the purchase
                // line and the sale line.
                var product = new Product { InternalCode = "98981", Name = "Trial integration QA", PurchasePrice = 10m, RetailPrice = 20m, UnitName = "шт", IsActive = true };
                var productId = products.Save(product, 1, "SelfTest");

                var purchases = new NorvaFen.Data.PurchaseRepository();
                var purchaseId = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Trial QA supplier", DocumentDate = DateTime.Today, DocumentNumber = "TRIAL-QA" }, 1);
                var sessionId = purchases.CreateDraftSession(purchaseId, 1);
                var session = purchases.GetSessionById(sessionId)!;
                // Ten units at a cost of 10, so after PostSession the product's stock must read
                // 10.
                session.Items = [new PurchaseItem { ProductId = productId, InternalCode = "98981", ProductName = product.Name, UnitName = "шт", Quantity = 10m, UnitCost = 10m, CurrentRetailPrice = 20m, RetailPrice = 20m, MarkupPercent = 100m, MiniT400TaxNumber = 2 }];
                purchases.SaveDraftSession(session, 1);
                purchases.PostSession(sessionId, 1, null, null);
                Require(purchases.GetSessionById(sessionId)!.Status == "Posted" && products.GetById(productId)!.StockQuantity == 10m, "active full trial cannot really post purchase");

                var cash = new NorvaFen.Data.CashRepository();
                // Opens the shift on register 1 with an opening balance of 100.
                cash.OpenShift(1, 100m, 1);
                // Local function that builds a new one-unit cash sale of 20 on each call, so the
                // same sale can be posted now and tried again after expiry.
                Sale MakeSale() => new()
                {
                    WarehouseId = 1,
                    CashRegisterId = 1,
                    Items = [new SaleItem { ProductId = productId, InternalCode = "98981", ProductName = product.Name, UnitName = "шт", Quantity = 1m, UnitPrice = 20m }],
                    Payments = [new Payment { PaymentType = "Cash", Amount = 20m }],
                };
                var sales = new NorvaFen.Data.SaleRepository();
                var saleId = sales.PostSale(MakeSale(), 1, false, false, null, false);
                // Expected cash is 100 opening plus 20 paid, which gives 120. Stock is 10 minus 1,
                // which gives 9.
                Require(saleId > 0 && cash.GetExpectedBalance(1) == 120m && products.GetById(productId)!.StockQuantity == 9m, "active trial sale/stock/cash");

                var customers = new NorvaFen.Data.CustomerRepository();
                var customerId = customers.Save(new Customer { Name = "Trial QA customer" }, 1);
                Require(customers.GetById(customerId) is not null, "active customer write");

                // Snapshot of counts joined by colons in a fixed order: stock_movements, sales,
                // cash_movements, products, customers, purchase_sessions. Later checks rely on
                // that order, so indexes 0 to 5 follow it.
                var state = $"{Count("stock_movements")}:{Count("sales")}:{Count("cash_movements")}:{Count("products")}:{Count("customers")}:{Count("purchase_sessions")}";
                // The loop below assigns each blocked state in turn, and this value is overwritten
                // immediately.
                decision = new TrialAccessDecision { State = TrialAccessState.TrialExpired, ExpiresAtUtc = DateTimeOffset.UtcNow };
                var auth = new NorvaFen.Data.AuthRepository();
                // Each of these three states must still let an existing user log in.
                foreach (var expiredState in new[] { TrialAccessState.ActivationRequired, TrialAccessState.ClockReview, TrialAccessState.TrialExpired })
                {
                    decision = new TrialAccessDecision { State = expiredState, ExpiresAtUtc = DateTimeOffset.UtcNow };
                    // The login is given in upper case while it was saved in lower case, so this
                    // check requires a case-insensitive lookup.
                    var expiredLogin = auth.Authenticate("QA_TRIAL_LOGIN", "1234");
                    Require(expiredLogin is not null && expiredLogin.Id == loginId, $"login blocked by trial state {expiredState}");
                    // Login under a blocked state must not raise the Guest user's role or grant
                    // products.edit.
                    Require(!expiredLogin!.IsSuperAdmin && expiredLogin.RoleCode == "Guest" && !NorvaFen.Security.PermissionService.Has(expiredLogin, "products.edit"), "login metadata grants roles after expiry");
                    using (var metadata = Database.OpenAuthenticationMetadataConnection())
                    using (var command = metadata.CreateCommand())
                    {
                        // Reads the last-login timestamp through the authentication-metadata
                        // connection, which must also refuse the writes checked below.
                        command.CommandText = $"SELECT last_login_at FROM users WHERE id={loginId}";
                        var lastLogin = Convert.ToString(command.ExecuteScalar());
                        Require(!string.IsNullOrWhiteSpace(lastLogin), "successful login not recorded");
                        // The same command is executed again after a wrong PIN. The timestamp must
                        // be unchanged, so a failed attempt records nothing.
                        Require(auth.Authenticate("qa_trial_login", "9999") is null && Convert.ToString(command.ExecuteScalar()) == lastLogin,
                            "wrong PIN accepted or changed login metadata");
                    }
                }
                using (var metadata = Database.OpenAuthenticationMetadataConnection())
                {
                    // Each statement must fail on the authentication-metadata connection. They
                    // touch credential and role columns of users, remove users, and change product
                    // and sync tables.
                    string[] invalidSql =
                    {
                        "UPDATE users SET password_hash='bad'",
                        "UPDATE users SET is_super_admin=1",
                        "UPDATE users SET role_id=1",
                        "DELETE FROM users",
                        "UPDATE products SET retail_price=1",
                        "UPDATE sync_entity_identity SET revision=revision+1",
                        "DELETE FROM sync_outbox",
                    };
                    for (var index = 0; index < invalidSql.Length; index++)
                    {
                        var invalid = invalidSql[index];
                        Reject(() =>
                        {
                            using var command = metadata.CreateCommand();
                            command.CommandText = invalid;
                            command.ExecuteNonQuery();
                        }, $"authentication-only SQL {invalid}");
                    }
                }

                // Back to TrialExpired for the rest of the blocked-state checks.
                decision = new TrialAccessDecision { State = TrialAccessState.TrialExpired, ExpiresAtUtc = DateTimeOffset.UtcNow };
                // Under expiry, a super admin must lose new sales and purchase posting. The admin
                // must keep viewing, export, shift close, backups and fiscal recovery.
                var expiredAdmin = new NorvaFen.Models.User { Id = 1, RoleCode = "Admin", IsSuperAdmin = true };
                Require(!PermissionService.Has(expiredAdmin, "sales.create") && !PermissionService.Has(expiredAdmin, "purchases.post"), "expired chief can start new business action");
                Require(PermissionService.Has(expiredAdmin, "products.view") && PermissionService.Has(expiredAdmin, "reports.export"), "expired chief lost history/export permission");
                Require(PermissionService.Has(expiredAdmin, "cash.shift") && PermissionService.Has(expiredAdmin, "backups.manage") && PermissionService.Has(expiredAdmin, "prro.manage"), "existing close/backup/fiscal recovery permission removed");
                // Demand must fail with the entitlement message itself, not with some other error.
                RejectBeforeSideEffect(() => PermissionService.Demand(expiredAdmin, "products.edit", "QA"), "write permission");
                var cloud = new NorvaFen.Infrastructure.CloudSyncService();
                Require(!cloud.IsEnabled, "expired cloud worker still enabled");
                // These sync calls must report that nothing was performed instead of throwing.
                // GetAwaiter().GetResult() waits synchronously.
                Require(!cloud.RunOnceAsync(CancellationToken.None).GetAwaiter().GetResult().Performed, "expired cloud sync ran");
                Require(!cloud.BackfillRangeAsync(DateTime.Today, DateTime.Today, false, CancellationToken.None).GetAwaiter().GetResult().Performed, "expired historical cloud sync ran");
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the message comparison in RejectBeforeSideEffect works.
                RejectBeforeSideEffect(() => cloud.EnrollAsync("QA", CancellationToken.None).GetAwaiter().GetResult(), "cloud enrollment");
                // The client factory throws with a different message. If the sync got past the
                // entitlement check and opened a client, the messages would not match and the
                // check would fail.
                RejectBeforeSideEffect(() => new EExciseService(new NorvaFen.Data.EExciseRepository(),
                    () => throw new InvalidOperationException("QA client must not open"), null).SyncFoundationAsync(null, CancellationToken.None).GetAwaiter().GetResult(),
                    "eExcise cache sync");
                Require(!NorvaFen.Security.PermissionService.Has(chiefUser, "prro.manage"), "trial completion grants cashier fiscal-management role");
                // The expired status must report neither purchase writes nor activation.
                Require(!license.GetStatus().CanWritePurchases && !license.GetStatus().IsActivated, "expired status");
                Require(!NativePrroLicensePolicy.IsLicensed(), "expired optional module grant");
                Reject(() => license.DemandPurchaseWrite(), "purchase command still bypasses in automated context");
                // Each write path below must throw. The snapshot comparison after them shows that
                // none wrote anything before throwing.
                Reject(() => products.Save(new Product { InternalCode = "98982", Name = "Must not exist", RetailPrice = 1m }, 1), "new product");
                // The name is changed on the loaded object only; Save must refuse to persist it.
                var changedProduct = products.GetById(productId)!;
                changedProduct.Name = "Must not change";
                Reject(() => products.Save(changedProduct, 1), "edit product");
                Reject(() => products.SetActive(productId, false, 1), "set inactive");
                Reject(() => products.UpdateRetailPriceFromMiniT400(productId, 99m, 1), "device price business write");
                Reject(() => products.AddCategory("Must not exist"), "category write");
                Reject(() => products.Delete(productId, 1), "product delete");
                Reject(() => sales.PostSale(MakeSale(), 1, false, false, null, false), "new sale");
                Reject(() => cash.AddCashIn(1, 10m, "Must not change", 1), "cash in");
                Reject(() => cash.AddCashOut(1, 10m, "Must not change", 1), "cash out");
                Reject(() => cash.OpenShift(1, 0m, 1), "open shift after expiry");
                Reject(() => customers.Save(new Customer { Name = "Must not exist" }, 1), "new customer");
                Reject(() => purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Must not exist" }, 1), "new purchase");
                Reject(() => purchases.CreateDraftSession(purchaseId, 1), "new purchase draft");
                Reject(() => purchases.UnpostSession(sessionId, 1), "purchase unpost");
                // Neither path exists. The check passes only if the entitlement guard runs before
                // any file access, since a file error would fail it.
                RejectBeforeSideEffect(() => new BackupService().Restore(Path.Combine(root, "not-a-backup.db")), "restore");
                RejectBeforeSideEffect(() => new TransferPackageService().Import(Path.Combine(root, "not-a-transfer.zip")), "transfer import");
                RejectBeforeSideEffect(() => new DatabaseResetService().ResetToCleanDatabase(new NorvaFen.Models.User { Id = 1, RoleCode = "Admin", IsSuperAdmin = true }),
                    "database reset");
                // Null and empty arguments would fail some other way if the entitlement check did
                // not come first.
                RejectBeforeSideEffect(() => new ClientShopImportService().Import(null, null, 1, "", "", null), "legacy catalog/stock import");
                var miniT400 = new MiniT400Service();
                RejectBeforeSideEffect(() => miniT400.PushProducts(null, 1), "manual bulk MINI write");
                RejectBeforeSideEffect(() => miniT400.PushSingleProduct(productId, 1), "manual single MINI write");
                RejectBeforeSideEffect(() => miniT400.PushPostedPurchaseSession(sessionId, 1), "manual MINI session write");
                RejectBeforeSideEffect(() => miniT400.SaveManualMapping(productId, 98981, 1), "manual MINI mapping");
                RejectBeforeSideEffect(() => miniT400.SaveMappings(null, 1), "bulk MINI mapping");
                RejectBeforeSideEffect(() => miniT400.ReconcilePricesFromNorvafen(1), "manual device reconciliation");
                // Opening a linked cash and fiscal shift must stop before any provider call.
                RejectBeforeSideEffect(() => new CashFiscalShiftCoordinator().OpenAsync(1, 0m, 1).GetAwaiter().GetResult(), "linked shift before provider I/O");
                // Uses default settings and secrets, so any failure other than the entitlement
                // check would fail the check.
                RejectBeforeSideEffect(() => new CheckBoxApiService(new NorvaFen.Models.CheckBoxSettings(), new NorvaFen.Models.CheckBoxSecrets()).OpenShiftAsync().GetAwaiter().GetResult(), "direct provider open shift");
                // The same count snapshot, the original product name and the balance of 120
                // together show that no rejected call left a partial write.
                Require(state == $"{Count("stock_movements")}:{Count("sales")}:{Count("cash_movements")}:{Count("products")}:{Count("customers")}:{Count("purchase_sessions")}" && products.GetById(productId)!.Name == product.Name && cash.GetExpectedBalance(1) == 120m,
                    "expired rejection left partial writes");

                // Reads stay available, and exactly one product matches "Trial".
                var catalog = products.SearchAll("Trial");
                Require(catalog.Count == 1 && products.GetAllForExcelExport().Count == 1, "expired search/export read unavailable");
                // The sale total of 20 and the posted purchase status must still be readable and
                // unchanged.
                Require(sales.GetById(saleId)!.TotalAmount == 20m && purchases.GetSessionById(sessionId)!.Status == "Posted", "existing receipt/purchase history altered/unavailable");

                // With Pooling=False the backup connection is not pooled, so its file is closed on
                // dispose.
                using (var main = Database.OpenConnection())
                using (var backup = new SqliteConnection($"Data Source={Path.Combine(root, "backup.db")};Pooling=False"))
                {
                    backup.Open();
                    // SQLite's online backup copies the main database into backup.db.
                    // integrity_check returns the single row "ok" when it finds no problems.
                    main.BackupDatabase(backup);
                    using var integrity = backup.CreateCommand();
                    integrity.CommandText = "PRAGMA integrity_check;";
                    Require(Convert.ToString(integrity.ExecuteScalar()) == "ok", "expired backup unavailable");
                }
                // Counted before the close so the check can require exactly one new outbox row.
                var outboxBeforeClose = Count("sync_outbox");

                // Open-shift completion is the committed boundary after expiry.
                // It must stop ordinary writes but allow exactly one queued cash
                // close to record its existing fiscal/business outcome.
                var closed = cash.CloseShift(1, 119m, 1);
                // The shift closes with 119 counted against 120 expected, so the difference is 119
                // minus 120, which is -1.
                Require(closed.Status == "Closed" && closed.ExpectedClosingBalance == 120m && closed.ActualClosingBalance == 119m && closed.Difference == -1m && cash.GetOpenShift(1) is null,
                    "expiry traps cashier in existing shift");
                // The close must add one outbox row in the same operation.
                Require(Count("sync_outbox") == outboxBeforeClose + 1, "cash completion loses atomic cloud change marker");
                // Takes snapshot elements 2, 1 and 0 (cash_movements, sales, stock_movements) to
                // match the order of the current counts. The close must add rows to none of them.
                Require($"{Count("cash_movements")}:{Count("sales")}:{Count("stock_movements")}" == $"{state.Split(':')[2]}:{state.Split(':')[1]}:{state.Split(':')[0]}",
                    "cash close creates new business movements");
                // Once closed, the shift cannot be closed again, and no new shift can be opened
                // while the state is expired.
                Reject(() => cash.CloseShift(1, 119m, 1), "close same shift twice");
                Reject(() => cash.OpenShift(1, 0m, 1), "completion permits reopening shift");
                // The shift-completion connection must refuse every statement below, whether it
                // touches shift rows, products or sync tables.
                using (var completion = Database.OpenCashShiftCompletionConnection())
                using (var command = completion.CreateCommand())
                {
                    foreach (var sql in new[]
                    {
                        "UPDATE cash_shifts SET opening_balance=999;",
                        "INSERT INTO cash_shifts(cash_register_id,status,opening_balance,opened_by,opened_at) VALUES(1,'Open',0,1,'2026-01-01');",
                        "DELETE FROM cash_shifts;",
                        "UPDATE products SET retail_price=999;",
                        "UPDATE sync_entity_identity SET revision=revision+1;",
                        "UPDATE sync_outbox SET business_date='2000-01-01';",
                        "INSERT INTO sync_outbox(id) VALUES('unauthorized');",
                    })
                    {
                        // A single command is reused, and only its text changes between attempts.
                        command.CommandText = sql;
                        Reject(() => command.ExecuteNonQuery(), $"completion scope too broad: {sql}");
                    }
                }

                // A later licensed entitlement is a fresh decision: it
                // restores exactly current behavior without touching history.
                decision = new TrialAccessDecision { State = TrialAccessState.Licensed };
                // Under Licensed, edits work again. The new retail price of 21 must not change the
                // old sale total of 20 or the stock of 9.
                changedProduct = products.GetById(productId)!;
                changedProduct.RetailPrice = 21m;
                products.Save(changedProduct, 1);
                Require(products.GetById(productId)!.RetailPrice == 21m && sales.GetById(saleId)!.TotalAmount == 20m && products.GetById(productId)!.StockQuantity == 9m,
                    "restored access resets history/stock");
            }
            // After the scope is disposed, the override flag must match its earlier value. The
            // policy must be enabled exactly when that override or the release trial is on.
            Require(DesktopEntitlement.HasQaOverride == previousOverride && DesktopEntitlement.IsPolicyEnabled == (previousOverride || DesktopEntitlement.IsReleaseTrialEnabled), "QA override did not restore parent policy");
        }
        finally
        {
            // Runs even when a Require failure propagates out of the try block.
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", previousDataDirectory);
        }
    }
}
