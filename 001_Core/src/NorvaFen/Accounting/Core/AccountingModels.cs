/*
 * Holds the shared vocabulary of the accounting core: a trial balance snapshot model with an
 * exact-balance check, sets of string constants for account roles, document types, workflow states
 * and kinds, tables of expected month figures whose values reconcile with each other, and the
 * posting interfaces. A handler is picked by its HandlerKey through IPostingRuleHandlerRegistry.
 * Its Build turns a document snapshot into a journal draft, resolving role codes from
 * AccountRoleCodes to account ids via context.Accounts. The constants are plain strings matched by
 * exact text, so the stored value, not the member name, decides a match, and several values repeat
 * across sets.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// One account's closing position in a snapshot. Debit and credit are two separate long fields
    /// rather than one signed net amount, so a row can state its balance on either side.
    /// AccountType is a plain string with no constant set in this file.
    /// </summary>
    public sealed class TrialBalanceSnapshotRow
    {
        public long AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }
        public long ClosingDebitMinor { get; set; }
        public long ClosingCreditMinor { get; set; }
    }
    /// <summary>
    /// Header of one snapshot for an organization and a Year/Month pair. TotalDebitMinor and
    /// TotalCreditMinor are stored fields, independent of Rows, so they are not recomputed when
    /// rows change and are set alongside the rows by whoever fills the snapshot.
    /// </summary>
    public sealed class TrialBalanceSnapshot
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        /// <summary>
        /// Year and Month are plain ints, and this class does no range check, so a Month of 0 or 13
        /// is accepted here.
        /// </summary>
        public int Year { get; set; }
        public int Month { get; set; }
        public long SourceMaxJournalEntryId { get; set; }
        public long SourceMaxJournalLineId { get; set; }
        public long TotalDebitMinor { get; set; }
        public long TotalCreditMinor { get; set; }
        /// <summary>
        /// Stored as text only; nothing in this class computes or verifies the hash.
        /// </summary>
        public string ContentSha256 { get; set; }
        /// <summary>
        /// Starts as an empty list so rows can be added without a null check; the public setter can
        /// still replace it, including with null.
        /// </summary>
        public List<TrialBalanceSnapshotRow> Rows { get; set; } = new List<TrialBalanceSnapshotRow>();
    }
    public static class TrialBalanceSnapshotPolicy
    {
        /// <summary>
        /// Compares two totals exactly: 1000 and 1000 pass, 1000 and 999 throw
        /// InvalidOperationException, and 0 and 0 pass, so two zero totals count as balanced. There
        /// is no tolerance, so even one unit of difference fails.
        /// </summary>
        public static void DemandBalanced(long d, long c) { if (d != c) throw new InvalidOperationException("Trial balance snapshot is not balanced."); }
    }
    /// <summary>
    /// Role codes handed to the account lookup instead of fixed account ids. In this document the
    /// posting handlers resolve a role to its AccountId at build time, e.g. SupplierPayable for a
    /// supplier payment's debit line. Every value here equals its member name.
    /// </summary>
    public static class AccountRoleCodes
    {
        /// <summary>
        /// Credited by both supplier payment handlers when the single payment is Cash.
        /// </summary>
        public const string RetailCash = "RetailCash";
        /// <summary>
        /// Credited only by the V2 supplier payment handler, for BankTransfer and Card payments.
        /// </summary>
        public const string BankCurrent = "BankCurrent";
        public const string AcquiringReceivable = "AcquiringReceivable";
        /// <summary>
        /// The stocktake posting puts each product line's cost on this role, credited for a
        /// shortage and debited for a surplus.
        /// </summary>
        public const string RetailInventory = "RetailInventory";
        /// <summary>
        /// Debited for the full document total by both supplier payment handlers, and tagged with
        /// the Counterparty dimension.
        /// </summary>
        public const string SupplierPayable = "SupplierPayable";
        public const string CustomerReceivable = "CustomerReceivable";
        public const string RetailRevenue = "RetailRevenue";
        public const string CostOfGoodsSold = "CostOfGoodsSold";
        public const string OperatingExpense = "OperatingExpense";
        public const string OpeningBalance = "OpeningBalance";
        public const string SupplierPaymentClearing = "SupplierPaymentClearing";
        public const string AcquiringFeeExpense = "AcquiringFeeExpense";
        public const string OtherIncome = "OtherIncome";
        public const string OtherExpense = "OtherExpense";
        /// <summary>
        /// The stocktake posting picks this role or InventorySurplusIncome by its shortage flag and
        /// posts each line cost on the side opposite the inventory line.
        /// </summary>
        public const string InventoryShortageExpense = "InventoryShortageExpense";
        public const string InventorySurplusIncome = "InventorySurplusIncome";
        public const string FixedAssetCapitalInvestment = "FixedAssetCapitalInvestment";
        public const string FixedAssetCost = "FixedAssetCost";
        public const string FixedAssetAccumulatedDepreciation = "FixedAssetAccumulatedDepreciation";
        public const string FixedAssetDepreciationExpense = "FixedAssetDepreciationExpense";
        public const string FixedAssetDisposalGain = "FixedAssetDisposalGain";
        public const string FixedAssetDisposalLoss = "FixedAssetDisposalLoss";
        public const string AccountableAdvance = "AccountableAdvance";
        public const string AccountablePayable = "AccountablePayable";
        public const string PrepaidExpense = "PrepaidExpense";
        public const string AccruedExpenseLiability = "AccruedExpenseLiability";
        public const string DeferredRevenue = "DeferredRevenue";
        public const string AccruedRevenueReceivable = "AccruedRevenueReceivable";
        public const string AccrualExpenseRecognition = "AccrualExpenseRecognition";
        public const string AccrualRevenueRecognition = "AccrualRevenueRecognition";
        public const string FinancingBorrowingPrincipal = "FinancingBorrowingPrincipal";
        public const string FinancingLoanReceivable = "FinancingLoanReceivable";
        public const string FinancingAccruedInterestPayable = "FinancingAccruedInterestPayable";
        public const string FinancingAccruedInterestReceivable = "FinancingAccruedInterestReceivable";
        public const string FinancingInterestExpense = "FinancingInterestExpense";
        public const string FinancingInterestIncome = "FinancingInterestIncome";

        public const string PayrollGrossExpense = "PayrollGrossExpense";
        public const string PayrollEmployeePayable = "PayrollEmployeePayable";
        public const string PayrollEmployeeDeductionLiability = "PayrollEmployeeDeductionLiability";
        public const string PayrollEmployerContributionExpense = "PayrollEmployerContributionExpense";
        public const string PayrollEmployerContributionLiability = "PayrollEmployerContributionLiability";
        public const string IntercompanyDueFrom = "IntercompanyDueFrom";
        public const string IntercompanyDueTo = "IntercompanyDueTo";

        public const string ProvisionExpense = "ProvisionExpense";
        public const string ProvisionLiability = "ProvisionLiability";
        public const string ReceivableImpairmentExpense = "ReceivableImpairmentExpense";
        public const string ReceivableAllowance = "ReceivableAllowance";

        public const string InputTaxRecoverable = "InputTaxRecoverable";
        public const string OutputTaxLiability = "OutputTaxLiability";
    }
    /// <summary>
    /// Every value adds an Accountable prefix to its member name, e.g. AdvanceIssue is stored as
    /// AccountableAdvanceIssue, so raw-string comparisons must use the value.
    /// </summary>
    public static class AccountableDocumentTypes
    {
        public const string AdvanceIssue = "AccountableAdvanceIssue";
        public const string AdvanceReturn = "AccountableAdvanceReturn";
        public const string ExpenseReport = "AccountableExpenseReport";
        public const string ReimbursableExpense = "AccountableReimbursableExpense";
        public const string ReimbursementPayment = "AccountableReimbursementPayment";
    }
    /// <summary>
    /// AdvanceReturn here has the text AdvanceReturn, while AccountableDocumentTypes.AdvanceReturn
    /// is AccountableAdvanceReturn, so the two same-named members do not compare equal.
    /// </summary>
    public static class AccountableAllocationKinds
    {
        public const string AdvanceExpense = "AdvanceExpense";
        public const string AdvanceReturn = "AdvanceReturn";
        public const string PayableReimbursement = "PayableReimbursement";
    }
    public static class AccountingDocumentAttachmentRetention
    {
        public const string Indefinite = "Indefinite";
        public const string UntilDate = "UntilDate";
    }
    public static class AccountingDocumentAttachmentStates
    {
        public const string Active = "Active";
        public const string Withdrawn = "Withdrawn";
    }
    public static class AccountingDocumentPrintTemplates
    {
        public const string GeneralUa = "GeneralUa";
        public const int GeneralUaVersion = 1;
    }
    /// <summary>
    /// Most values carry a Payroll prefix, but Funding does not, so a prefix test would miss it.
    /// </summary>
    public static class PayrollComponentCodes
{
    public const string Gross = "PayrollGross";
    public const string EmployeeDeductions = "PayrollEmployeeDeductions";
    public const string EmployerContributions = "PayrollEmployerContributions";
    public const string NetPay = "PayrollNetPay";
    public const string Employee = "PayrollEmployee";
    public const string Funding = "Funding";
    public const string NetPayableOpening = "PayrollNetPayableOpening";
    public const string DeductionLiabilityOpening = "PayrollDeductionLiabilityOpening";
    public const string EmployerLiabilityOpening = "PayrollEmployerLiabilityOpening";
}

    public static class PayrollBasisKinds
{
    public const string Gross = "Gross";
    public const string Fixed = "Fixed";
}

public static class PayrollRuleKinds
{
    public const string EmployeeDeduction = "EmployeeDeduction";
    public const string EmployerContribution = "EmployerContribution";
}

/// <summary>
/// Draft and NeedsReview recur with the same text in several state sets in this file, so a state
/// string alone does not tell which workflow it belongs to.
/// </summary>
public static class PayrollRunStates
{
    public const string Draft = "Draft";
    public const string Calculated = "Calculated";
    public const string Applying = "Applying";
    public const string Applied = "Applied";
    public const string NeedsReview = "NeedsReview";
}

/// <summary>
/// Adjustment, AdjustmentIncrease and AdjustmentDecrease are three distinct strings, so an exact
/// match on PayrollAdjustment matches neither of the other two.
/// </summary>
public static class PayrollDocumentTypes
{

    public const string Accrual = "PayrollAccrual";

    public const string NetPayment = "PayrollNetPayment";

    public const string EmployeeDeductionSettlement = "PayrollEmployeeDeductionSettlement";

    public const string EmployerContributionSettlement = "PayrollEmployerContributionSettlement";

    public const string OpeningBalance = "PayrollOpeningBalance";

    public const string Adjustment = "PayrollAdjustment";

    public const string AdjustmentIncrease = "PayrollAdjustmentIncrease";

    public const string AdjustmentDecrease = "PayrollAdjustmentDecrease";
}

/// <summary>
/// EmployeeDeduction and EmployerContribution here have the same text as in PayrollRuleKinds, so a
/// stored value cannot show which of the two sets it came from.
/// </summary>
public static class PayrollSettlementKinds
{
    public const string NetPay = "NetPay";
    public const string EmployeeDeduction = "EmployeeDeduction";
    public const string EmployerContribution = "EmployerContribution";
}
    public static class OpeningBalanceBatchStates
{
    public const string Creating = "Creating";
    public const string Prepared = "Prepared";
    public const string PartiallyPosted = "PartiallyPosted";
    public const string Applied = "Applied";
    public const string NeedsReview = "NeedsReview";
    public const string Cancelled = "Cancelled";
}

/// <summary>
/// Stock has the same text as OpeningBalanceLineKinds.Stock, so the value alone does not say
/// whether it is a document role or a line kind.
/// </summary>
public static class OpeningBalanceDocumentRoles
{
    public const string General = "General";
    public const string Counterparty = "Counterparty";
    public const string Stock = "Stock";
}

public static class OpeningBalanceLineKinds
{
    public const string Financial = "Financial";
    public const string Stock = "Stock";
}

public static class OpeningBalanceSides
{
    public const string Debit = "Debit";
    public const string Credit = "Credit";
}
    /// <summary>
    /// Every value adds an IndirectTax prefix to its member name, so Payment is stored as
    /// IndirectTaxPayment.
    /// </summary>
    public static class IndirectTaxDocumentTypes
    {
        public const string InputRecognition = "IndirectTaxInputRecognition";
        public const string OutputRecognition = "IndirectTaxOutputRecognition";
        public const string Netting = "IndirectTaxNetting";
        public const string Payment = "IndirectTaxPayment";
        public const string Refund = "IndirectTaxRefund";
        public const string InputOpeningBalance = "IndirectTaxInputOpeningBalance";
        public const string OutputOpeningBalance = "IndirectTaxOutputOpeningBalance";
    }

    /// <summary>
    /// Same pattern with an Intercompany prefix, e.g. FundingOut is stored as
    /// IntercompanyFundingOut.
    /// </summary>
    public static class IntercompanyDocumentTypes
    {
        public const string FundingOut = "IntercompanyFundingOut";
        public const string FundingIn = "IntercompanyFundingIn";
        public const string RepaymentOut = "IntercompanyRepaymentOut";
        public const string RepaymentIn = "IntercompanyRepaymentIn";
        public const string DueFromOpeningBalance = "IntercompanyDueFromOpeningBalance";
        public const string DueToOpeningBalance = "IntercompanyDueToOpeningBalance";
    }

    /// <summary>
    /// Values equal the member names except for the two opening-balance members:
    /// BorrowingOpeningBalance stores BorrowingFinancingOpeningBalance and LoanOpeningBalance
    /// stores LoanFinancingOpeningBalance.
    /// </summary>
    public static class FinancingDocumentTypes
    {
        public const string BorrowingDrawdown = "BorrowingDrawdown";
        public const string LoanDisbursement = "LoanDisbursement";
        public const string BorrowingPrincipalPayment = "BorrowingPrincipalPayment";
        public const string LoanPrincipalReceipt = "LoanPrincipalReceipt";
        public const string BorrowingInterestAccrual = "BorrowingInterestAccrual";
        public const string LoanInterestAccrual = "LoanInterestAccrual";
        public const string BorrowingInterestPayment = "BorrowingInterestPayment";
        public const string LoanInterestReceipt = "LoanInterestReceipt";
        public const string BorrowingOpeningBalance = "BorrowingFinancingOpeningBalance";
        public const string LoanOpeningBalance = "LoanFinancingOpeningBalance";
    }

    public static class FinancingInstrumentStates
    {
        public const string Draft = "Draft";
        public const string Active = "Active";
        public const string Closed = "Closed";
        public const string Cancelled = "Cancelled";
    }

    /// <summary>
    /// The figures add up: ExpenseRecognizedMinor 40000 equals PrepaidOutstandingMinor 20000 plus
    /// AccruedExpenseLiabilityMinor 20000, and RevenueRecognizedMinor 70000 equals
    /// DeferredRevenueOutstandingMinor 40000 plus AccruedRevenueReceivableMinor 30000.
    /// </summary>
    public static class GoldenAccrualDeferralMonthExpected
    {
        public const long PrepaidOutstandingMinor = 20000L;
        public const long AccruedExpenseLiabilityMinor = 20000L;
        public const long DeferredRevenueOutstandingMinor = 40000L;
        public const long AccruedRevenueReceivableMinor = 30000L;
        public const long ExpenseRecognizedMinor = 40000L;
        public const long RevenueRecognizedMinor = 70000L;
    }

    public static class AccrualDocumentTypes
    {
        public const string PrepaidExpenseRecognition = "PrepaidExpenseRecognition";
        public const string AccruedExpenseRecognition = "AccruedExpenseRecognition";
        public const string DeferredRevenueRecognition = "DeferredRevenueRecognition";
        public const string AccruedRevenueRecognition = "AccruedRevenueRecognition";
        public const string AccruedExpenseSettlement = "AccruedExpenseSettlement";
        public const string AccruedRevenueSettlement = "AccruedRevenueSettlement";
    }

    public static class AccrualScheduleStates
    {
        public const string Draft = "Draft";
        public const string Active = "Active";
        public const string Completed = "Completed";
        public const string Cancelled = "Cancelled";
    }

    public static class AccountingDocumentStates
    {
        /// <summary>
        /// Draft is the same text the posting handlers in this document require in document.Status
        /// before they build an entry.
        /// </summary>
        public const string Draft = "Draft"; public const string Posted = "Posted"; public const string Reversed = "Reversed"; public const string Cancelled = "Cancelled";
    }

    public static class JournalEntryStates { public const string Draft = "Draft"; public const string Posted = "Posted"; public const string Reversed = "Reversed"; }
    public static class AccountingPeriodStates { public const string Open = "Open"; public const string Closing = "Closing"; public const string Closed = "Closed"; }
    public static class BankStatementLineStates
    {
        public const string Imported = "Imported";
        public const string Matched = "Matched";
        public const string Posted = "Posted";
        public const string Ignored = "Ignored";
        public const string NeedsReview = "NeedsReview";
    }

    public static class BankMatchClassifications
    {
        public const string SupplierPayment = "SupplierPayment";
        public const string CustomerPayment = "CustomerPayment";
        public const string InternalTransfer = "InternalTransfer";
        public const string AcquiringSettlement = "AcquiringSettlement";
        public const string OtherIncome = "OtherIncome";
        public const string OtherExpense = "OtherExpense";
    }
    public static class BankApplicationStates { public const string Prepared = "Prepared"; public const string Posted = "Posted"; public const string NeedsReview = "NeedsReview"; public const string Posting = "Posting"; public const string DraftLinked = "DraftLinked"; public const string Reversed = "Reversed"; }
    public static class CashDayStates { public const string Open = "Open"; public const string Frozen = "Frozen"; public const string Reconciled = "Reconciled"; public const string NeedsReview = "NeedsReview"; }
    public static class BusinessMonthAcceptanceStates { public const string Draft = "Draft"; public const string Finalized = "Finalized"; public const string Superseded = "Superseded"; }

    public static class InventoryCountStates { public const string Draft = "Draft"; public const string Counting = "Counting"; public const string Frozen = "Frozen"; public const string Reviewed = "Reviewed"; public const string Cancelled = "Cancelled"; }
    public static class InventoryVarianceKinds { public const string Shortage = "Shortage"; public const string Surplus = "Surplus"; }
    public static class InventoryVarianceValuationSources { public const string BookAverage = "BookAverage"; public const string Manual = "Manual"; }
    /// <summary>
    /// The only valuation mode defined; its name joins the two sources BookAverage and Manual
    /// above.
    /// </summary>
    public static class InventoryVarianceValuationModes { public const string BookAverageOrManual = "BookAverageOrManual"; }

    public static class BudgetScenarioKinds
    {
        public const string Budget = "Budget";
        public const string Reforecast = "Reforecast";
        public const string WhatIf = "WhatIf";
    }

    /// <summary>
    /// CostCenterProject is the concatenation of the two ManagementDimensionCodes values,
    /// CostCenter and Project.
    /// </summary>
    public static class BudgetDimensionModes
    {
        public const string None = "None";
        public const string CostCenter = "CostCenter";
        public const string Project = "Project";
        public const string CostCenterProject = "CostCenterProject";
    }

    public static class ManagementDimensionCodes
    {
        public const string CostCenter = "CostCenter";
        public const string Project = "Project";
    }

    /// <summary>
    /// PlannedNetMinor 40000 is 100000 revenue minus 60000 expense, and ActualNetMinor 40000 is
    /// 90000 minus 50000. The cash nets of 30000 and 40000 are separate constants, not derived from
    /// these.
    /// </summary>
    public static class GoldenBudgetMonthExpected
    {
        public const long PlannedRevenueMinor = 100000;
        public const long PlannedExpenseMinor = 60000;
        public const long ActualRevenueMinor = 90000;
        public const long ActualExpenseMinor = 50000;
        public const long PlannedNetMinor = 40000;
        public const long ActualNetMinor = 40000;
        public const long CashPlannedNetMinor = 30000;
        public const long CashActualNetMinor = 40000;
    }

    /// <summary>
    /// Open amounts are obligation minus payment: customer 100000 − 70000 = 30000 and supplier
    /// 120000 − 80000 = 40000. NetCustomerReceivableMinor 20000 is the customer open amount of
    /// 30000 less the unapplied credit of 10000.
    /// </summary>
    public static class GoldenCounterpartySettlementMonthExpected
    {
        public const long CustomerObligationMinor = 100000;
        public const long CustomerPaymentMinor = 70000;
        public const long CustomerOpenMinor = 30000;
        public const long SupplierObligationMinor = 120000;
        public const long SupplierPaymentMinor = 80000;
        public const long SupplierOpenMinor = 40000;
        public const long CustomerUnappliedCreditMinor = 10000;
        public const long NetCustomerReceivableMinor = 20000;
    }

    /// <summary>
    /// Advance side: 100000 issued − 60000 reported − 30000 returned = 10000 outstanding.
    /// Employee-funded side: 25000 − 20000 reimbursed = 5000 payable outstanding.
    /// SettlementTargetBlockers is a count, expected to be zero.
    /// </summary>
    public static class GoldenAccountableMonthExpected
    {
        public const long IssuedAdvanceMinor = 100000L;
        public const long ExpenseReportMinor = 60000L;
        public const long AdvanceReturnMinor = 30000L;
        public const long AdvanceOutstandingMinor = 10000L;
        public const long EmployeeFundedExpenseMinor = 25000L;
        public const long ReimbursedMinor = 20000L;
        public const long PayableOutstandingMinor = 5000L;
        public const int SettlementTargetBlockers = 0;
    }

    /// <summary>
    /// Net pay is gross less employee deductions: 100000 − 18000 = 82000. Outstanding amounts are
    /// what remains after settlement: 82000 − 70000 = 12000, 18000 − 10000 = 8000, and employer
    /// contributions 22000 − 12000 = 10000. Employer contributions are not subtracted from net pay.
    /// </summary>
    public static class GoldenPayrollMonthExpected
    {
        public const long GrossMinor = 100000L;
        public const long EmployeeDeductionsMinor = 18000L;
        public const long EmployerContributionsMinor = 22000L;
        public const long NetPayMinor = 82000L;
        public const long NetPaidMinor = 70000L;
        public const long NetOutstandingMinor = 12000L;
        public const long DeductionSettledMinor = 10000L;
        public const long DeductionOutstandingMinor = 8000L;
        public const long EmployerSettledMinor = 12000L;
        public const long EmployerOutstandingMinor = 10000L;
    }

    /// <summary>
    /// Interest outstanding is accrued minus settled: borrowing accrued 2600 with 1600 outstanding
    /// implies 1000 paid, and loan accrued 1100 with 600 outstanding implies 500 received. The last
    /// four constants are int counts, not amounts.
    /// </summary>
    public static class GoldenFinancingMonthExpected
    {
        public const long BorrowingPrincipalOutstandingMinor = 700000L;
        public const long LoanPrincipalOutstandingMinor = 300000L;
        public const long BorrowingInterestAccruedMinor = 2600L;
        public const long BorrowingInterestOutstandingMinor = 1600L;
        public const long LoanInterestAccruedMinor = 1100L;
        public const long LoanInterestOutstandingMinor = 600L;
        public const int PrincipalEvidenceCount = 4;
        public const int InterestEvidenceCount = 2;
        public const int SettlementEvidenceCount = 2;
        public const int MatchingReconciliations = 2;
    }
    public static class FixedAssetDimension
    {
        public const string TypeCode = "FixedAsset";
    }

    public static class FixedAssetStatuses
    {
        public const string Draft = "Draft";
        public const string Acquired = "Acquired";
        public const string Active = "Active";
        public const string Suspended = "Suspended";
        public const string Disposed = "Disposed";
    }

    public static class FixedAssetComponentCodes
    {
        public const string AcquisitionCost = "AcquisitionCost";
        public const string GrossCost = "GrossCost";
        public const string AccumulatedDepreciation = "AccumulatedDepreciation";
        public const string DepreciationAmount = "DepreciationAmount";
        public const string ImprovementAmount = "ImprovementAmount";
        public const string DisposalProceeds = "DisposalProceeds";
    }

    public static class FixedAssetDepreciationRunStates
    {
        public const string Prepared = "Prepared";
        public const string Applying = "Applying";
        public const string PartiallyApplied = "PartiallyApplied";
        public const string Applied = "Applied";
        public const string NeedsReview = "NeedsReview";
        public const string Cancelled = "Cancelled";
    }

    /// <summary>
    /// The figures chain: opening net is 1200000 − 300000 = 900000. Adding the 120000 improvement
    /// gives gross 1320000, and one 25000 depreciation gives accumulated 325000, so net book value
    /// is 1320000 − 325000 = 995000. Proceeds of 1100000 − 995000 give the 105000 gain, after which
    /// gross and accumulated close at zero.
    /// </summary>
    public static class GoldenFixedAssetMonthExpected
    {
        public const long OpeningGrossMinor = 1200000L;
        public const long OpeningAccumulatedMinor = 300000L;
        public const long OpeningNetMinor = 900000L;
        public const long MonthlyDepreciationMinor = 25000L;
        public const long ImprovementMinor = 120000L;
        public const long GrossBeforeDisposalMinor = 1320000L;
        public const long AccumulatedBeforeDisposalMinor = 325000L;
        public const long NetBookValueBeforeDisposalMinor = 995000L;
        public const long DisposalProceedsMinor = 1100000L;
        public const long DisposalGainMinor = 105000L;
        public const long ClosingGrossMinor = 0L;
        public const long ClosingAccumulatedMinor = 0L;
    }

    public static class MonthEndChecklistStates { public const string Draft = "Draft"; public const string Approved = "Approved"; public const string Retired = "Retired"; }

    public static class AccountingReviewSeverities
    {
        public const string Blocker = "Blocker";
        public const string Warning = "Warning";
        public const string Info = "Info";
    }

    public static class AccountingReviewAreas
    { public const string Integration = "Integration"; public const string Bank = "Bank"; public const string Document = "Document"; public const string Configuration = "Configuration"; }

    /// <summary>
    /// Fop and Tov store the uppercase texts FOP and TOV, so an exact comparison using the member
    /// name's casing fails.
    /// </summary>
    public static class AccountingLegalForms
    {
        public const string Fop = "FOP";
        public const string Tov = "TOV";
        public const string Other = "Other";
    }

    public static class AccountingPermissionCodes
    {
        public const string View = "View";
        public const string ManageAccess = "ManageAccess";
        public const string CreateDocument = "CreateDocument";
        public const string SubmitDocument = "SubmitDocument";
        public const string ApproveDocument = "ApproveDocument";
        public const string PostDocument = "PostDocument";
        public const string CancelDocument = "CancelDocument";
        public const string ReverseDocument = "ReverseDocument";
        public const string ClosePeriod = "ClosePeriod";
        public const string ExportEvidence = "ExportEvidence";
    }

    /// <summary>
    /// Turns a role code into an AccountRoleResolution; the handlers in this document read only its
    /// AccountId.
    /// </summary>
    public interface IAccountRoleLookup
    {
        AccountRoleResolution Resolve(string roleCode);
    }

    /// <summary>
    /// HandlerKey is the key a registry looks a handler up by, and the handlers here return a
    /// constant Key. Their Build throws InvalidOperationException when the document breaks the
    /// handler's rules, instead of returning a partial draft.
    /// </summary>
    public interface IPostingRuleHandler
    {
        string HandlerKey { get; }
        JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document);
    }

    /// <summary>
    /// Both supplier payment handlers accept the same SupplierPayment document type, so the key
    /// passed here, SupplierPaymentV1 or SupplierPaymentV2, decides which rules apply.
    /// </summary>
    public interface IPostingRuleHandlerRegistry
    {
        IPostingRuleHandler Resolve(string handlerKey);
    }

    /// <summary>
    /// Cash A: 100000 opening + 5000 = 105000 closing. Cash B has no opening and closes at its
    /// 10000 movement. Combined: 105000 + 10000 = 115000. BankDepositMinor 20000 does not enter
    /// these sums.
    /// </summary>
    public static class GoldenCashMonthExpected
    {
        public const long OpeningCashAMinor = 100000L, CashAMovementMinor = 5000L, CashBMovementMinor = 10000L, CashAClosingMinor = 105000L, CashBClosingMinor = 10000L, CombinedCashClosingMinor = 115000L, BankDepositMinor = 20000L;
    }

    /// <summary>
    /// Assets of 150000 equal liabilities 40000 + equity 80000 + net result 30000. Cash rises by
    /// 30000, from 50000 to 80000, and no cash is left unclassified.
    /// </summary>
    public static class GoldenFinancialCloseMonthExpected
    {
        public const long AssetsMinor = 150000L, LiabilitiesMinor = 40000L, EquityMinor = 80000L, NetResultMinor = 30000L, CashOpeningMinor = 50000L, CashClosingMinor = 80000L;
        public const long UnclassifiedCashMinor = 0L;
    }

    /// <summary>
    /// BankAClosingMovementMinor 67500 equals 100000 customer income − 60000 supplier expense +
    /// 48500 acquiring net − 1000 bank fee − 20000 internal transfer. Bank B's 20000 equals that
    /// transfer, and 67500 + 20000 = 87500 combined. Acquiring net plus fee is 50000.
    /// </summary>
    public static class GoldenBankMonthExpected
    {
        public const long CustomerIncomeMinor = 100000L, SupplierExpenseMinor = 60000L, AcquiringNetMinor = 48500L, AcquiringFeeMinor = 1500L;
        public const long BankFeeMinor = 1000L, InternalTransferMinor = 20000L, BankAClosingMovementMinor = 67500L, BankBClosingMovementMinor = 20000L, CombinedBankMovementMinor = 87500L;
    }
    /// <summary>
    /// Checkpoint names take a dotted Stocktake.Step form.
    /// </summary>
    public static class AccountingFaultCheckpoints
    {
        public const string StocktakeAfterDraftCreatedBeforeBatchLink = "Stocktake.AfterDraftCreatedBeforeBatchLink";
        public const string StocktakeAfterFirstAdjustmentDocumentPosted = "Stocktake.AfterFirstAdjustmentDocumentPosted";
    }

    public static class InventoryMovementKinds
    {
        public const string Receipt = "Receipt";
        public const string Sale = "Sale";
        public const string Return = "Return";
        public const string Opening = "Opening";
        public const string AdjustmentIn = "AdjustmentIn";
        public const string AdjustmentOut = "AdjustmentOut";
        public const string Reversal = "Reversal";
    }

    public static class InventoryOperationDocumentTypes
    {
        public const string Transfer = "InventoryTransfer";
        public const string WriteOff = "InventoryWriteOff";
        public const string TargetWarehouseComponent = "TargetWarehouse";
    }

    public static class InventoryReconciliationStatuses
    {
        public const string Match = "Match";
        public const string LedgerMismatch = "LedgerMismatch";
        public const string MissingInventoryEvidence = "MissingInventoryEvidence";
        public const string InventoryMovementMismatch = "InventoryMovementMismatch";
        public const string InventoryRoleMissingOrAmbiguous = "InventoryRoleMissingOrAmbiguous";
    }
}
