/*
 * Lays out a purchase as printed table pages and returns them as a paginator. CreateDocument picks
 * the columns whose keys the caller marked Included and sizes their widths by weight. It then
 * measures every row with the same TextBlock setup used for drawing and splits the rows into page
 * groups. The returned paginator builds each page on request from those groups. Each page repeats
 * the title, metadata and header, and ends with a footer holding the totals and the page counter.
 */
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NorvaFen.Infrastructure
{
    public sealed class PurchasePrintService
    {
        private static readonly CultureInfo Ua = CultureInfo.GetCultureInfo("uk-UA");

        /// <summary>
        /// Master column set in print order, rebuilt on every call; only Code, Sku, Name, Quantity,
        /// Unit, Cost, Retail and Amount start Included. Numbers use uk-UA formatting: quantities
        /// keep up to three decimals, money uses N2 and markup up to two decimals.
        /// </summary>
        public static List<PurchasePrintColumn> Columns() =>
            new List<PurchasePrintColumn>
            {
                C("Code", "Код", 15, x => x.InternalCode),
                C("Sku", "Артикул", 20, x => x.Sku),
                C("Name", "Назва товару", 60, x => x.Name),
                C("Category", "Категорія", 28, x => x.CategoryName, false),
                C("Quantity", "Кількість", 18, x => x.Quantity.ToString("0.###", Ua)),
                C("Unit", "Од.", 10, x => x.UnitName),
                C("Cost", "Закупка / од.", 23, x => x.UnitCost.ToString("N2", Ua)),
                C("Markup", "Націнка %", 20, x => x.MarkupPercent.ToString("0.##", Ua), false),
                C("Retail", "Роздріб / од.", 23, x => x.RetailPrice.ToString("N2", Ua)),
                C("Amount", "Сума закупки", 25, x => x.LineTotal.ToString("N2", Ua)),
                C("RetailAmount", "Сума роздріб", 25, x => x.RetailTotal.ToString("N2", Ua), false)
            };

        /// <summary>
        /// Builds one column; the last argument sets Included and defaults to true.
        /// </summary>
        private static PurchasePrintColumn C(string key, string caption, double weight,
            Func<PurchasePrintRow, string> value, bool selected = true) => new PurchasePrintColumn
            {
                Key = key,
                Caption = caption,
                Weight = weight,
                Value = value,
                Included = selected
            };

        /// <summary>
        /// Throws when the snapshot or its session is null, when there are no rows, when no column
        /// is selected, or when the title block leaves under 30 units for rows.
        /// </summary>
        public DocumentPaginator CreateDocument(PurchasePrintSnapshot snapshot, IEnumerable<PurchasePrintColumn> columns)
        {
            if (snapshot?.Session == null || snapshot.Rows.Count == 0)
                throw new InvalidOperationException("У закупівлі немає позицій.");
            // Only the keys of the caller's columns are used; caption, weight, value and order
            // come from Columns(), so edits to those fields in the passed list have no effect.
            var keys = new HashSet<string>(columns.Where(c => c.Included).Select(c => c.Key));
            var selected = Columns().Where(c => keys.Contains(c.Key)).ToList();
            if (selected.Count == 0) throw new InvalidOperationException("Оберіть колонки для друку закупівлі.");

            // More than eight columns turns the sheet sideways by swapping 210 and 297; 10-unit
            // margins on each side leave the content width.
            bool landscape = selected.Count > 8;
            double pageWidth = LabelSheetLayout.Dip(landscape ? 297 : 210);
            double pageHeight = LabelSheetLayout.Dip(landscape ? 210 : 297);
            double contentWidth = pageWidth - LabelSheetLayout.Dip(20);
            double footerTop = pageHeight - LabelSheetLayout.Dip(20);
            var rows = snapshot.Rows.Select(x => x.Clone()).ToList();
            // Each width is its share of the total weight; with the eight default columns the
            // weights sum to 194, so Name (60) gets 60/194 of the content width.
            double[] widths = selected.Select(c => contentWidth * c.Weight / selected.Sum(x => x.Weight)).ToArray();
            string title = "Закупівля " + snapshot.Session.Number + " · " + snapshot.Session.PurchaseNumber;
            string metadata = snapshot.Session.SessionDate.ToString("dd.MM.yyyy") + " · " +
                snapshot.Session.SupplierName + " · " + snapshot.Session.WarehouseName;
            // The tallest wrapped caption sets the header height, plus 8 for the 4-unit margin
            // above and below.
            double headerHeight = selected.Select((column, i) =>
                MeasureHeight(Cell(column.Caption, widths[i] - 8, true)) + 8).Max();
            // Every page repeats title, metadata and header, so this single row budget holds for
            // all pages, not just the first.
            double firstPageRows = footerTop - LabelSheetLayout.Dip(15) - MeasureHeight(Cell(title, contentWidth, true, 17)) -
                MeasureHeight(Cell(metadata, contentWidth, false)) - headerHeight;
            if (firstPageRows < LabelSheetLayout.Dip(30)) throw new InvalidOperationException("Заголовок закупівлі надто довгий для сторінки.");

            var groups = new List<List<Tuple<PurchasePrintRow, double>>>();
            var current = new List<Tuple<PurchasePrintRow, double>>();
            double used = 0;
            foreach (var row in rows)
            {
                // Rows are at least 23 high; wrapped cell text plus 8 for margins can make them
                // taller.
                double height = 23;
                for (int i = 0; i < selected.Count; i++)
                {
                    var t = Cell(selected[i].Value(row), widths[i] - 8, false);
                    t.Measure(new Size(widths[i] - 8, double.PositiveInfinity));
                    height = Math.Max(height, t.DesiredSize.Height + 8);
                }
                // A row taller than a whole page could never be placed, so it stops the build
                // instead of looping.
                if (height > firstPageRows)
                    throw new InvalidOperationException("Одна позиція закупівлі довша за сторінку. Зменште кількість колонок або скоротіть назву товару.");
                // Each row also costs 0.5 for its bottom border. With a budget of 600 and 23-high
                // rows, 25 rows use 587.5, and the 26th (611) starts a new page.
                if (used + height + 0.5 > firstPageRows && current.Count > 0)
                {
                    groups.Add(current);
                    current = new List<Tuple<PurchasePrintRow, double>>();
                    used = 0;
                }
                current.Add(Tuple.Create(row, height));
                used += height + 0.5;
            }
            if (current.Count > 0) groups.Add(current);
            string summary = "Позицій: " + rows.Count + " · Сума рядків: " + snapshot.RowsTotal.ToString("N2", Ua) +
                " грн · За сесією: " + snapshot.Session.TotalCost.ToString("N2", Ua) + " грн";

            // Pages are built lazily from the zero-based index into groups; the stored heights
            // keep each drawn row the same size it was measured at.
            return new LocalPrintPaginator(new Size(pageWidth, pageHeight), groups.Count, index =>
            {
                var page = new FixedPage { Width = pageWidth, Height = pageHeight, Background = Brushes.White };
                var stack = new StackPanel { Width = contentWidth };
                stack.Children.Add(Cell(title, stack.Width, true, 17));
                stack.Children.Add(Cell(metadata, stack.Width, false));
                var header = new Grid { Height = headerHeight, Background = Brushes.WhiteSmoke };
                for (int i = 0; i < selected.Count; i++)
                {
                    header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i]) });
                    var t = Cell(selected[i].Caption, widths[i] - 8, true);
                    t.Margin = new Thickness(4); Grid.SetColumn(t, i); header.Children.Add(t);
                }
                stack.Children.Add(header);
                foreach (var row in groups[index])
                {
                    var grid = new Grid { Height = row.Item2 };
                    for (int i = 0; i < selected.Count; i++)
                    {
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i]) });
                        var t = Cell(selected[i].Value(row.Item1), widths[i] - 8, false);
                        t.Margin = new Thickness(4); Grid.SetColumn(t, i); grid.Children.Add(t);
                    }
                    stack.Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, .5), Child = grid });
                }
                FixedPage.SetLeft(stack, LabelSheetLayout.Dip(10)); FixedPage.SetTop(stack, LabelSheetLayout.Dip(10));
                page.Children.Add(stack);
                // The footer is placed at footerTop, 20 units from the bottom edge, outside the
                // stack.
                var footer = Cell(summary + "\nNorvaFen · Сторінка " + (index + 1) + " / " + groups.Count, stack.Width, true);
                FixedPage.SetLeft(footer, LabelSheetLayout.Dip(10)); FixedPage.SetTop(footer, footerTop);
                page.Children.Add(footer);
                return page;
            });
        }

        /// <summary>
        /// A null text prints as empty. Bold captions and normal cells share Arial so measuring and
        /// drawing agree.
        /// </summary>
        private static TextBlock Cell(string text, double width, bool bold, double font = 10) => new TextBlock
        {
            Text = text ?? "", Width = width, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Arial"), FontSize = font,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = Brushes.Black
        };

        /// <summary>
        /// Measures with unlimited height at the block's own width, giving the wrapped text height.
        /// </summary>
        private static double MeasureHeight(TextBlock text)
        {
            text.Measure(new Size(text.Width, double.PositiveInfinity));
            return text.DesiredSize.Height;
        }
    }
}
