/*
 * Turns NorvaFen purchase-session, supplier-payment, retail-sale and retail-return payloads into
 * accounting document drafts. Each public Project method follows the same path. It first checks
 * the event envelope against the expected event type, entity type and entity id, then validates
 * the payload fields. It then builds a draft with fixed UAH currency and NorvaFen source kind,
 * adds lines and payments, and hands the finished draft to
 * AccountingDocumentPolicy.DemandValidDraft. Warehouse, product and cash-register references
 * become keys from NorvafenAnalyticStableUidPolicy that embed the source installation id. Any
 * failed check throws, so no partial draft is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Integration
{
    /// <summary>
    /// Projects purchase-side events: posted purchase sessions become GoodsReceipt drafts and
    /// posted supplier payments become SupplierPayment drafts, both tied to a supplier counterparty
    /// that the caller has already resolved.
    /// </summary>
    public sealed class NorvafenPurchaseProjectionService
    {
        /// <summary>
        /// The caller supplies organizationId and the supplier mapping; neither is read from the
        /// payload, and the draft lines mirror the purchase items one for one.
        /// </summary>
        public AccountingDocumentDraft ProjectGoodsReceipt(IntegrationEventEnvelope envelope, NorvafenPurchaseSessionPostedPayload payload, long organizationId, ResolvedNorvafenCounterparty supplier)
        {
            // The envelope is checked before the payload null check. With a null payload the id
            // passed is 0, so unless the envelope names entity "0" the envelope mismatch is thrown
            // instead of the ArgumentNullException.
            DemandEnvelope(envelope, "PURCHASE_SESSION_POSTED", "PurchaseSession", payload == null ? 0 : payload.PurchaseSessionId);
            if (payload == null) throw new ArgumentNullException("payload");
            // Rejects non-positive ids or total, an unset document time, a UTC-kind time and an
            // empty item list. Local and Unspecified kinds pass and are relabelled Unspecified
            // below without shifting the clock value.
            if (payload.PurchaseId <= 0 || payload.SupplierId <= 0 || payload.WarehouseId <= 0 || payload.TotalCostMinor <= 0 || payload.DocumentLocalTime == default(DateTime) || payload.DocumentLocalTime.Kind == DateTimeKind.Utc || payload.Items.Count == 0) throw new InvalidOperationException("NorvaFen purchase-session snapshot is incomplete.");
            // The supplier mapping is mandatory here, unlike retail sales where a counterparty is
            // needed only for debt payments. Both the id and the stable uid must be present,
            // although only the id is copied to the draft.
            if (supplier == null || supplier.CounterpartyId <= 0 || string.IsNullOrWhiteSpace(supplier.CounterpartyStableUid)) throw new InvalidOperationException("PURCHASE_SESSION_POSTED requires explicit Supplier -> Accounting Counterparty mapping.");
            // Document and accounting dates are the same source local time. The warehouse key,
            // e.g. NORVAFEN:<installation hex>:Warehouse:7, scopes the warehouse to its source
            // installation, and the memo joins the session and purchase numbers.
            AccountingDocumentDraft draft = new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = "GoodsReceipt",
                DocumentDateLocal = DateTime.SpecifyKind(payload.DocumentLocalTime, DateTimeKind.Unspecified),
                AccountingDateLocal = DateTime.SpecifyKind(payload.DocumentLocalTime, DateTimeKind.Unspecified),
                CurrencyCode = "UAH",
                TotalMinor = payload.TotalCostMinor,
                CounterpartyId = supplier.CounterpartyId,
                SourceKind = "NorvaFen",
                WarehouseDimensionStableUid = NorvafenAnalyticStableUidPolicy.Build(envelope.SourceInstallationId, "Warehouse", payload.WarehouseId),
                Memo = "NorvaFen " + payload.PurchaseSessionNumber + " / " + payload.PurchaseNumber
            };
            // Running sum of line costs, compared with the payload total after the loop; e.g.
            // lines of 1500 and 2500 must add up to a TotalCostMinor of 4000, or the projection
            // throws.
            long itemTotal = 0;
            foreach (NorvafenPurchaseItemPayload item in payload.Items)
            {
                // Each line needs a positive product id and line cost, plus a non-blank name and
                // quantity text; a zero unit cost is allowed, a negative one is not.
                if (item == null || item.ProductId <= 0 || string.IsNullOrWhiteSpace(item.ProductName) || string.IsNullOrWhiteSpace(item.QuantityDecimal) || item.UnitCostMinor < 0 || item.LineCostMinor <= 0) throw new InvalidOperationException("Purchase item snapshot is invalid.");
                // checked makes an overflowing sum throw OverflowException instead of wrapping
                // around to a wrong total.
                itemTotal = checked(itemTotal + item.LineCostMinor);
                // For a goods receipt the line cost serves as both the line total and the cost
                // total. The memo prefers InternalCode and falls back to Sku, which may itself be
                // null.
                draft.Lines.Add(new AccountingDocumentLineDraft
                {
                    ExternalProductKey = NorvafenAnalyticStableUidPolicy.Build(envelope.SourceInstallationId, "Product", item.ProductId),
                    ProductNameSnapshot = item.ProductName.Trim(),
                    UnitCodeSnapshot = string.IsNullOrWhiteSpace(item.UnitName) ? null : item.UnitName.Trim(),
                    QuantityDecimal = item.QuantityDecimal.Trim(),
                    UnitPriceMinor = item.UnitCostMinor,
                    LineTotalMinor = item.LineCostMinor,
                    CostTotalMinor = item.LineCostMinor,
                    Memo = string.IsNullOrWhiteSpace(item.InternalCode) ? item.Sku : item.InternalCode
                });
            }
            // Runs only after every line is built, so a mismatch discards the whole draft.
            if (itemTotal != payload.TotalCostMinor) throw new InvalidOperationException("Purchase-session item cost total mismatch.");
            // Final validation by the shared accounting policy; any exception it throws propagates
            // to the caller unchanged.
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }

        /// <summary>
        /// Builds a SupplierPayment draft with no lines and exactly one payment equal to the
        /// payment amount.
        /// </summary>
        public AccountingDocumentDraft ProjectSupplierPayment(IntegrationEventEnvelope envelope, NorvafenSupplierPaymentPostedPayload payload, long organizationId, ResolvedNorvafenCounterparty supplier)
        {
            DemandEnvelope(envelope, "SUPPLIER_PAYMENT_POSTED", "SupplierPayment", payload == null ? 0 : payload.SupplierPaymentId);
            if (payload == null) throw new ArgumentNullException("payload");
            // PaymentMethod only has to be non-blank here; it is trimmed next, so a value like "
            // Card " is accepted as Card.
            if (payload.SupplierId <= 0 || payload.AmountMinor <= 0 || string.IsNullOrWhiteSpace(payload.PaymentMethod) || payload.DocumentLocalTime == default(DateTime) || payload.DocumentLocalTime.Kind == DateTimeKind.Utc) throw new InvalidOperationException("Supplier payment snapshot is incomplete.");
            if (supplier == null || supplier.CounterpartyId <= 0 || string.IsNullOrWhiteSpace(supplier.CounterpartyStableUid)) throw new InvalidOperationException("SUPPLIER_PAYMENT_POSTED requires Supplier -> Accounting Counterparty mapping.");
            string method = payload.PaymentMethod.Trim();
            // Only these five exact, case-sensitive method names pass; anything else throws rather
            // than being mapped to Other.
            if (method != "Cash" && method != "Card" && method != "BankTransfer" && method != "Other" && method != "External") throw new InvalidOperationException("Unknown supplier payment method.");
            AccountingDocumentDraft draft = new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = "SupplierPayment",
                DocumentDateLocal = DateTime.SpecifyKind(payload.DocumentLocalTime, DateTimeKind.Unspecified),
                AccountingDateLocal = DateTime.SpecifyKind(payload.DocumentLocalTime, DateTimeKind.Unspecified),
                CurrencyCode = "UAH",
                TotalMinor = payload.AmountMinor,
                CounterpartyId = supplier.CounterpartyId,
                SourceKind = "NorvaFen",
                Memo = payload.Comment
            };
            // The payment type is the trimmed method name and its amount equals the document
            // total, so the single payment always covers the whole draft.
            AccountingDocumentPaymentDraft paymentDraft = new AccountingDocumentPaymentDraft { PaymentType = method, AmountMinor = payload.AmountMinor };
            // Cash is the only method that needs a source register, which becomes a CashAccount
            // dimension value; Card, BankTransfer, Other and External payments carry no dimension.
            if (method == "Cash")
            {
                if (!payload.CashRegisterId.HasValue || payload.CashRegisterId.Value <= 0) throw new InvalidOperationException("Cash supplier payment requires source CashRegisterId.");
                paymentDraft.DimensionTypeCode = "CashAccount";
                paymentDraft.DimensionValueStableUid = NorvafenAnalyticStableUidPolicy.Build(envelope.SourceInstallationId, "CashRegister", payload.CashRegisterId.Value);
            }
            draft.Payments.Add(paymentDraft);
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }

        /// <summary>
        /// Identity check for purchase events. Payload hash integrity is demanded first; then the
        /// envelope must come from NorvaFen with the exact event type, entity type and decimal
        /// entity id, and must name an organization key.
        /// </summary>
        private static void DemandEnvelope(IntegrationEventEnvelope envelope, string eventType, string entityType, long entityId)
        {
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            // The != operator on strings compares ordinally and case-sensitively, the same rule
            // the retail DemandEnvelope spells out with string.Equals; entity id 42 must appear as
            // exactly "42".
            if (!string.Equals(envelope.SourceSystem, "NorvaFen", StringComparison.Ordinal) ||
                envelope.EventType != eventType || envelope.SourceEntityType != entityType || envelope.SourceEntityId != entityId.ToString() ||
                string.IsNullOrWhiteSpace(envelope.OrganizationExternalKey)) throw new InvalidOperationException("Integration envelope does not match purchase payload identity/organization.");
        }
    }

    /// <summary>
    /// Snapshot of a posted retail sale as read by ProjectSale. Its single CashRegisterId applies
    /// to every cash payment of the sale, because individual payments carry no register of their
    /// own.
    /// </summary>
    public sealed class NorvafenRetailSalePostedPayload
    {
        public long SaleId { get; set; }
        public string SaleNumber { get; set; }
        public DateTime DurableCreatedAtUtc { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public long WarehouseId { get; set; }
        public long CashRegisterId { get; set; }
        public long? CustomerId { get; set; }
        public long TotalMinor { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so Count checks work on a freshly constructed
        /// payload; an empty list is still rejected at projection time.
        /// </summary>
        public List<NorvafenRetailItemPayload> Items { get; set; } = new List<NorvafenRetailItemPayload>();
        public List<NorvafenRetailPaymentPayload> Payments { get; set; } = new List<NorvafenRetailPaymentPayload>();
    }

    /// <summary>
    /// Same shape as a sale plus OriginalSaleId, which ProjectReturn requires to be positive and
    /// writes into the memo.
    /// </summary>
    public sealed class NorvafenRetailReturnPostedPayload
    {
        public long ReturnId { get; set; }
        public string ReturnNumber { get; set; }
        public long OriginalSaleId { get; set; }
        public DateTime DurableCreatedAtUtc { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public long WarehouseId { get; set; }
        public long CashRegisterId { get; set; }
        public long? CustomerId { get; set; }
        public long TotalMinor { get; set; }
        public List<NorvafenRetailItemPayload> Items { get; set; } = new List<NorvafenRetailItemPayload>();
        public List<NorvafenRetailPaymentPayload> Payments { get; set; } = new List<NorvafenRetailPaymentPayload>();
    }

    /// <summary>
    /// Line snapshot shared by sales and returns. Amounts must be non-negative, and zero line or
    /// cost totals are accepted, unlike purchase lines.
    /// </summary>
    public sealed class NorvafenRetailItemPayload
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string Barcode { get; set; }
        public string Sku { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public string QuantityDecimal { get; set; }
        public long UnitPriceMinor { get; set; }
        public long DiscountMinor { get; set; }
        public long LineTotalMinor { get; set; }
        public long CostTotalMinor { get; set; }
    }

    /// <summary>
    /// For retail projection, PaymentType must trim to Cash, Card or Debt.
    /// </summary>
    public sealed class NorvafenRetailPaymentPayload
    {
        public string PaymentType { get; set; }
        public long AmountMinor { get; set; }
    }

    /// <summary>
    /// A counterparty counts as mapped only when the id is positive and the stable uid is
    /// non-blank.
    /// </summary>
    public sealed class ResolvedNorvafenCounterparty
    {
        public long CounterpartyId { get; set; }
        public string CounterpartyStableUid { get; set; }
    }

    public sealed class NorvafenRetailProjectionPlan
    {
        public long ConnectionId { get; set; }
        public Guid SourceInstallationId { get; set; }
        public Guid SourceEventId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public int SourceEntityVersion { get; set; }
        public string PayloadSha256 { get; set; }
        public string OrganizationExternalKey { get; set; }
        public long OrganizationId { get; set; }
        public long? CounterpartyId { get; set; }
        public string CounterpartyStableUid { get; set; }
        public string ProductDimensionPrefix { get; set; }
        public string WarehouseDimensionStableUid { get; set; }
        public string CashAccountDimensionStableUid { get; set; }
    }

    public static class NorvafenAnalyticStableUidPolicy
    {
        /// <summary>
        /// Builds a dimension key such as "NORVAFEN:&lt;32 upper-case hex digits&gt;:Warehouse:7".
        /// The installation id is part of the key, so equal entity ids from different installations
        /// never collide.
        /// </summary>
        public static string Build(Guid installationId, string entityType, long entityId)
        {
            // Validation comes before formatting, so a Guid.Empty installation or a zero id throws
            // instead of producing a key that could be shared across sources.
            if (installationId==Guid.Empty || string.IsNullOrWhiteSpace(entityType) || entityId<=0) throw new InvalidOperationException("NorvaFen analytic source identity is incomplete.");
            // Format "N" yields 32 hex digits without hyphens, upper-cased here. The entity type
            // is trimmed, so " Product" and "Product" give the same key.
            return "NORVAFEN:" + installationId.ToString("N").ToUpperInvariant() + ":" + entityType.Trim() + ":" + entityId.ToString();
        }
    }

    /// <summary>
    /// Projects retail events: posted sales become RetailSale drafts and posted returns become
    /// CustomerReturn drafts, sharing the same envelope, header, item and payment helpers.
    /// </summary>
    public sealed class NorvafenRetailProjectionService
    {
        /// <summary>
        /// The counterparty is optional: a null one gives a draft with no CounterpartyId, but any
        /// Debt payment makes a valid mapping mandatory.
        /// </summary>
        public AccountingDocumentDraft ProjectSale(IntegrationEventEnvelope envelope, NorvafenRetailSalePostedPayload payload, long organizationId, ResolvedNorvafenCounterparty counterparty)
        {
            DemandEnvelope(envelope, "SALE_POSTED", "Sale", payload == null ? 0 : payload.SaleId);
            if (payload == null) throw new ArgumentNullException("payload");
            // Requires a number, a non-UTC local time, positive warehouse, register and total, and
            // at least one item and one payment before any draft work starts.
            DemandCommonPayload(payload.SaleNumber, payload.DocumentLocalTime, payload.WarehouseId, payload.CashRegisterId, payload.TotalMinor, payload.Items.Count, payload.Payments.Count);
            bool hasDebt = false;
            // A single Debt payment of any amount is enough to trigger the counterparty
            // requirement below.
            foreach (NorvafenRetailPaymentPayload p in payload.Payments) if (string.Equals(p.PaymentType, "Debt", StringComparison.Ordinal)) hasDebt = true;
            if (hasDebt && (counterparty == null || counterparty.CounterpartyId <= 0 || string.IsNullOrWhiteSpace(counterparty.CounterpartyStableUid))) throw new InvalidOperationException("Debt SALE_POSTED requires an explicit Accounting counterparty mapping.");
            // When a counterparty is given, its id is copied even if no payment is Debt, without
            // the mapping checks.
            AccountingDocumentDraft draft = new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = "RetailSale",
                DocumentDateLocal = NormalizeSourceLocal(payload.DocumentLocalTime),
                AccountingDateLocal = NormalizeSourceLocal(payload.DocumentLocalTime),
                CurrencyCode = "UAH",
                TotalMinor = payload.TotalMinor,
                CounterpartyId = counterparty == null ? (long?)null : counterparty.CounterpartyId,
                SourceKind = "NorvaFen",
                WarehouseDimensionStableUid = NorvafenAnalyticStableUidPolicy.Build(envelope.SourceInstallationId, "Warehouse", payload.WarehouseId),
                Memo = "NorvaFen " + payload.SaleNumber
            };
            // Items and payments are projected in payload order; the first invalid one throws, and
            // the half-built draft is discarded.
            foreach (NorvafenRetailItemPayload item in payload.Items) draft.Lines.Add(ProjectItem(envelope, item));
            // Every payment receives the sale-level CashRegisterId, which ProjectPayment uses only
            // for Cash.
            foreach (NorvafenRetailPaymentPayload payment in payload.Payments) draft.Payments.Add(ProjectPayment(envelope, payload.CashRegisterId, payment));
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }

        /// <summary>
        /// Mirrors ProjectSale, but uses the CustomerReturn document type and requires a reference
        /// to the original sale.
        /// </summary>
        public AccountingDocumentDraft ProjectReturn(IntegrationEventEnvelope envelope, NorvafenRetailReturnPostedPayload payload, long organizationId, ResolvedNorvafenCounterparty counterparty)
        {
            DemandEnvelope(envelope, "SALE_RETURN_POSTED", "SaleReturn", payload == null ? 0 : payload.ReturnId);
            if (payload == null) throw new ArgumentNullException("payload");
            if (payload.OriginalSaleId <= 0) throw new InvalidOperationException("SALE_RETURN_POSTED original sale id is required.");
            DemandCommonPayload(payload.ReturnNumber, payload.DocumentLocalTime, payload.WarehouseId, payload.CashRegisterId, payload.TotalMinor, payload.Items.Count, payload.Payments.Count);
            bool hasDebt = false;
            foreach (NorvafenRetailPaymentPayload p in payload.Payments) if (string.Equals(p.PaymentType, "Debt", StringComparison.Ordinal)) hasDebt = true;
            if (hasDebt && (counterparty == null || counterparty.CounterpartyId <= 0 || string.IsNullOrWhiteSpace(counterparty.CounterpartyStableUid))) throw new InvalidOperationException("Debt SALE_RETURN_POSTED requires an explicit Accounting counterparty mapping.");
            // The memo records the return number and the original sale id, e.g. "NorvaFen R-5;
            // original Sale #42".
            AccountingDocumentDraft draft = new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = "CustomerReturn",
                DocumentDateLocal = NormalizeSourceLocal(payload.DocumentLocalTime),
                AccountingDateLocal = NormalizeSourceLocal(payload.DocumentLocalTime),
                CurrencyCode = "UAH",
                TotalMinor = payload.TotalMinor,
                CounterpartyId = counterparty == null ? (long?)null : counterparty.CounterpartyId,
                SourceKind = "NorvaFen",
                WarehouseDimensionStableUid = NorvafenAnalyticStableUidPolicy.Build(envelope.SourceInstallationId, "Warehouse", payload.WarehouseId),
                Memo = "NorvaFen " + payload.ReturnNumber + "; original Sale #" + payload.OriginalSaleId.ToString()
            };
            foreach (NorvafenRetailItemPayload item in payload.Items) draft.Lines.Add(ProjectItem(envelope, item));
            foreach (NorvafenRetailPaymentPayload payment in payload.Payments) draft.Payments.Add(ProjectPayment(envelope, payload.CashRegisterId, payment));
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }

        /// <summary>
        /// Copies one retail item into a line draft. The quantity stays the trimmed source text,
        /// and the product key is scoped to the installation like the warehouse key.
        /// </summary>
        private static AccountingDocumentLineDraft ProjectItem(IntegrationEventEnvelope envelope, NorvafenRetailItemPayload item)
        {
            // Every amount may be zero but not negative; the id, name and quantity text must be
            // present.
            if (item == null || item.ProductId <= 0 || string.IsNullOrWhiteSpace(item.ProductName) || string.IsNullOrWhiteSpace(item.QuantityDecimal) || item.UnitPriceMinor < 0 || item.DiscountMinor < 0 || item.LineTotalMinor < 0 || item.CostTotalMinor < 0) throw new InvalidOperationException("NorvaFen retail item snapshot is invalid.");
            return new AccountingDocumentLineDraft
            {
                ExternalProductKey = NorvafenAnalyticStableUidPolicy.Build(envelope.SourceInstallationId, "Product", item.ProductId),
                ProductNameSnapshot = item.ProductName.Trim(),
                UnitCodeSnapshot = string.IsNullOrWhiteSpace(item.UnitName) ? null : item.UnitName.Trim(),
                QuantityDecimal = item.QuantityDecimal.Trim(),
                UnitPriceMinor = item.UnitPriceMinor,
                LineTotalMinor = item.LineTotalMinor,
                CostTotalMinor = item.CostTotalMinor,
                Memo = string.IsNullOrWhiteSpace(item.InternalCode) ? item.Sku : item.InternalCode
            };
        }

        /// <summary>
        /// Maps one retail payment. Only Cash gains a dimension, which points at the sale's
        /// register as a CashAccount value; Card and Debt get none.
        /// </summary>
        private static AccountingDocumentPaymentDraft ProjectPayment(IntegrationEventEnvelope envelope, long cashRegisterId, NorvafenRetailPaymentPayload payment)
        {
            // Each payment needs a positive amount, so a zero-value payment rejects the whole
            // document.
            if (payment == null || string.IsNullOrWhiteSpace(payment.PaymentType) || payment.AmountMinor <= 0) throw new InvalidOperationException("NorvaFen retail payment snapshot is invalid.");
            string type = payment.PaymentType.Trim();
            // The match is exact and case-sensitive after trimming, so purchase-side methods such
            // as BankTransfer are not valid here.
            if (type != "Cash" && type != "Card" && type != "Debt") throw new InvalidOperationException("Unknown NorvaFen retail payment type: " + type + ".");
            AccountingDocumentPaymentDraft result = new AccountingDocumentPaymentDraft { PaymentType = type, AmountMinor = payment.AmountMinor };
            if (type == "Cash") { result.DimensionTypeCode = "CashAccount"; result.DimensionValueStableUid = NorvafenAnalyticStableUidPolicy.Build(envelope.SourceInstallationId, "CashRegister", cashRegisterId); }
            return result;
        }

        /// <summary>
        /// Applies the same identity rules as the purchase check, but a missing organization key
        /// gets its own message, since the organization is never derived from the store.
        /// </summary>
        private static void DemandEnvelope(IntegrationEventEnvelope envelope, string eventType, string entityType, long entityId)
        {
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            if (!string.Equals(envelope.SourceSystem, "NorvaFen", StringComparison.Ordinal) ||
                !string.Equals(envelope.EventType, eventType, StringComparison.Ordinal) || !string.Equals(envelope.SourceEntityType, entityType, StringComparison.Ordinal) ||
                envelope.SourceEntityId != entityId.ToString()) throw new InvalidOperationException("Integration envelope does not match retail payload identity.");
            if (string.IsNullOrWhiteSpace(envelope.OrganizationExternalKey)) throw new InvalidOperationException("NorvaFen event has no legal/accounting OrganizationExternalKey. Do not guess Organization from store.");
        }

        /// <summary>
        /// Shared header check for sales and returns. registerId must be positive even when no
        /// payment is Cash, because it is checked unconditionally.
        /// </summary>
        private static void DemandCommonPayload(string number, DateTime localTime, long warehouseId, long registerId, long total, int items, int payments)
        {
            if (string.IsNullOrWhiteSpace(number) || localTime == default(DateTime) || localTime.Kind == DateTimeKind.Utc || warehouseId <= 0 || registerId <= 0 || total <= 0 || items <= 0 || payments <= 0) throw new InvalidOperationException("NorvaFen retail durable snapshot is incomplete.");
        }

        /// <summary>
        /// Relabels Local or Unspecified times as Unspecified without converting them, so 14:30
        /// stays 14:30; UTC values never get here because DemandCommonPayload rejects them.
        /// </summary>
        private static DateTime NormalizeSourceLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        }
    }
}
