/*
 * Runs two posting-rule checks through the rule handlers with a fixed account lookup. A goods
 * receipt must produce balanced lines. A supplier payment made by bank transfer must be refused
 * with InvalidOperationException instead of producing postings. Each failed expectation throws
 * InvalidOperationException.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    public static class AccountingV008SelfTest
    {
        public static void Run()
        {
            GoodsReceiptBalances();
            NonCashSupplierPaymentBlocksAutoPosting();
        }

        static void GoodsReceiptBalances()
        {
            var doc = new AccountingDocumentSnapshot
            {
                Id = 1, OrganizationId = 1, DocumentType = "GoodsReceipt", Status = "Draft",
                CurrencyCode = "UAH", TotalMinor = 10000, CounterpartyStableUid = "SUP-1", AccountingDateLocal = new DateTime(2026, 8, 25),
                WarehouseDimensionStableUid = "W-1"
            };
            // Line total and cost are both 10000, equal to the document total.
            doc.Lines.Add(new AccountingDocumentLineDraft { ExternalProductKey = "P-1", ProductNameSnapshot = "X", LineTotalMinor = 10000, CostTotalMinor = 10000 });
            var built = new GoodsReceiptV1PostingRuleHandler().Build(new PostingBuildContext { AccountingDocumentId = 1, OrganizationId = 1, AccountingDateLocal = doc.AccountingDateLocal, PostingRuleRevisionId = 1, Accounts = new Lookup() }, doc);
            AccountingInvariantPolicy.DemandBalanced(built.Lines);
        }

        static void NonCashSupplierPaymentBlocksAutoPosting()
        {
            var doc = new AccountingDocumentSnapshot
            {
                Id = 1, OrganizationId = 1, DocumentType = "SupplierPayment", Status = "Draft",
                CurrencyCode = "UAH", TotalMinor = 100, CounterpartyStableUid = "SUP-1", AccountingDateLocal = new DateTime(2026, 8, 25)
            };
            // A single payment of type "BankTransfer" covers the whole total of 100, so the
            // handler's refusal comes from the payment type and not from an amount mismatch.
            doc.Payments.Add(new AccountingDocumentPaymentDraft { PaymentType = "BankTransfer", AmountMinor = 100 });
            bool blocked = false;
            try { new SupplierPaymentV1PostingRuleHandler().Build(new PostingBuildContext { AccountingDocumentId = 1, OrganizationId = 1, AccountingDateLocal = doc.AccountingDateLocal, PostingRuleRevisionId = 1, Accounts = new Lookup() }, doc); }
            catch (InvalidOperationException) { blocked = true; }
            // Reaching this line without an exception means the handler built postings for the
            // transfer.
            if (!blocked) throw new InvalidOperationException("Unreconciled bank payment auto-posted.");
        }

        /// <summary>
        /// Resolves any role code to account 1 under organization 1, so the handlers always find a
        /// binding.
        /// </summary>
        sealed class Lookup : IAccountRoleLookup
        {
            public AccountRoleResolution Resolve(string roleCode)
            {
                return new AccountRoleResolution { BindingId = 1, OrganizationId = 1, RoleCode = roleCode, AccountId = 1, EffectiveFrom = new DateTime(2026, 1, 1) };
            }
        }
    }
}
