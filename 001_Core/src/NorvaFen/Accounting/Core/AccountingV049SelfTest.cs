using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks a stocktake shortage in two ways. StocktakeShortageV1PostingRuleHandler must build
    /// lines that pass AccountingInvariantPolicy.DemandBalanced. InventoryMovementProjectionService
    /// must project the same line as one AdjustmentOut movement in direction Out.
    /// </summary>
    public static class AccountingV049SelfTest
    {
        public static void Run()
        {
            var document = new AccountingDocumentSnapshot { Id = 1, OrganizationId = 1, DocumentType = "StocktakeShortage", Status = "Draft", CurrencyCode = "UAH", TotalMinor = 30000, WarehouseDimensionStableUid = "WH", AccountingDateLocal = new DateTime(2026, 8, 20) };
            document.Lines.Add(new AccountingDocumentLineDraft { ExternalProductKey = "P", ProductNameSnapshot = "P", QuantityDecimal = "1", LineTotalMinor = 30000, CostTotalMinor = 30000 });
            // The context mirrors the document's organization and accounting date, with posting
            // rule revision 1.
            var building = new StocktakeShortageV1PostingRuleHandler().Build(new PostingBuildContext { AccountingDocumentId = 1, OrganizationId = 1, AccountingDateLocal = document.AccountingDateLocal, PostingRuleRevisionId = 1, Accounts = new Lookup() }, document);
            AccountingInvariantPolicy.DemandBalanced(building.Lines);
            // The draft repeats the snapshot's type, dates, currency, total and warehouse, so both
            // paths see the same shortage of 30000.
            var draft = new AccountingDocumentDraft { OrganizationId = 1, DocumentType = "StocktakeShortage", DocumentDateLocal = document.AccountingDateLocal, AccountingDateLocal = document.AccountingDateLocal, CurrencyCode = "UAH", TotalMinor = 30000, SourceKind = "System", WarehouseDimensionStableUid = "WH" };
            draft.Lines.Add(document.Lines[0]);
            // A cost of 30000 leaving stock gives a signed cost of -30000.
            var plan = new InventoryMovementProjectionService().Project(draft);
            if (plan.Movements.Count != 1 || plan.Movements[0].MovementKind != "AdjustmentOut" || plan.Movements[0].Direction != "Out" || plan.SignedCostMinor != -30000) throw new InvalidOperationException("Shortage inventory projection changed.");
        }
        /// <summary>
        /// RetailInventory resolves to account 1 and any other role to account 2.
        /// </summary>
        sealed class Lookup : IAccountRoleLookup
        {
            public AccountRoleResolution Resolve(string role)
            {
                return new AccountRoleResolution { BindingId = 1, OrganizationId = 1, RoleCode = role, AccountId = role == "RetailInventory" ? 1 : 2, EffectiveFrom = new DateTime(2026, 1, 1) };
            }
        }
    }
}
