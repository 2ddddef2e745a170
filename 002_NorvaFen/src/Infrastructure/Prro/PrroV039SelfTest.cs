/*
 * Runs the sale and return receipt projection and the XML serialization against in-memory
 * fixtures, throwing InvalidOperationException at the first broken expectation so Run stops there.
 * SaleFixture, Header and Taxes give amounts that agree: lines of 30 and 25 total 55, paid 30 cash
 * and 25 card, with one tax row of turnover 55. FixtureProducts and FixturePayments implement the
 * builder's metadata resolver and payment mapper with fixed answers. Individual checks then break
 * one input and expect a failure: a debt payment, no resolver, a total of 54, or a null fourth
 * argument on a return.
 */
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV039SelfTest
    {
        /// <summary>
        /// Each check throws on failure, so later checks run only if earlier ones pass; none relies
        /// on state left by another because each builds its own fixtures.
        /// </summary>
        public static void Run()
        {
            SaleBuildsCompleteDeterministicBlocks();
            ReturnRequiresOriginalFiscalNumber();
            DebtPaymentFailsClosed();
            MissingNativeTaxMetadataFailsClosed();
            MiniTaxIsNotReferenced();
            TotalsMismatchFailsClosed();
            SaleDoctypeZeroIsAcceptedByCore();
        }

        private static void SaleBuildsCompleteDeterministicBlocks()
        {
            Sale sale = SaleFixture();
            PrroNorvafenSaleProjectionBuilder builder = new PrroNorvafenSaleProjectionBuilder(new FixtureProducts(), new FixturePayments());

            // The arguments are profile id 7, the fixture sale, a header with local number 123 and
            // the single tax row; the document is then serialized and inspected as UTF-8 text.
            PrroFiscalReceiptDocument document = builder.BuildSale(
                7,
                sale,
                Header(123),
                Taxes());

            using (PrroFiscalXmlCoreArtifact artifact = new PrroFiscalReceiptXmlSerializer().Build(document))
            {
                string xml = System.Text.Encoding.UTF8.GetString(artifact.XmlBytes);
                // Substring checks bind the test to exact serializer output: adjacent tags with no
                // whitespace between them, and fixed decimals, two places for sums and prices and
                // three for quantity, so 1M must appear as 1.000 and 30M as 30.00.
                Require(xml.Contains("<DOCTYPE>0</DOCTYPE><DOCSUBTYPE>0</DOCSUBTYPE>"), "Sale CHECK type/subtype missing.");
                Require(xml.Contains("<CHECKTOTAL><SUM>55.00</SUM>"), "CHECKTOTAL missing.");
                // Both codes must appear because the fixture pays 30 in cash, which
                // FixturePayments maps to code 0, and 25 by card, which it maps to code 1.
                Require(xml.Contains("<PAYFORMCD>0</PAYFORMCD>") && xml.Contains("<PAYFORMCD>1</PAYFORMCD>"), "Cash/Card CHECKPAY mapping missing.");
                Require(xml.Contains("<CHECKTAX>") && xml.Contains("<LETTER>Я</LETTER>"), "Explicit CHECKTAX missing.");
                Require(xml.Contains("<CHECKBODY>") && xml.Contains("<AMOUNT>1.000</AMOUNT>") && xml.Contains("<PRICE>30.00</PRICE>"), "CHECKBODY deterministic formatting missing.");
            }
        }

        private static void ReturnRequiresOriginalFiscalNumber()
        {
            SaleReturn ret = new SaleReturn
            {
                Id = 10,
                Number = "RET-10",
                SaleId = 1,
                Status = "Posted",
                TotalAmount = 30M,
                Items = new System.Collections.Generic.List<SaleReturnItem>
                {
                    new SaleReturnItem
                    {
                        ProductId = 1,
                        ProductName = "Товар",
                        UnitName = "шт",
                        Quantity = 1M,
                        UnitPrice = 30M,
                        LineTotal = 30M
                    }
                },
                Payments = new System.Collections.Generic.List<ReturnPayment>
                {
                    new ReturnPayment { PaymentType = "Cash", Amount = 30M }
                }
            };

            // Only InvalidOperationException sets the flag; any other exception type escapes and
            // aborts Run instead of counting as the expected block.
            bool blocked = false;
            try
            {
                // The fourth argument is null, which is the slot the test name treats as the
                // original fiscal number; the header uses local number 124 instead of the 123 used
                // by the sale checks.
                new PrroNorvafenSaleProjectionBuilder(new FixtureProducts(), new FixturePayments()).BuildReturn(7, ret, Header(124), null, Taxes());
            }
            catch (System.InvalidOperationException)
            {
                blocked = true;
            }

            Require(blocked, "Return without original fiscal number was accepted.");
        }

        private static void DebtPaymentFailsClosed()
        {
            Sale sale = SaleFixture();
            // One Debt payment of 55 replaces both payments, so the totals still agree and only
            // the payment type differs; FixturePayments itself throws InvalidOperationException
            // for any type other than Cash or Card, and that throw also satisfies ExpectFailure.
            sale.Payments = new System.Collections.Generic.List<Payment>
            {
                new Payment { PaymentType = "Debt", Amount = 55M }
            };

            ExpectFailure(delegate { new PrroNorvafenSaleProjectionBuilder(new FixtureProducts(), new FixturePayments()).BuildSale(7, sale, Header(123), Taxes()); }, "Debt payment was silently mapped to Native PRRO.");
        }

        private static void MissingNativeTaxMetadataFailsClosed()
        {
            // Uses the single-argument constructor with null, so neither FixtureProducts nor
            // FixturePayments is supplied.
            ExpectFailure(
                delegate { new PrroNorvafenSaleProjectionBuilder(null).BuildSale(7, SaleFixture(), Header(123), Taxes()); },
                "Missing Native PRRO product metadata was accepted.");
        }

        private static void MiniTaxIsNotReferenced()
        {
            // Only the two namespace-qualified type names are inspected, joined by a pipe, and the
            // check passes when neither contains MiniT400.
            string source = typeof(PrroNorvafenSaleProjectionBuilder).FullName + "|" + typeof(PrroNativeProductFiscalMetadata).FullName;
            Require(!source.Contains("MiniT400"), "Native PRRO projection type is coupled to MINI-T400.");
        }

        private static void TotalsMismatchFailsClosed()
        {
            Sale sale = SaleFixture();
            // Lines and payments still sum to 55, so a total of 54 creates a one-unit disagreement
            // that the build is expected to reject.
            sale.TotalAmount = 54M;

            ExpectFailure(delegate { new PrroNorvafenSaleProjectionBuilder(new FixtureProducts(), new FixturePayments()).BuildSale(7, sale, Header(123), Taxes()); }, "Sale total mismatch was accepted.");
        }

        private static void SaleDoctypeZeroIsAcceptedByCore()
        {
            PrroFiscalXmlCoreHeader header = Header(123);
            header.DocumentTypeCode = 0;
            header.DocumentSubTypeCode = 0;

            // Serializes only the header, with no receipt body, and requires the artifact to
            // report type code 0 back.
            using (PrroFiscalXmlCoreArtifact artifact = new PrroFiscalXmlCoreSerializer().BuildHeadOnly(header))
            {
                Require(artifact.DocumentTypeCode == 0, "v0.36 core still rejects DOCTYPE=0 sale/return.");
            }
        }

        /// <summary>
        /// Every sum agrees: line totals 30 + 25 = 55 equal TotalAmount and the payments 30 + 25,
        /// with no discount. Only product 1 carries a barcode, matching what FixtureProducts
        /// returns.
        /// </summary>
        private static Sale SaleFixture()
        {
            return new Sale
            {
                Id = 1,
                Number = "SALE-1",
                Status = "Posted",
                TotalAmount = 55M,
                DiscountAmount = 0M,
                Items = new System.Collections.Generic.List<SaleItem>
                {
                    new SaleItem { ProductId = 1, InternalCode = "10001", Barcode = "4820000000001", ProductName = "Товар 1", UnitName = "шт", Quantity = 1M, UnitPrice = 30M, LineTotal = 30M },
                    new SaleItem { ProductId = 2, InternalCode = "10002", ProductName = "Товар 2", UnitName = "шт", Quantity = 1M, UnitPrice = 25M, LineTotal = 25M }
                },
                Payments = new System.Collections.Generic.List<Payment>
                {
                    new Payment { PaymentType = "Cash", Amount = 30M },
                    new Payment { PaymentType = "Card", Amount = 25M }
                }
            };
        }

        /// <summary>
        /// localNumber is the only value that varies; every caller gets Testing true and Offline
        /// false, and PreviousXmlSha256 has 64 characters, the length of a hex SHA-256 digest.
        /// </summary>
        private static PrroFiscalXmlCoreHeader Header(int localNumber)
        {
            return new PrroFiscalXmlCoreHeader
            {
                DocumentTypeCode = 0,
                DocumentSubTypeCode = 0,
                DocumentUid = System.Guid.Parse("795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE"),
                TaxId = "1234567890",
                OrganizationName = "ФОП Тест",
                PointName = "Крамниця",
                PointAddress = "м. Київ",
                DocumentLocalTime = new System.DateTime(2026, 8, 24, 18, 0, 0),
                LocalNumber = localNumber,
                CashDeskNumber = 1,
                FiscalNumber = "4000002411",
                CashierName = "Касир",
                FormatVersion = "1",
                Testing = true,
                Offline = false,
                PreviousXmlSha256 = new string('a', 64)
            };
        }

        /// <summary>
        /// One zero-rate row whose Turnover and SourceSum equal the fixture total of 55 and whose
        /// TaxSum is 0, so the tax figures agree with the sale.
        /// </summary>
        private static System.Collections.Generic.IList<PrroFiscalReceiptTax> Taxes()
        {
            return new System.Collections.Generic.List<PrroFiscalReceiptTax>
            {
                new PrroFiscalReceiptTax { RowNumber = 1, Type = 0, Name = "БЕЗ ПДВ", Letter = "Я", RatePercent = 0M, Turnover = 55M, SourceSum = 55M, TaxSum = 0M }
            };
        }

        /// <summary>
        /// Succeeds only when the action throws InvalidOperationException. If the action completes,
        /// the message is thrown as a new InvalidOperationException, and any other exception type
        /// propagates unchanged.
        /// </summary>
        private static void ExpectFailure(System.Action action, string message)
        {
            bool failed = false;
            try { action(); }
            catch (System.InvalidOperationException) { failed = true; }
            if (!failed) { throw new System.InvalidOperationException(message); }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) { throw new System.InvalidOperationException(message); }
        }

        private sealed class FixturePayments : IPrroNativePaymentMapper
        {
            /// <summary>
            /// profileId is ignored. Cash maps to form code 0 and Card to 1, keeping the caller's
            /// row number and amount, and any other type throws.
            /// </summary>
            public PrroFiscalReceiptPayment Map(long profileId, int rowNumber, string type, decimal amount)
            {
                if (type == "Cash") { return new PrroFiscalReceiptPayment { RowNumber = rowNumber, PaymentFormCode = 0, PaymentFormName = "ГОТІВКА", Sum = amount }; }
                if (type == "Card") { return new PrroFiscalReceiptPayment { RowNumber = rowNumber, PaymentFormCode = 1, PaymentFormName = "КАРТКА", Sum = amount }; }
                throw new System.InvalidOperationException("fixture payment blocked");
            }
        }
        private sealed class FixtureProducts : IPrroNativeProductFiscalMetadataResolver
        {
            public PrroNativeProductFiscalMetadata Resolve(long productId)
            {
                // Returns metadata for any id without failing. There is a barcode only for product
                // 1, and the tax letters are the same letter as the single Taxes row.
                return new PrroNativeProductFiscalMetadata { ProductId = productId, FiscalCode = "F-" + productId.ToString(), Barcode = productId == 1 ? "4820000000001" : null, UnitCode = "2009", UnitName = "шт", TaxLetters = "Я", Source = "self-test fixture" };
            }
        }
    }
}
