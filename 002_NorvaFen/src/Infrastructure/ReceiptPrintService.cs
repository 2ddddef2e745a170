/*
 * Prints a reference copy of a stored sale on a printer chosen by the user. PrintCopy validates
 * the sale, shows the print dialog, sizes the document to the printable area and sends it to
 * print. BuildDocument assembles a monospaced FlowDocument from top to bottom: a header, one block
 * per item, the totals, payments, references to the original fiscal receipt and a footer stamped
 * with the reprint time. Centered, Line and Rule build every paragraph, so all spacing is kept in
 * those helpers. The sale is only read.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure;

/// <summary>
/// Учетна копія чека з локальної історії. Не працює з ПРРО і не змінює
/// документ продажу, щоб не породжувати фіскально хибну ознаку копії.
/// </summary>
public sealed class ReceiptPrintService
{
    /// <summary>
    /// Throws for a null sale or a sale with no items. Returns false when the dialog is cancelled
    /// and true once the document is handed to the printer.
    /// </summary>
    public bool PrintCopy(Sale sale)
    {
        if (sale == null) throw new ArgumentNullException(nameof(sale));
        if (sale.Items == null || sale.Items.Count == 0)
            throw new InvalidOperationException("У продажі немає позицій для друку.");

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return false;

        // Printable areas reported as 80 wide or less, or 120 high or less, fall back to 300 × 800
        // device-independent units.
        var pageWidth = dialog.PrintableAreaWidth > 80 ? dialog.PrintableAreaWidth : 300d;
        var pageHeight = dialog.PrintableAreaHeight > 120 ? dialog.PrintableAreaHeight : 800d;
        var document = BuildDocument(sale);
        document.PageWidth = pageWidth;
        document.PageHeight = pageHeight;
        // The column fills the page inside the 12-unit padding on each side, with a floor of 120:
        // a 300-wide page gives 276, so text flows in one column.
        document.ColumnWidth = Math.Max(120d, pageWidth - 24d);
        document.PagePadding = new Thickness(12);
        // The paginator is given the same size as the document so that its pages match the
        // printable area.
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        paginator.PageSize = new Size(pageWidth, pageHeight);
        // The print job title falls back to the sale Id when the sale has no number.
        dialog.PrintDocument(paginator, "NorvaFen · копія чека " + (sale.Number ?? sale.Id.ToString(CultureInfo.InvariantCulture)));
        return true;
    }

    private static FlowDocument BuildDocument(Sale sale)
    {
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            Foreground = Brushes.Black,
            LineHeight = 15
        };
        document.Blocks.Add(Centered("NORVAFEN", 17, FontWeights.Bold));
        document.Blocks.Add(Centered("КОПІЯ ЧЕКА", 15, FontWeights.Bold));
        document.Blocks.Add(Centered("Не створює нового фіскального документа", 9));
        document.Blocks.Add(Rule());
        document.Blocks.Add(Line("Продаж: " + (sale.Number ?? "—")));
        document.Blocks.Add(Line("Дата: " + sale.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss")));
        document.Blocks.Add(Line("Продавець: " + EmptyAsDash(sale.CreatedByName)));
        if (!string.IsNullOrWhiteSpace(sale.CustomerName))
            document.Blocks.Add(Line("Клієнт: " + sale.CustomerName.Trim()));
        document.Blocks.Add(Rule());

        foreach (var item in sale.Items)
        {
            document.Blocks.Add(Line(item.ProductName ?? "Товар", FontWeights.SemiBold));
            var unit = string.IsNullOrWhiteSpace(item.UnitName) ? "" : " " + item.UnitName.Trim();
            // "0.###" drops trailing zeros, so 2 prints as "2" and 1.375 as "1.375". N2 uses the
            // current culture's separators.
            document.Blocks.Add(Line(item.Quantity.ToString("0.###") + unit + " × " +
                item.UnitPrice.ToString("N2") + " = " + item.LineTotal.ToString("N2") + " грн"));
            // The 0.004 threshold skips discounts that would print as 0.00 under N2.
            if (item.DiscountAmount > 0.004m)
                document.Blocks.Add(Line("  Знижка: " + item.DiscountAmount.ToString("N2") + " грн"));
        }

        document.Blocks.Add(Rule());
        if (sale.DiscountAmount > 0.004m)
            document.Blocks.Add(Line("Знижка разом: " + sale.DiscountAmount.ToString("N2") + " грн"));
        document.Blocks.Add(Line("РАЗОМ: " + sale.TotalAmount.ToString("N2") + " грн", FontWeights.Bold, 14));
        foreach (var payment in sale.Payments ?? Enumerable.Empty<Payment>())
            document.Blocks.Add(Line(payment.PaymentTypeDisplay + ": " + payment.Amount.ToString("N2") + " грн"));
        if (!string.IsNullOrWhiteSpace(sale.FiscalCode))
            document.Blocks.Add(Line("ПРРО-код оригіналу: " + sale.FiscalCode.Trim()));
        // The line is added only when the original receipt number is present.
        if (sale.MiniT400ReceiptNumber is long originalFiscalReceipt)
            document.Blocks.Add(Line("MINI-T400: оригінальний чек №" + originalFiscalReceipt));
        if (sale.ReturnedAmount > 0.004m)
            document.Blocks.Add(Line("Повернено за продажем: " + sale.ReturnedAmount.ToString("N2") + " грн"));
        document.Blocks.Add(Rule());
        document.Blocks.Add(Centered("Повторний друк із локальної історії NorvaFen", 9));
        // This stamps the moment of reprinting, which differs from the sale date printed in the
        // header.
        document.Blocks.Add(Centered(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), 9));
        return document;
    }

    private static Paragraph Centered(string value, double size, FontWeight? weight = null)
    {
        return new Paragraph(new Run(value ?? string.Empty))
        {
            TextAlignment = TextAlignment.Center,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Margin = new Thickness(0, 1, 0, 1)
        };
    }

    /// <summary>
    /// The default size of 11 matches the document's base font size, and the small margin keeps
    /// receipt lines dense.
    /// </summary>
    private static Paragraph Line(string value, FontWeight? weight = null, double? size = null)
    {
        return new Paragraph(new Run(value ?? string.Empty))
        {
            FontWeight = weight ?? FontWeights.Normal,
            FontSize = size ?? 11,
            Margin = new Thickness(0, 1, 0, 1)
        };
    }

    /// <summary>
    /// A 42-character dash line at 9 points serves as the section separator.
    /// </summary>
    private static Paragraph Rule() { return Line(new string('-', 42), FontWeights.Normal, 9); }

    private static string EmptyAsDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }
}
