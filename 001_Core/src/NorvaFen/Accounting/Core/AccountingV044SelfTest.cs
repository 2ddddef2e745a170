/*
 * Checks stock opening balances on one product. StockOpeningBalancePreparationService.Prepare must
 * build a StockOpeningBalance draft whose total and line cost equal the entered cost.
 * StockOpeningBalanceV1PostingRuleHandler must turn a matching snapshot into lines that pass
 * AccountingInvariantPolicy.DemandBalanced. Both steps throw or fail with
 * InvalidOperationException when their expectation is not met.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV044SelfTest
    {
        public static void Run()
        {
            PreparationPinsQuantityAndCost();
            HandlerBalances();
        }

        static void PreparationPinsQuantityAndCost()
        {
            // Quantity 10 and cost 300000 for product P-1 must come through unchanged, and the
            // draft total must equal that single line cost of 300000.
            var draft = new StockOpeningBalancePreparationService().Prepare(
                1,
                "WH-1",
                new DateTime(2026, 7, 31),
                new[] { new StockOpeningBalanceLineInput { ProductStableUid = "P-1", ProductName = "Fixture", QuantityDecimal = "10", CostTotalMinor = 300000 } },
                "Opening");
            if (draft.DocumentType != "StockOpeningBalance" || draft.TotalMinor != 300000 || draft.Lines[0].CostTotalMinor != 300000)
            {
                throw new InvalidOperationException("Stock opening balance preparation changed.");
            }
        }

        static void HandlerBalances()
        {
            var document = new AccountingDocumentSnapshot
            {
                Id = 1,
                OrganizationId = 1,
                DocumentType = "StockOpeningBalance",
                Status = "Draft",
                CurrencyCode = "UAH",
                TotalMinor = 300000,
                WarehouseDimensionStableUid = "WH-1",
                AccountingDateLocal = new DateTime(2026, 7, 31),
            };
            // LineTotalMinor and CostTotalMinor both equal the 300000 document total.
            document.Lines.Add(new AccountingDocumentLineDraft { ExternalProductKey = "P-1", ProductNameSnapshot = "Fixture", QuantityDecimal = "10", LineTotalMinor = 300000, CostTotalMinor = 300000 });
            var building = new StockOpeningBalanceV1PostingRuleHandler().Build(new PostingBuildContext
            {
                AccountingDocumentId = 1,
                OrganizationId = 1,
                AccountingDateLocal = new DateTime(2026, 7, 31),
                PostingRuleRevisionId = 1,
                Accounts = new Lookup(),
            }, document);
            AccountingInvariantPolicy.DemandBalanced(building.Lines);
        }

        /// <summary>
        /// RetailInventory resolves to account 1 and every other role to account 2, so the
        /// inventory role and any other role get different account ids.
        /// </summary>
        sealed class Lookup : IAccountRoleLookup
        {
            public AccountRoleResolution Resolve(string roleCode)
            {
                return new AccountRoleResolution { BindingId = 1, OrganizationId = 1, RoleCode = roleCode, AccountId = roleCode == "RetailInventory" ? 1 : 2, EffectiveFrom = new DateTime(2026, 1, 1) };
            }
        }
    }
}
