/*
 * Builds draft accounting documents from manual input: goods receipts with product lines, and
 * customer or supplier payments. Each factory validates its arguments in turn, strips the date's
 * kind, and fills an AccountingDocumentDraft with its lines or payment. The draft is handed to
 * AccountingDocumentPolicy.DemandValidDraft only after the total is set, so that final check sees
 * the finished document. IsEditableManualType lists which document types this manual flow treats
 * as editable.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class PrimaryGoodsReceiptLineInput
    {
        public string ProductStableUid { get; set; }
        public string ProductName { get; set; }
        public string UnitCode { get; set; }
        public string QuantityDecimal { get; set; }
        public long UnitCostMinor { get; set; }
        public string Memo { get; set; }
    }

    public static class PrimaryAccountingDocumentFactory
    {
        public const string GoodsReceipt = "GoodsReceipt";
        public const string SupplierPayment = "SupplierPayment";
        public const string CustomerPayment = "CustomerPayment";

        /// <summary>
        /// Validation runs in a fixed order: organization, date, supplier, warehouse, then the line
        /// collection. The first missing value decides which message the user sees.
        /// </summary>
        public static AccountingDocumentDraft CreateGoodsReceipt(
            long organizationId,
            DateTime dateLocal,
            string currencyCode,
            long supplierId,
            string warehouseStableUid,
            IEnumerable<PrimaryGoodsReceiptLineInput> lines,
            string memo)
        {
            if (organizationId <= 0) throw new InvalidOperationException("Організація є обов’язковою.");
            if (dateLocal == default(DateTime)) throw new InvalidOperationException("Дата надходження є обов’язковою.");
            if (supplierId <= 0) throw new InvalidOperationException("Оберіть постачальника.");
            if (string.IsNullOrWhiteSpace(warehouseStableUid)) throw new InvalidOperationException("Оберіть склад оприбуткування.");
            if (lines == null) throw new ArgumentNullException("lines");

            // The kind is set to Unspecified so the date is kept as a calendar date without UTC or
            // local meaning. The same value is used for both the document date and the accounting
            // date.
            var date = DateTime.SpecifyKind(dateLocal, DateTimeKind.Unspecified);
            var document = new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = GoodsReceipt,
                DocumentDateLocal = date,
                AccountingDateLocal = date,
                CurrencyCode = BusinessDirectoryPolicy.DemandCurrency(currencyCode),
                CounterpartyId = supplierId,
                SourceKind = "Manual",
                WarehouseDimensionStableUid = warehouseStableUid.Trim(),
                Memo = Clean(memo)
            };

            // Running total of rounded line totals in minor units. It uses checked addition, so a
            // sum beyond long range throws OverflowException instead of wrapping.
            long total = 0;
            foreach (var source in lines)
            {
                if (source == null || string.IsNullOrWhiteSpace(source.ProductStableUid) || string.IsNullOrWhiteSpace(source.ProductName))
                    throw new InvalidOperationException("Кожен рядок надходження повинен містити товар.");
                if (source.UnitCostMinor <= 0) throw new InvalidOperationException("Ціна одиниці товару повинна бути більшою за нуль.");

                // The parsed quantity is written back through FormatMicrounits, so the draft
                // stores the normalized form and not the user's raw text.
                var quantity = InventoryQuantityPolicy.ParsePositiveMicrounits(source.QuantityDecimal);
                var lineTotal = CalculateLineTotalMinor(quantity, source.UnitCostMinor);
                total = checked(total + lineTotal);
                document.Lines.Add(new AccountingDocumentLineDraft
                {
                    ExternalProductKey = source.ProductStableUid.Trim(),
                    ProductNameSnapshot = source.ProductName.Trim(),
                    UnitCodeSnapshot = string.IsNullOrWhiteSpace(source.UnitCode) ? "pcs" : source.UnitCode.Trim(),
                    QuantityDecimal = InventoryQuantityPolicy.FormatMicrounits(quantity),
                    UnitPriceMinor = source.UnitCostMinor,
                    LineTotalMinor = lineTotal,
                    CostTotalMinor = lineTotal,
                    Memo = Clean(source.Memo)
                });
            }

            // Checked after the loop, so an empty sequence and a sequence that was never iterated
            // both end here.
            if (document.Lines.Count == 0) throw new InvalidOperationException("Додайте щонайменше один товарний рядок.");
            document.TotalMinor = total;
            AccountingDocumentPolicy.DemandValidDraft(document);
            return document;
        }

        /// <summary>
        /// Produces one payment document with exactly one payment line for the full amount.
        /// fromCustomer selects CustomerPayment or SupplierPayment. The memo is cleaned and copied
        /// to both the document and the payment line.
        /// </summary>
        public static AccountingDocumentDraft CreatePayment(
            long organizationId,
            DateTime dateLocal,
            bool fromCustomer,
            long counterpartyId,
            long amountMinor,
            string moneyKind,
            string moneyAnalyticStableUid,
            string currencyCode,
            string memo)
        {
            if (organizationId <= 0) throw new InvalidOperationException("Організація є обов’язковою.");
            if (dateLocal == default(DateTime)) throw new InvalidOperationException("Дата платежу є обов’язковою.");
            if (counterpartyId <= 0) throw new InvalidOperationException("Оберіть контрагента.");
            if (amountMinor <= 0) throw new InvalidOperationException("Сума платежу повинна бути більшою за нуль.");
            if (string.IsNullOrWhiteSpace(moneyAnalyticStableUid)) throw new InvalidOperationException("Оберіть касу або банківський рахунок.");

            string paymentType;
            string dimensionType;
            // moneyKind must be exactly "Cash" or "Bank", compared case-sensitively. "Cash" gives
            // payment type Cash on a CashAccount dimension. "Bank" gives BankTransfer on a
            // BankAccount dimension. Any other value, including "cash", throws.
            if (moneyKind == "Cash") { paymentType = "Cash"; dimensionType = "CashAccount"; }
            else if (moneyKind == "Bank") { paymentType = "BankTransfer"; dimensionType = "BankAccount"; }
            else throw new InvalidOperationException("Платіж підтримує лише активну касу або банківський рахунок.");

            var date = DateTime.SpecifyKind(dateLocal, DateTimeKind.Unspecified);
            var document = new AccountingDocumentDraft
            {
                OrganizationId = organizationId,
                DocumentType = fromCustomer ? CustomerPayment : SupplierPayment,
                DocumentDateLocal = date,
                AccountingDateLocal = date,
                CurrencyCode = BusinessDirectoryPolicy.DemandCurrency(currencyCode),
                TotalMinor = amountMinor,
                CounterpartyId = counterpartyId,
                SourceKind = "Manual",
                Memo = Clean(memo)
            };
            document.Payments.Add(new AccountingDocumentPaymentDraft
            {
                PaymentType = paymentType,
                AmountMinor = amountMinor,
                DimensionTypeCode = dimensionType,
                DimensionValueStableUid = moneyAnalyticStableUid.Trim(),
                Memo = Clean(memo)
            });
            AccountingDocumentPolicy.DemandValidDraft(document);
            return document;
        }

        public static bool IsEditableManualType(string documentType)
        {
            // Two of the five accepted types, "InventoryTransfer" and "InventoryWriteOff", are
            // matched as literals because this factory has no constants for them.
            return documentType == GoodsReceipt || documentType == SupplierPayment || documentType == CustomerPayment || documentType == "InventoryTransfer" || documentType == "InventoryWriteOff";
        }

        /// <summary>
        /// Treats the quantity as millionths of a unit. It multiplies by the unit cost, divides by
        /// 1,000,000 and rounds half away from zero. Example: 2,500,000 × 1,999 = 4,997,500,000,
        /// divided gives 4,997.5, which rounds to 4,998. A result of zero throws, for instance 1
        /// microunit at cost 1 giving 0.000001. Very large operands can make decimal.Multiply throw
        /// OverflowException before the range check is reached.
        /// </summary>
        private static long CalculateLineTotalMinor(long quantityMicrounits, long unitCostMinor)
        {
            var value = decimal.Round(decimal.Divide(decimal.Multiply(quantityMicrounits, unitCostMinor), 1000000m), 0, MidpointRounding.AwayFromZero);
            if (value <= 0 || value > (decimal)long.MaxValue) throw new InvalidOperationException("Сума товарного рядка виходить за допустимі межі.");
            return (long)value;
        }

        /// <summary>
        /// Whitespace-only text becomes null. Anything else is trimmed.
        /// </summary>
        private static string Clean(string value) { return string.IsNullOrWhiteSpace(value) ? null : value.Trim(); }
    }
}
