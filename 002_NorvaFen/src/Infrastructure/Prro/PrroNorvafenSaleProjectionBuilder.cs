/*
 * Converts a Posted Sale or SaleReturn into a PrroFiscalReceiptDocument entirely in memory. Each
 * line takes fiscal fields from the product metadata resolver, payments go through the payment
 * mapper, and caller-supplied tax rows are copied after their own checks. ValidateProjection then
 * cross-checks row numbering, decimal precision, tax-letter coverage, totals and header codes.
 * Every rule violation throws InvalidOperationException, so a document is returned only after it
 * has passed validation. The Money and Quantity helpers are shared by both paths and also used
 * directly by ValidateProjection.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Pure in-memory projection. It never opens the database and adapts any
    /// projection-shaped local sale DTO only through non-UI local provisional
    /// ProductCode.
    /// </summary>
    public sealed class PrroNorvafenSaleProjectionBuilder
    {
        /// <summary>
        /// Resolver and mapper are never null after construction because the constructor
        /// substitutes the Unconfigured implementations for null arguments.
        /// </summary>
        private readonly IPrroNativeProductFiscalMetadataResolver _products;
        private readonly IPrroNativePaymentMapper _payments;

        /// <summary>
        /// Chains to the two-argument constructor with an Unconfigured payment mapper.
        /// </summary>
        public PrroNorvafenSaleProjectionBuilder(IPrroNativeProductFiscalMetadataResolver products)
            : this(products, new UnconfiguredPrroNativePaymentMapper())
        {
        }

        public PrroNorvafenSaleProjectionBuilder(
            IPrroNativeProductFiscalMetadataResolver products,
            IPrroNativePaymentMapper payments)
        {
            _products = products ?? new UnconfiguredPrroNativeProductFiscalMetadataResolver();
            _payments = payments ?? new UnconfiguredPrroNativePaymentMapper();
        }

        public PrroFiscalReceiptDocument BuildSale(
            Sale sale,
            PrroFiscalXmlCoreHeader header,
            IList<PrroFiscalReceiptTax> explicitTaxes)
        {
            // Uses fiscal profile id 0, which is only passed on to the payment mapper.
            return BuildSale(0, sale, header, explicitTaxes);
        }

        public PrroFiscalReceiptDocument BuildSale(
            long fiscalProfileId,
            Sale sale,
            PrroFiscalXmlCoreHeader header,
            IList<PrroFiscalReceiptTax> explicitTaxes)
        {
            if (sale == null) throw new ArgumentNullException("sale");
            if (header == null) throw new ArgumentNullException("header");
            if (sale.Id <= 0) throw new InvalidOperationException("Sale.Id is invalid.");
            // The status comparison ignores case, so "posted" is accepted as well.
            if (!string.Equals(sale.Status, "Posted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Only Posted sales can enter Native PRRO projection.");
            if (sale.Items == null || sale.Items.Count == 0)
                throw new InvalidOperationException("Sale has no items.");

            // The document codes are overwritten on the clone, not on the caller's header object.
            var fiscalHeader = header.Clone();
            fiscalHeader.DocumentTypeCode = 0; // CHECK001
            fiscalHeader.DocumentSubTypeCode = 0; // regular Sale
            fiscalHeader.ReturnFiscalDocumentNumber = null;

            // Money rejects negative values and more than two decimals, so a TotalAmount of 10.005
            // throws here. The sale's DiscountSum comes from the header amount, not from the
            // lines.
            var document = new PrroFiscalReceiptDocument
            {
                Kind = "Sale",
                Header = fiscalHeader,
                SourceDocumentId = sale.Id,
                SourceDocumentNumber = sale.Number,
                TotalSum = Money(sale.TotalAmount, "Sale.TotalAmount"),
                DiscountSum = Money(sale.DiscountAmount, "Sale.DiscountAmount")
            };

            for (var index = 0; index < sale.Items.Count; index++)
            {
                var source = sale.Items[index];
                if (source == null)
                    throw new InvalidOperationException("Sale contains a null item.");

                // Metadata must resolve to the same product id or DemandProduct throws before any
                // field is read.
                var metadata = DemandProduct(source.ProductId);
                // For sales, a blank resolver fiscal code falls back to the item's InternalCode;
                // the return path has no such fallback.
                var code = FirstNonEmpty(metadata.FiscalCode, source.InternalCode);
                if (string.IsNullOrWhiteSpace(code))
                    throw new InvalidOperationException(
                        "Native PRRO product #" + source.ProductId + " has no fiscal CODE.");

                // RowNumber is index + 1 to satisfy the 1..N check in ValidateProjection.
                // DiscountType is 0 only for a positive line discount and null otherwise, while
                // DiscountSum is still written, as 0 when there is no discount.
                document.Items.Add(new PrroFiscalReceiptItem
                {
                    RowNumber = index + 1,
                    ProductId = source.ProductId,
                    Code = code,
                    Barcode = FirstNonEmpty(metadata.Barcode, source.Barcode),
                    Uktzed = metadata.Uktzed,
                    Name = DemandText(source.ProductName, "product name", 512),
                    UnitCode = DemandDigits(metadata.UnitCode, "UNITCD", 10),
                    UnitName = DemandText(
                        FirstNonEmpty(metadata.UnitName, source.UnitName),
                        "UNITNM",
                        64),
                    Quantity = Quantity(source.Quantity),
                    Price = Money(source.UnitPrice, "PRICE"),
                    TaxLetters = DemandText(metadata.TaxLetters, "LETTERS", 15),
                    Cost = Money(source.LineTotal, "COST"),
                    DiscountType = source.DiscountAmount > 0 ? (int?)0 : null,
                    DiscountSum = Money(source.DiscountAmount, "DISCOUNTSUM")
                });
            }

            // Payments and taxes must both be filled before validation, because ValidateProjection
            // rejects empty payment or tax lists and compares payment totals.
            MapPayments(fiscalProfileId, sale.Payments, document.Payments);
            CopyTaxes(explicitTaxes, document.Taxes);
            ValidateProjection(document);
            return document;
        }

        public PrroFiscalReceiptDocument BuildReturn(
            SaleReturn saleReturn,
            PrroFiscalXmlCoreHeader header,
            string originalFiscalDocumentNumber,
            IList<PrroFiscalReceiptTax> explicitTaxes)
        {
            return BuildReturn(0, saleReturn, header, originalFiscalDocumentNumber, explicitTaxes);
        }

        public PrroFiscalReceiptDocument BuildReturn(
            long fiscalProfileId,
            SaleReturn saleReturn,
            PrroFiscalXmlCoreHeader header,
            string originalFiscalDocumentNumber,
            IList<PrroFiscalReceiptTax> explicitTaxes)
        {
            if (saleReturn == null) throw new ArgumentNullException("saleReturn");
            if (header == null) throw new ArgumentNullException("header");
            if (saleReturn.Id <= 0) throw new InvalidOperationException("SaleReturn.Id is invalid.");
            if (!string.Equals(saleReturn.Status, "Posted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Only Posted returns can enter Native PRRO projection.");
            if (saleReturn.Items == null || saleReturn.Items.Count == 0)
                throw new InvalidOperationException("Return has no items.");
            // The original fiscal number is required up front, trimmed, and limited to 128
            // characters; it becomes the header's return number.
            var originalNumber = DemandText(
                originalFiscalDocumentNumber,
                "original fiscal document number",
                128);

            var fiscalHeader = header.Clone();
            fiscalHeader.DocumentTypeCode = 0; // CHECK001
            // Subtype 1 and the return number are the two fields that ValidateProjection checks
            // for the Return kind.
            fiscalHeader.DocumentSubTypeCode = 1; // Return shares CHECK001
            fiscalHeader.ReturnFiscalDocumentNumber = originalNumber; // CHECKORD/ORDERRETNUM

            // A return's DiscountSum starts at zero and is accumulated from the lines below,
            // unlike a sale, which takes the header discount.
            var document = new PrroFiscalReceiptDocument
            {
                Kind = "Return",
                Header = fiscalHeader,
                SourceDocumentId = saleReturn.Id,
                SourceDocumentNumber = saleReturn.Number,
                TotalSum = Money(saleReturn.TotalAmount, "SaleReturn.TotalAmount"),
                DiscountSum = 0m
            };

            for (var index = 0; index < saleReturn.Items.Count; index++)
            {
                var source = saleReturn.Items[index];
                if (source == null)
                    throw new InvalidOperationException("Return contains a null item.");

                var metadata = DemandProduct(source.ProductId);
                // Returns require the resolver's fiscal code (up to 128 chars) and take the
                // barcode only from metadata, with no fallback to the return line.
                var code = DemandText(metadata.FiscalCode, "CODE", 128);

                document.Items.Add(new PrroFiscalReceiptItem
                {
                    RowNumber = index + 1,
                    ProductId = source.ProductId,
                    Code = code,
                    Barcode = metadata.Barcode,
                    Uktzed = metadata.Uktzed,
                    Name = DemandText(source.ProductName, "product name", 512),
                    UnitCode = DemandDigits(metadata.UnitCode, "UNITCD", 10),
                    UnitName = DemandText(
                        FirstNonEmpty(metadata.UnitName, source.UnitName),
                        "UNITNM",
                        64),
                    Quantity = Quantity(source.Quantity),
                    Price = Money(source.UnitPrice, "PRICE"),
                    TaxLetters = DemandText(metadata.TaxLetters, "LETTERS", 15),
                    Cost = Money(source.LineTotal, "COST"),
                    DiscountType = source.DiscountAmount > 0 ? (int?)0 : null,
                    DiscountSum = Money(source.DiscountAmount, "DISCOUNTSUM")
                });
                // For example, line discounts of 1.50 and 0.25 give a document DiscountSum of
                // 1.75.
                document.DiscountSum += Money(source.DiscountAmount, "DISCOUNTSUM");
            }

            MapReturnPayments(fiscalProfileId, saleReturn.Payments, document.Payments);
            CopyTaxes(explicitTaxes, document.Taxes);
            ValidateProjection(document);
            return document;
        }

        /// <summary>
        /// Runs all cross-field checks on a built document and throws on the first failure; it is
        /// internal static, so it can validate documents that did not come from this builder.
        /// </summary>
        internal static void ValidateProjection(PrroFiscalReceiptDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (document.Header == null)
                throw new InvalidOperationException("Receipt header is missing.");
            if (document.Items == null || document.Items.Count == 0)
                throw new InvalidOperationException("Receipt projection has no items.");
            if (document.Payments == null || document.Payments.Count == 0)
                throw new InvalidOperationException("Receipt projection has no payments.");
            if (document.Taxes == null || document.Taxes.Count == 0)
                throw new InvalidOperationException(
                    "Native PRRO tax summary is not explicitly provided. Fail closed; MINI-T400 tax groups are not a substitute.");

            decimal itemSum = 0m;
            decimal paymentSum = 0m;
            for (var index = 0; index < document.Items.Count; index++)
            {
                var item = document.Items[index];
                // Rows must be numbered 1..N in list order; a list numbered 1, 3 fails on the
                // second row.
                if (item.RowNumber != index + 1)
                    throw new InvalidOperationException("CHECKBODY row numbering is not deterministic.");
                if (item.Quantity <= 0)
                    throw new InvalidOperationException("CHECKBODY quantity must be positive.");
                if (item.Cost < 0 || item.Price < 0 || item.DiscountSum < 0)
                    throw new InvalidOperationException("CHECKBODY contains a negative amount.");
                // Rounding and comparing detects extra precision: 1.2345 rounds to a different
                // value, so it is rejected, while 1.234 passes.
                if (decimal.Round(item.Quantity, 3) != item.Quantity)
                    throw new InvalidOperationException("CHECKBODY quantity exceeds 3 decimal places.");
                if (decimal.Round(item.Price, 2) != item.Price ||
                    decimal.Round(item.Cost, 2) != item.Cost ||
                    decimal.Round(item.DiscountSum, 2) != item.DiscountSum)
                    throw new InvalidOperationException("CHECKBODY money exceeds 2 decimal places.");
                // Only line Cost is summed; Price times Quantity is not checked against Cost.
                itemSum += item.Cost;

                // A line is covered when any tax row's letter appears as a case-insensitive
                // substring of its TaxLetters. For example, an item with "AB" is covered by a
                // single tax row with letter "b".
                bool covered = false;
                foreach (var tax in document.Taxes)
                {
                    if (!string.IsNullOrWhiteSpace(tax.Letter) &&
                        item.TaxLetters.IndexOf(tax.Letter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        covered = true;
                        break;
                    }
                }
                if (!covered)
                    throw new InvalidOperationException(
                        "Product #" + item.ProductId + " tax LETTERS are not covered by explicit CHECKTAX rows.");
            }

            for (var index = 0; index < document.Payments.Count; index++)
            {
                var payment = document.Payments[index];
                if (payment.RowNumber != index + 1)
                    throw new InvalidOperationException("CHECKPAY row numbering is not deterministic.");
                if (payment.Sum < 0 || decimal.Round(payment.Sum, 2) != payment.Sum)
                    throw new InvalidOperationException("CHECKPAY amount is invalid.");
                paymentSum += payment.Sum;
            }

            // Item costs and payments must each equal TotalSum exactly, with no tolerance and no
            // discount adjustment. For example, costs 10.00 + 5.50 and a single payment of 15.50
            // pass against a total of 15.50, but fail against 15.49.
            var total = Money(document.TotalSum, "CHECKTOTAL/SUM");
            if (Money(itemSum, "item sum") != total)
                throw new InvalidOperationException("Item COST sum does not match receipt TotalSum.");
            if (Money(paymentSum, "payment sum") != total)
                throw new InvalidOperationException("Payment SUM does not match receipt TotalSum.");
            // The assignment stores the same value; this call only checks that DiscountSum is
            // non-negative with at most two decimals.
            document.DiscountSum = Money(document.DiscountSum, "CHECKTOTAL/DISCOUNTSUM");

            // Kind is compared case-sensitively against "Return" and "Sale"; any other value
            // throws.
            if (document.Kind == "Return")
            {
                if (document.Header.DocumentSubTypeCode != 1)
                    throw new InvalidOperationException("Return must use DOCSUBTYPE=1.");
                if (string.IsNullOrWhiteSpace(document.Header.ReturnFiscalDocumentNumber))
                    throw new InvalidOperationException(
                        "Return requires ORDERRETNUM from the original fiscal receipt.");
            }
            else if (document.Kind == "Sale")
            {
                if (document.Header.DocumentSubTypeCode != 0)
                    throw new InvalidOperationException("Sale must use DOCSUBTYPE=0.");
            }
            else throw new InvalidOperationException("Unknown fiscal receipt kind.");
            // DOCTYPE is checked last, after the kind-specific subtype checks.
            if (document.Header.DocumentTypeCode != 0)
                throw new InvalidOperationException("Sale/return CHECK DOCTYPE must be 0.");
        }

        /// <summary>
        /// Rejects non-positive ids before calling the resolver, then rejects a null result or one
        /// for a different product.
        /// </summary>
        private PrroNativeProductFiscalMetadata DemandProduct(long productId)
        {
            if (productId <= 0) throw new InvalidOperationException("ProductId is invalid.");
            var metadata = _products.Resolve(productId);
            if (metadata == null || metadata.ProductId != productId)
                throw new InvalidOperationException(
                    "Native PRRO fiscal metadata resolver returned no/mismatched product #" + productId + ".");
            return metadata;
        }

        /// <summary>
        /// Each amount is validated by Money before it reaches the mapper, and row numbers are
        /// assigned as index + 1. The mapper's result is added unchanged, and its RowNumber and Sum
        /// are rechecked later in ValidateProjection.
        /// </summary>
        private void MapPayments(
            long fiscalProfileId,
            IList<Payment> source,
            IList<PrroFiscalReceiptPayment> target)
        {
            if (source == null || source.Count == 0)
                throw new InvalidOperationException("Sale has no payment rows.");
            for (var index = 0; index < source.Count; index++)
            {
                var payment = source[index];
                if (payment == null)
                    throw new InvalidOperationException("Sale contains null payment.");
                target.Add(_payments.Map(
                    fiscalProfileId,
                    index + 1,
                    payment.PaymentType,
                    Money(payment.Amount, "Sale payment")));
            }
        }

        /// <summary>
        /// This is the same mapping as for sales, applied to ReturnPayment rows with
        /// return-specific error messages.
        /// </summary>
        private void MapReturnPayments(
            long fiscalProfileId,
            IList<ReturnPayment> source,
            IList<PrroFiscalReceiptPayment> target)
        {
            if (source == null || source.Count == 0)
                throw new InvalidOperationException("Return has no payment rows.");
            for (var index = 0; index < source.Count; index++)
            {
                var payment = source[index];
                if (payment == null)
                    throw new InvalidOperationException("Return contains null payment.");
                target.Add(_payments.Map(
                    fiscalProfileId,
                    index + 1,
                    payment.PaymentType,
                    Money(payment.Amount, "Return payment")));
            }
        }

        /// <summary>
        /// The incoming rows must already be numbered 1..N. Each row is copied into a new object
        /// with trimmed Name and Letter and checked amounts; Type is copied without a check.
        /// </summary>
        private static void CopyTaxes(
            IList<PrroFiscalReceiptTax> source,
            IList<PrroFiscalReceiptTax> target)
        {
            if (source == null || source.Count == 0)
                throw new InvalidOperationException("Explicit Native PRRO CHECKTAX projection is required.");
            for (var index = 0; index < source.Count; index++)
            {
                var tax = source[index];
                if (tax == null) throw new InvalidOperationException("CHECKTAX contains null row.");
                if (tax.RowNumber != index + 1)
                    throw new InvalidOperationException("CHECKTAX row numbering must be 1..N.");
                // Blank letters fail here with a specific message before DemandText trims the
                // letter and limits it to 15 chars.
                if (string.IsNullOrWhiteSpace(tax.Letter))
                    throw new InvalidOperationException("CHECKTAX LETTER is required.");
                target.Add(new PrroFiscalReceiptTax
                {
                    RowNumber = tax.RowNumber,
                    Type = tax.Type,
                    Name = DemandText(tax.Name, "CHECKTAX/NAME", 64),
                    Letter = DemandText(tax.Letter, "CHECKTAX/LETTER", 15),
                    RatePercent = Money(tax.RatePercent, "CHECKTAX/PRC"),
                    Turnover = Money(tax.Turnover, "CHECKTAX/TURNOVER"),
                    SourceSum = Money(tax.SourceSum, "CHECKTAX/SOURCESUM"),
                    TaxSum = Money(tax.TaxSum, "CHECKTAX/SUM")
                });
            }
        }

        /// <summary>
        /// Returns the input unchanged when it is valid; 12.30 and 0 pass, while -0.01 and 0.001
        /// throw with the given name in the message.
        /// </summary>
        internal static decimal Money(decimal value, string name)
        {
            if (value < 0) throw new InvalidOperationException(name + " cannot be negative.");
            if (decimal.Round(value, 2) != value)
                throw new InvalidOperationException(name + " must have at most 2 decimal places.");
            return value;
        }

        /// <summary>
        /// Unlike Money, zero is rejected; 0.001 passes and 0.0001 fails.
        /// </summary>
        internal static decimal Quantity(decimal value)
        {
            if (value <= 0) throw new InvalidOperationException("Quantity must be positive.");
            if (decimal.Round(value, 3) != value)
                throw new InvalidOperationException("Quantity must have at most 3 decimal places.");
            return value;
        }

        /// <summary>
        /// Trims first, so whitespace-only input counts as missing and the length limit applies to
        /// the trimmed text.
        /// </summary>
        private static string DemandText(string value, string name, int max)
        {
            var result = (value ?? string.Empty).Trim();
            if (result.Length == 0) throw new InvalidOperationException(name + " is required.");
            if (result.Length > max) throw new InvalidOperationException(name + " is too long.");
            return result;
        }

        /// <summary>
        /// Only ASCII 0-9 are allowed after trimming; for example, "0301" passes, but "03 01" and
        /// "0301a" throw.
        /// </summary>
        private static string DemandDigits(string value, string name, int max)
        {
            var result = DemandText(value, name, max);
            for (var index = 0; index < result.Length; index++)
            {
                var ch = result[index];
                if (ch < '0' || ch > '9')
                    throw new InvalidOperationException(name + " must contain digits only.");
            }
            return result;
        }

        /// <summary>
        /// Returns the first argument that is not blank, trimmed, or null when both are blank; for
        /// example, ("  ", " pcs ") gives "pcs".
        /// </summary>
        private static string FirstNonEmpty(string a, string b)
        {
            return string.IsNullOrWhiteSpace(a) ? (string.IsNullOrWhiteSpace(b) ? null : b.Trim()) : a.Trim();
        }
    }
}
