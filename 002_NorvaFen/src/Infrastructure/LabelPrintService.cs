using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using NorvaFen.Models;
using ZXing.OneD;

namespace NorvaFen.Infrastructure
{
    /// <summary>Price labels: which code a label's barcode carries, and the labels, sheets and calibration page drawn at real size (96 DIP per inch).</summary>
    public sealed partial class LabelPrintService
    {
        /// <summary>
        /// The internal code (digits only) by default; with the manufacturer source, the chosen
        /// manufacturer barcode exactly as stored, which must be one of the product's barcodes.
        /// </summary>
        public static string BarcodeValue(LabelPrintItem item, LabelTemplate template)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (template != null && template.BarcodeSource == LabelBarcodeSource.Manufacturer)
            {
                string barcode = item.ManufacturerBarcode;
                if (string.IsNullOrEmpty(barcode) || item.Barcodes == null || !item.Barcodes.Contains(barcode, StringComparer.Ordinal))
                    throw new InvalidOperationException(LocalizationService.T("Штрихкод виробника не належить товару") + ": " + item.Name);
                return barcode;
            }
            string code = (item.InternalCode ?? string.Empty).Trim();
            if (code.Length == 0 || !code.All(char.IsDigit))
                throw new InvalidOperationException(LocalizationService.T("Внутрішній код для штрихкоду має складатися з цифр") + ": " + item.Name);
            return code;
        }

        /// <summary>
        /// One label for the item. A simple (Version 1) template is drawn through its graphical
        /// conversion; the template itself is validated and never changed.
        /// </summary>
        public static FrameworkElement BuildLabel(LabelPrintItem item, LabelTemplate template)
        {
            LabelTemplate t = LabelLayoutService.ToGraphical(template);
            var label = new Canvas { Width = LabelSheetLayout.Dip(t.WidthMm), Height = LabelSheetLayout.Dip(t.HeightMm), Background = Brushes.White, ClipToBounds = true };
            // The border is 0.5 DIP wide: the clearance LabelLayoutService keeps barcodes from it.
            if (t.ShowBorder) label.Children.Add(new Rectangle { Width = label.Width, Height = label.Height, Stroke = Brushes.Black, StrokeThickness = .5 });
            foreach (LabelLayoutElement element in t.Elements)
            {
                var node = BuildElement(item, t, element);
                Canvas.SetLeft(node, LabelSheetLayout.Dip(element.XMm)); Canvas.SetTop(node, LabelSheetLayout.Dip(element.YMm));
                label.Children.Add(node);
            }
            return label;
        }

        /// <summary>One layout element at its own size; its position is left to the caller.</summary>
        public static FrameworkElement BuildElement(LabelPrintItem item, LabelTemplate template, LabelLayoutElement element)
        {
            double width = LabelSheetLayout.Dip(element.WidthMm), height = LabelSheetLayout.Dip(element.HeightMm), stroke = LabelSheetLayout.Dip(element.StrokeMm);
            switch (element.Kind)
            {
                case LabelElementKind.Rectangle: return new Rectangle { Width = width, Height = height, Stroke = Brushes.Black, StrokeThickness = stroke };
                case LabelElementKind.Line: return new Line { Width = width, Height = height, X2 = width, Y1 = height / 2, Y2 = height / 2, Stroke = Brushes.Black, StrokeThickness = stroke };
                case LabelElementKind.Barcode: return Barcode(LabelLayoutService.Value(element, item, template), element, width, height);
                default: return Text(LabelLayoutService.Value(element, item, template), element, width, height);
            }
        }

        /// <summary>
        /// Every copy of every item in order, cell by cell on A4 sheets or one label a page on a
        /// roll. Barcodes are checked before the first page, so a bad code stops the job unprinted.
        /// </summary>
        public DocumentPaginator CreateDocument(IEnumerable<LabelPrintItem> items, LabelTemplate template)
        {
            LabelTemplate t = LabelLayoutService.ToGraphical(template);
            var labels = items.SelectMany(item => Enumerable.Repeat(item, item.Copies)).ToList();
            if (labels.Count == 0) throw new InvalidOperationException("Оберіть хоча б один цінник для друку.");
            if (t.Elements.Any(e => e.Kind == LabelElementKind.Barcode)) foreach (var item in labels.Distinct()) BarcodeValue(item, t);
            var layout = LabelSheetLayout.Calculate(t);
            var size = new Size(LabelSheetLayout.Dip(layout.PageWidthMm), LabelSheetLayout.Dip(layout.PageHeightMm));
            return new LocalPrintPaginator(size, (labels.Count + layout.PerPage - 1) / layout.PerPage,
                index => Page(size, layout, t, labels.Skip(index * layout.PerPage).Take(layout.PerPage).Select(item => BuildLabel(item, t))));
        }

