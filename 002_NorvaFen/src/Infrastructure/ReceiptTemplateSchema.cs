/*
 * Checks receipt templates against fixed layout rules, turns them into JSON and back, and builds
 * the built-in presets. Validate is the single gate: Serialize calls it before writing, Parse
 * calls it after reading, and Preset calls it on its own output. Parse reads the JSON twice: first
 * as untyped dictionaries to allow only listed property names, then as a typed ReceiptTemplate.
 * Every rule failure goes through Fail, so callers see one InvalidDataException type.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using System.Web.Script.Serialization;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure {
    /// <summary>
    /// ToString supplies the display text: the name, plus a localized suffix after a middle dot
    /// when the entry is marked Invalid.
    /// </summary>
    public sealed class ReceiptTemplateEntry { public string Id { get; set; } public string Name { get; set; } public bool Invalid { get; set; } public bool Archived { get; set; } public override string ToString() { return Name + (Invalid ? " · " + LocalizationService.T("Пошкоджений шаблон") : ""); } }
    public static class ReceiptTemplateSchema {
        /// <summary>
        /// 131072 bytes is 128 KiB. Parse uses it both as the UTF-8 size cap and as the
        /// serializer's MaxJsonLength.
        /// </summary>
        public const int MaxBytes = 131072;
        /// <summary>
        /// Validate accepts only these exact font names. Contains on a string array uses
        /// case-sensitive equality, so "arial" fails.
        /// </summary>
        public static readonly string[] Fonts = { "Arial", "Calibri", "Segoe UI", "Tahoma", "Courier New" };
        /// <summary>
        /// The "N" format accepts only 32 hex digits with no hyphens or braces, so a Guid written
        /// with hyphens is rejected.
        /// </summary>
        public static bool IsId(string value) { Guid id; return value != null && Guid.TryParseExact(value, "N", out id); }
        public static void Validate(ReceiptTemplate template) {
            // Only schema version 1 is accepted, and the name must have 1 to 100 characters and
            // not be all whitespace.
            if (template == null || template.Version != 1 || !IsId(template.Id)) Fail(); if (string.IsNullOrWhiteSpace(template.Name) || template.Name.Length > 100) Fail();
            ReceiptLogo.Validate(template.LogoPngBase64);
            // ContentWidthMm is only required to be at least 30 here. It then serves as the
            // right-hand bound for every field's X position and width.
            Number(template.WidthMm, 40, 210); Number(template.MarginMm, 0, 10); if (template.ContentWidthMm < 30) Fail();
            Number(template.HeaderHeightMm, 1, 100); Number(template.ItemHeightMm, 2, 60); Number(template.FooterHeightMm, 1, 100);
            if (template.Fields == null || template.Fields.Count > 60) Fail();
            // Ordinal set so that a repeated field Id makes Add return false and fails the
            // template.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in template.Fields) {
                if (f == null || !IsId(f.Id) || !ids.Add(f.Id) || !Enum.IsDefined(typeof(ReceiptBand), f.Band) || !Enum.IsDefined(typeof(ReceiptFieldKind), f.Kind) || !Enum.IsDefined(typeof(ReceiptAlignment), f.Alignment)) Fail();
                // Vertical limits come from the height that template.Height returns for the
                // field's own band, so each band is checked on its own.
                Number(f.XMm, 0, template.ContentWidthMm); Number(f.YMm, 0, template.Height(f.Band)); Number(f.WidthMm, 1, template.ContentWidthMm); Number(f.HeightMm, .2, template.Height(f.Band));
                // The 0.001 slack absorbs rounding in computed sums. For example, the preset's
                // w*.63 + w*.37 may come out a hair above w.
                if (f.XMm + f.WidthMm > template.ContentWidthMm + .001 || f.YMm + f.HeightMm > template.Height(f.Band) + .001) Fail();
                Number(f.FontSize, 6, 48); Number(f.StrokeMm, .1, 2); if (!Fonts.Contains(f.FontFamily) || f.Text == null || f.Text.Length > 1000) Fail();
                // Field kinds whose enum values lie from Name through ItemTotal inclusive belong
                // to the item band only.
                if (f.Kind >= ReceiptFieldKind.Name && f.Kind <= ReceiptFieldKind.ItemTotal && f.Band != ReceiptBand.Item) Fail();
                // A logo field needs embedded logo data and may appear only in the header or
                // footer.
                if (f.Kind == ReceiptFieldKind.Logo) { if (f.Band == ReceiptBand.Item || string.IsNullOrEmpty(template.LogoPngBase64)) Fail(); }
                // Only Text fields may carry literal text. All other kinds must have an empty
                // string.
                if (f.Kind != ReceiptFieldKind.Text && f.Text.Length != 0) Fail();
            }
            // Each of the four item columns needs at least one wrapping cell in the item band.
            // Removing all ItemTotal fields therefore fails here.
            foreach (var kind in new[] { ReceiptFieldKind.Name, ReceiptFieldKind.Quantity, ReceiptFieldKind.Price, ReceiptFieldKind.ItemTotal }) {
                var cells = template.Fields.Where(f => f.Band == ReceiptBand.Item && f.Kind == kind && f.Wrap).ToArray(); if (cells.Length == 0) Fail();
                foreach (var cell in cells) {
                    // Wrapping cells need a font size of at least 8 and a width of at least 20 mm
                    // for Name or 8 mm for the other columns.
                    if (cell.FontSize < 8 || cell.WidthMm < (kind == ReceiptFieldKind.Name ? 20 : 8)) Fail();
                    // A wrapping cell may not overlap any other non-line, non-rectangle field in
                    // its band by more than 0.001 mm on both axes. In the preset, Quantity spans 0
                    // to 0.28w and Price starts at 0.28w, so the shared edge has zero overlap and
                    // passes. Moving ItemTotal to x 0 overlaps Quantity and fails.
                    if (template.Fields.Any(other => !ReferenceEquals(other, cell) && other.Band == cell.Band && other.Kind != ReceiptFieldKind.Line && other.Kind != ReceiptFieldKind.Rectangle && Math.Min(cell.XMm + cell.WidthMm, other.XMm + other.WidthMm) - Math.Max(cell.XMm, other.XMm) > .001 && Math.Min(cell.YMm + cell.HeightMm, other.YMm + other.HeightMm) - Math.Max(cell.YMm, other.YMm) > .001)) Fail();
                }
            }
        }
        /// <summary>
        /// NaN fails every comparison, so it is caught explicitly. Otherwise it would slip past the
        /// min and max test.
        /// </summary>
        static void Number(double value, double min, double max) { if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) Fail(); }
        static void Fail() { throw new System.IO.InvalidDataException("Некоректний шаблон товарного чека."); }
        /// <summary>
        /// Validating first means an invalid template is never written out as JSON.
        /// </summary>
        public static string Serialize(ReceiptTemplate template) { Validate(template); return new JavaScriptSerializer().Serialize(template); }
        public static ReceiptTemplate Parse(string json) {
            // The cap counts UTF-8 bytes, not characters. Cyrillic letters take two bytes each, so
            // about 65,537 of them already exceed 131072.
            if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) Fail();
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 16 };
            var raw = serializer.DeserializeObject(json) as Dictionary<string, object>;
            Keys(raw, "Version", "Id", "Name", "LogoPngBase64", "WidthMm", "MarginMm", "HeaderHeightMm", "ItemHeightMm", "FooterHeightMm", "Fields", "ContentWidthMm");
            // Only these three keys are required. Any other missing value keeps its default and is
            // then judged by Validate.
            if (!raw.ContainsKey("Version") || !raw.ContainsKey("Id") || !raw.ContainsKey("Fields")) Fail();
            // A string is itself enumerable as characters, so it is excluded explicitly.
            var fields = raw["Fields"] as System.Collections.IEnumerable; if (fields == null || fields is string) Fail();
            // Any field that is not a JSON object becomes null and fails in Keys.
            foreach (var field in fields) Keys(field as Dictionary<string, object>, "Id", "Band", "Kind", "XMm", "YMm", "WidthMm", "HeightMm", "Text", "FontFamily", "FontSize", "Bold", "Italic", "Wrap", "Alignment", "StrokeMm");
            // The typed pass runs only after every key has been whitelisted.
            var template = serializer.Deserialize<ReceiptTemplate>(json); Validate(template); return template;
        }
        /// <summary>
        /// A null map or any key outside the allowed list fails the whole parse.
        /// </summary>
        static void Keys(Dictionary<string, object> map, params string[] allowed) { if (map == null || map.Keys.Any(k => !allowed.Contains(k))) Fail(); }
        public static ReceiptTemplate Preset(double width) {
            // The name is chosen only for widths 58 and 80. Every other width, 40 included, gets
            // the third name.
            var t = new ReceiptTemplate { Name = LocalizationService.T(width == 58 ? "Компактний 58 мм" : width == 80 ? "Стандартний 80 мм" : "Аркуш 210 мм"), WidthMm = width };
            double w = t.ContentWidthMm;
            t.Fields.Add(Field(ReceiptBand.Header, ReceiptFieldKind.Text, 0, 0, w, 6, "NORVAFEN", true, alignment: ReceiptAlignment.Center));
            t.Fields.Add(Field(ReceiptBand.Header, ReceiptFieldKind.Number, 0, 6, w, 5));
            t.Fields.Add(Field(ReceiptBand.Header, ReceiptFieldKind.Date, 0, 11, w, 5));
            t.Fields.Add(Field(ReceiptBand.Header, ReceiptFieldKind.Cashier, 0, 16, w, 6));
            t.Fields.Add(Field(ReceiptBand.Item, ReceiptFieldKind.Name, 0, 0, w, 6, bold: true));
            // Quantity, Price and ItemTotal take 0.28, 0.35 and 0.37 of the content width. These
            // add up to exactly 1, so the row is filled edge to edge.
            t.Fields.Add(Field(ReceiptBand.Item, ReceiptFieldKind.Quantity, 0, 6, w * .28, 6));
            t.Fields.Add(Field(ReceiptBand.Item, ReceiptFieldKind.Price, w * .28, 6, w * .35, 6));
            t.Fields.Add(Field(ReceiptBand.Item, ReceiptFieldKind.ItemTotal, w * .63, 6, w * .37, 6, bold: true, alignment: ReceiptAlignment.Right));
            t.Fields.Add(Field(ReceiptBand.Footer, ReceiptFieldKind.Text, 0, 0, w, 8, LocalizationService.T("Дякуємо за покупку!"), alignment: ReceiptAlignment.Center));
            // Field leaves Id, font, stroke and wrap at the ReceiptField defaults. This call
            // throws if those defaults break any rule.
            Validate(t); return t;
        }
        static ReceiptField Field(ReceiptBand band, ReceiptFieldKind kind, double x, double y, double w, double h, string text = "", bool bold = false, ReceiptAlignment alignment = ReceiptAlignment.Left) { return new ReceiptField { Band = band, Kind = kind, XMm = x, YMm = y, WidthMm = w, HeightMm = h, Text = text, Bold = bold, Alignment = alignment }; }
    }
}
