/*
 * Runs three cash money documents through their posting rule handlers: a customer cash payment, an
 * other income document and an other expense document. Each handler's lines are passed to
 * AccountingInvariantPolicy.DemandBalanced. The income and expense checks share MoneyDocument,
 * which fills a draft with one cash payment equal to the total. All three use the
 * PostingBuildContext from Context with the nested Lookup. A check fails by throwing, and Run
 * stops at the first exception.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV015SelfTest
    {
        public static void Run()
        {
            CustomerCashPaymentBalances();
            OtherIncomeBalances();
            OtherExpenseBalances();
        }

        static void CustomerCashPaymentBalances()
        {
            // The total of 1000 is fully covered by the single cash payment of the same amount,
            // tied to the CASH-1 cash account dimension.
            var snap = new AccountingDocumentSnapshot
            {
                Id = 1,
                OrganizationId = 1,
                DocumentType = "CustomerPayment",
                Status = "Draft",
                CurrencyCode = "UAH",
                TotalMinor = 1000,
                CounterpartyStableUid = "CUSTOMER-1",
                AccountingDateLocal = new DateTime(2026, 8, 25),
            };

            snap.Payments.Add(new AccountingDocumentPaymentDraft
            {
                PaymentType = "Cash",
                AmountMinor = 1000,
                DimensionTypeCode = "CashAccount",
                DimensionValueStableUid = "CASH-1",
            });

            var building = new CustomerPaymentV1PostingRuleHandler().Build(Context(), snap);
            AccountingInvariantPolicy.DemandBalanced(building.Lines);
        }

        static void OtherIncomeBalances()
        {
            var snap = MoneyDocument("OtherIncome");
            var building = new OtherIncomeV1PostingRuleHandler().Build(Context(), snap);
            AccountingInvariantPolicy.DemandBalanced(building.Lines);
        }

        static void OtherExpenseBalances()
        {
            var snap = MoneyDocument("OtherExpense");
            var building = new OtherExpenseV1PostingRuleHandler().Build(Context(), snap);
            AccountingInvariantPolicy.DemandBalanced(building.Lines);
        }

        /// <summary>
        /// The type argument becomes DocumentType, so the same payload is reused for each handler
        /// under test; the payment amount and TotalMinor are both 1000.
        /// </summary>
        static AccountingDocumentSnapshot MoneyDocument(string type)
        {
            return new AccountingDocumentSnapshot
            {
                Id = 1,
                OrganizationId = 1,
                DocumentType = type,
                Status = "Draft",
                CurrencyCode = "UAH",
                TotalMinor = 1000,
                AccountingDateLocal = new DateTime(2026, 8, 25),
                Payments =
                {
                    new AccountingDocumentPaymentDraft
                    {
                        PaymentType = "Cash",
                        AmountMinor = 1000,
                        DimensionTypeCode = "CashAccount",
                        DimensionValueStableUid = "CASH-1",
                    },
                },
            };
        }

        /// <summary>
        /// Each call builds a fresh context for document 1 in organization 1 with posting rule
        /// revision 1.
        /// </summary>
        static PostingBuildContext Context()
        {
            return new PostingBuildContext
            {
                AccountingDocumentId = 1,
                OrganizationId = 1,
                AccountingDateLocal = new DateTime(2026, 8, 25),
                PostingRuleRevisionId = 1,
                Accounts = new Lookup(),
            };
        }

        /// <summary>
        /// Resolves every role code to binding 1 and AccountId 1, so all resolved accounts are the
        /// same.
        /// </summary>
        sealed class Lookup : IAccountRoleLookup
        {
            public AccountRoleResolution Resolve(string roleCode)
            {
                return new AccountRoleResolution
                {
                    BindingId = 1,
                    OrganizationId = 1,
                    RoleCode = roleCode,
                    AccountId = 1,
                    EffectiveFrom = new DateTime(2026, 1, 1),
                };
            }
        }
    }
}
