/*
 * Converts a classic label template, meaning any template whose version is not 2, into a version-2
 * graphical layout of positioned elements measured in millimetres, and validates such layouts.
 * ToGraphical stacks the name, the price, a row of detail fields and the barcode from top to
 * bottom inside a 1 mm margin. It then runs Validate on the result, so a layout that cannot fit
 * throws instead of being returned. Validate checks element count, identifiers, ranges, fonts and
 * text, and checks that a barcode has room for its caption and clearance from the border and from
 * other elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class LabelLayoutService
    {
        /// <summary>
        /// Validate rejects layouts with more elements than this, and its error message repeats the
        /// number 40 as literal text, so the two have to change together.
        /// </summary>
        public const int MaximumElements = 40;
        /// <summary>
        /// Only these font families pass Validate; any other FontFamily, including null, is
        /// rejected.
        /// </summary>
        public static readonly string[] Fonts = { "Arial", "Calibri", "Segoe UI", "Tahoma", "Courier New" };
        /// <summary>
        /// Returns the user-facing caption for an element kind, which Validate uses in its
        /// out-of-bounds message; a kind outside the listed cases throws InvalidOperationException.
        /// </summary>
        public static string Caption(LabelElementKind kind)
        {
            switch (kind)
            {
                case LabelElementKind.Name: return "Назва товару";
                case LabelElementKind.Price: return "Ціна";
                case LabelElementKind.Code: return "Код товару";
                case LabelElementKind.Sku: return "Артикул";
                case LabelElementKind.Unit: return "Одиниця виміру";
                case LabelElementKind.Barcode: return "Штрихкод";
                case LabelElementKind.Text: return "Власний текст";
                case LabelElementKind.Rectangle: return "Рамка";
                case LabelElementKind.Line: return "Лінія";
                default: throw new InvalidOperationException("Непідтримуваний елемент.");
            }
        }
        /// <summary>
        /// A null name, SKU or custom text becomes an empty string, and a null unit falls back to a
        /// default abbreviation. The price is formatted with two decimals under the uk-UA culture
        /// and gets a currency suffix, and Rectangle and Line produce an empty string.
        /// </summary>
        public static string Value(LabelLayoutElement e, LabelPrintItem item, LabelTemplate template)
        {
            switch (e.Kind)
            {
                case LabelElementKind.Name: return item.Name ?? "";
                case LabelElementKind.Price: return item.Price.ToString("N2", CultureInfo.GetCultureInfo("uk-UA")) + " грн";
                case LabelElementKind.Code: return "Код: " + item.InternalCode;
                case LabelElementKind.Sku: return item.Sku ?? "";
                case LabelElementKind.Unit: return item.UnitName ?? "шт";
                case LabelElementKind.Text: return e.Text ?? "";
                // The barcode text comes from LabelPrintService, which can throw
                // InvalidOperationException; the self-test expects this for a non-numeric internal
                // code.
                case LabelElementKind.Barcode: return LabelPrintService.BarcodeValue(item, template);
                default: return "";
            }
        }
        public static LabelTemplate ToGraphical(LabelTemplate source)
        {
            // The source is first validated as a classic template, and the clone leaves the
            // caller's template untouched; a template already at version 2 comes back as an
            // unchanged copy.
            LabelTemplateService.Validate(source);
            LabelTemplate t = source.Clone();
            if (t.Version == 2) return t;
            t.Version = 2; t.Elements = new List<LabelLayoutElement>();
            // Full-width elements start at 1 mm and span WidthMm - 2, which leaves a 1 mm margin
            // on each side; on a 48 mm label that width is 46 mm.
            double x = t.WidthMm - 2;
            // Font sizes are treated as device-independent pixels of 1/96 inch and converted to
            // millimetres, so 12 px becomes 12 × 25.4 / 96 = 3.175 mm.
            Func<double, double> dip = d => d * 25.4 / 96;
            // Each visible detail field gets a relative weight, and the detail row divides the
            // full width in proportion to these weights.
            var details = new List<Tuple<LabelElementKind, double>>();
            if (t.ShowCode) details.Add(Tuple.Create(LabelElementKind.Code, .48));
            if (t.ShowSku) details.Add(Tuple.Create(LabelElementKind.Sku, .35));
            if (t.ShowUnit) details.Add(Tuple.Create(LabelElementKind.Unit, .17));
            // Rows use 1.35 times the font size as line height, and the detail row adds 1 px. The
            // barcode gets 6 mm of bars plus a caption 1 px taller than the minimum Validate
            // requires. With DetailsFontSize 8, the detail row is 11.8 px ≈ 3.12 mm and the
            // barcode is 6 + 12.8 px ≈ 9.39 mm.
            double detailH = details.Count > 0 ? dip(t.DetailsFontSize * 1.35 + 1) : 0;
            double priceH = t.ShowPrice ? dip(t.PriceFontSize * 1.35) : 0;
            double barcodeH = t.ShowBarcode ? 6 + dip(t.DetailsFontSize * 1.35 + 2) : 0;
            // The name takes whatever height is left after the 1 mm top and bottom margins and the
            // other rows; if the name is shown and this is below 0.2 mm, the final Validate throws
            // on the name's height range.
            double avail = t.HeightMm - 2 - detailH - priceH - barcodeH;
            double y = 1;
            if (t.ShowName) { Add(t, LabelElementKind.Name, 1, y, x, avail, t.NameFontSize, true, true); y += avail; }
            if (t.ShowPrice) { Add(t, LabelElementKind.Price, 1, y, x, priceH, t.PriceFontSize, true, false, LabelElementAlignment.Right); y += priceH; }
            // Weights are divided by their sum; with only Code and Unit shown on a 46 mm row, Code
            // gets 46 × 0.48 / 0.65 ≈ 33.97 mm and Unit gets ≈ 12.03 mm, placed left to right
            // through dx.
            double sum = details.Sum(p => p.Item2); double dx = 1;
            foreach (var p in details)
            {
                double w = x * p.Item2 / sum;
                Add(t, p.Item1, dx, y, w, detailH, t.DetailsFontSize);
                dx += w;
            }
            // When no details are shown, detailH is zero, so the barcode sits directly under the
            // price.
            y += detailH;
            if (t.ShowBarcode) Add(t, LabelElementKind.Barcode, 1, y, x, barcodeH, t.DetailsFontSize);
            Validate(t);
            return t;
        }
        /// <summary>
        /// Properties not passed here keep the defaults of a new LabelLayoutElement.
        /// </summary>
        private static void Add(LabelTemplate t, LabelElementKind kind, double x, double y, double w, double h, double font, bool bold = false, bool wrap = false, LabelElementAlignment align = LabelElementAlignment.Left)
        {
            t.Elements.Add(new LabelLayoutElement { Kind = kind, XMm = x, YMm = y, WidthMm = w, HeightMm = h, FontSize = font, Bold = bold, Wrap = wrap, Alignment = align });
        }
        /// <summary>
        /// Passing checkOverlap as false skips only the barcode's border clearance and overlap
        /// checks; every other rule still applies.
        /// </summary>
        public static void Validate(LabelTemplate t, bool checkOverlap = true)
        {
            if (t.Elements == null || t.Elements.Count < 1 || t.Elements.Count > MaximumElements)
                throw new InvalidOperationException("У макеті має бути від 1 до 40 елементів.");
            // At least one non-null element must be something other than a frame or a line.
            if (!t.Elements.Any(e => e != null && e.Kind != LabelElementKind.Rectangle && e.Kind != LabelElementKind.Line))
                throw new InvalidOperationException("Додайте хоча б одне інформаційне поле.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (LabelLayoutElement e in t.Elements)
            {
                Guid id;
                // Each Id must be exactly 32 characters, parse as a GUID in N format and be unique
                // under ordinal comparison; a null element also fails here.
                if (e == null || e.Id == null || e.Id.Length != 32 || !Guid.TryParseExact(e.Id, "N", out id) || !ids.Add(e.Id)) throw new InvalidOperationException("Елементи макета мають містити унікальні ідентифікатори.");
                if (!Enum.IsDefined(typeof(LabelElementKind), e.Kind) || !Enum.IsDefined(typeof(LabelElementAlignment), e.Alignment)) throw new InvalidOperationException("Непідтримуване поле або вирівнювання.");
                // Position can run from 0 to the label size, width must be at least 1 mm and
                // height at least 0.2 mm, font must be 6 to 48 and stroke 0.1 to 2 mm; stroke is
                // checked for every kind, and NaN and infinities fail CheckNumber.
                CheckNumber(e.XMm, 0, t.WidthMm); CheckNumber(e.YMm, 0, t.HeightMm); CheckNumber(e.WidthMm, 1, t.WidthMm); CheckNumber(e.HeightMm, .2, t.HeightMm); CheckNumber(e.FontSize, 6, 48); CheckNumber(e.StrokeMm, .1, 2);
                // The far edges must stay inside the label, with a 1e-7 mm tolerance so that
                // rounding in summed positions, such as the proportional detail widths, is not
                // rejected.
                if (e.XMm + e.WidthMm > t.WidthMm + .0000001 || e.YMm + e.HeightMm > t.HeightMm + .0000001) throw new InvalidOperationException("Поле «" + Caption(e.Kind) + "» виходить за межі цінника.");
                if (!Fonts.Contains(e.FontFamily)) throw new InvalidOperationException("Оберіть шрифт зі списку редактора.");
                if ((e.Kind == LabelElementKind.Rectangle && e.StrokeMm > Math.Min(e.WidthMm, e.HeightMm)) || (e.Kind == LabelElementKind.Line && e.StrokeMm > e.HeightMm)) throw new InvalidOperationException("Товщина рамки або лінії перевищує розмір поля.");
                // Text is checked for every kind, not only Text: it must be non-null, at most 256
                // characters, and free of control characters other than newline, carriage return
                // and tab.
                if (e.Text == null || e.Text.Length > 256 || e.Text.Any(ch => char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t')) throw new InvalidOperationException("Власний текст: до 256 символів без службових знаків.");
                if (e.Kind == LabelElementKind.Barcode)
                {
                    // When a border is shown, the barcode must keep at least 0.1323 mm, which is
                    // 0.5 × 25.4 / 96, from every label edge.
                    if (checkOverlap && t.ShowBorder && (e.XMm < 0.13229166666666667 || e.YMm < 0.13229166666666667 || e.XMm + e.WidthMm > t.WidthMm - 0.13229166666666667 || e.YMm + e.HeightMm > t.HeightMm - 0.13229166666666667)) throw new InvalidOperationException("Штрихкод та його вільні поля не можуть торкатися зовнішньої рамки.");
                    // The caption needs font × 1.35 + 1 px; with font 8 that is 3.12 mm, so the
                    // barcode must be at least 9.12 mm tall, less a 1e-7 mm tolerance.
                    double cap = (e.FontSize * 1.35 + 1) * 25.4 / 96;
                    if (e.HeightMm < 6 + cap - .0000001) throw new InvalidOperationException("Штрихкод має вміщати смуги висотою 6 мм та підпис.");
                    var r = new Rect(e.XMm, e.YMm, e.WidthMm, e.HeightMm);
                    // Because checkOverlap is tested inside the filter, the loop is empty when
                    // overlap checking is off; the barcode itself is excluded by reference.
                    foreach (LabelLayoutElement o in t.Elements.Where(other => checkOverlap && other != null && !object.ReferenceEquals(other, e)))
                    {
                        // A frame is accepted when the barcode lies wholly inside the frame's area
                        // inset by its stroke; otherwise any overlap with the frame's outer box is
                        // rejected, so a barcode can sit inside or outside a frame but not on its
                        // stroke.
                        if (o.Kind == LabelElementKind.Rectangle) { var outer = new Rect(o.XMm, o.YMm, o.WidthMm, o.HeightMm); var inner = new Rect(o.XMm + o.StrokeMm, o.YMm + o.StrokeMm, Math.Max(0, o.WidthMm - o.StrokeMm * 2), Math.Max(0, o.HeightMm - o.StrokeMm * 2)); if (inner.Contains(r)) continue; if (Overlaps(r, outer)) throw new InvalidOperationException("Штрихкод та його вільні поля не можуть перекриватися іншими елементами."); continue; }
                        // Every other element, including lines, is tested by its full bounding
                        // box.
                        if (Overlaps(r, new Rect(o.XMm, o.YMm, o.WidthMm, o.HeightMm))) throw new InvalidOperationException("Штрихкод та його вільні поля не можуть перекриватися іншими елементами.");
                    }
                }
            }
        }
        /// <summary>
        /// Both axes need an overlap greater than 1e-6 mm, so elements that only share an edge do
        /// not count as overlapping.
        /// </summary>
        private static bool Overlaps(Rect a, Rect b) { return Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > .000001 && Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > .000001; }
        private static void CheckNumber(double value, double min, double max) { if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) throw new InvalidOperationException("Координати, розміри та шрифти мають бути скінченними числами в межах макета."); }
    }
}
