/*
 * Checks InventoryMovementProjectionService.Project on one-line drafts built by Doc. A RetailSale
 * must project one Out movement, a GoodsReceipt an In movement, and a SupplierPayment no
 * movements. The ProjectionSha256 fingerprint must change when only the line cost changes. Each
 * draft has quantity 1.250, the given total as unit price and line total, and the given cost.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV036SelfTest
    {
        public static void Run()
        {
            SaleProjectsOut();
            ReceiptProjectsIn();
            NonStockProjectsEmpty();
            FingerprintChanges();
        }
        /// <summary>
        /// The total argument fills TotalMinor, UnitPriceMinor and LineTotalMinor, while cost fills
        /// only CostTotalMinor, so a projected cost can be told apart from the selling amount.
        /// </summary>
        static AccountingDocumentDraft Doc(string type, long total, long cost)
        {
            return new AccountingDocumentDraft
            {
                OrganizationId = 1,
                DocumentType = type,
                DocumentDateLocal = new DateTime(2026, 8, 25),
                AccountingDateLocal = new DateTime(2026, 8, 25),
                CurrencyCode = "UAH",
                TotalMinor = total,
                SourceKind = "NorvaFen",
                WarehouseDimensionStableUid = "WH-1",
                Lines =
                {
                    new AccountingDocumentLineDraft
                    {
                        ExternalProductKey = "P-1",
                        ProductNameSnapshot = "Fixture",
                        QuantityDecimal = "1.250",
                        UnitPriceMinor = total,
                        LineTotalMinor = total,
                        CostTotalMinor = cost,
                    },
                },
            };
        }
        static void SaleProjectsOut()
        {
            // Quantity 1.250 is 1,250,000 microunits, and a sale moves stock out, so the signed
            // quantity is -1,250,000. The signed cost is -1200, taken from the cost rather than
            // the 2000 total.
            var plan = new InventoryMovementProjectionService().Project(Doc("RetailSale", 2000, 1200));
            if (!plan.IsStockBearing || plan.Movements.Count != 1 || plan.Movements[0].Direction != "Out" ||
                plan.SignedQuantityMicrounits != -1250000 || plan.SignedCostMinor != -1200)
            {
                throw new InvalidOperationException("RetailSale inventory projection changed.");
            }
        }
        static void ReceiptProjectsIn()
        {
            var plan = new InventoryMovementProjectionService().Project(Doc("GoodsReceipt", 1200, 1200));
            if (plan.Movements[0].Direction != "In" || plan.SignedCostMinor != 1200)
            {
                throw new InvalidOperationException("GoodsReceipt inventory projection changed.");
            }
        }
        static void NonStockProjectsEmpty()
        {
            // Even with no movements, the plan must carry a non-blank ProjectionSha256.
            var plan = new InventoryMovementProjectionService().Project(Doc("SupplierPayment", 1200, 1200));
            if (plan.IsStockBearing || plan.Movements.Count != 0 || string.IsNullOrWhiteSpace(plan.ProjectionSha256))
            {
                throw new InvalidOperationException("Non-stock document unexpectedly created inventory movements.");
            }
        }
        static void FingerprintChanges()
        {
            var service = new InventoryMovementProjectionService();
            var first = service.Project(Doc("RetailSale", 2000, 1200));
            // Only the cost changes, from 1200 to 1201, so differing fingerprints show that the
            // cost is part of the hashed content.
            var changed = Doc("RetailSale", 2000, 1201);
            var second = service.Project(changed);
            if (first.ProjectionSha256 == second.ProjectionSha256)
            {
                throw new InvalidOperationException("Inventory projection fingerprint ignored cost mutation.");
            }
        }
    }
}
