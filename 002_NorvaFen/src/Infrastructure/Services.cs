/*
 * Stores and validates label templates as size-capped JSON, works out how label cells tile an A4
 * sheet or fill one roll label, and prepares WPF fixed pages for printing without scaling. Loading
 * goes through Parse, which checks raw JSON keys against the model's property names, then
 * deserializes and runs Validate, which uses LabelSheetLayout to check that the grid and offsets
 * fit the paper. Printing takes a paginator whose page size must match the paper chosen in the
 * print dialog, crops each page to the driver's imageable area and renders each page up front.
 * Receipt print settings, read-only snapshots of posted sales for merchandise receipts, and
 * layout-editor helpers for snapping and undo history sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure;

public sealed class LabelTemplateService
{
    /// <summary>
    /// 131,072 bytes caps the file on disk, the serializer's MaxJsonLength and the UTF-8 byte count
    /// of the JSON, so the same limit governs loading and saving.
    /// </summary>
    public const int MaximumFileBytes = 131_072;
    private readonly string _path;
    public LabelTemplateService(string? path = null) { _path = path ?? Path.Combine(AppPaths.DataDirectory, "label-template.json"); }
    public Models.LabelTemplate Load()
    {
        // A missing file yields a default template. An oversized or unreadable file throws and is
        // left on disk untouched.
        if (!File.Exists(_path)) return new Models.LabelTemplate();
        if (new FileInfo(_path).Length > MaximumFileBytes) throw new InvalidOperationException("Файл налаштувань цінників надто великий.");
        // Parse and validation failures are wrapped in one InvalidOperationException with the
        // original as inner exception, so callers catch a single type.
        try { return Parse(File.ReadAllText(_path, Encoding.UTF8)); }
        catch (Exception ex) { throw new InvalidOperationException("Не вдалося прочитати налаштування цінників. Файл збережено без змін.", ex); }
    }

    public void Save(Models.LabelTemplate template)
    {
        // Validating before any disk work means an invalid template creates no directory,
        // temporary file or backup.
        Validate(template);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // The GUID suffix gives each save its own temporary file, and the finally block removes it
        // if any later step fails.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var json = Serialize(template);
            // When the file already holds identical JSON, the save returns early, so unchanged
            // saves add no history backups. The size check keeps an oversized file from being read
            // into memory.
            if (File.Exists(_path) && new FileInfo(_path).Length <= MaximumFileBytes && File.ReadAllText(_path, Encoding.UTF8) == json) return;
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            if (File.Exists(_path))
            {
                // File.Replace swaps the temporary file into place and moves the previous content
                // into LabelTemplateHistory in one call. The UTC millisecond timestamp plus a GUID
                // keeps backup names distinct even for saves in the same millisecond.
                var history = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path))!, "LabelTemplateHistory");
                Directory.CreateDirectory(history);
                var backup = Path.Combine(history, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".json");
                File.Replace(temporary, _path, backup);
            }
            else File.Move(temporary, _path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Checks run in order: version and name, numeric ranges, columns and enums, version-specific
    /// field rules, then LabelSheetLayout.Calculate, which throws if the grid cannot fit A4. After
    /// that come the offset bounds. checkOverlap is passed only to the version 2 layout check.
    /// </summary>
    public static void Validate(Models.LabelTemplate template, bool checkOverlap = true)
    {
        if (template == null || (template.Version != 1 && template.Version != 2)) throw new InvalidOperationException("Непідтримуваний шаблон цінника.");
        if (string.IsNullOrWhiteSpace(template.Name) || template.Name.Length > 80) throw new InvalidOperationException("Назва шаблону має містити 1–80 символів.");
        // Range also rejects NaN and infinities, because every comparison with NaN is false and
        // would otherwise let it through.
        Range(template.WidthMm, 30, 200, "Ширина цінника"); Range(template.HeightMm, 20, 150, "Висота цінника"); Range(template.MarginMm, 0, 30, "Поле аркуша");
        Range(template.GapXMm, 0, 20, "Горизонтальний проміжок"); Range(template.GapYMm, 0, 20, "Вертикальний проміжок"); Range(template.OffsetXMm, -5, 5, "Зсув друку по X"); Range(template.OffsetYMm, -5, 5, "Зсув друку по Y");
        Range(template.NameFontSize, 6, 24, "Шрифт назви"); Range(template.PriceFontSize, 8, 40, "Шрифт ціни"); Range(template.DetailsFontSize, 6, 20, "Шрифт реквізитів");
        if (template.Columns < 0 || template.Columns > 20) throw new InvalidOperationException("Кількість колонок: 0 (автоматично) або 1–20.");
        if (!Enum.IsDefined(typeof(Models.LabelPaperMode), template.PaperMode) || !Enum.IsDefined(typeof(Models.LabelBarcodeSource), template.BarcodeSource)) throw new InvalidOperationException("Оберіть підтримуваний формат паперу та джерело штрихкоду.");
        // Version 1 must show at least one field and may not carry graphic elements. Version 2
        // elements are checked by LabelLayoutService.
        if (template.Version == 1 && !(template.ShowName || template.ShowPrice || template.ShowCode || template.ShowSku || template.ShowUnit || template.ShowBarcode)) throw new InvalidOperationException("Оберіть хоча б одне поле цінника.");
        if (template.Version == 1 && template.Elements != null && template.Elements.Count != 0) throw new InvalidOperationException("Графічний макет потребує формату шаблону 2.");
        if (template.Version == 2) LabelLayoutService.Validate(template, checkOverlap);
        // Example of the A4 bound: margin 10, offset X 2, width 50, gap 5, 3 columns gives 10 + 2
        // + 2 × 55 + 50 = 172, which is within 210. The tiny tolerance absorbs floating-point
        // error.
        var layout = LabelSheetLayout.Calculate(template);
        // The inward check is only valid on A4.
        if (template.PaperMode == Models.LabelPaperMode.A4 && (layout.MarginMm + template.OffsetXMm < 0 || layout.MarginMm + template.OffsetYMm < 0 || layout.MarginMm + template.OffsetXMm + (layout.Columns - 1) * (template.WidthMm + template.GapXMm) + template.WidthMm > 210.0000001 || layout.MarginMm + template.OffsetYMm + (layout.Rows - 1) * (template.HeightMm + template.GapYMm) + template.HeightMm > 297.0000001)) throw new InvalidOperationException("Зсув виводить цінники за межі аркуша. Збільште поля або зменште зсув.");
        // A roll label is its own page, so the offset is bounded by the label itself: no offset
        // with a border, ±1 mm for version 1, and each version 2 element must stay inside after
        // shifting.
        if (template.PaperMode == Models.LabelPaperMode.Roll)
        {
            if (template.ShowBorder && (template.OffsetXMm != 0 || template.OffsetYMm != 0)) throw new InvalidOperationException("Рамка на краю рулонного цінника не дозволяє зсув. Вимкніть її або залиште зсув 0.");
            if (template.Version == 1 && (Math.Abs(template.OffsetXMm) > 1 || Math.Abs(template.OffsetYMm) > 1)) throw new InvalidOperationException("Для простого рулонного цінника зсув може бути лише в межах ±1 мм.");
            // Example: label width 50, element at X 45 with width 5 and offset X 0.5 ends at 50.5,
            // so the template is rejected.
            if (template.Version == 2 && template.Elements.Any(e => e.XMm + template.OffsetXMm < -0.0000001 || e.YMm + template.OffsetYMm < -0.0000001 || e.XMm + e.WidthMm + template.OffsetXMm > template.WidthMm + 0.0000001 || e.YMm + e.HeightMm + template.OffsetYMm > template.HeightMm + 0.0000001)) throw new InvalidOperationException("Зсув виводить поля за край рулонного цінника. Змініть зсув або положення полів.");
        }
    }

    /// <summary>
    /// MaxJsonLength counts characters, while Cyrillic letters take two UTF-8 bytes each, so the
    /// byte count is checked separately against the same limit.
    /// </summary>
    public static string Serialize(Models.LabelTemplate template)
    {
        Validate(template);
        var json = new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 12 }.Serialize(template);
        if (Encoding.UTF8.GetByteCount(json) > MaximumFileBytes) throw new InvalidOperationException("Шаблон надто великий.");
        return json;
    }

    /// <summary>
    /// Used for template files picked by path. This method does not touch the service's own _path,
    /// and all read errors are wrapped.
    /// </summary>
    public static Models.LabelTemplate ReadExistingFile(string path)
    {
        // Unlike user settings this does not silently create defaults when the
        // file is missing.
        if (!File.Exists(path)) throw new InvalidOperationException("Файл шаблону більше не доступний. Оновіть бібліотеку або оберіть інший файл.");
        if (new FileInfo(path).Length > MaximumFileBytes) throw new InvalidOperationException("Файл шаблону надто великий.");
        try { return Parse(File.ReadAllText(path, Encoding.UTF8)); }
        catch (Exception ex) { throw new InvalidOperationException("Не вдалося прочитати шаблон. Вихідний файл не змінено.", ex); }
    }

    /// <summary>
    /// Parsing runs in two passes. First the JSON is read as loose dictionaries: top-level keys
    /// must match LabelTemplate property names exactly (ordinal, case-sensitive), Version must be
    /// present, and Elements may hold at most 40 objects, each with Id and Kind and only
    /// LabelLayoutElement property names. Then the typed deserialize runs, followed by full
    /// validation.
    /// </summary>
    public static Models.LabelTemplate Parse(string json)
    {
        if (json == null || Encoding.UTF8.GetByteCount(json) > MaximumFileBytes) throw new InvalidOperationException("Шаблон надто великий.");
        var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 12 };
        // A JSON array or scalar at the root fails this cast, gives null and is rejected below.
        // RecursionLimit 12 bounds the nesting depth.
        var root = serializer.DeserializeObject(json) as Dictionary<string, object?>;
        var allowed = new HashSet<string>(typeof(Models.LabelTemplate).GetProperties().Select(p => p.Name), StringComparer.Ordinal);
        if (root == null || root.Keys.Any(key => !allowed.Contains(key))) throw new InvalidOperationException("Шаблон містить невідомі поля. SQL, вирази, посилання та зовнішні файли не підтримуються.");
        if (!root.ContainsKey("Version")) throw new InvalidOperationException("У шаблоні немає версії формату.");
        if (root.TryGetValue("Elements", out var rawElements) && rawElements != null)
        {
            // DeserializeObject returns JSON arrays as object[], so an Elements value that is an
            // object or a scalar gives null here and is rejected.
            var elements = rawElements as object[];
            var elementFields = new HashSet<string>(typeof(Models.LabelLayoutElement).GetProperties().Select(p => p.Name), StringComparer.Ordinal);
            if (elements == null || elements.Length > 40) throw new InvalidOperationException("Непідтримуваний список елементів.");
            foreach (var raw in elements)
            {
                var item = raw as Dictionary<string, object?>;
                if (item == null || item.Keys.Any(key => !elementFields.Contains(key))) throw new InvalidOperationException("Непідтримувані властивості елемента макета.");
                if (!item.ContainsKey("Id") || !item.ContainsKey("Kind")) throw new InvalidOperationException("Елемент не має ідентифікатора або типу.");
            }
        }
        var value = serializer.Deserialize<Models.LabelTemplate>(json);
        Validate(value);
        return value;
    }

    private static void Range(double value, double min, double max, string field)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) throw new InvalidOperationException($"{field}: від {min} до {max}.");
    }
}
/// <summary>
/// Page size and grid in millimetres. Roll mode is one cell per page, with the page equal to the
/// label and margin 0.
/// </summary>
public sealed class LabelSheetLayout
{
    public double PageWidthMm { get; private set; }
    public double PageHeightMm { get; private set; }
    public double MarginMm { get; private set; }
    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public int PerPage => Columns * Rows;

    // WPF measures device-independent units.  One DIP is 1/96 inch.
    public static double Dip(double mm) => mm * 96.0 / 25.4;

    /// <summary>
    /// One gap is added to the available space because n cells need only n − 1 gaps, and 1e-9 keeps
    /// exact fits from flooring down. Example: margin 10, width 60, gap 5 gives (190 + 5) / 65 = 3
    /// columns, and height 40, gap 5 gives (277 + 5) / 45 = 6.27, so 6 rows.
    /// </summary>
    public static LabelSheetLayout Calculate(Models.LabelTemplate t)
    {
        if (t.PaperMode == Models.LabelPaperMode.Roll)
            return new LabelSheetLayout { PageWidthMm = t.WidthMm, PageHeightMm = t.HeightMm, Columns = 1, Rows = 1 };
        double available = 210 - 2 * t.MarginMm, availableY = 297 - 2 * t.MarginMm;
        int calculated = (int)Math.Floor((available + t.GapXMm + 1e-9) / (t.WidthMm + t.GapXMm));
        int rows = (int)Math.Floor((availableY + t.GapYMm + 1e-9) / (t.HeightMm + t.GapYMm));
        // 0 is automatic; 1-20 is the number of cells in one A4 row.
        if (t.Columns > 0) calculated = Math.Min(calculated, t.Columns);
        // Requesting more columns than fit throws instead of silently reducing them. Columns 4
        // with 3 fitting gives min 3, then 4 > 3 throws.
        if (calculated < 1 || rows < 1 || t.Columns > calculated) throw new InvalidOperationException("Цінники з такими полями, розміром та колонками не поміщаються на A4.");
        return new LabelSheetLayout { PageWidthMm = 210, PageHeightMm = 297, MarginMm = t.MarginMm, Columns = calculated, Rows = rows };
    }
}

public static class LayoutGeometry
{
    /// <summary>
    /// Move snaps to the nearest 0.5 with halves away from zero, so 3.25 → 6.5 → 7 → 3.5, then
    /// clamps to 0..available. Resize uses Math.Round's default to-even rule, so 3.25 → 6.5 → 6 →
    /// 3.0. Its minimum is applied last, so it wins when it exceeds available.
    /// </summary>
    public static double Move(double value, double available, bool snap) { if (snap) value = Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2; return Math.Max(0, Math.Min(available, value)); }
    public static double Resize(double value, double available, double minimum, bool snap) { if (snap) value = Math.Round(value * 2) / 2; return Math.Max(minimum, Math.Min(available, value)); }
}

/// <summary>
/// Keeps one committed snapshot plus undo and redo lists, cloning on every store and return so
/// caller edits never alter history. Commit ignores values that _same reports equal, drops the
/// oldest undo entry beyond 100 and clears redo. Cancel returns a copy of the committed state to
/// discard uncommitted edits. Undo and Redo with empty lists return that same copy.
/// </summary>
public sealed class LayoutHistory<T>
{
    private readonly Func<T, T> _clone; private readonly Func<T, T, bool> _same; private T _committed;
    private readonly List<T> _undo = new List<T>(), _redo = new List<T>();
    public LayoutHistory(T initial, Func<T, T> clone, Func<T, T, bool> same) { _clone = clone; _same = same; _committed = clone(initial); }
    public bool CanUndo => _undo.Count > 0; public bool CanRedo => _redo.Count > 0;
    public void Commit(T value) { if (_same(_committed, value)) return; _undo.Add(_clone(_committed)); if (_undo.Count > 100) _undo.RemoveAt(0); _redo.Clear(); _committed = _clone(value); }
    public T Cancel() => _clone(_committed);
    public T Undo() { if (!CanUndo) return Cancel(); _redo.Add(_clone(_committed)); _committed = _clone(_undo.Last()); _undo.RemoveAt(_undo.Count - 1); return Cancel(); }
    public T Redo() { if (!CanRedo) return Cancel(); _undo.Add(_clone(_committed)); _committed = _clone(_redo.Last()); _redo.RemoveAt(_redo.Count - 1); return Cancel(); }
}

/// <summary>
/// Page count and size are fixed. Setting a different PageSize throws, so a print path cannot
/// rescale the output. GetPage returns Missing outside 0..PageCount−1, and otherwise builds the
/// page through the factory and lays it out at the fixed size.
/// </summary>
public sealed class LocalPrintPaginator(System.Windows.Size size, int pages, Func<int, FixedPage> factory) : DocumentPaginator
{
    public override bool IsPageCountValid => true; public override int PageCount { get; } = pages; public override IDocumentPaginatorSource? Source => null;
    public override System.Windows.Size PageSize { get => size; set { if (value != size) throw new InvalidOperationException("Автоматичне масштабування друку вимкнено."); } }
    public override DocumentPage GetPage(int pageNumber) { if (pageNumber<0 || pageNumber>=PageCount) return DocumentPage.Missing; var page = factory(pageNumber); page.Measure(size); page.Arrange(new Rect(size)); page.UpdateLayout(); return new DocumentPage(page, size, new Rect(size), new Rect(size)); }
}
public static class LocalDocumentPrinter
{
    /// <summary>
    /// Preselects A4 landscape when the document is 297 × 210 mm within 2 DIP, otherwise a custom
    /// media size of the document's dimensions in portrait. Returns false if the dialog is
    /// cancelled. If the driver reports no oriented media size, the selected size stays 0 × 0, so
    /// the mismatch check throws.
    /// </summary>
    public static bool Print(DocumentPaginator document, string title)
    {
        var dialog = new PrintDialog { UserPageRangeEnabled = false }; 
        bool a4Landscape = Math.Abs(document.PageSize.Width - LabelSheetLayout.Dip(297)) < 2 && Math.Abs(document.PageSize.Height - LabelSheetLayout.Dip(210)) < 2;
        if (dialog.PrintTicket != null)
        {
            dialog.PrintTicket.PageMediaSize = a4Landscape ? new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4) : new System.Printing.PageMediaSize(document.PageSize.Width, document.PageSize.Height);
            dialog.PrintTicket.PageOrientation = a4Landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
        }
        if (dialog.ShowDialog() != true) return false;
        var capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
        Size selected = capabilities.OrientedPageMediaWidth.HasValue && capabilities.OrientedPageMediaHeight.HasValue
            ? new Size(capabilities.OrientedPageMediaWidth.Value, capabilities.OrientedPageMediaHeight.Value)
            : default;
        if (Math.Abs(selected.Width-document.PageSize.Width)>2 || Math.Abs(selected.Height-document.PageSize.Height)>2) throw new InvalidOperationException("Формат у драйвері принтера не відповідає макету. Оберіть потрібний розмір паперу; друк без масштабування.");
        var imageable = capabilities.PageImageableArea ?? throw new InvalidOperationException("Драйвер не надав область друку. Перевірте налаштування принтера.");
        var prepared = PrepareForPrinter(document, new Rect(imageable.OriginWidth, imageable.OriginHeight, imageable.ExtentWidth, imageable.ExtentHeight));
        dialog.PrintDocument(prepared, title);
        return true;
    }
    /// <summary>
    /// The area is the imageable rectangle in DIP relative to the paper, and it may overrun the
    /// page by at most 1 DIP. Each new page has the area's size, and the original is drawn through
    /// an unstretched VisualBrush shifted by the area origin, keeping ink at its paper position.
    /// With origin X 12, content placed at −12 puts paper x 12 at page x 0.
    /// </summary>
    public static DocumentPaginator PrepareForPrinter(DocumentPaginator document, Rect area)
    {
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0 || area.X < 0 || area.Y < 0 || area.Right > document.PageSize.Width + 1 || area.Bottom > document.PageSize.Height + 1) throw new InvalidOperationException("Драйвер надав некоректну область друку.");
        var paginator = new LocalPrintPaginator(new System.Windows.Size(area.Width, area.Height), document.PageCount, index => {
            var old = (FixedPage)document.GetPage(index).Visual;
            var bounds = InkBounds(old, old);
            // The 0.1 DIP margin on each side keeps rounding in driver values from rejecting ink
            // that lies exactly on the edge.
            var imageable = new Rect(area.X - .1, area.Y - .1, area.Width + .2, area.Height + .2);
            if (!bounds.IsEmpty && !imageable.Contains(bounds)) throw new InvalidOperationException("Макет виходить за область друку принтера. Збільште поля аркуша або налаштуйте принтер; розмір цінника не буде змінено.");
            var page = new FixedPage { Width = area.Width, Height = area.Height };
            var content = new Border { Width = document.PageSize.Width, Height = document.PageSize.Height, Background = new VisualBrush(old) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top } };
            FixedPage.SetLeft(content, -area.X); FixedPage.SetTop(content, -area.Y); page.Children.Add(content);
            return page;
        });
        for (int i=0;i<paginator.PageCount;i++) paginator.GetPage(i); // preflight all pages before any queue submission
        return paginator;
    }
    /// <summary>
    /// Returns the union of inked bounds in page coordinates, found by recursion. Text blocks with
    /// visible text or background and shapes with fill or stroke contribute their drawn bounds.
    /// Borders with a visible edge or background, and panels with a background, contribute their
    /// layout box. Other elements contribute only through their children.
    /// </summary>
    private static Rect InkBounds(Visual element, Visual page)
    {
        var result = Rect.Empty;
        // Ink occurs on leaves and capped decorations, not on the automatic
        // WPF panel rectangle that hosts a template element.
        bool visibleBorder = element is Border b && HasInk(b.BorderBrush) && (b.BorderThickness.Left > 0 || b.BorderThickness.Top > 0 || b.BorderThickness.Right > 0 || b.BorderThickness.Bottom > 0);
        var leaf = (element is TextBlock t && ((!string.IsNullOrEmpty(t.Text) && HasInk(t.Foreground)) || HasInk(t.Background))) || (element is System.Windows.Shapes.Shape s && (HasInk(s.Fill) || HasInk(s.Stroke)));
        var f = element as FrameworkElement;
        var cappedDecoration = f != null && (visibleBorder || (element is Border fillBorder && HasInk(fillBorder.Background)) || (element is System.Windows.Controls.Panel fillPanel && HasInk(fillPanel.Background)));
        if (leaf) result = VisualTreeHelper.GetDescendantBounds(element);
        else if (cappedDecoration) result = new Rect(0, 0, f!.ActualWidth, f.ActualHeight);
        if (!result.IsEmpty && element != page) result = element.TransformToAncestor(page).TransformBounds(result);
        for (int i=0;i<VisualTreeHelper.GetChildrenCount(element);i++) if (VisualTreeHelper.GetChild(element,i) is Visual child) result.Union(InkBounds(child,page));
        return result;
    }
    /// <summary>
    /// Null brushes, zero opacity, and solid colours that are fully transparent or pure white count
    /// as no ink. A non-solid brush counts as ink whenever its opacity is non-zero.
    /// </summary>
    private static bool HasInk(Brush? brush) => brush != null && brush.Opacity != 0 && (brush is not SolidColorBrush solid || (solid.Color.A != 0 && solid.Color != Colors.White));
}

/// <summary>
/// Valid settings have Version 1, a defined Mode, a finite width of 40–210 mm, and either the
/// built-in template id or one accepted by ReceiptTemplateSchema.IsId. Automatic mode also needs a
/// printer name.
/// </summary>
public sealed class ReceiptPrintSettings
{
    public int Version { get; set; } = 1;
    public ReceiptAfterSaleMode Mode { get; set; }
    public string PrinterName { get; set; } = string.Empty;
    public double WidthMm { get; set; } = 80;
    public string TemplateId { get; set; } = "builtin-merchandise-v1";
    public void Validate()
    {
        if (Version != 1 || !Enum.IsDefined(typeof(ReceiptAfterSaleMode), Mode) || double.IsNaN(WidthMm) || double.IsInfinity(WidthMm) || WidthMm < 40 || WidthMm > 210 || (TemplateId != "builtin-merchandise-v1" && !ReceiptTemplateSchema.IsId(TemplateId))) throw new InvalidOperationException("Некоректні налаштування друку чеків.");
        if (Mode == ReceiptAfterSaleMode.Automatic && string.IsNullOrWhiteSpace(PrinterName)) throw new InvalidOperationException("Для автоматичного друку оберіть принтер Windows.");
    }
}

public sealed class ReceiptPrintSettingsService
{
    private readonly string _path;
    public ReceiptPrintSettingsService(string? path = null) { _path = path ?? Path.Combine(AppPaths.DataDirectory, "receipt-print-settings.json"); }
    public ReceiptPrintSettings Load()
    {
        // Printing preferences are operational settings, not a prerequisite
        // for selling. A corrupt or hand-edited file falls back to the
        // default settings.
        try
        {
            if (!File.Exists(_path)) return new ReceiptPrintSettings();
            // A 16 KiB cap keeps an oversized file from being read. The exception it throws is
            // caught below and leads to the default settings.
            if (new FileInfo(_path).Length > 16_384) throw new InvalidDataException("Receipt settings too large.");
            var settings = new JavaScriptSerializer().Deserialize<ReceiptPrintSettings>(File.ReadAllText(_path, Encoding.UTF8));
            // A file containing the JSON literal null deserializes to null.
            if (settings == null) throw new InvalidDataException("Empty receipt settings.");
            settings.Validate();
            return settings;
        }
        catch (Exception ex) { DiagnosticsService.WriteOperationalLog("receipt-print-settings-load", ex); return new ReceiptPrintSettings(); }
    }
    /// <summary>
    /// Writes to a fixed .tmp name, then File.Replace swaps it in and keeps the prior file as .bak,
    /// which is overwritten on each save.
    /// </summary>
    public void Save(ReceiptPrintSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        settings.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(settings), new UTF8Encoding(false));
        if (File.Exists(_path)) File.Replace(temp, _path, _path + ".bak"); else File.Move(temp, _path);
    }
}

/// <summary>
/// A snapshot of a posted sale whose items and payments are copied into read-only collections, so
/// later changes to the Sale objects do not alter the receipt.
/// </summary>
public sealed class MerchandiseReceipt
{
    public long SaleId { get; }
    public string Number { get; }
    public DateTime CreatedAt { get; }
    public string Cashier { get; }
    public string Customer { get; }
    public decimal Total { get; }
    public decimal Discount { get; }
    public decimal? Change { get; }
    public decimal ReturnedAmount { get; }
    public ReadOnlyCollection<MerchandiseReceiptItem> Items { get; }
    public ReadOnlyCollection<MerchandiseReceiptPayment> Payments { get; }
    private MerchandiseReceipt(Sale sale, decimal? change)
    {
        SaleId = sale.Id; Number = sale.Number; CreatedAt = sale.CreatedAt; Cashier = sale.CreatedByName; Customer = sale.CustomerName;
        Total = sale.TotalAmount; Discount = sale.DiscountAmount; Change = change; ReturnedAmount = sale.ReturnedAmount;
        Items = Array.AsReadOnly(sale.Items.Select(x => new MerchandiseReceiptItem(x)).ToArray());
        Payments = Array.AsReadOnly((sale.Payments ?? new List<Payment>()).Select(x => new MerchandiseReceiptPayment(x)).ToArray());
    }
    /// <summary>
    /// Requires a positive Id, status Posted (case-insensitive), at least one item, and no null
    /// items or payments. Null Payments gives an empty list. A null change passes because a lifted
    /// comparison with null is false, while a negative amount throws.
    /// </summary>
    public static MerchandiseReceipt Capture(Sale sale, decimal? change = null)
    {
        if (sale == null || sale.Id <= 0 || !string.Equals(sale.Status, "Posted", StringComparison.OrdinalIgnoreCase) || sale.Items == null || sale.Items.Count == 0 || sale.Items.Any(x => x == null) || (sale.Payments != null && sale.Payments.Any(x => x == null))) throw new InvalidOperationException("Товарний чек доступний лише для проведеного продажу.");
        if (change < 0) throw new ArgumentOutOfRangeException(nameof(change));
        return new MerchandiseReceipt(sale, change);
    }
}
public sealed class MerchandiseReceiptItem
{
    public string Name { get; } public string Code { get; } public string Sku { get; } public string Unit { get; } public decimal Quantity { get; } public decimal Price { get; } public decimal Discount { get; } public decimal Total { get; }
    internal MerchandiseReceiptItem(SaleItem item) { Name = item.ProductName; Code = item.InternalCode; Sku = item.Sku; Unit = item.UnitName; Quantity = item.Quantity; Price = item.UnitPrice; Discount = item.DiscountAmount; Total = item.LineTotal; }
}
public sealed class MerchandiseReceiptPayment
{
    public string Type { get; } public decimal Amount { get; }
    /// <summary>
    /// Cash, Card and Debt map to Ukrainian labels that are passed through LocalizationService.T.
    /// Any other payment type is passed as it is.
    /// </summary>
    public string Display => LocalizationService.T(Type == "Cash" ? "Готівка" : Type == "Card" ? "Картка" : Type == "Debt" ? "В борг" : Type);
    internal MerchandiseReceiptPayment(Payment payment) { Type = payment.PaymentType; Amount = payment.Amount; }
}
