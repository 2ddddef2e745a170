using System;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The price-label rules that need no WPF: the barcode value, the A4 sheet grid and template
    /// import. The receipt designer's rules validate the embedded logo through WPF's decoder, so
    /// they stay untested under Mono.
    /// </summary>
    public class ShopPrintingTests
    {
        [Fact]
        public void LabelBarcodeCarriesTheInternalCodeOrTheChosenManufacturerCode()
        {
            var template = new LabelTemplate();
            var item = new LabelPrintItem { Name = "Чіпси", InternalCode = "98731", Barcodes = { "abc-123" } };
            // Under the default template the internal code is the barcode value, so the
            // manufacturer barcode in the list is ignored.
            Assert.Equal("98731", LabelPrintService.BarcodeValue(item, template));
            item.InternalCode = "AB123";
            // An internal code with letters is refused rather than printed as a barcode.
            Assert.Throws<InvalidOperationException>(() => LabelPrintService.BarcodeValue(item, template));
            template.BarcodeSource = LabelBarcodeSource.Manufacturer; item.ManufacturerBarcode = "abc-123";
            // Under the manufacturer source the chosen code is used, and it matches one of the
            // item's own barcodes.
            Assert.Equal("abc-123", LabelPrintService.BarcodeValue(item, template));
            item.ManufacturerBarcode = "missing";
            // A chosen code that is not among the item's barcodes is refused, not printed.
            Assert.Throws<InvalidOperationException>(() => LabelPrintService.BarcodeValue(item, template));
        }

        [Fact]
        public void LabelSheetFillsA4OrTakesOneRollLabelAndRefusesColumnsThatDoNotFit()
        {
            var sheet = LabelSheetLayout.Calculate(new LabelTemplate());
            // The default template lays out 4 columns by 10 rows on A4.
            Assert.Equal(new[] { 4, 10 }, new[] { sheet.Columns, sheet.Rows });
            var roll = LabelSheetLayout.Calculate(new LabelTemplate { PaperMode = LabelPaperMode.Roll, WidthMm = 58, HeightMm = 40 });
            // In roll mode the page takes the label's own size and holds exactly one label.
            Assert.Equal(new[] { 58d, 40d, 1d }, new[] { roll.PageWidthMm, roll.PageHeightMm, roll.PerPage });
            // Five columns of the default label width do not fit across A4, so validation refuses
            // them.
            Assert.Throws<InvalidOperationException>(() => LabelTemplateService.Validate(new LabelTemplate { Columns = 5 }));
        }

        [Fact]
        public void LabelTemplateImportRoundTripsAndRefusesUnknownKeys()
        {
            var template = new LabelTemplate { Name = "Рулон", PaperMode = LabelPaperMode.Roll, ShowBorder = false };
            Assert.Equal(LabelPaperMode.Roll, LabelTemplateService.Parse(LabelTemplateService.Serialize(template)).PaperMode);
            // An unknown key makes the import fail instead of being skipped.
            Assert.Throws<InvalidOperationException>(() => LabelTemplateService.Parse("{\"Version\":1,\"Sql\":\"SELECT 1\"}"));
        }
    }
}
