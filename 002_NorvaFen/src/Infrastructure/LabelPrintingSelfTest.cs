/*
 * Runs an end-to-end check of label printing and throws InvalidOperationException with a
 * descriptive message at the first expectation that fails. It starts with in-memory checks of
 * barcode value selection, sheet layout, template validation, graphical conversion, cloning,
 * serialization and editor undo. It then saves a product, a purchase and a posted session through
 * the repositories. This checks that print snapshots keep stored amounts and that duplicate rows
 * collapse into one label. Require asserts a condition, and MustFail asserts that an action is
 * rejected with InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class LabelPrintingSelfTest
    {
        internal static void Run()
        {
            var t = new LabelTemplate(); LabelTemplateService.Validate(t);
            // The product has twenty manufacturer barcodes, yet the default template must still
            // print the internal code as the barcode.
            var p = new Product { Id = 1, InternalCode = "98731", Name = "Чіпси ЇЖАК", RetailPrice = 80,
                Barcodes = Enumerable.Range(0, 20).Select(index => "482000000" + index.ToString("D4")).ToList() };
            var label = LabelPrintItem.FromProduct(p);
            Require(LabelPrintService.BarcodeValue(label, t) == "98731", "Manufacturer codes displaced the internal code.");
            p.Barcodes.Clear();
            label = LabelPrintItem.FromProduct(p);
            Require(LabelPrintService.BarcodeValue(label, t) == "98731", "Product without manufacturer barcode cannot be labelled.");
            // A non-numeric internal code must be rejected as a barcode; the code is then restored
            // before switching to the manufacturer source.
            label.InternalCode = "AB123"; MustFail(() => LabelPrintService.BarcodeValue(label, t));
            label.InternalCode = "98731"; t.BarcodeSource = LabelBarcodeSource.Manufacturer; label.Barcodes.Add("abc-123"); label.ManufacturerBarcode = "abc-123";
            // With the manufacturer source, the chosen barcode must be printed exactly as stored,
            // lower case and hyphen included, and a selection missing from the list must fail.
            Require(LabelPrintService.BarcodeValue(label, t) == "abc-123", "Scanner payload was uppercased/altered.");
            label.ManufacturerBarcode = "missing"; MustFail(() => LabelPrintService.BarcodeValue(label, t));
            // A default template lays out 4 columns by 10 rows, giving 40 labels per page.
            var sheet = LabelSheetLayout.Calculate(new LabelTemplate()); Require(sheet.Columns == 4 && sheet.Rows == 10 && sheet.PerPage == 40, "48x25 A4 grid changed.");
            // A default template marked as version 2 must fail LabelTemplateService.Validate, as
            // must one with five columns or a NaN width.
            MustFail(() => LabelTemplateService.Validate(new LabelTemplate { Columns = 5 })); MustFail(() => LabelTemplateService.Validate(new LabelTemplate { WidthMm = double.NaN })); MustFail(() => LabelTemplateService.Validate(new LabelTemplate { Version = 2 }));
            var graphical = LabelLayoutService.ToGraphical(new LabelTemplate());
            Require(graphical.Version == 2 && graphical.Elements.Any(e => e.Kind == LabelElementKind.Barcode), "Daily-to-graphical conversion lost the barcode.");
            // The converted layout's first element starts at x = 1 mm, so moving the same element
            // in a clone must leave the original at 1, which shows the clone copies element
            // geometry.
            graphical.Clone().Elements[0].XMm += 1; Require(graphical.Elements[0].XMm == 1, "Graphical cloning shares mutable geometry.");
            Require(LabelTemplateService.Parse(LabelTemplateService.Serialize(graphical)).Elements.Count == graphical.Elements.Count, "Graphical configuration round trip failed.");
            // Parsing must reject JSON that carries an extra Sql property, and a zero margin
            // combined with a negative offset must fail validation.
            MustFail(() => LabelTemplateService.Parse("{\"Version\":1,\"Sql\":\"SELECT 1\"}")); MustFail(() => LabelTemplateService.Validate(new LabelTemplate { MarginMm = 0, OffsetXMm = -1 }));
            // After the selected element is moved, the change committed and then undone, both the
            // editor's element and the source layout must be back at x = 1 mm.
            var editor = new LabelLayoutEditorState(graphical); editor.SelectedId = editor.Template.Elements[0].Id; editor.Move(2, 1, false); editor.Commit(); editor.Undo(); Require(editor.Selected.XMm == 1 && graphical.Elements[0].XMm == 1, "Undo changed the active label template.");
            var catalog = new ProductRepository();
            // The fixture product reuses internal code 98731, which the exact barcode-or-code
            // lookup must resolve to the saved id.
            long productId = catalog.Save(new Product { InternalCode = "98731", Name = "Label printing fixture", Sku = "LABEL-FIXTURE", UnitName = "кг", RetailPrice = 20, PurchasePrice = 10 }, 1, "SelfTest labels");
            Require(catalog.GetByBarcodeOrCodeExact("98731")?.Id == productId, "Generated internal barcode does not resolve through the cashier lookup.");
            var purchases = new PurchaseRepository();
            long documentId = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Label fixture supplier" }, 1);
            long sessionId = purchases.CreateDraftSession(documentId, 1);
            PurchaseSession session = purchases.GetSessionById(sessionId);
            // Two rows of the same product have different quantities and retail prices. 0.804 ×
            // 13.2875 = 10.68315 must be stored as a line total of 10.68, while the unit cost
            // keeps four decimals.
            session.Items = new List<PurchaseItem> { new PurchaseItem { ProductId = productId, InternalCode = "98731", ProductName = "Label printing fixture", UnitName = "кг", Quantity = 0.804m, UnitCost = 13.2875m, RetailPrice = 20 },
                new PurchaseItem { ProductId = productId, InternalCode = "98731", ProductName = "Label printing fixture", UnitName = "кг", Quantity = 1.006m, UnitCost = 13.2875m, RetailPrice = 25 } };
            purchases.SaveDraftSession(session, 1);
            // A session that is still a draft must not yield a print snapshot.
            MustFail(() => new PrintingRepository().GetPostedSession(sessionId));
            purchases.PostSession(sessionId, 1, null, null);
            PurchasePrintSnapshot snapshot = new PrintingRepository().GetPostedSession(sessionId);
            Require(snapshot.Rows.Count == 2 && snapshot.RowsTotal == purchases.GetSessionById(sessionId).TotalCost, "Printed rows/amounts differ from stored session.");
            Require(snapshot.Rows[0].UnitCost == 13.2875m && snapshot.Rows[0].LineTotal == 10.68m, "Stored amount was reconstructed from displayed cost.");
            // Raising the product's current price to 35 after posting lets the label check tell
            // the current price apart from the session's 25.
            catalog.Save(new Product { Id = productId, InternalCode = "98731", Name = "Label printing fixture", Sku = "LABEL-FIXTURE", UnitName = "кг", RetailPrice = 35, PurchasePrice = 13.2875m }, 1, "SelfTest current price");
            snapshot = new PrintingRepository().GetPostedSession(sessionId); var labels = snapshot.Labels();
            // The two rows must merge into a single label whose Price is the current 35 and whose
            // SessionPrice is the second row's 25.
            Require(labels.Count == 1 && labels[0].Price == 35 && labels[0].SessionPrice == 25, "Duplicate rows or manufacturer barcodes created duplicate labels / wrong price source.");
            // Switching the label to the session price changes only the label; the stored session
            // row must still hold 25.
            labels[0].UseSessionPrice = true; Require(labels[0].Price == 25 && purchases.GetSessionById(sessionId).Items.Last().RetailPrice == 25, "Historical label price changed the session.");
            // No purchase print column key may contain the word barcode in any letter case.
            Require(!PurchasePrintService.Columns().Any(column => column.Key.IndexOf("barcode", StringComparison.OrdinalIgnoreCase) >= 0), "Purchase document exposes a barcode field.");
        }
        private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
        /// <summary>
        /// Only InvalidOperationException counts as a rejection; other exceptions propagate, and an
        /// action that does not throw becomes a failure.
        /// </summary>
        private static void MustFail(Action action)
        {
            try { action(); }
            catch (InvalidOperationException) { return; }
            throw new InvalidOperationException("Expected rejection did not occur.");
        }
    }
}
