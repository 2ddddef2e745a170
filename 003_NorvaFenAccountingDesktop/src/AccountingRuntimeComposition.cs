using System;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Composition root for the local Accounting runtime.
    /// </summary>
    public sealed class AccountingRuntimeComposition
    {
        /// <summary>
        /// Gets the local SQLite connection factory.
        /// </summary>
        public IAccountingConnectionFactory Connections { get; private set; }

        /// <summary>
        /// Gets the registered posting rule handlers.
        /// </summary>
        public IPostingRuleHandlerRegistry PostingHandlers { get; private set; }

        /// <summary>
        /// Gets the migration runner for the local Accounting database.
        /// </summary>
        public AccountingMigrationRunner Migrations { get; private set; }

        /// <summary>
        /// Gets the database acceptance service for readiness inspection.
        /// </summary>
        public SqliteAccountingDatabaseAcceptanceService DatabaseAcceptance { get; private set; }

        /// <summary>
        /// Gets the recovery inspection service used when startup integrity verification fails.
        /// </summary>
        public SqliteAccountingRecoveryInspectionService RecoveryInspection { get; private set; }

        /// <summary>
        /// Gets the document repository.
        /// </summary>
        public IAccountingDocumentRepository Documents { get; private set; }

        /// <summary>
        /// Gets the structured document line repository.
        /// </summary>
        public SqliteAccountingDocumentDetailRepository DocumentDetails { get; private set; }

        /// <summary>
        /// Gets the local document file attachment service.
        /// </summary>
        public SqliteAccountingDocumentAttachmentService DocumentAttachments { get; private set; }

        /// <summary>
        /// Gets the final local print artifact service.
        /// </summary>
        public SqliteAccountingDocumentPrintArtifactService DocumentPrintArtifacts { get; private set; }

        /// <summary>
        /// Gets the deterministic document print/export coordinator.
        /// </summary>
        public AccountingDocumentPrintCoordinator DocumentPrint { get; private set; }

        /// <summary>
        /// Gets the local access-control service.
        /// </summary>
        public SqliteAccountingUserAccessService Access { get; private set; }

        /// <summary>
        /// Gets the submit/approve workflow service.
        /// </summary>
        public SqliteAccountingDocumentApprovalService DocumentApprovals { get; private set; }

        /// <summary>
        /// Gets the posting service.
        /// </summary>
        public SqliteAccountingPostingService Posting { get; private set; }

        /// <summary>
        /// Gets the fixed asset master service.
        /// </summary>
        public SqliteFixedAssetMasterService FixedAssets { get; private set; }

        /// <summary>
        /// Gets the fixed asset policy service.
        /// </summary>
        public SqliteFixedAssetPolicyService FixedAssetPolicies { get; private set; }

        /// <summary>
        /// Gets the fixed asset depreciation run service.
        /// </summary>
        public SqliteFixedAssetDepreciationRunService FixedAssetDepreciationRuns { get; private set; }

        /// <summary>
        /// Gets the fixed asset depreciation application service.
        /// </summary>
        public SqliteFixedAssetDepreciationApplicationService FixedAssetDepreciationApplication { get; private set; }

        /// <summary>
        /// Gets the append-only fixed asset location service.
        /// </summary>
        public SqliteFixedAssetLocationService FixedAssetLocations { get; private set; }

        /// <summary>
        /// Gets the deterministic fixed asset register read repository.
        /// </summary>
        public SqliteFixedAssetReadRepository FixedAssetRead { get; private set; }

        /// <summary>
        /// Gets the fixed asset health service.
        /// </summary>
        public SqliteFixedAssetHealthService FixedAssetHealth { get; private set; }

        /// <summary>
        /// Gets the fixed asset reconciliation service.
        /// </summary>
        public SqliteFixedAssetReconciliationService FixedAssetReconciliation { get; private set; }

        /// <summary>
        /// Gets the inventory count service.
        /// </summary>
        public SqliteInventoryCountService InventoryCounts { get; private set; }

        /// <summary>
        /// Gets the inventory variance policy service.
        /// </summary>
        public SqliteInventoryVariancePolicyService InventoryVariancePolicies { get; private set; }

        /// <summary>
        /// Gets the stocktake adjustment service.
        /// </summary>
        public SqliteStocktakeAdjustmentService StocktakeAdjustments { get; private set; }
        /// <summary>
        /// Gets the stocktake adjustment application service. It takes the shared adjustment
        /// service, posting and the fault injector.
        /// </summary>
        public SqliteStocktakeAdjustmentApplicationService StocktakeAdjustmentApplication { get; private set; }
        /// <summary>
        /// Gets the stocktake adjustment recovery service built over the shared adjustment service.
        /// </summary>
        public SqliteStocktakeAdjustmentRecoveryService StocktakeAdjustmentRecovery { get; private set; }
        /// <summary>
        /// Gets the inventory variance readiness service. It receives the shared posting handler
        /// registry.
        /// </summary>
        public SqliteInventoryVarianceReadinessService InventoryVarianceReadiness { get; private set; }
        /// <summary>
        /// Gets the inventory health service.
        /// </summary>
        public SqliteInventoryHealthService InventoryHealth { get; private set; }
        /// <summary>
        /// Gets the inventory ledger reconciliation service.
        /// </summary>
        public SqliteInventoryLedgerReconciliationService InventoryReconciliation { get; private set; }
        /// <summary>
        /// Gets the inventory read repository.
        /// </summary>
        public SqliteInventoryReadRepository InventoryRead { get; private set; }
        /// <summary>
        /// Gets the stocktake adjustment workbench read service.
        /// </summary>
        public SqliteStocktakeAdjustmentWorkbenchReadService StocktakeAdjustmentWorkbench { get; private set; }

        /// <summary>
        /// Gets the opening balance batch service.
        /// </summary>
        public SqliteOpeningBalanceBatchService OpeningBalances { get; private set; }

        /// <summary>
        /// Gets the local opening balance review, posting, and reversal service.
        /// </summary>
        public SqliteOpeningBalanceApplicationService OpeningBalanceApplication { get; private set; }
        /// <summary>
        /// Gets the opening balance recovery service. It shares the batch and application instances
        /// exposed above.
        /// </summary>
        public SqliteOpeningBalanceRecoveryService OpeningBalanceRecovery { get; private set; }
        /// <summary>
        /// Gets the opening balance reconciliation service. The same instance is passed into
        /// opening balance application.
        /// </summary>
        public SqliteOpeningBalanceReconciliationService OpeningBalanceReconciliation { get; private set; }

        /// <summary>
        /// Gets the service that creates inventory-aware reversal drafts.
        /// </summary>
        public SqliteInventoryAwareReversalService InventoryAwareReversal { get; private set; }

        /// <summary>
        /// Gets the period close and period lock service.
        /// </summary>
        public SqlitePeriodCloseService PeriodClose { get; private set; }

        /// <summary>
        /// Gets the deterministic period-close action queue read model.
        /// </summary>
        public SqlitePeriodCloseWorkbenchService PeriodCloseWorkbench { get; private set; }

        /// <summary>
        /// Gets the deterministic accounting health read model.
        /// </summary>
        public SqliteAccountingHealthService AccountingHealth { get; private set; }

        /// <summary>
        /// Gets the deterministic backup/release readiness check.
        /// </summary>
        public SqliteAccountingReadinessService AccountingReadiness { get; private set; }

        /// <summary>
        /// Gets the cross-schema operational read model for every Accounting domain module.
        /// </summary>
        public SqliteAccountingOperationalReadService OperationalRead { get; private set; }

        /// <summary>
        /// Gets the cross-domain review and correction action queue read model.
        /// </summary>
        public SqliteAccountingReviewCenterService ReviewCenter { get; private set; }

        /// <summary>
        /// Gets the cross-domain audit timeline read model.
        /// </summary>
        public SqliteAccountingAuditTimelineService AuditTimeline { get; private set; }

        /// <summary>
        /// Gets the database backup, integrity, and restore service.
        /// </summary>
        public SqliteAccountingBackupService Backups { get; private set; }

        /// <summary>
        /// Gets the first-run accounting initialization service.
        /// </summary>
        public SqliteAccountingFirstRunSetupService FirstRun { get; private set; }

        /// <summary>
        /// Gets the deterministic desktop navigation read service.
        /// </summary>
        public SqliteAccountingDesktopDirectoryReadService DesktopDirectory { get; private set; }

        /// <summary>
        /// Gets the reviewed first-use starter configuration service.
        /// </summary>
        public SqliteAccountingStarterConfigurationService StarterConfiguration { get; private set; }

        /// <summary>
        /// Gets the accounting period repository.
        /// </summary>
        public SqliteAccountingPeriodRepository Periods { get; private set; }

        /// <summary>
        /// Gets the deterministic cross-domain global search service.
        /// </summary>
        public SqliteAccountingGlobalSearchService GlobalSearch { get; private set; }

        /// <summary>
        /// Gets the business directory maintenance service.
        /// </summary>
        public SqliteBusinessDirectoryService BusinessDirectory { get; private set; }

        /// <summary>
        /// Gets the chart-of-accounts setup service.
        /// </summary>
        public SqliteChartOfAccountsWorkbenchService ChartOfAccounts { get; private set; }

        /// <summary>
        /// Gets the money-account and method maintenance service.
        /// </summary>
        public SqliteMoneyDirectoryService MoneyDirectory { get; private set; }

        /// <summary>
        /// Gets the deterministic active/V3/historical period register.
        /// </summary>
        public SqliteAccountingPeriodRegisterService PeriodRegister { get; private set; }

        /// <summary>
        /// Gets the cash day session service.
        /// </summary>
        public SqliteCashDaySessionService CashDaySessions { get; private set; }

        /// <summary>
        /// Gets the cash count service.
        /// </summary>
        public SqliteCashCountService CashCounts { get; private set; }

        /// <summary>
        /// Gets the operational cash book projection.
        /// </summary>
        public SqliteCashBookService CashBooks { get; private set; }

        /// <summary>
        /// Gets the cash day reconciliation service.
        /// </summary>
        public SqliteCashReconciliationService CashReconciliation { get; private set; }
        /// <summary>
        /// Gets the cash evidence recovery service.
        /// </summary>
        public SqliteCashEvidenceRecoveryService CashEvidenceRecovery { get; private set; }
        /// <summary>
        /// Gets the cash health service.
        /// </summary>
        public SqliteCashHealthService CashHealth { get; private set; }
        /// <summary>
        /// Gets the cash workbench service.
        /// </summary>
        public SqliteCashWorkbenchService CashWorkbench { get; private set; }
        /// <summary>
        /// Gets the deterministic cash audit timeline.
        /// </summary>
        public SqliteCashAuditTimelineService CashAudit { get; private set; }

        /// <summary>
        /// Gets the accountable-person service.
        /// </summary>
        public SqliteAccountablePersonService AccountablePeople { get; private set; }

        /// <summary>
        /// Gets the accountable expense category service.
        /// </summary>
        public SqliteAccountableExpenseCategoryService AccountableExpenseCategories { get; private set; }

        /// <summary>
        /// Gets the human accountable expense draft service.
        /// </summary>
        public SqliteAccountableExpenseDraftService AccountableExpenseDrafts { get; private set; }

        /// <summary>
        /// Gets the accountable-cash settlement link service.
        /// </summary>
        public SqliteAccountableSettlementService AccountableSettlements { get; private set; }

        /// <summary>
        /// Gets the deterministic accountable-cash outstanding read model.
        /// </summary>
        public SqliteAccountableOutstandingService AccountableOutstanding { get; private set; }

        /// <summary>
        /// Gets the accountable-cash health service.
        /// </summary>
        public SqliteAccountableHealthService AccountableHealth { get; private set; }

        /// <summary>
        /// Gets the accountable-cash operational work queue read service.
        /// </summary>
        public SqliteAccountableWorkbenchService AccountableWorkbench { get; private set; }

        /// <summary>
        /// Gets the deterministic accountable-cash readiness read service.
        /// </summary>
        public SqliteAccountableReadinessService AccountableReadiness { get; private set; }

        /// <summary>
        /// Gets the bank statement repository.
        /// </summary>
        public SqliteBankStatementRepository BankStatements { get; private set; }

        /// <summary>
        /// Gets the transactional durable bank statement batch import service.
        /// </summary>
        public SqliteBankStatementBatchImportService BankStatementBatchImport { get; private set; }

        /// <summary>
        /// Gets the confirmed counterparty bank identity service.
        /// </summary>
        public SqliteCounterpartyBankIdentityService CounterpartyBankIdentities { get; private set; }

        /// <summary>
        /// Gets the deterministic bank-match proposal service.
        /// </summary>
        public SqliteBankMatchProposalService BankMatchProposals { get; private set; }

        /// <summary>
        /// Gets the human bank-match decision service.
        /// </summary>
        public SqliteBankMatchDecisionService BankMatchDecisions { get; private set; }

        /// <summary>
        /// Gets the local bank application batch service.
        /// </summary>
        public SqliteBankApplicationBatchService BankApplicationBatches { get; private set; }

        /// <summary>
        /// Gets the local bank application draft service.
        /// </summary>
        public SqliteBankApplicationDraftService BankApplicationDrafts { get; private set; }

        /// <summary>
        /// Gets the guarded Core.Posting bridge for reviewed bank application drafts.
        /// </summary>
        public SqliteBankApplicationPostingService BankApplicationPosting { get; private set; }

        /// <summary>
        /// Gets the local bank application evidence detail service.
        /// </summary>
        public SqliteBankApplicationEvidenceService BankApplicationEvidence { get; private set; }

        /// <summary>
        /// Gets the local bank reconciliation run service.
        /// </summary>
        public SqliteBankReconciliationRunService BankReconciliationRuns { get; private set; }

        /// <summary>
        /// Gets the bank readiness summary service.
        /// </summary>
        public SqliteBankHealthService BankHealth { get; private set; }

        /// <summary>
        /// Gets the bank workbench queue projection.
        /// </summary>
        public SqliteBankReconciliationWorkbenchService BankWorkbench { get; private set; }

        /// <summary>
        /// Gets the ledger report repository.
        /// </summary>
        public SqliteLedgerReportRepository LedgerReports { get; private set; }

        /// <summary>
        /// Gets the profit and loss report repository.
        /// </summary>
        public SqliteProfitAndLossReportRepository ProfitLoss { get; private set; }

        /// <summary>
        /// Gets the supplier and customer settlement report repository.
        /// </summary>
        public SqliteCounterpartySettlementReportRepository Settlements { get; private set; }

        /// <summary>
        /// Gets the supplier and customer settlement profile service.
        /// </summary>
        public SqliteCounterpartySettlementProfileService SettlementProfiles { get; private set; }

        /// <summary>
        /// Gets the replay-complete settlement event projection service.
        /// </summary>
        public SqliteCounterpartySettlementProjectionService SettlementProjection { get; private set; }

        /// <summary>
        /// Gets the document-evidenced finance settlement allocation service.
        /// </summary>
        public SqliteCounterpartyAllocationService SettlementAllocations { get; private set; }
        /// <summary>
        /// Gets the settlement auto-allocation service. It wraps the same allocation instance as
        /// SettlementAllocations.
        /// </summary>
        public SqliteCounterpartyAutoAllocationService SettlementAutoAllocation { get; private set; }

        /// <summary>
        /// Gets the replay-complete outstanding and overpayment projection service.
        /// </summary>
        public SqliteCounterpartyOutstandingService SettlementOutstanding { get; private set; }

        /// <summary>
        /// Gets the deterministic settlement reconciliation read service.
        /// </summary>
        public SqliteCounterpartyReconciliationService SettlementReconciliation { get; private set; }

        /// <summary>
        /// Gets the deterministic customer credit and supplier advance exposure service.
        /// </summary>
        public SqliteCounterpartyCreditExposureService SettlementCreditExposure { get; private set; }

        /// <summary>
        /// Gets deterministic settlement allocation recovery.
        /// </summary>
        public SqliteCounterpartySettlementRecoveryService SettlementRecovery { get; private set; }

        /// <summary>
        /// Gets settlement allocation health read model.
        /// </summary>
        public SqliteCounterpartySettlementHealthService SettlementHealth { get; private set; }

        /// <summary>
        /// Gets the assist-only settlement handling queue.
        /// </summary>
        public SqliteCounterpartySettlementWorkbenchService SettlementWorkbench { get; private set; }

        /// <summary>
        /// Gets independent settlement/credit/recovery readiness.
        /// </summary>
        public SqliteCounterpartySettlementReadinessService SettlementReadiness { get; private set; }

        /// <summary>
        /// Gets the deterministic balance sheet mapping service.
        /// </summary>
        public SqliteFinancialStatementMappingService FinancialStatementMappings { get; private set; }

        /// <summary>
        /// Gets the immutable trial balance snapshot service.
        /// </summary>
        public SqliteTrialBalanceSnapshotService TrialBalanceSnapshots { get; private set; }

        /// <summary>
        /// Gets the deterministic balance sheet report repository.
        /// </summary>
        public SqliteBalanceSheetReportService BalanceSheet { get; private set; }

        /// <summary>
        /// Gets the deterministic profit and loss statement service.
        /// </summary>
        public SqliteFinancialProfitLossService FinancialProfitLoss { get; private set; }

        /// <summary>
        /// Gets the explicit cash-flow activity policy service.
        /// </summary>
        public SqliteCashFlowPolicyService CashFlowPolicies { get; private set; }

        /// <summary>
        /// Gets the discriminating cash-flow statement service.
        /// </summary>
        public SqliteCashFlowStatementService CashFlow { get; private set; }

        /// <summary>
        /// Gets the discriminating statement of changes in equity service.
        /// </summary>
        public SqliteEquityStatementService EquityStatement { get; private set; }

        /// <summary>
        /// Gets the immutable complete financial statement pack service.
        /// </summary>
        public SqliteFinancialStatementPackService FinancialStatementPacks { get; private set; }

        /// <summary>
        /// Gets the deterministic financial statement integrity verification service.
        /// </summary>
        public SqliteFinancialStatementIntegrityService FinancialStatementIntegrity { get; private set; }

        /// <summary>
        /// Gets the append-only financial statement integrity seal service.
        /// </summary>
        public SqliteFinancialStatementSealService FinancialStatementSeals { get; private set; }

        /// <summary>
        /// Gets the deterministic sealed statement freshness verification service.
        /// </summary>
        public SqliteFinancialStatementFreshnessService FinancialStatementFreshness { get; private set; }

        /// <summary>
        /// Gets the deterministic financial-close evidence health service.
        /// </summary>
        public SqliteFinancialCloseHealthService FinancialCloseHealth { get; private set; }

        /// <summary>
        /// Gets the append-only financial-close run/checklist/attestation service.
        /// </summary>
        public SqliteFinancialCloseRunService FinancialCloseRuns { get; private set; }

        /// <summary>
        /// Gets the deterministic financial-close operational work queue read service.
        /// </summary>
        public SqliteFinancialCloseWorkbenchService FinancialCloseWorkbench { get; private set; }

        /// <summary>
        /// Gets the accounting-only accrual schedule service.
        /// </summary>
        public SqliteAccrualScheduleService AccrualSchedules { get; private set; }

        /// <summary>
        /// Gets the deterministic accrual forecast projection service.
        /// </summary>
        public SqliteAccrualForecastService AccrualForecast { get; private set; }

        /// <summary>
        /// Gets the append-only accrual recognition planner.
        /// </summary>
        public SqliteAccrualRecognitionRunService AccrualRecognitionRuns { get; private set; }

        /// <summary>
        /// Gets the reviewed accrual recognition posting/offset-draft service.
        /// </summary>
        public SqliteAccrualRecognitionApplicationService AccrualRecognitionApplication { get; private set; }

        /// <summary>
        /// Gets deterministic accrual recognition recovery.
        /// </summary>
        public SqliteAccrualRecoveryService AccrualRecovery { get; private set; }

        /// <summary>
        /// Gets accrual reversal awareness read model.
        /// </summary>
        public SqliteAccrualReversalAwarenessService AccrualReversalAwareness { get; private set; }

        /// <summary>
        /// Gets offset/payment evidence-only service.
        /// </summary>
        public SqliteAccrualSettlementEvidenceService AccrualSettlementEvidence { get; private set; }

        /// <summary>
        /// Gets accrual reconciliation read model.
        /// </summary>
        public SqliteAccrualReconciliationService AccrualReconciliation { get; private set; }

        /// <summary>
        /// Gets accrual outstanding amount read service.
        /// </summary>
        public SqliteAccrualOutstandingService AccrualOutstanding { get; private set; }

        /// <summary>
        /// Gets accrual schedule revision service.
        /// </summary>
        public SqliteAccrualScheduleRevisionService AccrualScheduleRevisions { get; private set; }

        /// <summary>
        /// Gets accrual/deferral aging health service.
        /// </summary>
        public SqliteAccrualHealthService AccrualHealth { get; private set; }

        /// <summary>
        /// Gets the assist-only accrual handling queue.
        /// </summary>
        public SqliteAccrualWorkbenchService AccrualWorkbench { get; private set; }

        /// <summary>
        /// Gets independent accrual/deferral readiness.
        /// </summary>
        public SqliteAccrualReadinessService AccrualReadiness { get; private set; }

        /// <summary>
        /// Gets the loan/deposit instrument service.
        /// </summary>
        public SqliteFinancingInstrumentService FinancingInstruments { get; private set; }

        /// <summary>
        /// Gets the financing principal directionality and repayment-schedule evidence service.
        /// </summary>
        public SqliteFinancingPrincipalEvidenceService FinancingPrincipalEvidence { get; private set; }

        /// <summary>
        /// Gets the financing opening balance and migration evidence service.
        /// </summary>
        public SqliteFinancingOpeningBalanceEvidenceService FinancingOpeningBalanceEvidence { get; private set; }

        /// <summary>
        /// Gets the deterministic financing interest forecast service.
        /// </summary>
        public SqliteFinancingInterestForecastService FinancingInterestForecast { get; private set; }

        /// <summary>
        /// Gets the immutable financing interest calculation runs.
        /// </summary>
        public SqliteFinancingInterestRunService FinancingInterestRuns { get; private set; }

        /// <summary>
        /// Gets the guarded Core.Posting bridge for reviewed financing interest accruals.
        /// </summary>
        public SqliteFinancingInterestApplicationService FinancingInterestApplication { get; private set; }

        /// <summary>
        /// Gets financing-interest settlement/adjustment evidence.
        /// </summary>
        public SqliteFinancingInterestSettlementEvidenceService FinancingInterestSettlementEvidence { get; private set; }

        /// <summary>
        /// Gets the financing posting reversal awareness read model.
        /// </summary>
        public SqliteFinancingReversalAwarenessService FinancingReversalAwareness { get; private set; }

        /// <summary>
        /// Gets the deterministic financing interest duplicate and outstanding projection.
        /// </summary>
        public SqliteFinancingOutstandingService FinancingOutstanding { get; private set; }

        /// <summary>
        /// Gets the deterministic financing interest reconciliation exception read model.
        /// </summary>
        public SqliteFinancingReconciliationService FinancingReconciliation { get; private set; }

        /// <summary>
        /// Gets the append-only financing instrument lifecycle service.
        /// </summary>
        public SqliteFinancingLifecycleService FinancingLifecycle { get; private set; }

        /// <summary>
        /// Gets the reviewed financing maturity amendment service.
        /// </summary>
        public SqliteFinancingMaturityAmendmentService FinancingMaturityAmendments { get; private set; }

        /// <summary>
        /// Gets financing obligation health read model.
        /// </summary>
        public SqliteFinancingHealthService FinancingHealth { get; private set; }

        /// <summary>
        /// Gets financing interest/obligation operational queue.
        /// </summary>
        public SqliteFinancingWorkbenchService FinancingWorkbench { get; private set; }

        /// <summary>
        /// Gets independent financing interest/obligation readiness.
        /// </summary>
        public SqliteFinancingReadinessService FinancingReadiness { get; private set; }

        /// <summary>
        /// Gets the management segmentation/allocation key service.
        /// </summary>
        public SqliteManagementDimensionService ManagementDimensions { get; private set; }

        /// <summary>
        /// Gets the budget scenario service.
        /// </summary>
        public SqliteBudgetScenarioService BudgetScenarios { get; private set; }

        /// <summary>
        /// Gets the material budget line service.
        /// </summary>
        public SqliteBudgetLineService BudgetLines { get; private set; }

        /// <summary>
        /// Gets the human budget approval service.
        /// </summary>
        public SqliteBudgetApprovalService BudgetApprovals { get; private set; }

        /// <summary>
        /// Gets the budget actuals service.
        /// </summary>
        public SqliteBudgetActualService BudgetActuals { get; private set; }
        /// <summary>
        /// Gets the budget variance service.
        /// </summary>
        public SqliteBudgetVarianceService BudgetVariance { get; private set; }
        /// <summary>
        /// Gets the cash budget service.
        /// </summary>
        public SqliteCashBudgetService CashBudget { get; private set; }
        /// <summary>
        /// Gets the budget reforecast service.
        /// </summary>
        public SqliteBudgetReforecastService BudgetReforecast { get; private set; }
        /// <summary>
        /// Gets the budget forecast service.
        /// </summary>
        public SqliteBudgetForecastService BudgetForecasts { get; private set; }
        /// <summary>
        /// Gets the budget rollup service.
        /// </summary>
        public SqliteBudgetRollupService BudgetRollups { get; private set; }
        /// <summary>
        /// Gets the budget freshness service.
        /// </summary>
        public SqliteBudgetFreshnessService BudgetFreshness { get; private set; }
        /// <summary>
        /// Gets the budget health service.
        /// </summary>
        public SqliteBudgetHealthService BudgetHealth { get; private set; }
        /// <summary>
        /// Gets the budget review service.
        /// </summary>
        public SqliteBudgetReviewService BudgetReviews { get; private set; }
        /// <summary>
        /// Gets the budget workbench service.
        /// </summary>
        public SqliteBudgetWorkbenchService BudgetWorkbench { get; private set; }
        /// <summary>
        /// Gets the budget readiness service.
        /// </summary>
        public SqliteBudgetReadinessService BudgetReadiness { get; private set; }
        /// <summary>
        /// Gets the payroll employee service.
        /// </summary>
        public SqlitePayrollEmployeeService PayrollEmployees { get; private set; }
        /// <summary>
        /// Gets the payroll policy service.
        /// </summary>
        public SqlitePayrollPolicyService PayrollPolicies { get; private set; }
        /// <summary>
        /// Gets the payroll run service.
        /// </summary>
        public SqlitePayrollRunService PayrollRuns { get; private set; }
        /// <summary>
        /// Gets the payroll calculation service.
        /// </summary>
        public SqlitePayrollCalculationService PayrollCalculations { get; private set; }
        /// <summary>
        /// Gets the payroll application service. It is the only payroll service given documents and
        /// posting.
        /// </summary>
        public SqlitePayrollApplicationService PayrollApplication { get; private set; }
        /// <summary>
        /// Gets the payroll settlement evidence service.
        /// </summary>
        public SqlitePayrollSettlementEvidenceService PayrollSettlements { get; private set; }
        /// <summary>
        /// Gets the payroll reversal awareness service.
        /// </summary>
        public SqlitePayrollReversalAwarenessService PayrollReversals { get; private set; }
        /// <summary>
        /// Gets the payroll reconciliation service.
        /// </summary>
        public SqlitePayrollReconciliationService PayrollReconciliation { get; private set; }
        /// <summary>
        /// Gets the payroll opening balance evidence service.
        /// </summary>
        public SqlitePayrollOpeningBalanceEvidenceService PayrollOpeningBalances { get; private set; }
        /// <summary>
        /// Gets the payroll health service.
        /// </summary>
        public SqlitePayrollHealthService PayrollHealth { get; private set; }
        /// <summary>
        /// Gets the payroll workbench service.
        /// </summary>
        public SqlitePayrollWorkbenchService PayrollWorkbench { get; private set; }
        /// <summary>
        /// Gets the payroll readiness service.
        /// </summary>
        public SqlitePayrollReadinessService PayrollReadiness { get; private set; }

        /// <summary>
        /// Gets the intercompany partner service.
        /// </summary>
        public SqliteIntercompanyPartnerService IntercompanyPartners { get; private set; }

        /// <summary>
        /// Gets the symmetric intercompany pair service.
        /// </summary>
        public SqliteIntercompanyPairService IntercompanyPairs { get; private set; }

        /// <summary>
        /// Gets the cross-entity frozen posting evidence service.
        /// </summary>
        public SqliteIntercompanyPostingEvidenceService IntercompanyPostingEvidence { get; private set; }

        /// <summary>
        /// Gets the evidence-only intercompany opening balance service.
        /// </summary>
        public SqliteIntercompanyOpeningBalanceEvidenceService IntercompanyOpeningBalances { get; private set; }

        /// <summary>
        /// Gets the intercompany reversal awareness service.
        /// </summary>
        public SqliteIntercompanyReversalAwarenessService IntercompanyReversals { get; private set; }

        /// <summary>
        /// Gets the global-cycle intercompany netting and outstanding service.
        /// </summary>
        public SqliteIntercompanyOutstandingService IntercompanyOutstanding { get; private set; }

        /// <summary>
        /// Gets the persisted mirrored evidence mismatch read service.
        /// </summary>
        public SqliteIntercompanyReconciliationService IntercompanyReconciliation { get; private set; }

        /// <summary>
        /// Gets the staleness-aware intercompany freshness service.
        /// </summary>
        public SqliteIntercompanyFreshnessService IntercompanyFreshness { get; private set; }

        /// <summary>
        /// Gets the deterministic intercompany health service.
        /// </summary>
        public SqliteIntercompanyHealthService IntercompanyHealth { get; private set; }

        /// <summary>
        /// Gets the deterministic intercompany exception queue service.
        /// </summary>
        public SqliteIntercompanyWorkbenchService IntercompanyWorkbench { get; private set; }

        /// <summary>
        /// Gets the deterministic intercompany readiness service.
        /// </summary>
        public SqliteIntercompanyReadinessService IntercompanyReadiness { get; private set; }
        /// <summary>
        /// Gets the consolidation group service.
        /// </summary>
        public SqliteConsolidationGroupService ConsolidationGroups { get; private set; }
        /// <summary>
        /// Gets the consolidated statement service.
        /// </summary>
        public SqliteConsolidatedStatementService ConsolidatedStatements { get; private set; }
        /// <summary>
        /// Gets the consolidation health service.
        /// </summary>
        public SqliteConsolidationHealthService ConsolidationHealth { get; private set; }
        /// <summary>
        /// Gets the management allocation driver service.
        /// </summary>
        public SqliteManagementAllocationDriverService ManagementAllocationDrivers { get; private set; }
        /// <summary>
        /// Gets the management allocation rule service.
        /// </summary>
        public SqliteManagementAllocationRuleService ManagementAllocationRules { get; private set; }
        /// <summary>
        /// Gets the management allocation source snapshot service.
        /// </summary>
        public SqliteManagementAllocationSourceSnapshotService ManagementAllocationSources { get; private set; }
        /// <summary>
        /// Gets the management allocation driver snapshot service.
        /// </summary>
        public SqliteManagementAllocationDriverSnapshotService ManagementAllocationDriverSnapshots { get; private set; }
        /// <summary>
        /// Gets the management cost allocation run service.
        /// </summary>
        public SqliteManagementCostAllocationRunService ManagementAllocationRuns { get; private set; }
        /// <summary>
        /// Gets the management cost allocation finalize service.
        /// </summary>
        public SqliteManagementCostAllocationFinalizeService ManagementAllocationFinalize { get; private set; }
        /// <summary>
        /// Gets the management cost allocation supersession service.
        /// </summary>
        public SqliteManagementCostAllocationSupersessionService ManagementAllocationSupersession { get; private set; }
        /// <summary>
        /// Gets the management profitability service.
        /// </summary>
        public SqliteManagementProfitabilityService ManagementProfitability { get; private set; }
        /// <summary>
        /// Gets the management profitability snapshot service.
        /// </summary>
        public SqliteManagementProfitabilitySnapshotService ManagementProfitabilitySnapshots { get; private set; }
        /// <summary>
        /// Gets the management allocation reconciliation service.
        /// </summary>
        public SqliteManagementAllocationReconciliationService ManagementAllocationReconciliation { get; private set; }
        /// <summary>
        /// Gets the management allocation health service.
        /// </summary>
        public SqliteManagementAllocationHealthService ManagementAllocationHealth { get; private set; }
        /// <summary>
        /// Gets the management allocation workbench service.
        /// </summary>
        public SqliteManagementAllocationWorkbenchService ManagementAllocationWorkbench { get; private set; }
        /// <summary>
        /// Gets the management allocation readiness service.
        /// </summary>
        public SqliteManagementAllocationReadinessService ManagementAllocationReadiness { get; private set; }

        /// <summary>Gets approved liability obligation policies.</summary>
        public SqliteProvisionPolicyService ProvisionPolicies { get; private set; }
        /// <summary>Gets immutable policy revisions.</summary>
        public SqliteProvisionRevisionService ProvisionRevisions { get; private set; }
        /// <summary>Gets immutable measurement inputs.</summary>
        public SqliteProvisionMeasurementService ProvisionMeasurements { get; private set; }
        /// <summary>Gets append-only provision measurement runs.</summary>
        public SqliteProvisionRunService ProvisionRuns { get; private set; }
        /// <summary>Gets provision posting/draft application.</summary>
        public SqliteProvisionApplicationService ProvisionApplication { get; private set; }
        /// <summary>Gets provision usage recording.</summary>
        public SqliteProvisionUsageService ProvisionUsage { get; private set; }
        /// <summary>Gets evidence-only legacy opening balances.</summary>
        public SqliteProvisionOpeningBalanceService ProvisionOpeningBalances { get; private set; }
        /// <summary>Gets provision reconciliation health.</summary>
        public SqliteProvisionReconciliationService ProvisionReconciliation { get; private set; }
        /// <summary>Gets provision health summary.</summary>
        public SqliteProvisionHealthService ProvisionHealth { get; private set; }
        /// <summary>Gets deterministic provision read model.</summary>
        public SqliteProvisionReadService ProvisionRead { get; private set; }
        /// <summary>Gets provision operational queue.</summary>
        public SqliteProvisionWorkbenchService ProvisionWorkbench { get; private set; }
        /// <summary>Gets provision readiness checks.</summary>
        public SqliteProvisionReadinessService ProvisionReadiness { get; private set; }
        /// <summary>Gets provision evidence recovery.</summary>
        public SqliteProvisionEvidenceRecoveryService ProvisionEvidenceRecovery { get; private set; }

        /// <summary>Gets approved indirect-tax codes.</summary>
        public SqliteIndirectTaxCodeService IndirectTaxCodes { get; private set; }
        /// <summary>Gets immutable indirect-tax revisions.</summary>
        public SqliteIndirectTaxRevisionService IndirectTaxRevisions { get; private set; }
        /// <summary>Gets deterministic indirect-tax assessments.</summary>
        public SqliteIndirectTaxAssessmentService IndirectTaxAssessments { get; private set; }
        /// <summary>Gets the deterministic indirect-tax read model.</summary>
        public SqliteIndirectTaxReadService IndirectTaxRead { get; private set; }
        /// <summary>Gets indirect-tax recognition/posting.</summary>
        public SqliteIndirectTaxRecognitionService IndirectTaxRecognition { get; private set; }
        /// <summary>Gets indirect-tax settlement applications.</summary>
        public SqliteIndirectTaxSettlementService IndirectTaxSettlements { get; private set; }
        /// <summary>Gets settlement evidence-only recording.</summary>
        public SqliteIndirectTaxSettlementEvidenceService IndirectTaxSettlementEvidence { get; private set; }
        /// <summary>Gets evidence-only opening balances.</summary>
        public SqliteIndirectTaxOpeningBalanceService IndirectTaxOpeningBalances { get; private set; }
        /// <summary>Gets indirect-tax reconciliation health.</summary>
        public SqliteIndirectTaxReconciliationService IndirectTaxReconciliation { get; private set; }
        /// <summary>Gets indirect-tax health summary.</summary>
        public SqliteIndirectTaxHealthService IndirectTaxHealth { get; private set; }
        /// <summary>Gets the operational work queue.</summary>
        public SqliteIndirectTaxWorkbenchService IndirectTaxWorkbench { get; private set; }
        /// <summary>Gets release-readiness checks.</summary>
        public SqliteIndirectTaxReadinessService IndirectTaxReadiness { get; private set; }
        /// <summary>Gets indirect-tax evidence recovery.</summary>
        public SqliteIndirectTaxRecoveryService IndirectTaxRecovery { get; private set; }
        /// <summary>
        /// Gets the month-end checklist template service.
        /// </summary>
        public SqliteMonthEndChecklistTemplateService MonthEndChecklistTemplates { get; private set; }
        /// <summary>
        /// Gets the month-end checklist revision service.
        /// </summary>
        public SqliteMonthEndChecklistRevisionService MonthEndChecklistRevisions { get; private set; }
        /// <summary>
        /// Gets the month-end checklist run service.
        /// </summary>
        public SqliteMonthEndChecklistRunService MonthEndChecklistRuns { get; private set; }
        /// <summary>
        /// Gets the month-end checklist task service.
        /// </summary>
        public SqliteMonthEndChecklistTaskService MonthEndChecklistTasks { get; private set; }
        /// <summary>
        /// Gets the month-end freshness service.
        /// </summary>
        public SqliteMonthEndFreshnessService MonthEndFreshness { get; private set; }
        /// <summary>
        /// Gets the month-end control read service.
        /// </summary>
        public SqliteMonthEndControlReadService MonthEndControlRead { get; private set; }
        /// <summary>
        /// Gets the month-end export manifest service.
        /// </summary>
        public SqliteMonthEndExportManifestService MonthEndManifests { get; private set; }
        /// <summary>
        /// Gets the month-end workbench service.
        /// </summary>
        public SqliteMonthEndWorkbenchService MonthEndWorkbench { get; private set; }
        /// <summary>
        /// Gets the month-end recovery service.
        /// </summary>
        public SqliteMonthEndRecoveryService MonthEndRecovery { get; private set; }

        /// <summary>Gets durable integrated month acceptance runs.</summary>
        public SqliteBusinessMonthAcceptanceRunService BusinessMonthAcceptanceRuns { get; private set; }
        /// <summary>Gets the exclusive cross-domain envelope service.</summary>
        public SqliteBusinessMonthCrossDomainService BusinessMonthCrossDomain { get; private set; }
        /// <summary>
        /// Gets the business month artifact service.
        /// </summary>
        public SqliteBusinessMonthArtifactService BusinessMonthArtifacts { get; private set; }
        /// <summary>
        /// Gets the business month acceptance finalize service.
        /// </summary>
        public SqliteBusinessMonthAcceptanceFinalizeService BusinessMonthFinalize { get; private set; }
        /// <summary>
        /// Gets the business month freshness service.
        /// </summary>
        public SqliteBusinessMonthFreshnessService BusinessMonthFreshness { get; private set; }
        /// <summary>
        /// Gets the business month workbench service.
        /// </summary>
        public SqliteBusinessMonthWorkbenchService BusinessMonthWorkbench { get; private set; }
        /// <summary>
        /// Gets the integrated consistency service.
        /// </summary>
        public SqliteIntegratedConsistencyService IntegratedConsistency { get; private set; }
        /// <summary>
        /// Gets the business month export service.
        /// </summary>
        public SqliteBusinessMonthExportService BusinessMonthExport { get; private set; }
        /// <summary>
        /// Gets the release readiness service.
        /// </summary>
        public SqliteReleaseReadinessService ReleaseReadiness { get; private set; }
        /// <summary>
        /// Gets the business month recovery service.
        /// </summary>
        public SqliteBusinessMonthRecoveryService BusinessMonthRecovery { get; private set; }

        /// <summary>
        /// Gets the generic NorvaFen integration inbox.
        /// </summary>
        public SqliteIntegrationInboxRepository IntegrationInbox { get; private set; }
        /// <summary>
        /// Gets the NorvaFen database connection service.
        /// </summary>
        public SqliteNorvafenDatabaseConnectionService NorvafenDatabases { get; private set; }
        /// <summary>
        /// Gets the NorvaFen database import service. It receives the shared posting handler
        /// registry.
        /// </summary>
        public SqliteNorvafenDatabaseImportService NorvafenDatabaseImport { get; private set; }

        /// <summary>
        /// Gets the NorvaFen background import schedule and run log.
        /// </summary>
        public SqliteNorvafenBackgroundImportService NorvafenBackgroundImports { get; private set; }

        /// <summary>
        /// Gets the guard that lets one NorvaFen import run per connection at a time.
        /// </summary>
        public NorvaFen.Accounting.Integration.NorvafenImportExecutionCoordinator NorvafenImportCoordinator { get; private set; }

        /// <summary>
        /// Gets the Accounting-owned NorvaFen mapping editor.
        /// </summary>
        public SqliteAccountingIntegrationMappingEditor IntegrationMappingEditor { get; private set; }

        /// <summary>
        /// Gets the Accounting-owned NorvaFen mapping repository.
        /// </summary>
        public SqliteNorvafenIntegrationMappingRepository IntegrationMappings { get; private set; }

        /// <summary>
        /// Gets the NorvaFen accounting coordinator.
        /// </summary>
        public SqliteNorvafenAccountingEventCoordinator IntegrationCoordinator { get; private set; }
        /// <summary>
        /// Gets the atomic integration application service. It receives the shared posting handler
        /// registry.
        /// </summary>
        public SqliteAtomicIntegrationApplicationService AtomicIntegrationApplication { get; private set; }

        /// <summary>
        /// Only Create builds instances, so every property is set once in its object initializer
        /// and cannot be reassigned afterwards through the private setters.
        /// </summary>
        private AccountingRuntimeComposition()
        {
        }

        /// <summary>
        /// Creates local services around the provided database path.
        /// </summary>
        public static AccountingRuntimeComposition Create(string databasePath)
        {
            // A null, empty or whitespace-only path is rejected before any service is built, so a
            // failed call never leaves a half-wired graph behind.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                // The second argument names the parameter as a literal string and must be updated
                // by hand if the parameter is renamed.
                throw new ArgumentException("Accounting database path is required.", "databasePath");
            }

            // This one factory is handed to every service below, so all of them read and write the
            // same database file. A service given its own factory built from a different path
            // would split the data.
            SqliteAccountingConnectionFactory connections = new SqliteAccountingConnectionFactory(databasePath);
            // The same handler registry instance is shared by posting, inventory variance
            // readiness, point-of-sale database import, the event coordinator and atomic
            // integration application. Rules registered here are therefore seen by all of them.
            PostingRuleHandlerRegistry handlers = AccountingDefaultPostingHandlers.CreateRegistry();
            // The shared document repository is passed into every service that creates or reads
            // documents, including the posting bridges for assets, accruals, financing, payroll,
            // provisions, indirect tax, bank application and opening balances.
            SqliteAccountingDocumentRepository documents = new SqliteAccountingDocumentRepository(connections);
            SqliteAccountingDocumentDetailRepository documentDetails = new SqliteAccountingDocumentDetailRepository(connections);
            SqliteAccountingDocumentAttachmentService documentAttachments = new SqliteAccountingDocumentAttachmentService(connections);
            SqliteAccountingDocumentPrintArtifactService documentPrintArtifacts = new SqliteAccountingDocumentPrintArtifactService(connections);
            // Access control is built before the approval and period-close services because both
            // take it as a dependency.
            var access = new SqliteAccountingUserAccessService(connections);
            // Approval depends on document details, attachments and access, so those three must be
            // constructed first.
            SqliteAccountingDocumentApprovalService documentApprovals = new SqliteAccountingDocumentApprovalService(connections, documentDetails, documentAttachments, access);
            // The fault injector is read from the process environment once per composition. Only
            // the stocktake adjustment service and its application service receive it.
            IAccountingFaultInjector faultInjector = EnvironmentAccountingFaultInjector.CreateFromEnvironment();
            // Posting takes the approval service, so approvals must exist before posting. Every
            // service that posts is then built after this line.
            SqliteAccountingPostingService posting = new SqliteAccountingPostingService(connections, handlers, documentApprovals);
            SqliteInventoryCountService inventoryCounts = new SqliteInventoryCountService(connections);
            SqliteInventoryVariancePolicyService inventoryVariancePolicies = new SqliteInventoryVariancePolicyService(connections);
            // Stocktake adjustments depend on counts, variance policies, documents and the fault
            // injector, so all four precede it.
            SqliteStocktakeAdjustmentService stocktakeAdjustments = new SqliteStocktakeAdjustmentService(connections, inventoryCounts, inventoryVariancePolicies, documents, faultInjector);
            SqliteBankStatementRepository bankStatements = new SqliteBankStatementRepository(connections);
            // Bank application drafts need the statement repository built on the previous line.
            // The posting bridge later receives this same draft instance.
            SqliteBankApplicationDraftService bankApplicationDrafts = new SqliteBankApplicationDraftService(connections, documents, bankStatements);
            // The settlement projection is shared by opening balance application and settlement
            // recovery. A second instance would break that sharing.
            SqliteCounterpartySettlementProjectionService settlementProjection = new SqliteCounterpartySettlementProjectionService(connections);
            // Opening balance batches feed both reconciliation and application, so they are built
            // first.
            SqliteOpeningBalanceBatchService openingBalances = new SqliteOpeningBalanceBatchService(connections, documents);
            SqliteOpeningBalanceReconciliationService openingBalanceReconciliation = new SqliteOpeningBalanceReconciliationService(connections, openingBalances);
            // Application takes the reconciliation service built just above, together with posting
            // and the shared settlement projection.
            SqliteOpeningBalanceApplicationService openingBalanceApplication = new SqliteOpeningBalanceApplicationService(openingBalances, posting, documents, settlementProjection, openingBalanceReconciliation);
            // Auto-allocation later wraps this same allocation instance, which is also exposed as
            // SettlementAllocations.
            SqliteCounterpartyAllocationService settlementAllocations = new SqliteCounterpartyAllocationService(connections);
            // The settlement workbench is given this same outstanding instance, which is also
            // exposed as SettlementOutstanding.
            SqliteCounterpartyOutstandingService settlementOutstanding = new SqliteCounterpartyOutstandingService(connections);
            // The five statement services on this and the following lines are held as locals
            // because the statement pack service takes all of them.
            SqliteTrialBalanceSnapshotService trialBalanceSnapshots = new SqliteTrialBalanceSnapshotService(connections);
            SqliteBalanceSheetReportService balanceSheet = new SqliteBalanceSheetReportService(connections);
            // The interest forecast is shared with the financing interest run service.
            SqliteFinancingInterestForecastService financingInterestForecast = new SqliteFinancingInterestForecastService(connections);
            // Financing outstanding is shared with the financing workbench.
            SqliteFinancingOutstandingService financingOutstanding = new SqliteFinancingOutstandingService(connections);
            SqliteFinancialProfitLossService financialProfitLoss = new SqliteFinancialProfitLossService(connections);
            SqliteCashFlowStatementService cashFlow = new SqliteCashFlowStatementService(connections);
            SqliteEquityStatementService equityStatement = new SqliteEquityStatementService(connections);
            // The integrity service is shared with the seal service.
            SqliteFinancialStatementIntegrityService financialStatementIntegrity = new SqliteFinancialStatementIntegrityService(connections);
            // Close health is shared with the close run service.
            SqliteFinancialCloseHealthService financialCloseHealth = new SqliteFinancialCloseHealthService(connections);
            return new AccountingRuntimeComposition
            {
                Connections = connections,
                PostingHandlers = handlers,
                Migrations = new AccountingMigrationRunner(connections),
                DatabaseAcceptance = new SqliteAccountingDatabaseAcceptanceService(connections),
                RecoveryInspection = new SqliteAccountingRecoveryInspectionService(connections),
                Documents = documents,
                DocumentDetails = documentDetails,
                DocumentAttachments = documentAttachments,
                DocumentPrintArtifacts = documentPrintArtifacts,
                DocumentPrint = new AccountingDocumentPrintCoordinator(
                    documentDetails,
                    documentAttachments,
                    documentPrintArtifacts,
                    new AccountingDocumentPdfRenderer()),
                Access = access,
                DocumentApprovals = documentApprovals,
                Posting = posting,
                FixedAssets = new SqliteFixedAssetMasterService(connections),
                FixedAssetPolicies = new SqliteFixedAssetPolicyService(connections),
                FixedAssetDepreciationRuns = new SqliteFixedAssetDepreciationRunService(connections),
                FixedAssetDepreciationApplication = new SqliteFixedAssetDepreciationApplicationService(connections, documents, posting),
                FixedAssetLocations = new SqliteFixedAssetLocationService(connections),
                FixedAssetRead = new SqliteFixedAssetReadRepository(connections),
                FixedAssetHealth = new SqliteFixedAssetHealthService(connections),
                FixedAssetReconciliation = new SqliteFixedAssetReconciliationService(connections),
                InventoryCounts = inventoryCounts,
                InventoryVariancePolicies = inventoryVariancePolicies,
                StocktakeAdjustments = stocktakeAdjustments,
                StocktakeAdjustmentApplication = new SqliteStocktakeAdjustmentApplicationService(connections, stocktakeAdjustments, posting, faultInjector),
                StocktakeAdjustmentRecovery = new SqliteStocktakeAdjustmentRecoveryService(connections, stocktakeAdjustments),
                InventoryVarianceReadiness = new SqliteInventoryVarianceReadinessService(connections, handlers),
                InventoryHealth = new SqliteInventoryHealthService(connections),
                InventoryReconciliation = new SqliteInventoryLedgerReconciliationService(connections),
                InventoryRead = new SqliteInventoryReadRepository(connections),
                StocktakeAdjustmentWorkbench = new SqliteStocktakeAdjustmentWorkbenchReadService(connections),
                OpeningBalances = openingBalances,
                OpeningBalanceApplication = openingBalanceApplication,
                OpeningBalanceRecovery = new SqliteOpeningBalanceRecoveryService(connections, openingBalances, openingBalanceApplication),
                OpeningBalanceReconciliation = openingBalanceReconciliation,
                InventoryAwareReversal = new SqliteInventoryAwareReversalService(connections),
                PeriodClose = new SqlitePeriodCloseService(connections, access),
                PeriodCloseWorkbench = new SqlitePeriodCloseWorkbenchService(connections),
                AccountingHealth = new SqliteAccountingHealthService(connections),
                AccountingReadiness = new SqliteAccountingReadinessService(connections),
                OperationalRead = new SqliteAccountingOperationalReadService(connections),
                ReviewCenter = new SqliteAccountingReviewCenterService(connections),
                AuditTimeline = new SqliteAccountingAuditTimelineService(connections),
                Backups = new SqliteAccountingBackupService(connections),
                FirstRun = new SqliteAccountingFirstRunSetupService(connections),
                DesktopDirectory = new SqliteAccountingDesktopDirectoryReadService(connections),
                StarterConfiguration = new SqliteAccountingStarterConfigurationService(connections),
                Periods = new SqliteAccountingPeriodRepository(connections),
                GlobalSearch = new SqliteAccountingGlobalSearchService(connections),
                BusinessDirectory = new SqliteBusinessDirectoryService(connections),
                ChartOfAccounts = new SqliteChartOfAccountsWorkbenchService(connections),
                MoneyDirectory = new SqliteMoneyDirectoryService(connections),
                PeriodRegister = new SqliteAccountingPeriodRegisterService(connections),
                CashDaySessions = new SqliteCashDaySessionService(connections),
                CashCounts = new SqliteCashCountService(connections),
                CashBooks = new SqliteCashBookService(connections),
                CashReconciliation = new SqliteCashReconciliationService(connections),
                CashEvidenceRecovery = new SqliteCashEvidenceRecoveryService(connections),
                CashHealth = new SqliteCashHealthService(connections),
                CashWorkbench = new SqliteCashWorkbenchService(connections),
                CashAudit = new SqliteCashAuditTimelineService(connections),
                AccountablePeople = new SqliteAccountablePersonService(connections),
                AccountableExpenseCategories = new SqliteAccountableExpenseCategoryService(connections),
                AccountableExpenseDrafts = new SqliteAccountableExpenseDraftService(
                    documents,
                    new SqliteAccountableExpenseCategoryService(connections)),
                AccountableSettlements = new SqliteAccountableSettlementService(connections),
                AccountableOutstanding = new SqliteAccountableOutstandingService(connections),
                AccountableHealth = new SqliteAccountableHealthService(connections),
                AccountableWorkbench = new SqliteAccountableWorkbenchService(connections),
                AccountableReadiness = new SqliteAccountableReadinessService(connections),
                BankStatements = bankStatements,
                BankStatementBatchImport = new SqliteBankStatementBatchImportService(connections),
                CounterpartyBankIdentities = new SqliteCounterpartyBankIdentityService(connections),
                BankMatchProposals = new SqliteBankMatchProposalService(connections),
                BankMatchDecisions = new SqliteBankMatchDecisionService(connections),
                BankApplicationBatches = new SqliteBankApplicationBatchService(connections),
                BankApplicationDrafts = bankApplicationDrafts,
                BankApplicationPosting = new SqliteBankApplicationPostingService(connections, bankApplicationDrafts, documents, posting, bankStatements),
                BankApplicationEvidence = new SqliteBankApplicationEvidenceService(connections),
                BankReconciliationRuns = new SqliteBankReconciliationRunService(connections),
                BankHealth = new SqliteBankHealthService(connections),
                BankWorkbench = new SqliteBankReconciliationWorkbenchService(connections),
                LedgerReports = new SqliteLedgerReportRepository(connections),
                ProfitLoss = new SqliteProfitAndLossReportRepository(connections),
                Settlements = new SqliteCounterpartySettlementReportRepository(connections),
                SettlementProfiles = new SqliteCounterpartySettlementProfileService(connections),
                SettlementProjection = settlementProjection,
                SettlementAllocations = settlementAllocations,
                SettlementAutoAllocation = new SqliteCounterpartyAutoAllocationService(connections, settlementAllocations),
                SettlementOutstanding = settlementOutstanding,
                SettlementReconciliation = new SqliteCounterpartyReconciliationService(connections),
                SettlementCreditExposure = new SqliteCounterpartyCreditExposureService(connections),
                SettlementRecovery = new SqliteCounterpartySettlementRecoveryService(connections, settlementProjection),
                SettlementHealth = new SqliteCounterpartySettlementHealthService(connections),
                SettlementWorkbench = new SqliteCounterpartySettlementWorkbenchService(connections, settlementOutstanding),
                SettlementReadiness = new SqliteCounterpartySettlementReadinessService(connections),
                FinancialStatementMappings = new SqliteFinancialStatementMappingService(connections),
                TrialBalanceSnapshots = trialBalanceSnapshots,
                BalanceSheet = balanceSheet,
                FinancialProfitLoss = financialProfitLoss,
                CashFlowPolicies = new SqliteCashFlowPolicyService(connections),
                CashFlow = cashFlow,
                EquityStatement = equityStatement,
                FinancialStatementPacks = new SqliteFinancialStatementPackService(connections, trialBalanceSnapshots, balanceSheet, financialProfitLoss, cashFlow, equityStatement),
                FinancialStatementIntegrity = financialStatementIntegrity,
                FinancialStatementSeals = new SqliteFinancialStatementSealService(connections, financialStatementIntegrity),
                FinancialStatementFreshness = new SqliteFinancialStatementFreshnessService(connections),
                FinancialCloseHealth = financialCloseHealth,
                FinancialCloseRuns = new SqliteFinancialCloseRunService(connections, financialCloseHealth),
                FinancialCloseWorkbench = new SqliteFinancialCloseWorkbenchService(connections),
                AccrualSchedules = new SqliteAccrualScheduleService(connections),
                AccrualForecast = new SqliteAccrualForecastService(connections),
                AccrualRecognitionRuns = new SqliteAccrualRecognitionRunService(connections),
                AccrualRecognitionApplication = new SqliteAccrualRecognitionApplicationService(connections, documents, posting),
                AccrualRecovery = new SqliteAccrualRecoveryService(connections),
                AccrualReversalAwareness = new SqliteAccrualReversalAwarenessService(connections),
                AccrualSettlementEvidence = new SqliteAccrualSettlementEvidenceService(connections),
                AccrualReconciliation = new SqliteAccrualReconciliationService(connections),
                AccrualOutstanding = new SqliteAccrualOutstandingService(connections),
                AccrualScheduleRevisions = new SqliteAccrualScheduleRevisionService(connections),
                AccrualHealth = new SqliteAccrualHealthService(connections),
                AccrualWorkbench = new SqliteAccrualWorkbenchService(connections),
                AccrualReadiness = new SqliteAccrualReadinessService(connections),
                FinancingInstruments = new SqliteFinancingInstrumentService(connections),
                FinancingPrincipalEvidence = new SqliteFinancingPrincipalEvidenceService(connections),
                FinancingOpeningBalanceEvidence = new SqliteFinancingOpeningBalanceEvidenceService(connections),
                FinancingInterestForecast = financingInterestForecast,
                FinancingInterestRuns = new SqliteFinancingInterestRunService(connections, financingInterestForecast),
                FinancingInterestApplication = new SqliteFinancingInterestApplicationService(connections, documents, posting),
                FinancingInterestSettlementEvidence = new SqliteFinancingInterestSettlementEvidenceService(connections),
                FinancingReversalAwareness = new SqliteFinancingReversalAwarenessService(connections),
                FinancingOutstanding = financingOutstanding,
                FinancingReconciliation = new SqliteFinancingReconciliationService(connections),
                FinancingLifecycle = new SqliteFinancingLifecycleService(connections),
                FinancingMaturityAmendments = new SqliteFinancingMaturityAmendmentService(connections),
                FinancingHealth = new SqliteFinancingHealthService(connections),
                FinancingWorkbench = new SqliteFinancingWorkbenchService(connections, financingOutstanding),
                FinancingReadiness = new SqliteFinancingReadinessService(connections),
                ManagementDimensions = new SqliteManagementDimensionService(connections),
                BudgetScenarios = new SqliteBudgetScenarioService(connections),
                BudgetLines = new SqliteBudgetLineService(connections),
                BudgetApprovals = new SqliteBudgetApprovalService(connections),
                BudgetActuals = new SqliteBudgetActualService(connections),
                BudgetVariance = new SqliteBudgetVarianceService(connections),
                CashBudget = new SqliteCashBudgetService(connections),
                BudgetReforecast = new SqliteBudgetReforecastService(connections),
                BudgetForecasts = new SqliteBudgetForecastService(connections),
                BudgetRollups = new SqliteBudgetRollupService(connections),
                BudgetFreshness = new SqliteBudgetFreshnessService(connections),
                BudgetHealth = new SqliteBudgetHealthService(connections),
                BudgetReviews = new SqliteBudgetReviewService(connections),
                BudgetWorkbench = new SqliteBudgetWorkbenchService(connections),
                BudgetReadiness = new SqliteBudgetReadinessService(connections),
                PayrollEmployees = new SqlitePayrollEmployeeService(connections),
                PayrollPolicies = new SqlitePayrollPolicyService(connections),
                PayrollRuns = new SqlitePayrollRunService(connections),
                PayrollCalculations = new SqlitePayrollCalculationService(connections),
                PayrollApplication = new SqlitePayrollApplicationService(connections, documents, posting),
                PayrollSettlements = new SqlitePayrollSettlementEvidenceService(connections),
                PayrollReversals = new SqlitePayrollReversalAwarenessService(connections),
                PayrollReconciliation = new SqlitePayrollReconciliationService(connections),
                PayrollOpeningBalances = new SqlitePayrollOpeningBalanceEvidenceService(connections),
                PayrollHealth = new SqlitePayrollHealthService(connections),
                PayrollWorkbench = new SqlitePayrollWorkbenchService(connections),
                PayrollReadiness = new SqlitePayrollReadinessService(connections),
                IntercompanyPartners = new SqliteIntercompanyPartnerService(connections),
                IntercompanyPairs = new SqliteIntercompanyPairService(connections),
                IntercompanyPostingEvidence = new SqliteIntercompanyPostingEvidenceService(connections),
                IntercompanyOpeningBalances = new SqliteIntercompanyOpeningBalanceEvidenceService(connections),
                IntercompanyReversals = new SqliteIntercompanyReversalAwarenessService(connections),
                IntercompanyOutstanding = new SqliteIntercompanyOutstandingService(connections),
                IntercompanyReconciliation = new SqliteIntercompanyReconciliationService(connections),
                IntercompanyFreshness = new SqliteIntercompanyFreshnessService(connections),
                IntercompanyHealth = new SqliteIntercompanyHealthService(connections),
                IntercompanyWorkbench = new SqliteIntercompanyWorkbenchService(connections),
                IntercompanyReadiness = new SqliteIntercompanyReadinessService(connections),
                ConsolidationGroups = new SqliteConsolidationGroupService(connections),
                ConsolidatedStatements = new SqliteConsolidatedStatementService(connections),
                ConsolidationHealth = new SqliteConsolidationHealthService(connections),
                ManagementAllocationDrivers = new SqliteManagementAllocationDriverService(connections),
                ManagementAllocationRules = new SqliteManagementAllocationRuleService(connections),
                ManagementAllocationSources = new SqliteManagementAllocationSourceSnapshotService(connections),
                ManagementAllocationDriverSnapshots = new SqliteManagementAllocationDriverSnapshotService(connections),
                ManagementAllocationRuns = new SqliteManagementCostAllocationRunService(connections),
                ManagementAllocationFinalize = new SqliteManagementCostAllocationFinalizeService(connections),
                ManagementAllocationSupersession = new SqliteManagementCostAllocationSupersessionService(connections),
                ManagementProfitability = new SqliteManagementProfitabilityService(connections),
                ManagementProfitabilitySnapshots = new SqliteManagementProfitabilitySnapshotService(connections, new SqliteManagementProfitabilityService(connections)),
                ManagementAllocationReconciliation = new SqliteManagementAllocationReconciliationService(connections),
                ManagementAllocationHealth = new SqliteManagementAllocationHealthService(connections),
                ManagementAllocationWorkbench = new SqliteManagementAllocationWorkbenchService(connections),
                ManagementAllocationReadiness = new SqliteManagementAllocationReadinessService(connections),
                ProvisionPolicies = new SqliteProvisionPolicyService(connections),
                ProvisionRevisions = new SqliteProvisionRevisionService(connections),
                ProvisionMeasurements = new SqliteProvisionMeasurementService(connections),
                ProvisionRuns = new SqliteProvisionRunService(connections),
                ProvisionApplication = new SqliteProvisionApplicationService(connections, documents, posting),
                ProvisionUsage = new SqliteProvisionUsageService(connections, documents, posting),
                ProvisionOpeningBalances = new SqliteProvisionOpeningBalanceService(connections, documents, posting),
                ProvisionReconciliation = new SqliteProvisionReconciliationService(connections),
                ProvisionHealth = new SqliteProvisionHealthService(connections),
                ProvisionRead = new SqliteProvisionReadService(connections),
                ProvisionWorkbench = new SqliteProvisionWorkbenchService(connections),
                ProvisionReadiness = new SqliteProvisionReadinessService(connections),
                ProvisionEvidenceRecovery = new SqliteProvisionEvidenceRecoveryService(connections),
                IndirectTaxCodes = new SqliteIndirectTaxCodeService(connections),
                IndirectTaxRevisions = new SqliteIndirectTaxRevisionService(connections),
                IndirectTaxAssessments = new SqliteIndirectTaxAssessmentService(connections),
                IndirectTaxRead = new SqliteIndirectTaxReadService(connections),
                IndirectTaxRecognition = new SqliteIndirectTaxRecognitionService(connections, documents, posting),
                IndirectTaxSettlements = new SqliteIndirectTaxSettlementService(connections),
                IndirectTaxSettlementEvidence = new SqliteIndirectTaxSettlementEvidenceService(connections),
                IndirectTaxOpeningBalances = new SqliteIndirectTaxOpeningBalanceService(connections),
                IndirectTaxReconciliation = new SqliteIndirectTaxReconciliationService(connections),
                IndirectTaxHealth = new SqliteIndirectTaxHealthService(connections),
                IndirectTaxWorkbench = new SqliteIndirectTaxWorkbenchService(connections),
                IndirectTaxReadiness = new SqliteIndirectTaxReadinessService(connections),
                IndirectTaxRecovery = new SqliteIndirectTaxRecoveryService(connections),
                MonthEndChecklistTemplates = new SqliteMonthEndChecklistTemplateService(connections),
                MonthEndChecklistRevisions = new SqliteMonthEndChecklistRevisionService(connections),
                MonthEndChecklistRuns = new SqliteMonthEndChecklistRunService(connections),
                MonthEndChecklistTasks = new SqliteMonthEndChecklistTaskService(connections),
                MonthEndFreshness = new SqliteMonthEndFreshnessService(connections),
                MonthEndControlRead = new SqliteMonthEndControlReadService(connections),
                MonthEndManifests = new SqliteMonthEndExportManifestService(connections),
                MonthEndWorkbench = new SqliteMonthEndWorkbenchService(connections),
                MonthEndRecovery = new SqliteMonthEndRecoveryService(connections),
                BusinessMonthAcceptanceRuns = new SqliteBusinessMonthAcceptanceRunService(connections),
                BusinessMonthCrossDomain = new SqliteBusinessMonthCrossDomainService(connections),
                BusinessMonthArtifacts = new SqliteBusinessMonthArtifactService(connections),
                BusinessMonthFinalize = new SqliteBusinessMonthAcceptanceFinalizeService(connections),
                BusinessMonthFreshness = new SqliteBusinessMonthFreshnessService(connections),
                BusinessMonthWorkbench = new SqliteBusinessMonthWorkbenchService(connections),
                IntegratedConsistency = new SqliteIntegratedConsistencyService(connections),
                BusinessMonthExport = new SqliteBusinessMonthExportService(connections),
                ReleaseReadiness = new SqliteReleaseReadinessService(connections),
                BusinessMonthRecovery = new SqliteBusinessMonthRecoveryService(connections),
                IntegrationInbox = new SqliteIntegrationInboxRepository(connections),
                NorvafenDatabases = new SqliteNorvafenDatabaseConnectionService(connections),
                NorvafenDatabaseImport = new SqliteNorvafenDatabaseImportService(connections, handlers),
                NorvafenBackgroundImports = new SqliteNorvafenBackgroundImportService(connections),
                NorvafenImportCoordinator = new NorvaFen.Accounting.Integration.NorvafenImportExecutionCoordinator(),
                IntegrationMappingEditor = new SqliteAccountingIntegrationMappingEditor(connections),
                IntegrationMappings = new SqliteNorvafenIntegrationMappingRepository(connections),
                IntegrationCoordinator = new SqliteNorvafenAccountingEventCoordinator(connections, handlers),
                AtomicIntegrationApplication = new SqliteAtomicIntegrationApplicationService(connections, handlers)
            };
        }
    }
}
