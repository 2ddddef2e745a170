#nullable enable

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Static entry point for the workspace smoke pass. Nothing is cached between calls, so each
    /// Run works only on the root folder and database it is given or creates.
    /// </summary>
    public static class AccountingWorkspaceSmokeRunner
    {
        /// <summary>
        /// File name of the SQLite database placed directly under the smoke root. Startup receives
        /// it as a full path built from this name.
        /// </summary>
        public const string DatabaseFileName = "Accounting.db";

        /// <summary>
        /// Steps share local variables such as ids, the cash account and the transfer draft, so
        /// their order matters. Any exception ends the run, and the error is recorded in the report
        /// instead of being rethrown. The returned result carries the pass flag and the paths the
        /// report writer produced.
        /// </summary>
        public static AccountingWorkspaceSmokeResult Run(AccountingWorkspaceSmokeOptions options)
        {
            // Guard clause: a null options object or a disabled one is rejected before any folder
            // is created or anything is written.
            if (options == null || !options.Enabled)
                throw new ArgumentException("Workspace smoke mode is not enabled.", nameof(options));

            // With no root given, a new folder under the system temp path is named with a GUID in
            // "N" format (32 hex digits), so repeated runs never share a database.
            string root = string.IsNullOrWhiteSpace(options.RootPath)
                ? Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-WorkspaceSmoke-v0.402-" + Guid.NewGuid().ToString("N"))
                : Path.GetFullPath(options.RootPath);
            // The default report goes inside the root. An explicit report path is made absolute,
            // so the report can be written outside the workspace.
            string reportPath = string.IsNullOrWhiteSpace(options.ReportPath)
                ? Path.Combine(root, "workspace-smoke.txt")
                : Path.GetFullPath(options.ReportPath!);
            // The root must exist before the preflight and the database startup, which both take
            // paths inside it.
            Directory.CreateDirectory(root);
            string databasePath = Path.Combine(root, DatabaseFileName);
            string backupDirectory = Path.Combine(root, "Backups");
            // The whole report is collected in memory and written once after the try/finally.
            // Lines added before a failure are therefore kept together with the error lines.
            StringBuilder output = new StringBuilder();
            output.AppendLine("NorvaFen Accounting live workspace smoke");
            output.AppendLine("checkpoint=0.402");
            output.AppendLine("root=" + root);
            // Becomes true only on the last line of the try block. An exception thrown by any step
            // leaves it false, and the report then ends with OVERALL: FAIL.
            bool passed = false;
            try
            {
                // A single UTC instant anchors all audit timestamps. Later calls pass
                // now.AddSeconds(n) so events recorded by the services carry distinct, spaced
                // times.
                DateTime now = DateTime.UtcNow;
                DateTime today = DateTime.Today;
                // month is the first day of the current local month. date is the last day of that
                // month, found by going to the next month's first day and stepping back one day.
                // In a 30-day month, date is day 30. Every document and check below is dated
                // inside this month.
                DateTime month = new DateTime(today.Year, today.Month, 1);
                DateTime date = month.AddMonths(1).AddDays(-1);
                AccountingStartupPathReport pathReport = AccountingStartupPathPreflight.Run(
                    root,
                    databasePath,
                    backupDirectory);
                // Failing required items are written to the report before DemandPassed runs, so
                // the report names them if the run stops at that call.
                if (!pathReport.Passed)
                {
                    foreach (AccountingStartupPathItem item in pathReport.Items
                        .Where(x => x.Required && !x.Passed))
                    {
                        output.AppendLine("PATH_PREFLIGHT_FAIL: " + item.Code + " — " + item.Message);
                    }
                }
                AccountingStartupPathPreflight.DemandPassed(pathReport);
                // Startup receives the preflight report that has just been demanded as passed,
                // together with the same root, database and backup paths.
                AccountingStartupResult startup = AccountingStartupCoordinator.Run(
                    root,
                    databasePath,
                    backupDirectory,
                    now,
                    pathReport,
                    false);
                output.AppendLine("DATABASE_STARTUP: PASS");
                // Bool writes the flag in lowercase, unlike bool.ToString, so report lines keep
                // one stable spelling.
                output.AppendLine("FIRST_DATABASE_CREATION: " + Bool(startup.IsFirstDatabaseCreation));
                AccountingRuntimeComposition runtime = startup.Runtime;
                // The organization id returned here scopes almost every later service call in Run.
                long organizationId = runtime.BusinessDirectory.CreateOrganization(
                    new OrganizationDirectoryDraft
                    {
                        DisplayName = "Workspace Smoke ФОП",
                        LegalName = "ФОП Workspace Smoke",
                        LegalForm = "FOP",
                        TaxId = "0000000000",
                        DefaultCurrencyCode = "UAH"
                    },
                    "Windows live workspace smoke organization",
                    null,
                    now);
                output.AppendLine("ORGANIZATION_CREATE: PASS id=" + organizationId.ToString(CultureInfo.InvariantCulture));
                // Applies the retail starter on the last day of the month with a named cash desk.
                // The created counts are reported, but only the open period and the cash account
                // are checked right away.
                AccountingStarterConfigurationResult starter = runtime.StarterConfiguration.ApplyRetailStarter(
                    organizationId,
                    date,
                    "Основна каса",
                    null,
                    now);
                output.AppendLine("STARTER_CONFIGURATION: PASS accounts_created=" + starter.AccountsCreated.ToString(CultureInfo.InvariantCulture)
                    + " roles_created=" + starter.RoleBindingsCreated.ToString(CultureInfo.InvariantCulture)
                    + " rules_created=" + starter.PostingRulesCreated.ToString(CultureInfo.InvariantCulture));
                // Later steps need the cash account and an open period, so the run stops here if
                // either is missing.
                if (!starter.PeriodOpen || starter.CashAccountId <= 0L)
                    throw new InvalidOperationException("Starter did not open period/create cash account.");
                // One request object serves both Assess and Record, so the recorded first run is
                // the same request that was judged ready.
                var firstRunRequest = new AccountingFirstRunRequest
                {
                    OrganizationId = organizationId,
                    AccountingDateLocal = date,
                    UseNorvafenIntegration = false,
                    RequireBankAccount = false,
                    OpeningBalanceConfirmed = true
                };
                // Record is reached only after Assess reports that daily work can start.
                if (!runtime.FirstRun.Assess(firstRunRequest).CanStartDailyWork)
                    throw new InvalidOperationException("First-run setup is not Ready after starter configuration.");
                long setupRun = runtime.FirstRun.Record(firstRunRequest, null, now);
                output.AppendLine("FIRST_RUN_READY: PASS setup_run=" + setupRun.ToString(CultureInfo.InvariantCulture));
                // Second starter application on the already configured organization, one second
                // later. Every created count must be zero, and the same cash account id must come
                // back.
                AccountingStarterConfigurationResult starterAgain = runtime.StarterConfiguration.ApplyRetailStarter(
                    organizationId,
                    date,
                    "Основна каса",
                    null,
                    now.AddSeconds(1));
                if (starterAgain.AccountsCreated != 0 || starterAgain.RoleBindingsCreated != 0
                    || starterAgain.DimensionTypesCreated != 0 || starterAgain.PostingRulesCreated != 0
                    || starterAgain.CashAccountId != starter.CashAccountId)
                {
                    throw new InvalidOperationException("Starter configuration is not idempotent on an already configured organization.");
                }
                output.AppendLine("STARTER_IDEMPOTENCE: PASS");
                // The money list read here is used again later to pick the cash account for
                // payments and the cash day session.
                var organizations = runtime.DesktopDirectory.ListOrganizations(false);
                var accounts = runtime.DesktopDirectory.ListAccounts(false);
                var money = runtime.DesktopDirectory.ListMoneyAccounts(organizationId, false);
                // Confirms that the desktop read paths, and not only the write services, return
                // the new organization, a non-empty account list and a Cash money account.
                if (!organizations.Any(x => x.Id == organizationId) || accounts.Count == 0
                    || !money.Any(x => x.Kind == "Cash"))
                    throw new InvalidOperationException("Desktop directory reads did not surface starter data.");
                output.AppendLine("DESKTOP_DIRECTORY_READS: PASS organizations=" + organizations.Count.ToString(CultureInfo.InvariantCulture)
                    + " accounts=" + accounts.Count.ToString(CultureInfo.InvariantCulture)
                    + " money=" + money.Count.ToString(CultureInfo.InvariantCulture));
                // Supplier and customer are created with different counterparty types. Their ids
                // are used by the receipt, the payments, the settlement reconciliations and the
                // opening-balance pass.
                long supplierId = runtime.BusinessDirectory.CreateCounterparty(
                    new CounterpartyDirectoryDraft
                    {
                        DisplayName = "Workspace Smoke Постачальник",
                        CounterpartyType = "Supplier",
                        TaxId = "3000000000",
                        IsResident = true
                    },
                    "Workspace smoke supplier",
                    null,
                    now.AddSeconds(1));
                long customerId = runtime.BusinessDirectory.CreateCounterparty(
                    new CounterpartyDirectoryDraft
                    {
                        DisplayName = "Workspace Smoke Покупець",
                        CounterpartyType = "Customer",
                        TaxId = "4000000000",
                        IsResident = true
                    },
                    "Workspace smoke customer",
                    null,
                    now.AddSeconds(1));
                // Two warehouses and one product are seeded directly in SQL. Receipt, transfer,
                // write-off, stocktake and opening-balance lines refer to them by these stable
                // uids.
                SeedAnalytic(runtime, "Warehouse", "SMOKE-WH-1", "Основний тестовий склад");
                SeedAnalytic(runtime, "Warehouse", "SMOKE-WH-2", "Резервний тестовий склад");
                SeedAnalytic(runtime, "Product", "SMOKE-P-1", "Тестовий товар");
                // Each seeded uid must be visible through the desktop directory read, with a limit
                // of 100 rows per type.
                if (!runtime.DesktopDirectory.ListAnalyticValues("Warehouse", false, 100)
                        .Any(x => x.StableUid == "SMOKE-WH-1")
                    || !runtime.DesktopDirectory.ListAnalyticValues("Warehouse", false, 100)
                        .Any(x => x.StableUid == "SMOKE-WH-2")
                    || !runtime.DesktopDirectory.ListAnalyticValues("Product", false, 100)
                        .Any(x => x.StableUid == "SMOKE-P-1"))
                {
                    throw new InvalidOperationException("Primary-document analytic directories are incomplete.");
                }
                output.AppendLine("PRIMARY_DIRECTORIES: PASS");
                // First receipt version: 2 units at 10000 minor units each, into warehouse 1.
                AccountingDocumentDraft receipt = PrimaryAccountingDocumentFactory.CreateGoodsReceipt(
                    organizationId,
                    date,
                    "UAH",
                    supplierId,
                    "SMOKE-WH-1",
                    new[]
                    {
                        new PrimaryGoodsReceiptLineInput
                        {
                            ProductStableUid = "SMOKE-P-1",
                            ProductName = "Тестовий товар",
                            UnitCode = "шт",
                            QuantityDecimal = "2",
                            UnitCostMinor = 10000
                        }
                    },
                    "Workspace smoke receipt");
                AccountingDocumentSnapshot createdReceipt = runtime.Documents.CreateDraft(receipt, null, now.AddSeconds(2));
                // Corrected version: the same product at 3 units × 10000 = 30000 minor units, used
                // to replace the draft.
                receipt = PrimaryAccountingDocumentFactory.CreateGoodsReceipt(
                    organizationId,
                    date,
                    "UAH",
                    supplierId,
                    "SMOKE-WH-1",
                    new[]
                    {
                        new PrimaryGoodsReceiptLineInput
                        {
                            ProductStableUid = "SMOKE-P-1",
                            ProductName = "Тестовий товар",
                            UnitCode = "шт",
                            QuantityDecimal = "3",
                            UnitCostMinor = 10000
                        }
                    },
                    "Workspace smoke corrected receipt");
                // The replacement goes through UpdateManualDraft under the id of the created
                // draft, so no second document is made.
                AccountingDocumentSnapshot updatedReceipt = runtime.Documents.UpdateManualDraft(
                    createdReceipt.Id,
                    receipt,
                    null,
                    "Workspace smoke receipt correction",
                    now.AddSeconds(3));
                AccountingDocumentDetail receiptDetail = runtime.DocumentDetails.Get(createdReceipt.Id);
                // The update must total 3 × 10000 = 30000, the stored detail must still have one
                // line, and the warehouse must be warehouse 1.
                if (updatedReceipt.TotalMinor != 30000L
                    || receiptDetail.Lines.Count != 1
                    || receiptDetail.WarehouseStableUid != "SMOKE-WH-1")
                    throw new InvalidOperationException("Primary GoodsReceipt create/update/detail failed.");
                // Posting is followed by obligation projection for the same document. Status is
                // read back from the detail service, not taken from the post result.
                runtime.Posting.Post(createdReceipt.Id, null, now.AddSeconds(4));
                runtime.SettlementProjection.ProjectObligations(createdReceipt.Id, now.AddSeconds(4));
                if (runtime.DocumentDetails.Get(createdReceipt.Id).Status != "Posted")
                    throw new InvalidOperationException("Primary GoodsReceipt did not post.");
                output.AppendLine("PRIMARY_GOODS_RECEIPT_POST: PASS id=" + createdReceipt.Id.ToString(CultureInfo.InvariantCulture));

                // Moves 1 unit valued at 10000 from warehouse 1 to warehouse 2. This draft object
                // is used for two separate documents.
                AccountingDocumentDraft transfer = InventoryOperationDocumentFactory.CreateTransfer(
                    organizationId,
                    date,
                    "UAH",
                    "SMOKE-WH-1",
                    "SMOKE-WH-2",
                    new[]
                    {
                        new InventoryOperationLineInput
                        {
                            ProductStableUid = "SMOKE-P-1",
                            ProductName = "Тестовий товар",
                            UnitCode = "шт",
                            QuantityDecimal = "1",
                            CostTotalMinor = 10000
                        }
                    },
                    "Workspace smoke warehouse transfer");
                AccountingDocumentSnapshot transferSnapshot = runtime.Documents.CreateDraft(transfer, null, now.AddSeconds(4));
                AccountingPostResult transferPost = runtime.Posting.Post(transferSnapshot.Id, null, now.AddSeconds(5));
                // A transfer must produce exactly two movements, one out of the source warehouse
                // and one into the target.
                if (transferPost.InventoryMovementCount != 2)
                    throw new InvalidOperationException("InventoryTransfer did not create exact Out/In movements.");
                // Reversing the posted journal entry must undo both movements, and the document
                // status must become Reversed.
                if (runtime.InventoryAwareReversal.Reverse(
                        transferPost.JournalEntryId,
                        "Workspace smoke exact transfer reversal",
                        null,
                        now.AddSeconds(5)).InventoryReversalMovementCount != 2
                    || runtime.DocumentDetails.Get(transferSnapshot.Id).Status != "Reversed")
                    throw new InvalidOperationException("InventoryTransfer exact dual-movement reversal failed.");
                // The same transfer draft creates a new document, so one transfer stays active
                // after the first was reversed.
                AccountingDocumentSnapshot thirdTransfer = runtime.Documents.CreateDraft(
                    transfer,
                    null,
                    now.AddSeconds(5));
                // After this transfer, warehouse 1 holds 3 − 1 = 2 units worth 30000 − 10000 =
                // 20000, and warehouse 2 holds 1 unit worth 10000.
                if (runtime.Posting.Post(thirdTransfer.Id, null, now.AddSeconds(5))
                    .InventoryMovementCount != 2)
                {
                    throw new InvalidOperationException("Active InventoryTransfer did not create exact Out/In movements.");
                }
                // Write-off of 0.25 unit from warehouse 2 at cost 2500, which is the book average
                // of 10000 per unit × 0.25.
                AccountingDocumentDraft writeOff = InventoryOperationDocumentFactory.CreateWriteOff(
                    organizationId,
                    date,
                    "UAH",
                    "SMOKE-WH-2",
                    new[]
                    {
                        new InventoryOperationLineInput
                        {
                            ProductStableUid = "SMOKE-P-1",
                            ProductName = "Тестовий товар",
                            UnitCode = "шт",
                            QuantityDecimal = "0.25",
                            CostTotalMinor = 2500
                        }
                    },
                    "Workspace smoke damage act");
                AccountingDocumentSnapshot writeOffSnapshot = runtime.Documents.CreateDraft(writeOff, null, now.AddSeconds(5));
                // A write-off must produce exactly one outgoing movement.
                if (runtime.Posting.Post(writeOffSnapshot.Id, null, now.AddSeconds(6)).InventoryMovementCount != 1)
                    throw new InvalidOperationException("InventoryWriteOff did not create one controlled Out movement.");
                // Balances for the month end, with zero rows left out. Each Single below throws
                // unless exactly one row matches the product and warehouse pair.
                IReadOnlyList<InventoryBalanceRow> inventoryBeforeCount = runtime.InventoryRead.ListBalances(new InventoryBalanceFilter
                {
                    OrganizationId = organizationId,
                    AsOfLocal = date,
                    IncludeZero = false,
                    Limit = 100
                });
                InventoryBalanceRow sourceBefore = inventoryBeforeCount.Single(x =>
                    string.Equals(x.ProductStableUid, "SMOKE-P-1", StringComparison.Ordinal)
                    && string.Equals(x.WarehouseStableUid, "SMOKE-WH-1", StringComparison.Ordinal));
                InventoryBalanceRow reserveBefore = inventoryBeforeCount.Single(x =>
                    string.Equals(x.ProductStableUid, "SMOKE-P-1", StringComparison.Ordinal)
                    && string.Equals(x.WarehouseStableUid, "SMOKE-WH-2", StringComparison.Ordinal));
                // Quantities are in microunits, with one unit = 1_000_000. Warehouse 1 must hold 2
                // units worth 20000. Warehouse 2 must hold 1 − 0.25 = 0.75 units (750_000) worth
                // 10000 − 2500 = 7500.
                if (sourceBefore.QuantityMicrounits != 2_000_000L || sourceBefore.InventoryValueMinor != 20_000L
                    || reserveBefore.QuantityMicrounits != 750_000L || reserveBefore.InventoryValueMinor != 7_500L)
                    throw new InvalidOperationException("Inventory transfer/write-off balances are incorrect.");
                // Write-off of 0.5 unit at 4999. The book average in warehouse 2 is 7500 / 0.75 =
                // 10000 per unit, so 0.5 unit is worth 5000 and this cost is off by one minor
                // unit.
                AccountingDocumentDraft staleValuation = InventoryOperationDocumentFactory.CreateWriteOff(
                    organizationId,
                    date,
                    "UAH",
                    "SMOKE-WH-2",
                    new[]
                    {
                        new InventoryOperationLineInput
                        {
                            ProductStableUid = "SMOKE-P-1",
                            ProductName = "Тестовий товар",
                            UnitCode = "шт",
                            QuantityDecimal = "0.5",
                            CostTotalMinor = 4999
                        }
                    },
                    "Workspace smoke stale valuation rejection");
                AccountingDocumentSnapshot staleSnapshot = runtime.Documents.CreateDraft(staleValuation, null, now.AddSeconds(6));
                bool staleRejected = false;
                // Only InvalidOperationException counts as the expected rejection. Any other
                // exception leaves this block and fails the whole run through the outer catch.
                try
                {
                    runtime.Posting.Post(staleSnapshot.Id, null, now.AddSeconds(6));
                }
                catch (InvalidOperationException)
                {
                    staleRejected = true;
                }
                // Rejection alone is not enough: the document must still be Draft, which shows
                // that the failed post left nothing half-applied.
                if (!staleRejected
                    || runtime.DocumentDetails.Get(staleSnapshot.Id).Status
                        != "Draft")
                {
                    throw new InvalidOperationException("Stale inventory valuation was not atomically rejected.");
                }
                // The rejected draft is cancelled so it does not stay open in the period that is
                // closed later.
                runtime.Documents.CancelDraft(
                    staleSnapshot.Id,
                    null,
                    "Expected stale-cost rejection verified",
                    now.AddSeconds(6));
                output.AppendLine(
                    "PRIMARY_INVENTORY_OPERATIONS: PASS reversed_transfer="
                    + transferSnapshot.Id.ToString(CultureInfo.InvariantCulture)
                    + " active_transfer="
                    + thirdTransfer.Id.ToString(CultureInfo.InvariantCulture)
                    + " writeoff="
                    + writeOffSnapshot.Id.ToString(CultureInfo.InvariantCulture)
                    + " stale_cost_rejected=true");

                // Approves a variance policy revision that takes effect from the first day of the
                // month. Its revision number appears in the report.
                InventoryVariancePolicyRevision policy = runtime.InventoryVariancePolicies.ApproveNewRevision(
                    organizationId,
                    new DateTime(date.Year, date.Month, 1),
                    "BookAverageOrManual",
                    null,
                    now.AddSeconds(6));
                // The count session covers warehouse 2, which holds only the 0.75 units left after
                // the write-off.
                long countSession = runtime.InventoryCounts.CreateDraft(
                    organizationId,
                    "SMOKE-WH-2",
                    date,
                    "Workspace smoke physical stocktake",
                    null,
                    now.AddSeconds(6));
                // The new session must appear in the registry for the month-end date with status
                // Draft before counting starts.
                if (runtime.InventoryCounts.List(organizationId, date, date, 100)
                        .Single(x => x.SessionId == countSession).Status != "Draft")
                    throw new InvalidOperationException("Inventory-count registry did not surface the Draft session.");
                // Starting the count freezes the expected figures. The one line must expect
                // 750_000 microunits worth 7500, the balance checked earlier.
                runtime.InventoryCounts.StartCounting(countSession, now.AddSeconds(6));
                InventoryCountSessionSnapshot countSnapshot = runtime.InventoryCounts.Get(countSession);
                if (countSnapshot.Status != "Counting"
                    || countSnapshot.Lines.Count != 1
                    || countSnapshot.Lines[0].ExpectedQuantityMicrounits != 750_000L
                    || countSnapshot.Lines[0].ExpectedValueMinor != 7_500L)
                {
                    throw new InvalidOperationException("Inventory-count frozen expectation source is incorrect.");
                }
                // Counts 0.5 unit against 0.75 expected, a shortage of 0.25 unit. The session is
                // then frozen and marked reviewed, in that order, before any adjustment is
                // prepared.
                runtime.InventoryCounts.RecordCounts(countSession,
                    new[] { new InventoryCountEntry { ProductStableUid = "SMOKE-P-1", CountedQuantityDecimal = "0.5" } },
                    null,
                    now.AddSeconds(7));
                runtime.InventoryCounts.Freeze(countSession, now.AddSeconds(7));
                runtime.InventoryCounts.MarkReviewed(countSession,
                    "Workspace smoke count and variance reviewed", null, now.AddSeconds(7));
                // Passed an empty dictionary, so the batch is prepared from the reviewed variance
                // alone. Because only a shortage exists, the batch must have a shortage document
                // and no surplus document.
                StocktakeAdjustmentBatchSnapshot preparedAdjustments = runtime.StocktakeAdjustments.PrepareReviewedVariance(
                    countSession,
                    new Dictionary<long, long>(),
                    "Workspace smoke shortage adjustment",
                    null,
                    now.AddSeconds(7));
                if (preparedAdjustments.Status != "Prepared"
                    || preparedAdjustments.ShortageDocumentId == null
                    || preparedAdjustments.SurplusDocumentId != null)
                    throw new InvalidOperationException("Stocktake shortage adjustment batch was not prepared exactly.");
                // Applying the batch posts the shortage. The workbench and a fresh balance read
                // are then compared with the expected outcome.
                StocktakeAdjustmentApplyResult adjustmentApply = runtime.StocktakeAdjustmentApplication.Apply(
                    preparedAdjustments.Id,
                    null,
                    now.AddSeconds(8));
                StocktakeAdjustmentWorkbenchSnapshot adjustmentWorkbench = runtime.StocktakeAdjustmentWorkbench.Get(countSession);
                // This read is filtered to warehouse 2 only, so the product row found by Single is
                // the counted one.
                IReadOnlyList<InventoryBalanceRow> inventoryAfterCount = runtime.InventoryRead.ListBalances(new InventoryBalanceFilter
                {
                    OrganizationId = organizationId,
                    WarehouseStableUid = "SMOKE-WH-2",
                    AsOfLocal = date,
                    IncludeZero = false,
                    Limit = 100
                });
                InventoryBalanceRow countedBalanceAfter = inventoryAfterCount.Single(x => x.ProductStableUid == "SMOKE-P-1");
                IReadOnlyList<InventoryCountEventRow> countEvents = runtime.InventoryCounts.ListEvents(countSession, 100);
                // After the shortage, 0.75 − 0.25 = 0.5 unit (500_000) must remain, worth 5000,
                // which is 0.5 × 10000 book average. At least five count events, including a
                // LineCounted event, must be logged.
                if (adjustmentApply.Status != "Applied"
                    || adjustmentWorkbench.BatchStatus != "Applied"
                    || countedBalanceAfter.QuantityMicrounits != 500_000L
                    || countedBalanceAfter.InventoryValueMinor != 5_000L
                    || countEvents.Count < 5
                    || !countEvents.Any(x => string.Equals(x.EventType, "LineCounted", StringComparison.Ordinal)))
                    throw new InvalidOperationException("Interactive stocktake lifecycle/audit did not finish exactly.");
                // An applied saga must leave no restart-recovery obligation behind.
                if (runtime.StocktakeAdjustmentRecovery.RecoverPending(100, null, now.AddSeconds(8)).Items.Count != 0)
                    throw new InvalidOperationException("Applied stocktake unexpectedly remained in recovery queue.");
                // ShortageDocumentId was checked as non-null above, so reading .Value here cannot
                // fail.
                output.AppendLine(
                    "INTERACTIVE_INVENTORY_COUNT: PASS session=" + countSession.ToString(CultureInfo.InvariantCulture)
                    + " policy_revision=" + policy.RevisionNo.ToString(CultureInfo.InvariantCulture)
                    + " batch=" + preparedAdjustments.Id.ToString(CultureInfo.InvariantCulture)
                    + " shortage_document=" + preparedAdjustments.ShortageDocumentId!.Value.ToString(CultureInfo.InvariantCulture)
                    + " audit_events=" + countEvents.Count.ToString(CultureInfo.InvariantCulture));

                // Takes the first Cash account from the list read after the starter. Its kind,
                // analytic uid and currency feed both payments.
                MoneyAccountDirectoryRow cash = money.First(x => x.Kind == "Cash");
                // Supplier payment of 5000 from the cash account. The boolean is false here and
                // true for the customer payment.
                AccountingDocumentDraft supplierPayment = PrimaryAccountingDocumentFactory.CreatePayment(
                    organizationId,
                    date,
                    false,
                    supplierId,
                    5000,
                    cash.Kind,
                    cash.AnalyticStableUid,
                    cash.CurrencyCode,
                    "Workspace smoke supplier payment");
                AccountingDocumentSnapshot supplier = runtime.Documents.CreateDraft(
                    supplierPayment,
                    null,
                    now.AddSeconds(4));
                // Each payment is posted, its sources projected, its journal entry reversed, and
                // then its obligations projected again. This leaves both documents in Reversed
                // status.
                AccountingPostResult supplierPost = runtime.Posting.Post(supplier.Id, null, now.AddSeconds(5));
                runtime.SettlementProjection.ProjectSources(supplier.Id, now.AddSeconds(5));
                runtime.InventoryAwareReversal.Reverse(
                    supplierPost.JournalEntryId,
                    "Workspace smoke supplier payment reversal",
                    null,
                    now.AddSeconds(5));
                runtime.SettlementProjection.ProjectObligations(supplier.Id, now.AddSeconds(5));
                // Customer payment of 6000 through the same cash account, following the same post,
                // project, reverse, project sequence.
                AccountingDocumentDraft customerPayment = PrimaryAccountingDocumentFactory.CreatePayment(
                    organizationId,
                    date,
                    true,
                    customerId,
                    6000,
                    cash.Kind,
                    cash.AnalyticStableUid,
                    cash.CurrencyCode,
                    "Workspace smoke customer payment");
                AccountingDocumentSnapshot customer = runtime.Documents.CreateDraft(
                    customerPayment,
                    null,
                    now.AddSeconds(5));
                AccountingPostResult customerPost = runtime.Posting.Post(customer.Id, null, now.AddSeconds(6));
                runtime.SettlementProjection.ProjectSources(customer.Id, now.AddSeconds(6));
                runtime.InventoryAwareReversal.Reverse(
                    customerPost.JournalEntryId,
                    "Workspace smoke customer payment reversal",
                    null,
                    now.AddSeconds(6));
                runtime.SettlementProjection.ProjectObligations(customer.Id, now.AddSeconds(6));
                if (runtime.DocumentDetails.Get(supplier.Id).Status != "Reversed"
                    || runtime.DocumentDetails.Get(customer.Id).Status != "Reversed")
                    throw new InvalidOperationException("Primary counterparty payment lifecycle failed.");
                // Reconciliation runs once per counterparty in UAH up to the month end, and each
                // run must report Match.
                if (runtime.SettlementReconciliation.Run(
                        organizationId, supplierId, "UAH", date, null, now.AddSeconds(6)).Status
                        != "Match"
                    || runtime.SettlementReconciliation.Run(
                        organizationId, customerId, "UAH", date, null, now.AddSeconds(6)).Status
                        != "Match")
                {
                    throw new InvalidOperationException("Primary counterparty payment settlement reconciliation failed.");
                }

                // A payment's exact cash effect must bind operational cash reconciliation.
                long cashSession = runtime.CashDaySessions.Open(organizationId, cash.Id, date, null, now.AddSeconds(6));
                // The cash book for the new day session supplies the closing figure. That figure
                // is frozen as the counted total.
                CashBookRunReport cashBook = runtime.CashBooks.Build(cashSession, null, now.AddSeconds(6));
                runtime.CashCounts.Freeze(new CashCountDraft
                {
                    CashDaySessionId = cashSession,
                    CountedTotalMinor = cashBook.ClosingMinor,
                    Note = "Workspace smoke exact cash count"
                }, null, now.AddSeconds(6));
                // Because the count equals the cash book closing, a Match depends on the
                // reconciliation agreeing with the cash book built from the posted and reversed
                // payments.
                if (runtime.CashReconciliation.Run(cashSession, null, now.AddSeconds(6)).Status
                    != "Match")
                {
                    throw new InvalidOperationException("Primary payment cash reconciliation failed.");
                }
                output.AppendLine("PRIMARY_PAYMENTS_POST_REVERSE: PASS supplier="
                    + supplier.Id.ToString(CultureInfo.InvariantCulture)
                    + " customer=" + customer.Id.ToString(CultureInfo.InvariantCulture));
                // Only accounts that the workbench policy allows for plain manual operations are
                // used. The first two are taken, and the run fails if fewer than two exist.
                List<AccountingAccountDirectoryRow> safeAccounts = accounts
                    .Where(AccountingDocumentWorkbenchPolicy.CanUseInPlainManualOperation)
                    .Take(2)
                    .ToList();
                if (safeAccounts.Count != 2)
                    throw new InvalidOperationException("Starter did not provide two safe plain-manual accounts.");
                // A balanced pair of 10000 debit and 10000 credit. These same line objects are
                // edited later for the correction.
                AccountingDirectPostingLineDraft[] manualLines = new[]
                {
                    new AccountingDirectPostingLineDraft
                    {
                        AccountId = safeAccounts[0].Id,
                        DebitMinor = 10000,
                        Memo = "Workspace smoke debit"
                    },
                    new AccountingDirectPostingLineDraft
                    {
                        AccountId = safeAccounts[1].Id,
                        CreditMinor = 10000,
                        Memo = "Workspace smoke credit"
                    }
                };
                AccountingDocumentDraft manual = ManualAccountingDocumentFactory.ManualOperation(
                    organizationId,
                    date,
                    "UAH",
                    "Workspace smoke manual draft",
                    manualLines);
                AccountingDocumentSnapshot manualSnapshot = runtime.Documents.CreateDraft(manual, null, now.AddSeconds(2));
                // The new draft must be Draft with a total of 10000, the debit side of the
                // balanced pair.
                if (manualSnapshot.Status != "Draft" || manualSnapshot.TotalMinor != 10000L)
                    throw new InvalidOperationException("Manual Draft creation failed.");
                output.AppendLine("MANUAL_DRAFT_CREATE: PASS id=" + manualSnapshot.Id.ToString(CultureInfo.InvariantCulture));
                // The first draft has already been stored by CreateDraft before these objects
                // change. Both sides move to 12500, so the pair stays balanced.
                manualLines[0].DebitMinor = 12500L;
                manualLines[1].CreditMinor = 12500L;
                manual = ManualAccountingDocumentFactory.ManualOperation(
                    organizationId,
                    date,
                    "UAH",
                    "Workspace smoke corrected draft",
                    manualLines);
                // The corrected draft replaces the stored one under the same id and must keep two
                // direct lines with a total of 12500.
                AccountingDocumentSnapshot correctedSnapshot = runtime.Documents.UpdateManualDraft(
                    manualSnapshot.Id,
                    manual,
                    null,
                    "Workspace smoke correction",
                    now.AddSeconds(3));
                if (correctedSnapshot.TotalMinor != 12500L || correctedSnapshot.DirectLines.Count != 2)
                    throw new InvalidOperationException("Manual Draft correction failed.");
                output.AppendLine("MANUAL_DRAFT_UPDATE: PASS");

                // Read-only detail proof must come from the exact persisted header/line set.
                AccountingDocumentDetail manualDetail = runtime.DocumentDetails.Get(manualSnapshot.Id);
                if (manualDetail.DirectLines.Count != 2 || manualDetail.TotalMinor != 12500L)
                    throw new InvalidOperationException("Manual Draft detail read failed.");
                output.AppendLine("MANUAL_DRAFT_DETAIL: PASS");
                // Known bytes are stored as evidence so the verified read can be compared with
                // them byte for byte.
                byte[] evidenceContent = Encoding.UTF8.GetBytes("Workspace smoke primary evidence v0.400");
                // The attachment belongs to the manual draft before it is posted, with indefinite
                // retention. Its SHA-256 is written to the report.
                AccountingDocumentAttachment attachment = runtime.DocumentAttachments.Add(
                    new AccountingDocumentAttachmentDraft
                    {
                        AccountingDocumentId = manualSnapshot.Id,
                        OriginalFileName = "workspace-evidence.pdf",
                        Content = evidenceContent,
                        Memo = "Live workspace immutable primary evidence",
                        RetentionKind = "Indefinite"
                    },
                    null,
                    now.AddSeconds(3));
                AccountingDocumentAttachmentContent attachmentContent = runtime.DocumentAttachments.ReadVerified(
                    attachment.Id,
                    null,
                    now.AddSeconds(3));
                AccountingDocumentAttachmentHealthReport attachmentHealth = runtime.DocumentAttachments.VerifyOrganization(
                    organizationId,
                    null,
                    now.AddSeconds(3));
                // Passes only if the content matches, the organization-wide attachment check
                // passes, exactly one attachment is listed and at least two attachment events
                // exist.
                if (!attachmentContent.Content.SequenceEqual(evidenceContent)
                    || !attachmentHealth.Passed
                    || runtime.DocumentAttachments.List(manualSnapshot.Id).Count != 1
                    || runtime.DocumentAttachments.ListEvents(manualSnapshot.Id).Count < 2)
                    throw new InvalidOperationException("Immutable document attachment lifecycle failed.");
                output.AppendLine("DOCUMENT_ATTACHMENTS: PASS id=" + attachment.Id.ToString(CultureInfo.InvariantCulture)
                    + " sha256=" + attachment.ContentSha256);
                // Posting the corrected draft must carry 12500 on each side, the edited amounts
                // and not the original 10000.
                AccountingPostResult manualPost = runtime.Posting.Post(manualSnapshot.Id, null, now.AddSeconds(4));
                if (manualPost.DebitMinor != 12500L || manualPost.CreditMinor != 12500L)
                    throw new InvalidOperationException("Manual Draft posting failed.");
                output.AppendLine("MANUAL_DRAFT_POST: PASS journal=" + manualPost.JournalEntryId.ToString(CultureInfo.InvariantCulture));
                // Reversal uses the posted journal entry id. The status is then read back from the
                // stored document.
                runtime.InventoryAwareReversal.Reverse(
                    manualPost.JournalEntryId,
                    "Workspace smoke exact reversal",
                    null,
                    now.AddSeconds(5));
                if (runtime.DocumentDetails.Get(manualSnapshot.Id).Status != "Reversed")
                    throw new InvalidOperationException("Manual document reversal failed.");
                output.AppendLine("MANUAL_DRAFT_REVERSE: PASS");

                // GenerateOrGet is called twice for the same reversed document. The second call
                // must return the same artifact id.
                AccountingDocumentPrintArtifact printed = runtime.DocumentPrint.GenerateOrGet(
                    manualSnapshot.Id, null, now.AddSeconds(5));
                AccountingDocumentPrintArtifact printedAgain = runtime.DocumentPrint.GenerateOrGet(
                    manualSnapshot.Id, null, now.AddSeconds(5));
                AccountingDocumentPrintArtifactContent verifiedPrint = runtime.DocumentPrintArtifacts.ReadVerifiedForExport(
                    printed.Id, null, now.AddSeconds(5));
                // The stored PDF must come from the Reversed document, have at least one page and
                // at least 8 bytes, and hash to the recorded SHA-256.
                if (printedAgain.Id != printed.Id
                    || printed.SourceDocumentStatus != "Reversed"
                    || printed.PageCount < 1
                    || verifiedPrint.PdfBytes.Length < 8
                    || AccountingDocumentPrintPolicy.Sha256(verifiedPrint.PdfBytes) != printed.PdfSha256)
                {
                    throw new InvalidOperationException("Controlled document PDF lifecycle failed.");
                }
                // The sample export is optional. When a path is given, the verified bytes, a
                // .sha256 sidecar and an export record are written, and the later event count
                // check expects one more event.
                if (!string.IsNullOrWhiteSpace(options.PdfSamplePath))
                {
                    string pdfSample = Path.GetFullPath(options.PdfSamplePath!);
                    AccountingVerifiedPdfFileWriter.Write(pdfSample, verifiedPrint.PdfBytes, printed.PdfSha256);
                    // The sidecar uses the "hash, two spaces, file name" line format and UTF-8
                    // without a byte order mark.
                    File.WriteAllText(
                        pdfSample + ".sha256",
                        printed.PdfSha256 + "  " + Path.GetFileName(pdfSample) + Environment.NewLine,
                        new UTF8Encoding(false));
                    runtime.DocumentPrintArtifacts.RecordExport(
                        printed.Id, Path.GetFileName(pdfSample), null, now.AddSeconds(5));
                }
                IReadOnlyList<AccountingDocumentPrintVerification> printHealth =
                    runtime.DocumentPrintArtifacts.VerifyOrganization(organizationId, null, now.AddSeconds(5));
                // Exactly one print artifact is expected for the organization. This confirms that
                // the second GenerateOrGet did not add another. The export event exists only when
                // a sample file was written.
                if (printHealth.Count != 1
                    || printHealth.Any(x => !x.Passed)
                    || runtime.DocumentPrintArtifacts.ListEvents(manualSnapshot.Id).Count < (string.IsNullOrWhiteSpace(options.PdfSamplePath) ? 3 : 4))
                    throw new InvalidOperationException("Controlled document PDF verification/audit failed.");
                output.AppendLine("DOCUMENT_PRINT_PDF: PASS id=" + printed.Id.ToString(CultureInfo.InvariantCulture)
                    + " pages=" + printed.PageCount.ToString(CultureInfo.InvariantCulture)
                    + " sha256=" + printed.PdfSha256);

                // Two bank accounts are created. The CSV row names the second one's IBAN as
                // counterparty, so that row can be matched as a transfer between own accounts.
                long bankDirectoryAccountId = runtime.MoneyDirectory.CreateBank(
                    new BankAccountDirectoryDraft
                    {
                        OrganizationId = organizationId,
                        Iban = "UA123456789012345678901234567",
                        BankName = "Workspace Smoke Bank",
                        CurrencyCode = "UAH"
                    },
                    "Workspace smoke bank account",
                    null,
                    now.AddSeconds(6));
                long bankReserveAccountId = runtime.MoneyDirectory.CreateBank(
                    new BankAccountDirectoryDraft
                    {
                        OrganizationId = organizationId,
                        Iban = "UA987654321098765432109876543",
                        BankName = "Workspace Smoke Reserve Bank",
                        CurrencyCode = "UAH"
                    },
                    "Workspace smoke target bank account",
                    null,
                    now.AddSeconds(6));
                // Semicolon-separated statement with a header row and one row dated at the month
                // end: an outflow of 250,00 UAH with a decimal comma and operation id
                // SMOKE-BANK-001.
                string bankCsv =
                    "Дата;Сума;Валюта;Контрагент;IBAN контрагента;Призначення;ID операції\r\n" +
                    date.ToString("dd.MM.yyyy") +
                    ";-250,00;UAH;Власний резервний рахунок;UA987654321098765432109876543;Внутрішній переказ;SMOKE-BANK-001\r\n";
                BankStatementCsvPreview bankPreview = new BankStatementCsvParser().Parse(
                    Encoding.UTF8.GetBytes(bankCsv),
                    "workspace-bank.csv",
                    "Workspace smoke CSV");
                // The row must parse as valid, with 250,00 read as an expense of 25_000 minor
                // units and no invalid rows.
                if (!bankPreview.CanImport || bankPreview.ValidCount != 1
                    || bankPreview.ExpenseMinor != 25_000L || bankPreview.InvalidCount != 0)
                    throw new InvalidOperationException("Bank CSV preview failed.");
                output.AppendLine("BANK_CSV_PREVIEW: PASS rows=" + bankPreview.ValidCount.ToString(CultureInfo.InvariantCulture));

                // Apply the same validated preview twice. The second identical file
                // must return the original batch without creating duplicate lines.
                BankStatementBatchImportResult firstBankImport = runtime.BankStatementBatchImport.Import(
                    bankPreview.BuildImport(organizationId, bankDirectoryAccountId),
                    bankPreview.ValidLines(),
                    null,
                    now.AddSeconds(7));
                // The first import must create a new batch with exactly one line.
                if (firstBankImport.AlreadyImported || firstBankImport.LineCount != 1)
                    throw new InvalidOperationException("Atomic bank CSV import failed.");
                output.AppendLine("BANK_CSV_IMPORT: PASS import=" + firstBankImport.ImportId.ToString(CultureInfo.InvariantCulture));
                // Same preview, a later timestamp. AlreadyImported must be reported together with
                // the first batch's id.
                BankStatementBatchImportResult repeatedBankImport = runtime.BankStatementBatchImport.Import(
                    bankPreview.BuildImport(organizationId, bankDirectoryAccountId),
                    bankPreview.ValidLines(),
                    null,
                    now.AddSeconds(8));
                if (!repeatedBankImport.AlreadyImported || repeatedBankImport.ImportId != firstBankImport.ImportId)
                    throw new InvalidOperationException("Bank file idempotence/deduplication failed.");
                output.AppendLine("BANK_CSV_DEDUP: PASS");
                BankWorkbenchSnapshot importedBankWorkbench = runtime.BankWorkbench.Load(
                    organizationId,
                    bankDirectoryAccountId,
                    date.Year,
                    date.Month);
                // Right after import the single line is unmatched, so the workbench must show it
                // and count it as needing attention.
                if (importedBankWorkbench.Lines.Count != 1 || importedBankWorkbench.AttentionCount != 1)
                    throw new InvalidOperationException("Imported bank line was not surfaced in workbench.");
                BankStatementLineSnapshot bankLine = runtime.BankStatements.GetLine(importedBankWorkbench.Lines[0].LineId);
                // Single requires exactly one InternalTransfer proposal. It must score 100 and
                // point at the reserve account.
                BankMatchProposal bankProposal = runtime.BankMatchProposals.Propose(bankLine)
                    .Single(x => x.Classification == "InternalTransfer");
                if (bankProposal.Score != 100 || bankProposal.TargetBankAccountId != bankReserveAccountId)
                    throw new InvalidOperationException("Exact own-account IBAN proposal failed.");
                // The accept decision carries the proposal's fingerprint and target. A batch is
                // then prepared from it and applied, and that application returns the posted
                // document id.
                long bankDecisionId = runtime.BankMatchDecisions.Append(new BankMatchDecisionDraft
                {
                    BankStatementLineId = bankLine.Id,
                    DecisionKind = "Accept",
                    Classification = bankProposal.Classification,
                    ProposalFingerprintSha256 = bankProposal.FingerprintSha256,
                    TargetBankAccountId = bankProposal.TargetBankAccountId,
                    Reason = "Workspace smoke confirmed own-account transfer"
                }, null, now.AddSeconds(9));
                long bankBatchId = runtime.BankApplicationBatches.Prepare(bankDecisionId, now.AddSeconds(10));
                long bankDocumentId = runtime.BankApplicationPosting.Apply(bankBatchId, null, now.AddSeconds(11));
                importedBankWorkbench = runtime.BankWorkbench.Load(
                    organizationId,
                    bankDirectoryAccountId,
                    date.Year,
                    date.Month);
                // After the apply, the single line must be Posted, have verified evidence and no
                // longer need attention.
                if (importedBankWorkbench.Lines.Single().LineState != "Posted"
                    || !importedBankWorkbench.Lines.Single().HasVerifiedEvidence
                    || importedBankWorkbench.AttentionCount != 0)
                    throw new InvalidOperationException("Bank match/apply/evidence workflow failed.");
                output.AppendLine("BANK_MATCH_APPLY: PASS decision=" + bankDecisionId.ToString(CultureInfo.InvariantCulture)
                    + " batch=" + bankBatchId.ToString(CultureInfo.InvariantCulture)
                    + " document=" + bankDocumentId.ToString(CultureInfo.InvariantCulture));

                // The reconciliation covers the whole calendar month, from the 1st to its last
                // day.
                DateTime bankFrom = new DateTime(date.Year, date.Month, 1);
                DateTime bankTo = bankFrom.AddMonths(1).AddDays(-1);
                BankReconciliationRunReport bankRun = runtime.BankReconciliationRuns.Run(
                    organizationId,
                    bankDirectoryAccountId,
                    bankFrom,
                    bankTo,
                    null,
                    now.AddSeconds(12));
                importedBankWorkbench = runtime.BankWorkbench.Load(
                    organizationId,
                    bankDirectoryAccountId,
                    date.Year,
                    date.Month);
                // Requires a Match with no unresolved lines and a signed statement total of
                // −25_000. The workbench must also see this run as the current reconciliation.
                if (bankRun.Status != "Match"
                    || bankRun.UnresolvedLineCount != 0
                    || bankRun.StatementSignedMinor != -25_000L
                    || !importedBankWorkbench.LatestReconciliationIsCurrent)
                {
                    throw new InvalidOperationException("Bank reconciliation did not produce a current Match.");
                }
                output.AppendLine("BANK_RECONCILIATION: PASS run=" + bankRun.RunId.ToString(CultureInfo.InvariantCulture));

                // Inventory operational documents and their projection must produce
                // a deterministic clean five-run ledger reconciliation and health.
                DateTime inventoryFrom = new DateTime(date.Year, date.Month, 1);
                // Inventory reconciliation and health use the same whole-month range as the bank
                // run.
                DateTime inventoryTo = inventoryFrom.AddMonths(1).AddDays(-1);
                InventoryReconciliationReport inventoryRun = runtime.InventoryReconciliation.Run(
                    organizationId, inventoryFrom, inventoryTo, null, now.AddSeconds(12));
                InventoryHealthReport inventoryHealth = runtime.InventoryHealth.Assess(organizationId, date);
                if (inventoryRun.MismatchCount != 0 || inventoryRun.Items.Count != 5 || inventoryHealth.HasBlockers)
                    throw new InvalidOperationException("Inventory operations did not produce a clean reconciliation/health result.");
                output.AppendLine("INVENTORY_OPERATIONS_RECONCILIATION: PASS run=" + inventoryRun.RunId.ToString(CultureInfo.InvariantCulture));

                // The financial statement pack is prepared for the month after all operational
                // steps above have posted.
                FinancialStatementPack financialPack = runtime.FinancialStatementPacks.Prepare(
                    organizationId,
                    date.Year,
                    date.Month,
                    null,
                    now.AddSeconds(13));
                // Integrity differences are only written to the report. They do not fail the run
                // by themselves.
                foreach (FinancialStatementIntegrityItem item in runtime.FinancialStatementIntegrity.Check(financialPack.Id).Items)
                    output.AppendLine("FINANCIAL_INTEGRITY: " + item.Code + "=" + item.DifferenceMinor.ToString(CultureInfo.InvariantCulture));
                // Seal, then close run, then workbench read. The seal hash must be 64 characters
                // long, the length of a hex SHA-256, and the pack must be Finalized and still
                // fresh.
                FinancialStatementSeal financialSeal = runtime.FinancialStatementSeals.Seal(
                    financialPack.Id, null, now.AddSeconds(14));
                long financialCloseRunId = runtime.FinancialCloseRuns.CreateAndFinalize(
                    organizationId,
                    date.Year,
                    date.Month,
                    financialPack.Id,
                    null,
                    now.AddSeconds(15));
                PeriodCloseWorkbenchSnapshot finalizedFinancialClose = runtime.PeriodCloseWorkbench.Load(
                    organizationId,
                    date.Year,
                    date.Month);
                if (financialSeal.ContentSha256.Length != 64
                    || finalizedFinancialClose.FinancialCloseState
                        != "Finalized"
                    || !finalizedFinancialClose.FinancialPackIsFresh)
                {
                    throw new InvalidOperationException("Financial month-end pack did not finalize as fresh.");
                }
                output.AppendLine(
                    "MONTH_END_FINANCIAL_PACK: PASS pack="
                    + financialPack.Id.ToString(CultureInfo.InvariantCulture)
                    + " run=" + financialCloseRunId.ToString(CultureInfo.InvariantCulture));
                // The first close must succeed with current evidence and no blocker failures. Its
                // pack id is kept for comparison after the reclose.
                PeriodCloseResult closeResult = runtime.PeriodClose.Close(organizationId, date.Year, date.Month, null, now.AddSeconds(16));
                PeriodCloseWorkbenchSnapshot closedWorkbench = runtime.PeriodCloseWorkbench.Load(organizationId, date.Year, date.Month);
                if (!closeResult.Closed
                    || closedWorkbench.PeriodState != "Closed"
                    || closedWorkbench.CloseEvidenceState != "CurrentCloseEvidence"
                    || closedWorkbench.BlockerFailureCount != 0)
                    throw new InvalidOperationException("First month-end close did not produce current evidence.");
                output.AppendLine("MONTH_END_CLOSE: PASS run=" + closeResult.RunId.ToString(CultureInfo.InvariantCulture)
                    + " checks=" + closeResult.Checks.Count.ToString(CultureInfo.InvariantCulture));
                // The reopen needs a reason. The period must then be Open, with the earlier close
                // evidence marked as superseded.
                runtime.Periods.Reopen(organizationId, date.Year, date.Month, null,
                    "Workspace smoke controlled reopen", now.AddSeconds(17));
                PeriodCloseWorkbenchSnapshot reopenedWorkbench = runtime.PeriodCloseWorkbench.Load(organizationId, date.Year, date.Month);
                if (reopenedWorkbench.PeriodState != "Open"
                    || reopenedWorkbench.CloseEvidenceState != "SupersededByReopen")
                    throw new InvalidOperationException("Controlled reopen did not supersede close evidence.");
                output.AppendLine("MONTH_END_REOPEN: PASS");
                // The reclose must produce a new close pack id, which shows that new evidence was
                // built instead of the superseded evidence being reused.
                PeriodCloseResult reclosed = runtime.PeriodClose.Close(organizationId, date.Year, date.Month, null, now.AddSeconds(18));
                PeriodCloseWorkbenchSnapshot reclosedWorkbench = runtime.PeriodCloseWorkbench.Load(organizationId, date.Year, date.Month);
                if (!reclosed.Closed || reclosedWorkbench.PeriodState != "Closed"
                    || reclosedWorkbench.CloseEvidenceState != "CurrentCloseEvidence"
                    || reclosedWorkbench.ClosePackId == closedWorkbench.ClosePackId)
                {
                    throw new InvalidOperationException("Reclose did not create new current close evidence.");
                }
                output.AppendLine("MONTH_END_RECLOSE: PASS run=" + reclosed.RunId.ToString(CultureInfo.InvariantCulture));
                // Acceptance is prepared, then cross-domain data and canonical artifacts are
                // captured, and then the run is finalized. The manifest hash must be 64 characters
                // and the acceptance fresh with no blockers.
                long acceptanceRun = runtime.BusinessMonthAcceptanceRuns.Prepare(
                    organizationId,
                    date.Year,
                    date.Month,
                    null,
                    now.AddSeconds(19));
                runtime.BusinessMonthCrossDomain.Capture(acceptanceRun);
                int acceptanceArtifacts = runtime.BusinessMonthArtifacts.CaptureCanonical(acceptanceRun);
                string manifestHash = runtime.BusinessMonthFinalize.Finalize(
                    acceptanceRun,
                    null,
                    now.AddSeconds(20));
                PeriodCloseWorkbenchSnapshot acceptedWorkbench = runtime.PeriodCloseWorkbench.Load(
                    organizationId, date.Year, date.Month);
                if (acceptanceArtifacts < 2 || manifestHash.Length != 64
                    || acceptedWorkbench.AcceptanceState != "Finalized"
                    || !acceptedWorkbench.AcceptanceIsFresh
                    || acceptedWorkbench.AcceptanceBlockerFailCount != 0)
                {
                    throw new InvalidOperationException("Business-month acceptance did not finalize as fresh.");
                }
                output.AppendLine(
                    "MONTH_END_ACCEPTANCE: PASS run=" + acceptanceRun.ToString(CultureInfo.InvariantCulture)
                    + " artifacts=" + acceptanceArtifacts.ToString(CultureInfo.InvariantCulture));
                // Readiness is captured for the finalized acceptance run and must be Ready, with
                // fresh acceptance and no consistency blockers.
                AccountingReleaseReadinessSnapshot releaseReadiness = runtime.ReleaseReadiness.Capture(
                    organizationId, acceptanceRun, "0.402", null, now.AddSeconds(21));
                if (releaseReadiness.Status != "Ready"
                    || !releaseReadiness.AcceptanceWasFresh
                    || releaseReadiness.ConsistencyBlockerCount != 0)
                {
                    throw new InvalidOperationException("Release-readiness snapshot is not Ready after fresh acceptance.");
                }
                output.AppendLine(
                    "MONTH_END_RELEASE_READINESS: PASS snapshot="
                    + releaseReadiness.Id.ToString(CultureInfo.InvariantCulture));
                // The opening-balance pass uses a separate organization but reuses the first
                // organization's customer and supplier ids.
                RunOpeningBalanceSmoke(
                    runtime,
                    date,
                    now.AddSeconds(22),
                    customerId,
                    supplierId);
                output.AppendLine("OPENING_BALANCE_WORKBENCH: PASS");
                // Human-reachable read models, not only repositories, must observe the final persisted rows.
                runtime.OperationalRead.BuildDashboard(organizationId, date, null, null);
                // Results of these read-model calls are discarded. The step passes as long as none
                // of them throws.
                runtime.OperationalRead.ListDocuments(new AccountingDocumentRegisterFilter
                {
                    OrganizationId = organizationId,
                    FromLocal = new DateTime(date.Year, date.Month, 1),
                    ToLocal = date,
                    Limit = 100
                });
                runtime.CashWorkbench.Load(organizationId, starter.CashAccountId, date.Year, date.Month);
                runtime.DesktopDirectory.ListCounterparties(false, string.Empty, 100);
                runtime.LedgerReports.BuildTrialBalance(organizationId, new DateTime(date.Year, date.Month, 1), date);
                // The account card is built for the first account of the list read right after the
                // starter.
                runtime.LedgerReports.BuildAccountCard(organizationId, accounts[0].Id, new DateTime(date.Year, date.Month, 1), date);
                runtime.ProfitLoss.Build(organizationId, new DateTime(date.Year, date.Month, 1), date);
                runtime.Settlements.Build(organizationId, date);
                runtime.PeriodRegister.List(organizationId);
                runtime.ReviewCenter.ListOpen(organizationId, 100);
                runtime.AccountingReadiness.Assess(new AccountingReadinessRequest
                {
                    OrganizationId = organizationId,
                    AccountingDateLocal = date
                });
                output.AppendLine("LIVE_SCREEN_READ_SERVICES: PASS");

                output.AppendLine("INTEGRITY: " + ReadIntegrity(runtime));
                output.AppendLine("FOREIGN_KEY_VIOLATIONS: " + ReadForeignKeyViolations(runtime).ToString(CultureInfo.InvariantCulture));
                if (!string.Equals(ReadIntegrity(runtime), "ok", StringComparison.OrdinalIgnoreCase)
                    || ReadForeignKeyViolations(runtime) != 0)
                {
                    throw new InvalidOperationException("Workspace smoke database integrity/FK check failed.");
                }
                // Reached only when every step above has completed without throwing.
                passed = true;
            }
            catch (Exception ex)
            {
                // The innermost exception's message and type come first. The full exception text
                // follows on one line, with newlines replaced by " | " so the report stays one
                // line per entry.
                output.AppendLine("ERROR: " + ex.GetBaseException().Message);
                output.AppendLine("ERROR_TYPE: " + ex.GetBaseException().GetType().FullName);
                output.AppendLine("ERROR_DETAIL: " + ex.ToString().Replace(Environment.NewLine, " | "));
            }
            finally
            {
                // Pooled SQLite connections can keep the database file open, so all pools are
                // cleared. Failures here are ignored so the report is still written.
                try { SqliteConnection.ClearAllPools(); } catch { }
            }
            output.AppendLine("OVERALL: " + (passed ? "PASS" : "FAIL"));
            // The writer receives the full report text and returns where it placed the report and
            // its hash file. Both paths go into the result.
            AccountingAcceptanceWrittenReport written = AccountingAcceptanceReportWriter.Write(reportPath, output.ToString());
            return new AccountingWorkspaceSmokeResult
            {
                Passed = passed,
                ReportPath = written.ReportPath,
                HashPath = written.HashPath
            };
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, which is "ok" on a healthy
        /// database or the first problem found. A null result becomes an empty string.
        /// </summary>
        private static string ReadIntegrity(AccountingRuntimeComposition runtime)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteCommand statement = connection.CreateCommand())
            {
                statement.CommandText = "PRAGMA integrity_check;";
                return Convert.ToString(statement.ExecuteScalar()) ?? string.Empty;
            }
        }

        private static int ReadForeignKeyViolations(AccountingRuntimeComposition runtime)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteCommand statement = connection.CreateCommand())
            {
                statement.CommandText = "PRAGMA foreign_key_check;";
                using (SqliteDataReader reader = statement.ExecuteReader())
                {
                    int count = 0;
                    while (reader.Read()) count++;
                    return count;
                }
            }
        }

        /// <summary>
        /// Lowercase "true" or "false" for report lines.
        /// </summary>
        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Creates a second organization with its own starter and imports financial and stock
        /// opening balances through preview, prepare and apply. It then requires first-run
        /// readiness without confirming the opening balance by hand.
        /// </summary>
        private static void RunOpeningBalanceSmoke(
            AccountingRuntimeComposition runtime,
            DateTime date,
            DateTime now,
            long customerId,
            long supplierId)
        {
            long openingOrganizationId = runtime.BusinessDirectory.CreateOrganization(
                new OrganizationDirectoryDraft
                {
                    DisplayName = "Workspace Opening ФОП",
                    LegalForm = "FOP",
                    DefaultCurrencyCode = "UAH"
                },
                "Workspace opening-balance smoke organization",
                null,
                now);
            runtime.StarterConfiguration.ApplyRetailStarter(
                openingOrganizationId,
                date,
                "Каса перенесення",
                null,
                now);
            // Stable uids are read directly from the tables because the opening-balance lines
            // refer to dimension values by uid, not by row id.
            string customerStable;
            string supplierStable;
            string cashStable;
            using (SqliteConnection connection = runtime.Connections.Open())
            {
                using (SqliteCommand statement = connection.CreateCommand())
                {
                    statement.CommandText = "SELECT stable_uid FROM counterparties WHERE id=@id;";
                    statement.Parameters.AddWithValue("@id", customerId);
                    customerStable = Convert.ToString(statement.ExecuteScalar())!;
                }
                using (SqliteCommand statement = connection.CreateCommand())
                {
                    statement.CommandText = "SELECT stable_uid FROM counterparties WHERE id=@id;";
                    statement.Parameters.AddWithValue("@id", supplierId);
                    supplierStable = Convert.ToString(statement.ExecuteScalar())!;
                }
                using (SqliteCommand statement = connection.CreateCommand())
                {
                    // The new organization's first cash account by id, which is the desk the
                    // starter made for it.
                    statement.CommandText = "SELECT stable_uid FROM cash_accounts WHERE organization_id=@org ORDER BY id LIMIT 1;";
                    statement.Parameters.AddWithValue("@org", openingOrganizationId);
                    cashStable = Convert.ToString(statement.ExecuteScalar())!;
                }
            }
            // Single throws unless exactly one option has the given account code, so each code
            // must appear once among the options.
            IList<OpeningBalanceAccountOption> options = runtime.OpeningBalances.ListAccountOptions(openingOrganizationId, date);
            OpeningBalanceAccountOption controllingAccount = options.Single(x => x.AccountCode == "301");
            OpeningBalanceAccountOption customerAccount = options.Single(x => x.AccountCode == "361");
            OpeningBalanceAccountOption supplierAccount = options.Single(x => x.AccountCode == "631");
            OpeningBalanceImportRequest request = new OpeningBalanceImportRequest
            {
                OrganizationId = openingOrganizationId,
                AsOfDateLocal = date,
                CurrencyCode = "UAH",
                Memo = "Live workspace opening-balance acceptance"
            };
            // Financial lines: a debit of 15_000 on the cash dimension, a debit of 2_500 on the
            // customer, and a credit of 3_500 on the supplier, each tied to its dimension value by
            // stable uid.
            request.FinancialLines.Add(new OpeningBalanceFinancialInput
            {
                AccountId = controllingAccount.AccountId,
                Side = "Debit",
                AmountMinor = 15_000L,
                DimensionTypeCode = "CashAccount",
                DimensionValueStableUid = cashStable
            });
            request.FinancialLines.Add(new OpeningBalanceFinancialInput
            {
                AccountId = customerAccount.AccountId,
                Side = "Debit",
                AmountMinor = 2_500L,
                DimensionTypeCode = "Counterparty",
                DimensionValueStableUid = customerStable
            });
            request.FinancialLines.Add(new OpeningBalanceFinancialInput
            {
                AccountId = supplierAccount.AccountId,
                Side = "Credit",
                AmountMinor = 3_500L,
                DimensionTypeCode = "Counterparty",
                DimensionValueStableUid = supplierStable
            });
            // Stock line: 4 units worth 24_000 into warehouse 1, using the analytic values seeded
            // earlier in Run.
            request.StockLines.Add(new OpeningBalanceStockInput
            {
                WarehouseStableUid = "SMOKE-WH-1",
                ProductStableUid = "SMOKE-P-1",
                UnitCode = "шт",
                QuantityDecimal = "4",
                CostTotalMinor = 24_000L
            });
            // The preview's PlanSha256 is passed to Prepare along with the same request object.
            OpeningBalanceImportPlan plan = runtime.OpeningBalances.Preview(request);
            OpeningBalanceBatchSnapshot batch = runtime.OpeningBalances.Prepare(
                request,
                plan.PlanSha256,
                null,
                now.AddSeconds(1));
            // Preparation must group the lines into exactly four documents, and applying them must
            // post all four.
            if (batch.Status != "Prepared" || batch.Documents.Count != 4)
                throw new InvalidOperationException("Live opening-balance batch did not prepare four grouped documents.");
            OpeningBalanceApplyResult applied = runtime.OpeningBalanceApplication.Apply(
                batch.Id,
                null,
                now.AddSeconds(2));
            // After the apply, the recovery pass must find no pending opening-balance work.
            if (applied.Status != "Applied"
                || applied.PostedDocumentCount != 4
                || runtime.OpeningBalanceRecovery.RecoverPending(100, null, now.AddSeconds(3)).Items.Count != 0)
                throw new InvalidOperationException("Live opening-balance application/recovery invariants failed.");
            // OpeningBalanceConfirmed is false, so readiness has to come from the applied opening
            // balance rather than from a manual confirmation.
            if (!runtime.FirstRun.Assess(new AccountingFirstRunRequest
            {
                OrganizationId = openingOrganizationId,
                AccountingDateLocal = date,
                OpeningBalanceConfirmed = false
            }).CanStartDailyWork)
            {
                throw new InvalidOperationException("Applied live opening balance did not satisfy first-run readiness.");
            }
        }

        /// <summary>
        /// Inserts one analytic value under the type found by code, inside an immediate
        /// transaction. A value that already exists is accepted.
        /// </summary>
        private static void SeedAnalytic(AccountingRuntimeComposition runtime, string typeCode, string stableUid, string displayName)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteTransaction transaction = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (SqliteCommand statement = connection.CreateCommand())
            {
                statement.Transaction = transaction;
                // INSERT OR IGNORE skips a duplicate, and the SELECT inserts nothing when no type
                // has that code. In both cases zero rows are affected.
                statement.CommandText = "INSERT OR IGNORE INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,is_active)\n" +
                    "SELECT id,@uid,@name,1 FROM analytic_dimension_types WHERE code=@type;";
                statement.Parameters.AddWithValue("@uid", stableUid);
                statement.Parameters.AddWithValue("@name", displayName);
                statement.Parameters.AddWithValue("@type", typeCode);
                // Zero affected rows is accepted only if the directory already lists the uid under
                // that type. Otherwise the type is missing, and the method throws before
                // committing.
                if (statement.ExecuteNonQuery() != 1
                    && !runtime.DesktopDirectory.ListAnalyticValues(typeCode, false, 10_000)
                        .Any(x => string.Equals(x.StableUid, stableUid, StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException("Analytic fixture could not be created: " + typeCode + ".");
                }
                // Commit is reached only on success. On a throw, disposing the transaction leaves
                // the insert uncommitted.
                transaction.Commit();
            }
        }
    }
}
