/*
 * Guards two behaviours against change. The sale payload deserializer must map camelCase JSON
 * keys, nulls and nested item and payment arrays onto the sale payload type. The inbox state
 * policy must allow an event in NeedsReview to return to Received. Each failure throws
 * InvalidOperationException.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    /// <summary>
    /// Regression guards for payload mapping and InboxStatePolicy.
    /// </summary>
    public static class AccountingV021SelfTest
    {
        public static void Run()
        {
            CamelCaseSalePayloadDeserializes();
            NeedsReviewCanBeRequeued();
        }

        static void CamelCaseSalePayloadDeserializes()
        {
            // Keys are camelCase, and customerId and barcode are explicit nulls. The quantity is a
            // string, "1.000", not a number.
            var payload = "{\"saleId\":10,\"saleNumber\":\"S-10\",\"warehouseId\":1,\"cashRegisterId\":1,\"customerId\":null,\"totalMinor\":10000,\"items\":[{\"productId\":5,\"internalCode\":\"P5\",\"barcode\":null,\"sku\":\"SKU5\",\"productName\":\"Fixture\",\"unitName\":\"шт\",\"quantityDecimal\":\"1.000\",\"unitPriceMinor\":10000,\"discountMinor\":0,\"lineTotalMinor\":10000,\"costTotalMinor\":6500}],\"payments\":[{\"paymentType\":\"Cash\",\"amountMinor\":10000}]}";
            var sale = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenRetailSalePostedPayload>(payload);
            // Only SaleId, TotalMinor, item and payment counts, the item cost and the payment type
            // are checked.
            if (sale.SaleId != 10 || sale.TotalMinor != 10000 || sale.Items.Count != 1 ||
                sale.Items[0].CostTotalMinor != 6500 || sale.Payments.Count != 1 || sale.Payments[0].PaymentType != "Cash")
                throw new InvalidOperationException("Camel-case NorvaFen accounting payload mapping changed.");
        }

        static void NeedsReviewCanBeRequeued()
        {
            // Allowing NeedsReview to move back to Received lets a reviewed event be queued for
            // processing again.
            if (!IntegrationInboxStatePolicy.IsLegalTransition(
                    "NeedsReview",
                    "Received"))
                throw new InvalidOperationException("Reviewed IntegrationInbox event cannot be requeued.");
        }
    }
}
