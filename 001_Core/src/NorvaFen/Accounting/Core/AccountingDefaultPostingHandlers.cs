/*
 * Builds the built-in set of posting rule handlers as one hard-coded list, then derives two things
 * from it: a PostingRuleHandlerRegistry and the array of handler keys that list is expected to
 * expose. Both derived results call CreateAll again, so each gets its own fresh handler instances
 * rather than sharing one list. A handler that is not added to the CreateAll list appears in
 * neither the registry nor the expected keys.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingDefaultPostingHandlers
    {
        /// <summary>
        /// Returns a new mutable list on every call, so a caller that adds or removes entries
        /// changes only its own copy. The next call still gets the full default set. The order of
        /// the entries below is the order that ExpectedHandlerKeys reports.
        /// </summary>
        public static IList<IPostingRuleHandler> CreateAll()
        {
            // Versioned handlers sit side by side as separate entries, for example
            // SupplierPaymentV1 and SupplierPaymentV2, rather than one replacing the other.
            // Keeping both depends on each handler's HandlerKey telling them apart.
            return new List<IPostingRuleHandler>
            {
                new RetailSaleV1PostingRuleHandler(),
                new CustomerReturnV1PostingRuleHandler(),
                new GoodsReceiptV1PostingRuleHandler(),
                new SupplierPaymentV1PostingRuleHandler(),
                new SupplierPaymentV2PostingRuleHandler(),
                new AcquiringSettlementV1PostingRuleHandler(),
                new CustomerPaymentV1PostingRuleHandler(),
                new OpeningBalanceV1PostingRuleHandler(),
                new ManualOperationV1PostingRuleHandler(),
                new OtherIncomeV1PostingRuleHandler(),
                new OtherExpenseV1PostingRuleHandler(),
                new StockOpeningBalanceV1PostingRuleHandler(),
                new StocktakeShortageV1PostingRuleHandler(),
                new StocktakeSurplusV1PostingRuleHandler(),
                new InventoryTransferV1PostingRuleHandler(),
                new InventoryWriteOffV1PostingRuleHandler(),
                new FixedAssetAcquisitionV1PostingRuleHandler(),
                new FixedAssetCommissioningV1PostingRuleHandler(),
                new FixedAssetDepreciationV1PostingRuleHandler(),
                new FixedAssetOpeningBalanceV1PostingRuleHandler(),
                new FixedAssetImprovementV1PostingRuleHandler(),
                new FixedAssetDisposalV1PostingRuleHandler(),
                new BankTransferV1PostingRuleHandler(),
                new CashTransferV1PostingRuleHandler(),
                new CashBankTransferV1PostingRuleHandler(),
                new AccountableAdvanceIssueV1PostingRuleHandler(),
                new AccountableAdvanceReturnV1PostingRuleHandler(),
                new AccountableExpenseReportV1PostingRuleHandler(),
                new AccountableReimbursableExpenseV1PostingRuleHandler(),
                new AccountableReimbursementPaymentV1PostingRuleHandler(),
                new PrepaidExpenseRecognitionV1PostingRuleHandler(),
                new AccruedExpenseRecognitionV1PostingRuleHandler(),
                new DeferredRevenueRecognitionV1PostingRuleHandler(),
                new AccruedRevenueRecognitionV1PostingRuleHandler(),
                new AccruedExpenseSettlementV1PostingRuleHandler(),
                new AccruedRevenueSettlementV1PostingRuleHandler(),
                new BorrowingDrawdownV1PostingRuleHandler(),
                new LoanDisbursementV1PostingRuleHandler(),
                new BorrowingPrincipalPaymentV1PostingRuleHandler(),
                new LoanPrincipalReceiptV1PostingRuleHandler(),
                new BorrowingInterestAccrualV1PostingRuleHandler(),
                new LoanInterestAccrualV1PostingRuleHandler(),
                new BorrowingInterestPaymentV1PostingRuleHandler(),
                new LoanInterestReceiptV1PostingRuleHandler(),
                new PayrollAccrualV1PostingRuleHandler(),
                new PayrollNetPaymentV1PostingRuleHandler(),
                new PayrollEmployeeDeductionSettlementV1PostingRuleHandler(),
                new PayrollEmployerContributionSettlementV1PostingRuleHandler(),
                new PayrollAdjustmentIncreaseV1PostingRuleHandler(),
                new PayrollAdjustmentDecreaseV1PostingRuleHandler(),
                new PayrollOpeningBalanceV1PostingRuleHandler(),
                new BorrowingFinancingOpeningBalanceV1PostingRuleHandler(),
                new LoanFinancingOpeningBalanceV1PostingRuleHandler(),
                new IntercompanyFundingOutV1PostingRuleHandler(),
                new IntercompanyFundingInV1PostingRuleHandler(),
                new IntercompanyRepaymentOutV1PostingRuleHandler(),
                new IntercompanyRepaymentInV1PostingRuleHandler(),
                new IntercompanyDueFromOpeningBalanceV1PostingRuleHandler(),
                new IntercompanyDueToOpeningBalanceV1PostingRuleHandler(),
                new ExpenseProvisionIncreaseV1PostingRuleHandler(),
                new ExpenseProvisionReleaseV1PostingRuleHandler(),
                new ReceivableAllowanceIncreaseV1PostingRuleHandler(),
                new ReceivableAllowanceReleaseV1PostingRuleHandler(),
                new ExpenseProvisionUseV1PostingRuleHandler(),
                new ReceivableAllowanceWriteOffV1PostingRuleHandler(),
                new ExpenseProvisionOpeningBalanceV1PostingRuleHandler(),
                new ReceivableAllowanceOpeningBalanceV1PostingRuleHandler(),
                new IndirectTaxInputOpeningBalanceV1PostingRuleHandler(),
                new IndirectTaxOutputOpeningBalanceV1PostingRuleHandler(),
                new IndirectTaxNettingV1PostingRuleHandler(),
                new IndirectTaxPaymentV1PostingRuleHandler(),
                new IndirectTaxRefundV1PostingRuleHandler(),
                new IndirectTaxOutputRecognitionV1PostingRuleHandler(),
                new IndirectTaxInputRecognitionV1PostingRuleHandler()
            };
        }

        /// <summary>
        /// Passes a freshly created list to the registry constructor. Whatever the registry does
        /// with that list, no other caller of CreateAll holds a reference to it.
        /// </summary>
        public static PostingRuleHandlerRegistry CreateRegistry()
        {
            return new PostingRuleHandlerRegistry(CreateAll());
        }

        /// <summary>
        /// Reads HandlerKey from a separately built list. The keys therefore describe the default
        /// handler set as CreateAll defines it, not whatever a particular registry instance may
        /// hold.
        /// </summary>
        public static string[] ExpectedHandlerKeys()
        {
            IList<IPostingRuleHandler> handlers = CreateAll();
            // The array is sized to the list count and filled by index, so keys[i] belongs to the
            // i-th handler in CreateAll order. Duplicate keys, if any, are copied as they are and
            // not removed.
            var keys = new string[handlers.Count];
            for (int i = 0; i < handlers.Count; i++)
                keys[i] = handlers[i].HandlerKey;
            return keys;
        }
    }
}