        /// <summary>
        /// One page with the outline of every cell, each crossed by a 20 mm line each way, so a
        /// printout measured with a ruler shows whether the driver scaled or shifted it.
        /// </summary>
        public static DocumentPaginator CreateCalibrationDocument(LabelTemplate template)
        {
            LabelTemplateService.Validate(template);
            var layout = LabelSheetLayout.Calculate(template);
            var size = new Size(LabelSheetLayout.Dip(layout.PageWidthMm), LabelSheetLayout.Dip(layout.PageHeightMm));
            double width = LabelSheetLayout.Dip(template.WidthMm), height = LabelSheetLayout.Dip(template.HeightMm), ruler = LabelSheetLayout.Dip(20);
            return new LocalPrintPaginator(size, 1, index => Page(size, layout, template, Enumerable.Range(0, layout.PerPage).Select(cell =>
            {
                var label = new Canvas { Width = width, Height = height };
                label.Children.Add(new Rectangle { Width = width, Height = height, Stroke = Brushes.Black, StrokeThickness = .5 });
                label.Children.Add(new Line { Y1 = height / 2, X2 = ruler, Y2 = height / 2, Stroke = Brushes.Black, StrokeThickness = 1 });
                label.Children.Add(new Line { X1 = width / 2, X2 = width / 2, Y2 = ruler, Stroke = Brushes.Black, StrokeThickness = 1 });
                var caption = new TextBlock { Text = "20 мм · " + template.WidthMm + " × " + template.HeightMm + " мм", FontSize = 7, Foreground = Brushes.Black };
                Canvas.SetLeft(caption, width / 2 + 2); Canvas.SetTop(caption, height / 2 + 2); label.Children.Add(caption);
                return (FrameworkElement)label;
            })));
        }

        /// <summary>Cells fill a row left to right, then the next row; the print offset moves the whole grid.</summary>
        private static FixedPage Page(Size size, LabelSheetLayout layout, LabelTemplate t, IEnumerable<FrameworkElement> labels)
        {
            var page = new FixedPage { Width = size.Width, Height = size.Height, Background = Brushes.White };
            int cell = 0;
            foreach (var label in labels)
            {
                FixedPage.SetLeft(label, LabelSheetLayout.Dip(layout.MarginMm + t.OffsetXMm + cell % layout.Columns * (t.WidthMm + t.GapXMm)));
                FixedPage.SetTop(label, LabelSheetLayout.Dip(layout.MarginMm + t.OffsetYMm + cell / layout.Columns * (t.HeightMm + t.GapYMm)));
                page.Children.Add(label); cell++;
            }
            return page;
        }

        private static TextBlock Text(string value, LabelLayoutElement e, double width, double height)
        {
            return new TextBlock
            {
                Text = value, Width = width, Height = height, FontFamily = new FontFamily(e.FontFamily), FontSize = e.FontSize, Foreground = Brushes.Black,
                FontWeight = e.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = e.Italic ? FontStyles.Italic : FontStyles.Normal,
                TextWrapping = e.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextAlignment = e.Alignment == LabelElementAlignment.Center ? TextAlignment.Center : e.Alignment == LabelElementAlignment.Right ? TextAlignment.Right : TextAlignment.Left
            };
        }

        /// <summary>
        /// Code 128 bars over the printed value. Ten blank modules on each side are the quiet zone;
        /// the caption takes the height LabelLayoutService allows for it (font × 1.35 + 1 DIP).
        /// </summary>
        private static FrameworkElement Barcode(string value, LabelLayoutElement e, double width, double height)
        {
            bool[] modules = new Code128Writer().encode(value);
            double module = width / (modules.Length + 20), caption = e.FontSize * 1.35 + 1;
            var canvas = new Canvas { Width = width, Height = height, Background = Brushes.White };
            for (int i = 0; i < modules.Length; i++)
            {
                if (!modules[i]) continue;
                int start = i;
                while (i + 1 < modules.Length && modules[i + 1]) i++;
                var bar = new Rectangle { Width = (i - start + 1) * module, Height = height - caption, Fill = Brushes.Black };
                Canvas.SetLeft(bar, (start + 10) * module); canvas.Children.Add(bar);
            }
            var text = Text(value, e, width, caption); text.TextAlignment = TextAlignment.Center; text.TextWrapping = TextWrapping.NoWrap;
            Canvas.SetTop(text, height - caption); canvas.Children.Add(text);
            return canvas;
        }
    }
}
