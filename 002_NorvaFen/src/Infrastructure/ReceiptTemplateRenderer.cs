/*
 * Renders a receipt template into a WPF FlowDocument and builds the field elements the designer
 * also uses. Build adds a header canvas, then each item, then a footer canvas. Each item is a
 * canvas from BuildBand, or a plain paragraph when Fits predicts overflow. BuildBand converts
 * template millimetres to pixels with one ratio per band, places each field of that band and draws
 * it through Element. Value turns a field kind into text in the current culture, and it returns
 * empty text when the receipt or item it needs is null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Lays a merchandise receipt out by its template: one canvas for the header, one per item
    /// and one for the footer, each field placed at its millimetre position. An item whose text
    /// does not fit its boxes is printed as flowing text instead of being clipped.
    /// </summary>
    public static partial class ReceiptTemplateRenderer
    {
        /// <summary>
        /// A WPF pixel is 1/96 inch and an inch is 25.4 mm, so one millimetre is about 3.78 pixels;
        /// 80 mm paper comes to about 302.4 px.
        /// </summary>
        private const double PixelsPerMm = 96 / 25.4;

        public static FlowDocument Build(MerchandiseReceipt receipt, ReceiptTemplate template, double widthMm, double pageHeight)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            if (template == null) throw new ArgumentNullException(nameof(template));
            // Page and column width are both the full paper width, so the document lays out in one
            // column, with the template margin applied as page padding.
            double width = widthMm * PixelsPerMm;
            var document = new FlowDocument { PageWidth = width, PageHeight = pageHeight, PagePadding = new Thickness(template.MarginMm * PixelsPerMm), ColumnWidth = width, FontFamily = new FontFamily("Segoe UI") };
            // Bands are drawn at the template's content width, not at the page width.
            double content = template.ContentWidthMm * PixelsPerMm;
            document.Blocks.Add(new BlockUIContainer(BuildBand(template, ReceiptBand.Header, receipt, null, content)));
            foreach (MerchandiseReceiptItem item in receipt.Items)
            {
                // The fallback line reads name · quantity unit × price = total, with each value
                // formatted by Value and the text set at 11 px.
                if (Fits(template, item)) document.Blocks.Add(new BlockUIContainer(BuildBand(template, ReceiptBand.Item, receipt, item, content)));
                else document.Blocks.Add(new Paragraph(new Run(item.Name + " · " + Value(ReceiptFieldKind.Quantity, receipt, item) + " " + item.Unit + " × " + Value(ReceiptFieldKind.Price, receipt, item) + " = " + Value(ReceiptFieldKind.ItemTotal, receipt, item))) { FontSize = 11 });
            }
            // The footer comes after every item, in the same order as the template's header, item
            // and footer bands.
            document.Blocks.Add(new BlockUIContainer(BuildBand(template, ReceiptBand.Footer, receipt, null, content)));
            return document;
        }

        /// <summary>One band as a canvas of the band's height, scaled to the given pixel width.</summary>
        public static Canvas BuildBand(ReceiptTemplate template, ReceiptBand band, MerchandiseReceipt receipt, MerchandiseReceiptItem item, double widthPx)
        {
            // This is pixels per template millimetre, and a content width below 1 mm is raised to
            // 1 to avoid dividing by zero. Example: 72 mm of content at 272 px gives a ratio of
            // about 3.78.
            double ratio = widthPx / Math.Max(1, template.ContentWidthMm);
            // ClipToBounds cuts off any part of a field drawn past the band's width or height.
            var canvas = new Canvas { Width = widthPx, Height = template.Height(band) * ratio, ClipToBounds = true };
            foreach (ReceiptField field in template.Fields.Where(x => x != null && x.Band == band))
            {
                // A logo field with no embedded PNG yields null and is skipped. Every other kind
                // gets its value and its size scaled by the ratio.
                FrameworkElement element = field.Kind == ReceiptFieldKind.Logo
                    ? (string.IsNullOrEmpty(template.LogoPngBase64) ? null : new Image { Source = ReceiptLogo.Decode(template.LogoPngBase64), Width = field.WidthMm * ratio, Height = field.HeightMm * ratio, Stretch = Stretch.Uniform })
                    : Element(field, Value(field.Kind, receipt, item, field.Text), field.WidthMm * ratio, field.HeightMm * ratio, ratio);
                if (element == null) continue;
                Canvas.SetLeft(element, field.XMm * ratio);
                Canvas.SetTop(element, field.YMm * ratio);
                canvas.Children.Add(element);
            }
            return canvas;
        }

        /// <summary>
        /// The designer's form: one field at the given width and its own proportions; a logo is
        /// drawn from the template's embedded PNG.
        /// </summary>
        public static FrameworkElement Element(ReceiptField field, string value, double width, string logoPngBase64)
        {
            // The ratio is the requested width over the field's own width, so the height keeps the
            // field's proportions; 0.001 guards against a zero width.
            double ratio = width / Math.Max(.001, field.WidthMm);
            if (field.Kind == ReceiptFieldKind.Logo)
                return string.IsNullOrEmpty(logoPngBase64) ? new Border() : new Image { Source = ReceiptLogo.Decode(logoPngBase64), Width = width, Height = field.HeightMm * ratio, Stretch = Stretch.Uniform };
            return Element(field, value, width, field.HeightMm * ratio, ratio);
        }

        public static FrameworkElement Element(ReceiptField field, string value, double width, double height, double ratio)
        {
            // The line runs horizontally through the middle of the field's height, and its stroke
            // never drops below 0.5 px.
            if (field.Kind == ReceiptFieldKind.Line)
                return new Line { X2 = width, Y1 = height / 2, Y2 = height / 2, Stroke = Brushes.Black, StrokeThickness = Math.Max(0.5, field.StrokeMm * ratio) };
            if (field.Kind == ReceiptFieldKind.Rectangle)
                return new Rectangle { Width = width, Height = height, Stroke = Brushes.Black, StrokeThickness = Math.Max(0.5, field.StrokeMm * ratio) };
            // Font size is given in points, and 96/72 converts it to pixels, so 9 pt becomes 12
            // px. Text is never trimmed, so it may overflow its box.
            return new TextBlock
            {
                Text = value ?? string.Empty, Width = width, Height = height, FontSize = field.FontSize * 96 / 72, FontFamily = new FontFamily(string.IsNullOrWhiteSpace(field.FontFamily) ? "Segoe UI" : field.FontFamily),
                FontWeight = field.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = field.Italic ? FontStyles.Italic : FontStyles.Normal,
                TextWrapping = field.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.None,
                TextAlignment = field.Alignment == ReceiptAlignment.Center ? TextAlignment.Center : field.Alignment == ReceiptAlignment.Right ? TextAlignment.Right : TextAlignment.Left
            };
        }

        public static string Value(ReceiptFieldKind kind, MerchandiseReceipt receipt, MerchandiseReceiptItem item, string text = "")
        {
            // Dates and numbers follow the application's current culture, so decimal and group
            // separators change with the language.
            CultureInfo culture = LocalizationService.CurrentCulture;
            switch (kind)
            {
                case ReceiptFieldKind.Number: return receipt?.Number ?? string.Empty;
                case ReceiptFieldKind.Date: return receipt == null ? string.Empty : receipt.CreatedAt.ToString("dd.MM.yyyy HH:mm", culture);
                case ReceiptFieldKind.Cashier: return receipt?.Cashier ?? string.Empty;
                case ReceiptFieldKind.Customer: return receipt?.Customer ?? string.Empty;
                case ReceiptFieldKind.Name: return item?.Name ?? string.Empty;
                case ReceiptFieldKind.Code: return item?.Code ?? string.Empty;
                case ReceiptFieldKind.Sku: return item?.Sku ?? string.Empty;
                case ReceiptFieldKind.Unit: return item?.Unit ?? string.Empty;
                // Up to three decimals are shown and trailing zeros are dropped: 1.25 stays 1.25,
                // with the culture's separator, and 2 shows as 2.
                case ReceiptFieldKind.Quantity: return item == null ? string.Empty : item.Quantity.ToString("0.###", culture);
                case ReceiptFieldKind.Price: return item == null ? string.Empty : item.Price.ToString("N2", culture);
                case ReceiptFieldKind.ItemTotal: return item == null ? string.Empty : item.Total.ToString("N2", culture);
                // A zero discount prints as empty text, so the field shows nothing instead of
                // 0.00.
                case ReceiptFieldKind.ItemDiscount: return item == null || item.Discount == 0 ? string.Empty : item.Discount.ToString("N2", culture);
                case ReceiptFieldKind.Text: return text ?? string.Empty;
                // Logo, Line, Rectangle and any other kind have no text.
                default: return string.Empty;
            }
        }

        /// <summary>Whether every text of the item fits its box at about half an em per character.</summary>
        private static bool Fits(ReceiptTemplate template, MerchandiseReceiptItem item)
        {
            // Non-text kinds and receipt-level kinds produce empty values here, so they always
            // pass.
            foreach (ReceiptField field in template.Fields.Where(x => x != null && x.Band == ReceiptBand.Item))
            {
                // The receipt is passed as null because only item values are measured; header-type
                // kinds in the item band measure as empty.
                string value = Value(field.Kind, null, item, field.Text);
                // There are 0.3528 mm in a point, and an average glyph is taken as 0.55 em wide: a
                // 10 pt font gives about 1.94 mm per character.
                double charMm = field.FontSize * 0.3528 * 0.55;
                // A wrapping field holds as many lines as fit at 1.25 line spacing, and never
                // fewer than one. Example: a 10 pt font in a 9 mm box gives 9 / 4.41 = 2.04,
                // floored to 2 lines.
                double lines = field.Wrap ? Math.Max(1, Math.Floor(field.HeightMm / (field.FontSize * 0.3528 * 1.25))) : 1;
                // Total text length is compared with width times lines, ignoring word breaks.
                // Example: 30 characters × 1.94 mm = 58.2 mm, which fits a 30 mm, two-line box
                // that holds 60 mm.
                if (value.Length * charMm > field.WidthMm * lines) return false;
            }
            return true;
        }
    }
}
