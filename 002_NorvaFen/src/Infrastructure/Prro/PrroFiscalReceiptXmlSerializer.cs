/*
 * Builds a complete fiscal CHECK receipt as UTF-8 XML bytes from a PrroFiscalReceiptDocument and
 * wraps them, with their SHA-256 and identity fields, in a PrroFiscalXmlCoreArtifact. Build
 * validates the document and its header first. It then writes CHECKHEAD through the shared core
 * serializer, followed by CHECKTOTAL, CHECKPAY, CHECKTAX and CHECKBODY in that order. It reuses
 * the core writer settings, so equal input gives byte-identical output. The item, payment and tax
 * classes are plain data rows, each written as a ROW element whose RowNumber becomes ROWNUM, and
 * the resolver class throws for every product.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using FormatException = System.FormatException;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// PRRO fiscal product details, kept separate from MINI-T400 product metadata.
    /// </summary>
    public sealed class PrroNativeProductFiscalMetadata
    {
        public long ProductId { get; set; }
        public string FiscalCode { get; set; }
        public string Barcode { get; set; }
        public string Uktzed { get; set; }
        public string UnitCode { get; set; }
        public string UnitName { get; set; }
        public string TaxLetters { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Placeholder resolver; no UKTZED/tax letters are guessed here.
    /// </summary>
    public sealed class UnconfiguredPrroNativeProductFiscalMetadataResolver : IPrroNativeProductFiscalMetadataResolver
    {
        /// <summary>
        /// Throws for every productId, so no product gets fiscal metadata through this resolver;
        /// for example, productId 42 yields a message naming product #42.
        /// </summary>
        public PrroNativeProductFiscalMetadata Resolve(long productId)
        {
            throw new InvalidOperationException("Native PRRO fiscal metadata is not configured for product #" + productId.ToString() + ". MINI-T400 tax metadata must not be reused automatically.");
        }
    }

    /// <summary>
    /// One CHECKBODY ROW. Barcode and Uktzed are written only when non-blank, and then trimmed. The
    /// other strings are written as given, with null becoming an empty element. Quantity gets three
    /// decimals, and Price and Cost get two.
    /// </summary>
    public sealed class PrroFiscalReceiptItem
    {
        public int RowNumber { get; set; }
        public long ProductId { get; set; }
        public string Code { get; set; }
        public string Barcode { get; set; }
        public string Uktzed { get; set; }
        public string Name { get; set; }
        public string UnitCode { get; set; }
        public string UnitName { get; set; }
        public Decimal Quantity { get; set; }
        public Decimal Price { get; set; }
        public string TaxLetters { get; set; }
        public Decimal Cost { get; set; }
        /// <summary>
        /// The discount pair is written when this has a value or DiscountSum is positive; when it
        /// has no value, the type is written as 0.
        /// </summary>
        public int? DiscountType { get; set; }
        public Decimal DiscountSum { get; set; }
    }

    /// <summary>
    /// One CHECKPAY ROW; PROVIDED and REMAINS appear only when their nullable sums have values.
    /// </summary>
    public sealed class PrroFiscalReceiptPayment
    {
        public int RowNumber { get; set; }
        public int PaymentFormCode { get; set; }
        public string PaymentFormName { get; set; }
        public Decimal Sum { get; set; }
        public decimal? Provided { get; set; }
        public decimal? Remains { get; set; }
    }

    /// <summary>
    /// One CHECKTAX ROW; every field is always written, and RatePercent uses the same two-decimal
    /// format as the money fields.
    /// </summary>
    public sealed class PrroFiscalReceiptTax
    {
        public int RowNumber { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Letter { get; set; }
        public Decimal RatePercent { get; set; }
        public Decimal Turnover { get; set; }
        public Decimal SourceSum { get; set; }
        public Decimal TaxSum { get; set; }
    }

    /// <summary>
    /// Input to Build; Kind, SourceDocumentNumber and SourceDocumentId are not written into the
    /// XML. The lists start empty, which produces empty CHECKPAY, CHECKTAX and CHECKBODY elements.
    /// </summary>
    public sealed class PrroFiscalReceiptDocument
    {
        public string Kind { get; set; }
        public PrroFiscalXmlCoreHeader Header { get; set; }
        public Decimal TotalSum { get; set; }
        public Decimal DiscountSum { get; set; }
        public List<PrroFiscalReceiptPayment> Payments { get; set; } = new List<PrroFiscalReceiptPayment>();
        public List<PrroFiscalReceiptTax> Taxes { get; set; } = new List<PrroFiscalReceiptTax>();
        public List<PrroFiscalReceiptItem> Items { get; set; } = new List<PrroFiscalReceiptItem>();
        public string SourceDocumentNumber { get; set; }
        public long SourceDocumentId { get; set; }
    }

    /// <summary>
    /// Turns a verified PRRO receipt descriptor into a deterministic XML artifact.
    /// </summary>
    public sealed class PrroFiscalReceiptXmlSerializer
    {
        /// <summary>
        /// Upper bound of 1048576 bytes (1 MiB) on the finished receipt, eight times the 128 KiB
        /// limit for head-only core XML.
        /// </summary>
        public const int MaxReceiptXmlBytes = 1048576;

        public PrroFiscalXmlCoreArtifact Build(PrroFiscalReceiptDocument document)
        {
            // Both checks run before anything is written, so an invalid document throws without
            // producing bytes; WriteHead validates the header again while writing.
            PrroNorvafenSaleProjectionBuilder.ValidateProjection(document);
            PrroFiscalXmlCoreSerializer.ValidateCore(document.Header);
            // Stays null until the stream is copied out, so the catch only has a buffer to hand to
            // Zero when the failure comes from the size check, hashing or artifact construction.
            byte[] bytes = null;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // The shared settings keep encoding, declaration and whitespace identical to
                    // head-only output; CloseOutput false leaves the MemoryStream open when the
                    // writer is disposed.
                    using (XmlWriter writer = XmlWriter.Create(stream, PrroFiscalXmlCoreSerializer.CreateDeterministicWriterSettings()))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("CHECK");
                        PrroFiscalXmlCoreSerializer.WriteHead(writer, document.Header);
                        WriteTotal(writer, document);
                        WritePayments(writer, document);
                        WriteTaxes(writer, document);
                        WriteBody(writer, document);
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Flush();
                    }
                    // Copied only after the writer has been flushed and disposed, so the array
                    // holds the complete document.
                    bytes = stream.ToArray();
                }

                // An empty or oversized result is rejected before hashing; the exception goes
                // through the catch, which hands the buffer to Zero.
                if (bytes.Length == 0 || bytes.Length > MaxReceiptXmlBytes)
                    throw new InvalidOperationException("Fiscal receipt XML is outside the 1 MiB safety range.");

                // The hash covers exactly these bytes. DocumentUid uses the same upper-case
                // hyphenated form as the UID element. PreviousXmlSha256 is normalized to trimmed
                // lower-case, or to null when blank.
                return new PrroFiscalXmlCoreArtifact
                {
                    XmlBytes = bytes,
                    XmlSha256 = PrroFiscalXmlCoreSerializer.Sha256Hex(bytes),
                    DocumentUid = document.Header.DocumentUid.ToString("D").ToUpperInvariant(),
                    DocumentTypeCode = document.Header.DocumentTypeCode,
                    LocalNumber = document.Header.LocalNumber,
                    FiscalNumber = document.Header.FiscalNumber.Trim(),
                    PreviousXmlSha256 = PrroFiscalXmlCoreSerializer.NormalizeSha(document.Header.PreviousXmlSha256),
                    DocumentLocalTime = document.Header.DocumentLocalTime,
                    Testing = document.Header.Testing,
                    Offline = document.Header.Offline
                };
            }
            catch
            {
                // Hands any produced buffer to Zero and rethrows the original exception, so no
                // partial artifact is returned.
                if (bytes != null) PrroTestCheckRequestMaterial.Zero(bytes);
                throw;
            }
        }


        private static void WriteTotal(XmlWriter writer, PrroFiscalReceiptDocument document)
        {
            writer.WriteStartElement("CHECKTOTAL");
            Element(writer, "SUM", Money(document.TotalSum));
            // DISCOUNTSUM is omitted when the receipt discount is zero or negative; for example, 0
            // writes only SUM, while 15.5 adds DISCOUNTSUM 15.50.
            if (document.DiscountSum > Decimal.Zero) Element(writer, "DISCOUNTSUM", Money(document.DiscountSum));
            writer.WriteEndElement();
        }

        private static void WritePayments(XmlWriter writer, PrroFiscalReceiptDocument document)
        {
            writer.WriteStartElement("CHECKPAY");
            foreach (PrroFiscalReceiptPayment item in document.Payments)
            {
                writer.WriteStartElement("ROW");
                writer.WriteAttributeString("ROWNUM", item.RowNumber.ToString(CultureInfo.InvariantCulture));
                Element(writer, "PAYFORMCD", item.PaymentFormCode.ToString(CultureInfo.InvariantCulture));
                Element(writer, "PAYFORMNM", item.PaymentFormName);
                Element(writer, "SUM", Money(item.Sum));
                if (item.Provided.HasValue) Element(writer, "PROVIDED", Money(item.Provided.Value));
                if (item.Remains.HasValue) Element(writer, "REMAINS", Money(item.Remains.Value));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void WriteTaxes(XmlWriter writer, PrroFiscalReceiptDocument document)
        {
            writer.WriteStartElement("CHECKTAX");
            foreach (PrroFiscalReceiptTax item in document.Taxes)
            {
                writer.WriteStartElement("ROW");
                writer.WriteAttributeString("ROWNUM", item.RowNumber.ToString(CultureInfo.InvariantCulture));
                Element(writer, "TYPE", item.Type.ToString(CultureInfo.InvariantCulture));
                Element(writer, "NAME", item.Name);
                Element(writer, "LETTER", item.Letter);
                Element(writer, "PRC", Money(item.RatePercent));
                Element(writer, "TURNOVER", Money(item.Turnover));
                Element(writer, "SOURCESUM", Money(item.SourceSum));
                Element(writer, "SUM", Money(item.TaxSum));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void WriteBody(XmlWriter writer, PrroFiscalReceiptDocument document)
        {
            writer.WriteStartElement("CHECKBODY");
            foreach (PrroFiscalReceiptItem item in document.Items)
            {
                writer.WriteStartElement("ROW");
                writer.WriteAttributeString("ROWNUM", item.RowNumber.ToString(CultureInfo.InvariantCulture));
                Element(writer, "CODE", item.Code);
                Optional(writer, "BARCODE", item.Barcode);
                Optional(writer, "UKTZED", item.Uktzed);
                Element(writer, "NAME", item.Name);
                Element(writer, "UNITCD", item.UnitCode);
                Element(writer, "UNITNM", item.UnitName);
                Element(writer, "AMOUNT", Quantity(item.Quantity));
                Element(writer, "PRICE", Money(item.Price));
                Element(writer, "LETTERS", item.TaxLetters);
                Element(writer, "COST", Money(item.Cost));
                // Either condition writes both elements. For example, DiscountType null with
                // DiscountSum 5 gives DISCOUNTTYPE 0 and DISCOUNTSUM 5.00, while null with 0
                // writes neither.
                if (item.DiscountType.HasValue || item.DiscountSum > Decimal.Zero)
                {
                    Element(writer, "DISCOUNTTYPE", (item.DiscountType ?? 0).ToString(CultureInfo.InvariantCulture));
                    Element(writer, "DISCOUNTSUM", Money(item.DiscountSum));
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// The invariant culture keeps '.' as the separator and adds no grouping, so 1234.5 becomes
        /// 1234.50; Quantity pads to three places, so 2 becomes 2.000.
        /// </summary>
        private static string Money(decimal value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
        private static string Quantity(decimal value) { return value.ToString("0.000", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Always writes the element, turning null into an empty element, and leaves the value
        /// untrimmed.
        /// </summary>
        private static void Element(XmlWriter writer, string name, string value) { writer.WriteElementString(name, value ?? string.Empty); }
        private static void Optional(XmlWriter writer, string name, string value)
        {
            // Null, empty or whitespace-only values omit the element entirely; any other value is
            // trimmed, so " 482 " is written as 482.
            if (string.IsNullOrWhiteSpace(value)) return;
            writer.WriteElementString(name, value.Trim());
        }
    }
}
