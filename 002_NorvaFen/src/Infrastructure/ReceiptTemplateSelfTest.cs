/*
 * Runs development checks that throw InvalidOperationException on the first failed expectation.
 * Run checks preset round trips, deep cloning, schema rejections, undo and redo in the layout
 * editor, and library storage, history, import, export, damage fallback and archiving in a
 * throwaway temp folder. RunLayout renders presets at several widths and row counts and checks row
 * canvases, wrapping, protected text, single-column pagination, the flow fallback for an oversize
 * row, and the embedded logo round trip. Each temp folder is deleted in a finally block.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.IO; using System.Timers; using System.Windows;
using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Input;
using NorvaFen.Models; using NorvaFen.Views;
namespace NorvaFen.Infrastructure {
    /// <summary>Development-only regression checks.</summary>
    public static class ReceiptTemplateSelfTest {
        static void Require(bool ok, string why) { if (!ok) throw new InvalidOperationException("Receipt template QA: " + why); }
        /// <summary>
        /// Only these four exception types count as a rejection. Any other exception escapes Reject
        /// unchanged, and an action that does not throw makes Require fail.
        /// </summary>
        static void Reject(Action action, string why) { bool rejected = false; try { action(); } catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is System.UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { rejected = true; } Require(rejected, why); }
        public static void Run() {
            var superAdmin = new User { IsSuperAdmin = true };
            // Width 40 has no named preset, so the check also covers the fallback name. The
            // ReferenceEquals test confirms that Parse returns new field objects rather than the
            // preset's own.
            foreach (var width in new[] { 40, 58, 80, 210 }) {
                var preset = ReceiptTemplateSchema.Preset(width);
                var roundTrip = ReceiptTemplateSchema.Parse(ReceiptTemplateSchema.Serialize(preset));
                Require(preset.Id == roundTrip.Id && preset.Fields.Count == roundTrip.Fields.Count && !ReferenceEquals(preset.Fields[0], roundTrip.Fields[0]), "roundtrip/deep copy");
            }
            var template = ReceiptTemplateSchema.Preset(80);
            // The preset's first field is the header text "NORVAFEN", so a shallow clone would show
            // "changed" here.
            template.Clone().Fields[0].Text = "changed"; Require(template.Fields[0].Text == "NORVAFEN", "clone mutated template");
            // Each case starts from a fresh clone, so exactly one rule is broken per Reject.
            var invalid = template.Clone(); invalid.Version = 999; Reject(() => ReceiptTemplateSchema.Validate(invalid), "unknown schema");
            invalid = template.Clone(); invalid.Fields[0].FontFamily = "https://invalid.example/font"; Reject(() => ReceiptTemplateSchema.Validate(invalid), "external font");
            invalid = template.Clone(); invalid.WidthMm = double.NaN; Reject(() => ReceiptTemplateSchema.Validate(invalid), "NaN");
            invalid = template.Clone(); invalid.Fields.RemoveAll(f => f.Kind == ReceiptFieldKind.ItemTotal); Reject(() => ReceiptTemplateSchema.Validate(invalid), "hidden item total");
            invalid = template.Clone(); invalid.Fields.First(f => f.Kind == ReceiptFieldKind.Name).FontSize = 6; Reject(() => ReceiptTemplateSchema.Validate(invalid), "unreadable name");
            // With ItemTotal at x 0, it covers the Quantity cell in the same 6 to 12 mm rows,
            // which trips the overlap rule.
            invalid = template.Clone(); invalid.Fields.First(f => f.Kind == ReceiptFieldKind.ItemTotal).XMm = 0; Reject(() => ReceiptTemplateSchema.Validate(invalid), "obscured quantity");
            var json = ReceiptTemplateSchema.Serialize(template);
            // Dropping the closing brace and appending a new property yields valid JSON with one
            // key outside the whitelist. This relies on the serialized text ending in "}".
            Reject(() => ReceiptTemplateSchema.Parse(json.Substring(0, json.Length - 1) + ",\"Script\":\"anything\"}"), "unknown executable property");
            // 131073 ASCII characters are 131073 UTF-8 bytes, one over MaxBytes. The size check
            // throws before any parsing.
            Reject(() => ReceiptTemplateSchema.Parse(new string('x', ReceiptTemplateSchema.MaxBytes + 1)), "oversize import");
            Reject(() => new ReceiptPrintSettings { TemplateId = "../templates/file" }.Validate(), "path traversal");

            var editor = new ReceiptLayoutEditorState(template);
            editor.SelectedId = template.Fields.First(f => f.Kind == ReceiptFieldKind.Quantity).Id;
            // The preset's Quantity cell starts at x 0. The test expects one Move plus Commit to
            // form a single undo step, so Undo returns it to 0 and enables Redo.
            editor.Move(1, 0, false); editor.Commit(); editor.Undo();
            Require(Math.Abs(editor.Template.Fields.First(f => f.Kind == ReceiptFieldKind.Quantity).XMm) < 0.001 && editor.CanRedo, "undo");
            editor.Redo(); Require(Math.Abs(editor.Template.Fields.First(f => f.Kind == ReceiptFieldKind.Quantity).XMm - 1) < 0.001, "redo");
            editor.SelectedId = editor.Template.Fields[0].Id;
            int count = editor.Template.Fields.Count; editor.Duplicate();
            // Both the count and the number of distinct Ids must grow by one, so the copy needs a
            // fresh Id.
            Require(editor.Template.Fields.Count == count + 1 && editor.Template.Fields.Select(f => f.Id).Distinct().Count() == count + 1, "duplicate IDs");
            editor.Undo(); Require(editor.Template.Fields.Count == count, "duplicate undo");

            // Storage is exercised in an isolated tree; no receipt/paper/network call is made.
            var temp = Path.Combine(Path.GetTempPath(), "NorvaFen-ReceiptTemplates-QA-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
            try {
                var library = new ReceiptTemplateLibrary(temp);
                // A plain User has no super-admin flag, and the library is expected to refuse the
                // write.
                Reject(() => library.Save(template, new User()), "cashier write");
                library.Save(template, superAdmin); template.Name = "Revised"; library.Save(template, superAdmin);
                // Two saves of the same Id must leave one listed template and one history entry
                // holding the earlier version.
                Require(library.List(false).Count == 1 && library.History(template.Id).Count == 1, "save/history");
                // The history snapshot must keep the name from before the rename.
                Require(library.LoadHistory(template.Id, library.History(template.Id)[0]).Name != "Revised", "history snapshot lost");
                var exported = Path.Combine(temp, "export.json"); library.Export(template.Id, exported, superAdmin);
                var exportedText = File.ReadAllText(exported);
                // The exported file must not contain sale, payment or computer identifiers.
                Require(!exportedText.Contains("SaleId") && !exportedText.Contains("Payments") && !exportedText.Contains("ComputerId"), "business/secret data exported");
                // Import must give the copy a new Id, so the list grows to two instead of
                // replacing the source.
                var imported = library.Import(exported, superAdmin); Require(imported.Id != template.Id && library.List(false).Count == 2, "import overwrote source");
                // Writing directly into the library's ReceiptTemplates folder corrupts the
                // imported template on disk.
                File.WriteAllText(Path.Combine(temp, "ReceiptTemplates", imported.Id + ".json"), "{invalid}");
                // Resolving the damaged template must return a warning and a fallback at the
                // requested 58 mm width rather than throw.
                string warning; var fallback = library.Resolve(imported.Id, 58, out warning); Require(warning != null && fallback.WidthMm == 58, "damaged fallback");
                Require(library.List(false).Any(x => x.Id == imported.Id && x.Invalid), "damaged entry silently lost");
                // Archiving hides the template from List(false) but keeps it, flagged Archived, in
                // List(true).
                library.Archive(template.Id, superAdmin); Require(!library.List(false).Any(x => x.Id == template.Id) && library.List(true).Any(x => x.Id == template.Id && x.Archived), "archive not recoverable");
                // Saving the first history entry after archiving is expected to bring back the
                // template named Revised.
                library.Save(library.LoadHistory(template.Id, library.History(template.Id).First()), superAdmin); Require(library.Load(template.Id).Name == "Revised", "archive restore");
                // A relative path given as a history key must be rejected, not read.
                Reject(() => library.LoadHistory(template.Id, "../export.json"), "history traversal");
                Require(!Directory.Exists(Path.Combine(temp, "LabelTemplates")), "receipt/label libraries mixed");
            } finally { Directory.Delete(temp, true); }
        }

        public static void RunLayout() {
            var receipt = ReceiptDemoData.Create();
            foreach (var width in new[] { 58, 80, 210 })
                foreach (var rows in new[] { 1, 30, 200 }) {
                    var sale = new Sale { Id = 888, Number = "QA-REPEAT", CreatedAt = DateTime.Now, TotalAmount = rows * 39.9m };
                    for (int i = 0; i < rows; i++) sale.Items.Add(new SaleItem {
                        ProductName = "Рядок " + i + " · Дуже довга історична назва товару для перевірки перенесення без обрізання даних",
                        UnitName = "кг", Quantity = .5m, UnitPrice = 80, DiscountAmount = .1m, LineTotal = 39.9m });
                    sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = sale.TotalAmount / 2 });
                    sale.Payments.Add(new Payment { PaymentType = "Card", Amount = sale.TotalAmount / 2 });
                    var merchandise = MerchandiseReceipt.Capture(sale);
                    var template = ReceiptTemplateSchema.Preset(width);
                    var flow = ReceiptTemplateRenderer.Build(merchandise, template, width, 800);
                    flow.PageHeight = 800;
                    var canvases = flow.Blocks.OfType<BlockUIContainer>().Select(x => (Canvas)x.Child).ToArray();
                    // One canvas per item row plus one header and one footer canvas gives rows +
                    // 2.
                    Require(canvases.Length == rows + 2, "repeat count");
                    // The last row's full name must appear as a TextBlock text, which shows rows
                    // are not dropped or truncated.
                    Require(canvases.SelectMany(x => x.Children.OfType<TextBlock>()).Select(x => x.Text).ToArray().Contains(sale.Items[rows - 1].ProductName), "last row absent");
                    // Each row must stay finite and below 780, which is under the 800 page height,
                    // so any single row fits on one page.
                    Require(canvases.All(x => !double.IsInfinity(x.Height) && !double.IsNaN(x.Height) && x.Height > 0 && x.Height < 780), "unbounded row");
                    var wrappedRow = canvases[1]; var nameCell = wrappedRow.Children.OfType<TextBlock>().First(x => x.Text == sale.Items[0].ProductName);
                    // canvases[1] is the first item row. The quantity text, "0,5" or "0.5"
                    // depending on culture, must start at or below the bottom of the wrapped name.
                    Require(Canvas.GetTop(wrappedRow.Children.OfType<TextBlock>().First(x => x.Text.Contains("0,5") || x.Text.Contains("0.5"))) + .01 >= Canvas.GetTop(nameCell) + nameCell.Height, "wrapped name obscures quantity");
                    var printed = new TextRange(flow.ContentStart, flow.ContentEnd).Text;
                    Require(printed.Contains(LocalizationService.T("ТОВАРНИЙ ЧЕК · НЕФІСКАЛЬНИЙ")) && printed.Contains(LocalizationService.T("РАЗОМ")) && printed.Contains(LocalizationService.T("Картка")), "protected footer/marker");
                    // The column width plus the padding must equal the page width, so the flow
                    // prints in a single column.
                    Require(Math.Abs(flow.ColumnWidth + flow.PagePadding.Left + flow.PagePadding.Right - flow.PageWidth) < .01, "multiple print columns");
                    var paginator = ((IDocumentPaginatorSource)flow).DocumentPaginator; paginator.PageSize = new Size(flow.PageWidth, 800); paginator.ComputePageCount();
                    // Even 200 rows must paginate into between 1 and 249 pages.
                    Require(paginator.PageCount > 0 && paginator.PageCount < 250, "pagination");
                    for (int i = 0; i < paginator.PageCount; i++) using (var page = paginator.GetPage(i)) Require(!ReferenceEquals(page, DocumentPage.Missing), "missing page");
                }
            // Generated flow content must still contain the oversize row through automatic fallback.
            var longTemplate = ReceiptTemplateSchema.Preset(58);
            // One name made of 300 repeated phrases cannot fit a single canvas, so the renderer
            // must fall back to flow text.
            var longSale = new Sale { Id = 889, Number = "LONG", TotalAmount = 1, Items = new List<SaleItem> { new SaleItem { ProductName = string.Join(" ", Enumerable.Repeat("Надзвичайно довга назва", 300)), UnitName = "шт", Quantity = 1, UnitPrice = 1, LineTotal = 1 } } };
            var longDocument = ReceiptTemplateRenderer.Build(MerchandiseReceipt.Capture(longSale), longTemplate, 58, 180);
            Require(new TextRange(longDocument.ContentStart, longDocument.ContentEnd).Text.Contains(longSale.Items[0].ProductName), "oversize row clipped instead of flow fallback");
            // Exact embedded-logo roundtrip.
            var pixels = new byte[12 * 12 * 4]; for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = 70; pixels[i + 1] = 20; pixels[i + 2] = 100; pixels[i + 3] = 255; }
            var tiny = System.Windows.Media.Imaging.BitmapSource.Create(12, 12, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 48); var png = new System.Windows.Media.Imaging.PngBitmapEncoder(); png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(tiny));
            string logoBase64; using (var stream = new System.IO.MemoryStream()) { png.Save(stream); logoBase64 = Convert.ToBase64String(stream.ToArray()); }
            longTemplate.LogoPngBase64 = logoBase64;
            longTemplate.Fields.Add(new ReceiptField { Kind = ReceiptFieldKind.Logo, Band = ReceiptBand.Header, XMm = 0, YMm = 0, WidthMm = 10, HeightMm = 6 });
            // The logo template passes through Serialize and Parse first, so the checked image
            // comes from the round-tripped base64.
            var logoFlow = ReceiptTemplateRenderer.BuildBand(ReceiptTemplateSchema.Parse(ReceiptTemplateSchema.Serialize(longTemplate)), ReceiptBand.Header, receipt, null, 204.0944881889764);
            // Single also proves that exactly one Image was placed in the header band.
            Require(((System.Windows.Media.Imaging.BitmapSource)logoFlow.Children.OfType<System.Windows.Controls.Image>().Single().Source).PixelWidth == 12, "embedded logo roundtrip");
            // A URL is not accepted as logo data.
            Reject(() => ReceiptLogo.Validate("https://example.invalid/logo.png"), "external logo");
            var logoRoot = Path.Combine(Path.GetTempPath(), "NorvaFen-ReceiptLogo-QA-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(logoRoot);
            try {
                var path = Path.Combine(logoRoot, "logo.png"); File.WriteAllBytes(path, Convert.FromBase64String(logoBase64));
                Require(ReceiptLogo.Decode(ReceiptLogo.Import(path)).PixelWidth == 12, "logo import");
                // Overwriting the same path with text makes Import see a non-image file, which
                // must be rejected.
                File.WriteAllText(path, "not an image"); Reject(() => ReceiptLogo.Import(path), "invalid image accepted");
            } finally { Directory.Delete(logoRoot, true); }
        }
    }
}
