/*
 * Runs three projection and posting checks, each throwing InvalidOperationException when its
 * expectation fails. StableUidDeterministic calls Build twice with the same inputs and requires
 * equal results. MissingOrganizationBlocked requires ProjectSale to reject a sale event whose
 * envelope sets no organization external key. CustomerReturnBalances builds posting lines for a
 * one-line return and demands that they balance. The nested Lookup resolves every role code to
 * account 1, binding 1 and organization 1.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    public static class AccountingV007SelfTest
    {
        public static void Run()
        {
            StableUidDeterministic();
            MissingOrganizationBlocked();
            CustomerReturnBalances();
        }

        static void StableUidDeterministic()
        {
            Guid inst = Guid.Parse("35AAB924-73A6-47A9-BE46-5D031192DA02");
            var a = NorvafenAnalyticStableUidPolicy.Build(inst, "Product", 10L);
            var b = NorvafenAnalyticStableUidPolicy.Build(inst, "Product", 10L);
            if (a != b) throw new InvalidOperationException("Stable analytic uid drift.");
        }

        static void MissingOrganizationBlocked()
        {
            var payload = "{\"saleId\":1}";
            // No organization key is assigned on the envelope, and OccurredAtUtc is left at its
            // default.
            var env = new IntegrationEventEnvelope
            {
                EventId = Guid.NewGuid(),
                EventType = "SALE_POSTED",
                SchemaVersion = 1,
                SourceSystem = "NorvaFen",
                SourceInstallationId = Guid.NewGuid(),
                SourceEntityType = "Sale",
                SourceEntityId = "1",
                SourceEntityVersion = 1,
                PayloadJson = payload,
                PayloadSha256 = IntegrationEventHashPolicy.ComputePayloadSha256(payload)
            };
            // Sale total, item line total and cash payment all equal 100, so the only input that
            // differs from a valid sale is the missing organization.
            var sale = new NorvafenRetailSalePostedPayload
            {
                SaleId = 1, SaleNumber = "SALE-000001",
                DocumentLocalTime = new DateTime(2026, 8, 25, 10, 0, 0),
                DurableCreatedAtUtc = DateTime.UtcNow, WarehouseId = 1, CashRegisterId = 1, TotalMinor = 100
            };
            sale.Items.Add(new NorvafenRetailItemPayload { ProductId = 1, ProductName = "X", QuantityDecimal = "1", UnitPriceMinor = 100, LineTotalMinor = 100, CostTotalMinor = 50 });
            sale.Payments.Add(new NorvafenRetailPaymentPayload { PaymentType = "Cash", AmountMinor = 100 });
            var svc = new NorvafenRetailProjectionService();
            bool failed = false;
            // Any InvalidOperationException counts as a pass, including ones raised for other
            // reasons. The last argument is null.
            try { svc.ProjectSale(env, sale, 1, null); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException("Missing organization key was accepted.");
        }

        static void CustomerReturnBalances()
        {
            var doc = new AccountingDocumentSnapshot
            {
                Id = 1, OrganizationId = 1, DocumentType = "CustomerReturn", Status = "Draft",
                CurrencyCode = "UAH", TotalMinor = 100, AccountingDateLocal = new DateTime(2026, 8, 25), WarehouseDimensionStableUid = "W"
            };
            // Line total 100 matches the document total and the cash refund of 100. Cost 50 gives
            // a separate amount that the built lines must also keep balanced.
            doc.Lines.Add(new AccountingDocumentLineDraft { ExternalProductKey = "P", ProductNameSnapshot = "X", LineTotalMinor = 100, CostTotalMinor = 50 });
            doc.Payments.Add(new AccountingDocumentPaymentDraft { PaymentType = "Cash", AmountMinor = 100 });
            var built = new CustomerReturnV1PostingRuleHandler().Build(new PostingBuildContext { AccountingDocumentId = 1, OrganizationId = 1, AccountingDateLocal = doc.AccountingDateLocal, PostingRuleRevisionId = 1, Accounts = new Lookup() }, doc);
            AccountingInvariantPolicy.DemandBalanced(built.Lines);
        }

        /// <summary>
        /// Every role resolves to the same account, so the balance check covers amounts only, not
        /// account choice.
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
