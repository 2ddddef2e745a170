/*
 * Runs an end-to-end check of opening-balance import against a throwaway SQLite database in a
 * fresh temp folder, after first confirming the build checkpoint, the live workbench entry and its
 * help topic. It seeds an organization, two counterparties and warehouse/product analytics, then
 * walks one request through Preview, Prepare (bound to the preview's hash), Apply and a repeat
 * Apply. Database projections, first-run readiness, row immutability and the recovery queue are
 * each asserted. Any mismatch throws InvalidOperationException, and the finally block always tries
 * to remove the database even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop;

/// <summary>Cold durable v0.398 verification of draft-only opening-balance
/// import, controlled posting, immutable staging, first-run readiness and
/// crash-recovery of already-posted batches.</summary>
public static class AccountingDesktopV398SelfTest
{
    /// <summary>
    /// Each check throws on the first mismatch, so a clean return means every step passed in order.
    /// </summary>
    public static void Run()
    {
        if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.398"))
            throw new InvalidOperationException("Opening-balance checkpoint identity is missing.");

        // The menu entry must exist, be operational and have a live screen in the workspace
        // catalog.
        var item = AccountingNavigationRegistry.CreateDefault().SingleOrDefault(x => x.Key == "OpeningBalances");
        if (item == null || !item.IsOperational || !AccountingWorkspaceScreenCatalog.IsLive(item.Key))
            throw new InvalidOperationException("Opening-balance workbench is not live.");
        var topic = AccountingHelpCatalog.Create().SingleOrDefault(x => x.Key == "opening-balances");
        // The help topic must point at the same screen key and carry at least 18 steps summed
        // across all sections.
        if (topic == null || topic.ScreenKey != "OpeningBalances" ||
            topic.Sections.Sum(x => x.Steps.Count) < 18)
            throw new InvalidOperationException("Detailed opening-balance help is missing.");

        // A new GUID in the folder name keeps repeated or parallel runs from sharing a database.
        var dataDirectory = Path.Combine(Path.GetTempPath(),
            "NorvaFen-Accounting-V398SelfTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDirectory);
        try
        {
            var databasePath = Path.Combine(dataDirectory, "Accounting.db");
            // One fixed UTC instant is the base timestamp; later steps add one more second each,
            // so every step gets a later time.
            var occurred = new DateTime(2026, 8, 31, 12, 0, 0, DateTimeKind.Utc);
            var asOf = new DateTime(2026, 8, 31);
            var runtime = AccountingRuntimeComposition.Create(databasePath);
            // Migration ids are compared ordinally, so the newest applied id must sort at or after
            // the named one.
            if (string.CompareOrdinal(runtime.Migrations.ApplyPending(occurred).LatestMigrationId, "0322_v0.401.sql") < 0)
                throw new InvalidOperationException("Opening-balance migration chain is not current.");
            var organizationId = runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft
            {
                DisplayName = "Opening v0.398",
                LegalForm = "FOP",
                DefaultCurrencyCode = "UAH",
            }, "v0.398 opening-balance self-test", null, occurred);
            runtime.StarterConfiguration.ApplyRetailStarter(organizationId, asOf, "Основна каса", null, occurred);
            var customerId = runtime.BusinessDirectory.CreateCounterparty(new CounterpartyDirectoryDraft
            {
                DisplayName = "Покупець opening",
                CounterpartyType = "Customer",
                IsResident = true,
            }, "v0.398 customer", null, occurred);
            var supplierId = runtime.BusinessDirectory.CreateCounterparty(new CounterpartyDirectoryDraft
            {
                DisplayName = "Постачальник opening",
                CounterpartyType = "Supplier",
                IsResident = true,
            }, "v0.398 supplier", null, occurred);
            // Stable UIDs are read back from the database because the opening lines refer to
            // counterparties and the cash account by UID, not by row id.
            var customerUid = Scalar(runtime,
                "SELECT stable_uid FROM counterparties WHERE id=@id;", customerId);
            var supplierUid = Scalar(runtime,
                "SELECT stable_uid FROM counterparties WHERE id=@id;", supplierId);
            // ORDER BY id LIMIT 1 picks the earliest cash account, the one the retail starter
            // created above.
            var cashUid = Scalar(runtime,
                "SELECT stable_uid FROM cash_accounts WHERE organization_id=@id ORDER BY id LIMIT 1;", organizationId);
            // Warehouse and product values are inserted directly, so fresh uppercase GUIDs serve
            // as their stable UIDs.
            var warehouseUid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            var productUid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            SeedAnalytic(runtime, "Warehouse", warehouseUid, "Основний склад");
            SeedAnalytic(runtime, "Product", productUid, "Товар opening");

            // Account ids are resolved from their codes through the options list, and Single
            // throws if a code is missing or appears twice.
            var accountOptions = runtime.OpeningBalances.ListAccountOptions(organizationId, asOf);
            var cash = accountOptions.Single(x => x.AccountCode == "301");
            var customers = accountOptions.Single(x => x.AccountCode == "361");
            var suppliers = accountOptions.Single(x => x.AccountCode == "631");
            var request = new OpeningBalanceImportRequest
            {
                OrganizationId = organizationId,
                AsOfDateLocal = asOf,
                CurrencyCode = "UAH",
                Memo = "Перенесення перевірених залишків",
            };
            request.FinancialLines.Add(new OpeningBalanceFinancialInput
            {
                AccountId = cash.AccountId,
                Side = "Debit",
                AmountMinor = 10000L,
                DimensionTypeCode = "CashAccount",
                DimensionValueStableUid = cashUid,
            });
            request.FinancialLines.Add(new OpeningBalanceFinancialInput
            {
                AccountId = customers.AccountId,
                Side = "Debit",
                AmountMinor = 3000L,
                DimensionTypeCode = "Counterparty",
                DimensionValueStableUid = customerUid,
            });
            request.FinancialLines.Add(new OpeningBalanceFinancialInput
            {
                AccountId = suppliers.AccountId,
                Side = "Credit",
                AmountMinor = 4000L,
                DimensionTypeCode = "Counterparty",
                DimensionValueStableUid = supplierUid,
            });
            request.StockLines.Add(new OpeningBalanceStockInput
            {
                WarehouseStableUid = warehouseUid,
                ProductStableUid = productUid,
                UnitCode = "шт",
                QuantityDecimal = "2.5",
                CostTotalMinor = 20000L,
            });
            // The lines total 10000 + 3000 = 13000 debit and 4000 credit, with 20000 of inventory
            // cost. The balancing figures mirror them, 4000 debit and 13000 credit, so each side
            // reaches 17000. The plan hash must be 64 characters, the hex length of a SHA-256
            // digest.
            var plan = runtime.OpeningBalances.Preview(request);
            if (plan.Documents.Count != 4 || plan.EnteredDebitMinor != 13000L ||
                plan.EnteredCreditMinor != 4000L || plan.InventoryTotalMinor != 20000L ||
                plan.BalancingDebitMinor != 4000L || plan.BalancingCreditMinor != 13000L ||
                plan.PlanSha256.Length != 64)
                throw new InvalidOperationException("Opening-balance preview/grouping/balancing changed.");

            // Prepare takes the preview's hash, so the drafts come from the plan that was just
            // checked. Every one of the four documents must link to an accounting document that is
            // still a Draft.
            var batch = runtime.OpeningBalances.Prepare(request, plan.PlanSha256, null, occurred.AddSeconds(1));
            if (batch.Status != "Prepared" || batch.Documents.Count != 4 ||
                batch.Documents.Any(x => !x.AccountingDocumentId.HasValue || x.DocumentStatus != "Draft"))
                throw new InvalidOperationException("Opening-balance drafts were not prepared exactly.");

            // The batch is read again after Apply so its event list includes the application
            // events.
            var applied = runtime.OpeningBalanceApplication.Apply(batch.Id, null, occurred.AddSeconds(2));
            batch = runtime.OpeningBalances.Get(batch.Id);
            // Two pieces of settlement evidence are expected, one for the customer line and one
            // for the supplier line.
            if (applied.Status != "Applied" || applied.PostedDocumentCount != 4 ||
                applied.SettlementEvidenceCount != 2 ||
                applied.ReconciliationStatus != "Match" || batch.Events.Count < 6)
                throw new InvalidOperationException("Opening-balance controlled application/evidence/reconciliation failed.");
            // The single stock line should produce exactly one inventory movement.
            if (Count(runtime, "SELECT COUNT(*) FROM inventory_movements m JOIN accounting_documents d ON d.id=m.accounting_document_id WHERE d.organization_id=@id AND d.document_type='StockOpeningBalance';", organizationId) != 1L)
                throw new InvalidOperationException("Stock opening balance did not project inventory.");
            if (Count(runtime, "SELECT COUNT(*) FROM counterparty_settlement_obligations WHERE organization_id=@id;", organizationId) != 2L)
                throw new InvalidOperationException("Counterparty opening balances did not project two obligations.");

            // Applying the same batch again must post nothing and add no evidence, and
            // reconciliation must still match.
            var replay = runtime.OpeningBalanceApplication.Apply(batch.Id, null, occurred.AddSeconds(3));
            if (replay.PostedDocumentCount != 0 || replay.SettlementEvidenceCount != 0 ||
                replay.ReconciliationStatus != "Match")
                throw new InvalidOperationException("Opening-balance replay was not idempotent.");
            // OpeningBalanceConfirmed is false here, so a Pass on the OPENING step must come from
            // the applied batch itself.
            var firstRun = runtime.FirstRun.Assess(new AccountingFirstRunRequest
            {
                OrganizationId = organizationId,
                AccountingDateLocal = asOf,
                OpeningBalanceConfirmed = false,
            });
            if (!firstRun.CanStartDailyWork ||
                firstRun.Steps.Single(x => x.Code == "OPENING").Result != "Pass")
                throw new InvalidOperationException("Applied opening batch did not satisfy first-run readiness.");

            // The raw UPDATE must fail with a SqliteException. Any other exception type escapes
            // Run and fails the test.
            var tamperRejected = false;
            try
            {
                using var connection = runtime.Connections.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "UPDATE opening_balance_batch_lines SET amount_minor=amount_minor+1 WHERE batch_id=@id AND line_kind='Financial';";
                command.Parameters.AddWithValue("@id", batch.Id);
                command.ExecuteNonQuery();
            }
            catch (SqliteException)
            {
                tamperRejected = true;
            }
            if (!tamperRejected)
                throw new InvalidOperationException("Immutable opening-balance line accepted an update.");
            // A batch that is already applied must not appear among pending recoveries.
            if (runtime.OpeningBalanceRecovery.RecoverPending(100, null, occurred.AddSeconds(4)).Items.Count != 0)
                throw new InvalidOperationException("Applied opening batch remained in recovery queue.");
        }
        finally
        {
            // Pooled connections can keep the database file open, so pools are cleared before
            // deletion. Cleanup errors are swallowed so they do not hide the test's own outcome.
            try { SqliteConnection.ClearAllPools(); } catch { }
            try { if (Directory.Exists(dataDirectory)) Directory.Delete(dataDirectory, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// INSERT…SELECT inserts nothing if no dimension type has the given code, and the row-count
    /// check turns that case into an exception.
    /// </summary>
    private static void SeedAnalytic(AccountingRuntimeComposition runtime, string type, string uid,
        string name)
    {
        using var connection = runtime.Connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,is_active) " +
                              "SELECT id,@uid,@name,1 FROM analytic_dimension_types WHERE code=@type;";
        command.Parameters.AddWithValue("@uid", uid);
        command.Parameters.AddWithValue("@name", name);
        command.Parameters.AddWithValue("@type", type);
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Could not seed " + type + " analytic.");
    }

    private static string Scalar(AccountingRuntimeComposition runtime, string sql, long id)
    {
        using var connection = runtime.Connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("@id", id);
        return Convert.ToString(command.ExecuteScalar());
    }

    /// <summary>
    /// Reads a COUNT(*) result as a long for comparison with the expected row counts.
    /// </summary>
    private static long Count(AccountingRuntimeComposition runtime, string sql, long id)
    {
        using var connection = runtime.Connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("@id", id);
        return Convert.ToInt64(command.ExecuteScalar());
    }
}
