/*
 * Checks that a goods receipt, created in a fresh accounting database and saved as a PDF, still
 * holds its Ukrainian heading and party names when PdfPig reads the saved file back. The test
 * builds the runtime on a temporary SQLite file and applies migrations. It then creates an
 * organization with its retail starter setup, a supplier and a draft receipt, in that order,
 * because each step needs the ids of the ones before. SignedFiscalNumber builds a DER CMS
 * signed-data container whose encapsulated content is the fiscal number, with empty
 * digest-algorithm and signer-info sets.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Desktop;
using UglyToad.PdfPig;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The accounting document's printed form keeps its Ukrainian text.
    /// </summary>
    public class AccountingDocumentPdfTests
    {
        [Fact]
        public void GoodsReceiptSavedAsPdfReadsBackInUkrainian()
        {
            // A new GUID-named folder per run keeps the database and PDF of one run apart from any
            // other.
            string folder = Path.Combine(Path.GetTempPath(), "norvafen-pdf-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The finally clears the SQLite connection pools before it deletes the folder, because
            // a pooled connection can keep Accounting.db open and make the delete fail.
            try
            {
                // One fixed instant and date go to every call, so the whole test runs on the same
                // clock.
                var now = new DateTime(2026, 8, 31, 9, 0, 0, DateTimeKind.Utc);
                var date = new DateTime(2026, 8, 31);
                var runtime = AccountingRuntimeComposition.Create(Path.Combine(folder, "Accounting.db"));
                runtime.Migrations.ApplyPending(now);
                long organization = runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft { DisplayName = "ФОП Коваленко", LegalName = "ФОП Коваленко Олена", LegalForm = "FOP", TaxId = "0000000000", DefaultCurrencyCode = "UAH" }, "test", null, now);
                runtime.StarterConfiguration.ApplyRetailStarter(organization, date, "Основна каса", null, now);
                long supplier = runtime.BusinessDirectory.CreateCounterparty(new CounterpartyDirectoryDraft { DisplayName = "Молокозавод Зоря", CounterpartyType = "Supplier", TaxId = "3000000000", IsResident = true }, "test", null, now);
                // One line of 2 units at 3000 minor units each.
                var receipt = PrimaryAccountingDocumentFactory.CreateGoodsReceipt(organization, date, "UAH", supplier, "WH-1",
                    new[] { new PrimaryGoodsReceiptLineInput { ProductStableUid = "P-1", ProductName = "Молоко", UnitCode = "шт", QuantityDecimal = "2", UnitCostMinor = 3000 } }, "Прихід");
                long id = runtime.Documents.CreateDraft(receipt, null, now).Id;

                // The presenter's save path: render or reuse, read verified, write the file.
                var printed = runtime.DocumentPrint.GenerateOrGet(id, null, now);
                // The PDF bytes are read back through the verified-export call, and its recorded
                // SHA-256 goes to the writer together with the bytes.
                var verified = runtime.DocumentPrintArtifacts.ReadVerifiedForExport(printed.Id, null, now);
                string path = Path.Combine(folder, printed.OutputFileName);
                AccountingVerifiedPdfFileWriter.Write(path, verified.PdfBytes, verified.Artifact.PdfSha256);

                using (var pdf = PdfDocument.Open(File.ReadAllBytes(path)))
                {
                    // The words of all pages are joined with single spaces, so a phrase of several
                    // words, such as the supplier's name, can match across word boundaries.
                    string text = string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
                    Assert.Contains("НАДХОДЖЕННЯ ТОВАРІВ", text);
                    Assert.Contains("Молокозавод Зоря", text);
                    Assert.Contains("ФОП Коваленко Олена", text);
                    Assert.Contains("Контрагент", text);
                }
            }
            finally { SqliteConnection.ClearAllPools(); Directory.Delete(folder, true); }
        }
    }

    /// <summary>
    /// The fiscal number as a signed container (CMS signed-data carrying it as content), the form
    /// the tax service's read calls take in rro_fn_sign; no qualified key signs here.
    /// </summary>
    internal static class SignedFiscalNumber
    {
        public static byte[] Of(string fiscalNumber)
        {
            // The encapsulated content is SEQUENCE { OID data, [0] { OCTET STRING of the fiscal
            // number's ASCII bytes } }.
            byte[] data = Tlv(0x30, Join(Oid(0x01), Tlv(0xA0, Tlv(0x04, System.Text.Encoding.ASCII.GetBytes(fiscalNumber)))));
            // SignedData is version INTEGER 1, an empty digestAlgorithms SET (Tlv(0x31) gives 31
            // 00), the content above and an empty signerInfos SET.
            byte[] signedData = Tlv(0x30, Join(new byte[] { 0x02, 0x01, 0x01 }, Tlv(0x31), data, Tlv(0x31)));
            // The outer ContentInfo adds 41 bytes around the number: a 10-character fiscal number
            // gives a 51-byte container. Numbers up to 88 bytes keep every length in short form.
            return Tlv(0x30, Join(Oid(0x02), Tlv(0xA0, signedData)));
        }

        // 1.2.840.113549.1.7.n: pkcs7 data (1) and signed-data (2).
        private static byte[] Oid(byte kind) => new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, kind };

        private static byte[] Join(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

        // Short-form lengths only: every part here stays under 128 bytes.
        private static byte[] Tlv(byte tag, params byte[] value) => Join(new[] { tag, (byte)value.Length }, value);
    }
}
