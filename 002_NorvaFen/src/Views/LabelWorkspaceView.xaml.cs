/*
 * Lets the user pick products for price labels, set how many copies of each to print, and see a
 * live label preview; the rows come either from the whole product list or from a purchase session
 * snapshot. All rows live in `_rows`. The grid shows a filtered list built from them, and the
 * summary and the preview are rebuilt whenever rows, the filter or the selection change. Handlers
 * call `Commit` before reading values the user typed into the grid, and they wrap their work in
 * `Try`, which turns any exception into a warning box. Bulk edits go through `Bulk`, which holds
 * back per-row updates until the edit is done. The print preview gets a callback that logs each
 * printed row together with the template in use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class LabelWorkspaceView : UserControl
    {
        private readonly User _user;
        private readonly List<LabelPrintItem> _rows;
        /// <summary>
        /// Loads and saves the single template that drives both the preview and printing.
        /// </summary>
        private readonly LabelTemplateService _templates = new LabelTemplateService(null);
        private LabelTemplate _template;
        /// <summary>
        /// Set when loading the template threw. `Preview_OnClick` refuses to print until one of the
        /// template dialogs saves a template and clears this flag.
        /// </summary>
        private bool _templateFailed;
        /// <summary>
        /// True only while `Bulk` runs. `UpdateSummary` returns early and row change handlers skip
        /// the preview, so a mass edit costs one summary update instead of one per row.
        /// </summary>
        private bool _bulkChange;
        /// <summary>
        /// Set when rows came from a purchase session. Refreshing from the product list is then
        /// disabled, both on the button and inside `RefreshProducts`.
        /// </summary>
        private readonly bool _fromSession;

        public LabelWorkspaceView(User user, PurchasePrintSnapshot session = null)
        {
            _user = user;
            _fromSession = session != null;
            // Runs before any rows are loaded, so a disabled module or a missing permission throws
            // out of the constructor before the product query.
            Demand();
            // With no session, every product is loaded through `SearchAll("")` and mapped to a
            // print row; with a session, its labels are used as they are.
            _rows = session == null
                ? new ProductRepository().SearchAll("").Select(LabelPrintItem.FromProduct).ToList()
                : session.Labels();
            InitializeComponent();
            PrintUiTheme.Apply(this);
            // If loading fails, a blank template stands in so that the preview code has something
            // to work with, and the error text stays in `SourceText`.
            try { _template = _templates.Load(); }
            catch (Exception ex)
            {
                _template = new LabelTemplate();
                _templateFailed = true;
                SourceText.Text = ex.Message + " Відкрийте налаштування та явно збережіть виправлений макет.";
            }
            // Skipped when loading failed, so the session summary does not overwrite the template
            // error message.
            if (session != null && !_templateFailed)
            {
                SourceText.Text = "Сесія " + session.Session.Number + ": " + session.Rows.Count
                    + " рядків, " + _rows.Count
                    + " товарів. Якщо товар повторюється, ціна із сесії береться з його останнього рядка.";
            }
            PriceSourceCombo.SelectedIndex = 0;
            RefreshButton.IsEnabled = !_fromSession;
            ((ComboBoxItem)PriceSourceCombo.Items[1]).IsEnabled = session != null;
            // The "all" entry always comes first, followed by distinct names with null mapped to
            // "", sorted. For example, null, "Milk" and "Bread" give [all, "", "Bread", "Milk"].
            // `FilterRows` treats index 0 as no category filter.
            CategoryCombo.ItemsSource = new[] { "Усі категорії" }
                .Concat(_rows.Select(row => row.CategoryName ?? "").Distinct().OrderBy(name => name))
                .ToList();
            CategoryCombo.SelectedIndex = 0;
            SubscribeRows();
            if (AppearanceSettingsService.IsModernInterfaceActive)
            {
                LabelsGrid.Style = FindResource("ModernDataGridStyle") as Style;
                LabelsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
                LabelsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
                LabelsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
                PreviewCard.Style = FindResource("ModernSurfaceStyle") as Style;
                TemplateButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
                PreviewButton.Style = FindResource("ModernButtonStyle") as Style;
            }
            // Below 950 px of width the preview column collapses to zero; otherwise it is 270 px
            // wide.
            SizeChanged += (sender, args) => PreviewColumn.Width = ActualWidth < 950
                ? new GridLength(0)
                : new GridLength(270);
            FilterRows();
            UpdateTemplate();
            UpdateSummary();
        }

        private void Demand()
        {
            if (!ModuleRuntime.IsEnabled("labels-printing"))
                throw new InvalidOperationException("Увімкніть модуль «Цінники та етикетки» у налаштуваннях.");
            PermissionService.Demand(_user, "products.view", "друк цінників");
        }

        private void Commit()
        {
            // The cell is committed first, then the row. If either fails, such as an invalid
            // copies value, the later steps would otherwise read stale row values, so this throws
            // instead.
            if (!LabelsGrid.CommitEdit(DataGridEditingUnit.Cell, true)
                || !LabelsGrid.CommitEdit(DataGridEditingUnit.Row, true))
                throw new InvalidOperationException("Виправте значення кількості копій у таблиці.");
        }

        private void FilterRows()
        {
            // Guards against calls made while the XAML is still being built, before the grid
            // exists.
            if (LabelsGrid == null || _rows == null) return;
            var query = SearchText.Text;
            var category = CategoryCombo.SelectedIndex <= 0 ? null : CategoryCombo.SelectedItem as string;
            // A row is shown when its category matches, when it is included or the basket-only box
            // is unchecked, and when the query matches its name, internal code, SKU or any of its
            // barcodes. The grid gets a new list, so later changes to `Included` do not re-filter
            // until this method runs again.
            LabelsGrid.ItemsSource = _rows.Where(row =>
                (category == null || (row.CategoryName ?? "") == category)
                && (!BasketOnlyCheck.IsChecked.GetValueOrDefault() || row.Included)
                && (SearchTextMatcher.NormalizedContains(row.Name, query)
                    || SearchTextMatcher.NormalizedContains(row.InternalCode, query)
                    || SearchTextMatcher.NormalizedContains(row.Sku, query)
                    || row.Barcodes.Any(code => SearchTextMatcher.NormalizedContains(code, query)))).ToList();
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            if (SummaryText == null || _bulkChange) return;
            var included = _rows.Where(row => row.Included).ToList();
            // Shown counts the visible grid items, while the to-print figures cover every included
            // row, including hidden ones. For example, three included rows with 1, 2 and 5 copies
            // report 3 products and 8 labels.
            SummaryText.Text = "Показано: " + LabelsGrid.Items.Count + " / " + _rows.Count
                + " · До друку: " + included.Count + " товарів, "
                + included.Sum(row => row.Copies) + " цінників";
        }

        private void UpdateTemplate()
        {
            TemplateText.Text = _template.Name + " · " + _template.WidthMm + " × " + _template.HeightMm + " мм\n"
                + (_template.PaperMode == LabelPaperMode.A4 ? "Аркуш A4" : "Рулонний принтер")
                + " · " + (_template.BarcodeSource == LabelBarcodeSource.InternalCode
                    ? "Штрихкод: внутрішній Код" : "Штрихкод: обраний виробника");
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Before the template is loaded, for instance when the selection changes during
            // initialization, there is nothing to draw.
            if (_template == null) return;
            // Cleared first, so a failed build leaves an empty preview next to the error text
            // rather than an outdated label.
            LabelPreviewHost.Child = null;
            try
            {
                // Falls back to the first row of `_rows`, which may not be the first visible row.
                var product = LabelsGrid.SelectedItem as LabelPrintItem
                    ?? _rows.FirstOrDefault();
                if (product != null)
                    LabelPreviewHost.Child = LabelPrintService.BuildLabel(product, _template);
                LabelPreviewError.Text = "";
            }
            catch (Exception ex) { LabelPreviewError.Text = ex.Message; }
        }

        private void Search_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() => { Commit(); FilterRows(); });
        }

        private void SubscribeRows()
        {
            // Each row gets a handler. After a refresh only the new rows are in `_rows`, and they
            // are subscribed again.
            foreach (var row in _rows)
                row.PropertyChanged += (sender, args) =>
                {
                    UpdateSummary();
                    // An edit to any row updates the summary, but only an edit to the selected row
                    // rebuilds the preview.
                    if (!_bulkChange && sender == LabelsGrid.SelectedItem) UpdatePreview();
                };
        }

        private void Refresh_OnClick(object sender, RoutedEventArgs e)
        {
            Try(RefreshProducts);
        }

        private void RefreshProducts()
        {
            // The permission and module checks are repeated because state may have changed since
            // the view opened. `Commit` must run before the old `Included` and `Copies` values are
            // read.
            Demand();
            Commit();
            if (_fromSession) return;
            // `ToDictionary` throws if two rows share a `ProductId`, and `Try` then reports it.
            var oldRows = _rows.ToDictionary(row => row.ProductId);
            var updated = new ProductRepository().SearchAll("").Select(LabelPrintItem.FromProduct).ToList();
            // New rows take over the old inclusion and copy count. The manufacturer barcode is
            // kept only if the product still has it, and products that no longer exist simply drop
            // out.
            foreach (var row in updated)
            {
                LabelPrintItem old;
                if (!oldRows.TryGetValue(row.ProductId, out old)) continue;
                row.Included = old.Included;
                row.Copies = old.Copies;
                if (row.Barcodes.Contains(old.ManufacturerBarcode))
                    row.ManufacturerBarcode = old.ManufacturerBarcode;
            }
            // `_rows` is cleared and refilled in place, because the field is readonly and the
            // filter and summary read this same list.
            _rows.Clear();
            _rows.AddRange(updated);
            SubscribeRows();
            var categories = new[] { "Усі категорії" }
                .Concat(_rows.Select(row => row.CategoryName ?? "").Distinct().OrderBy(name => name))
                .ToList();
            var selectedCategory = CategoryCombo.SelectedItem;
            CategoryCombo.ItemsSource = categories;
            // The previous category stays selected if it still exists; otherwise the selection
            // falls back to "all".
            CategoryCombo.SelectedItem = categories.Contains(selectedCategory as string)
                ? selectedCategory : categories[0];
            FilterRows();
            UpdatePreview();
            SourceText.Text = "Товари та актуальні ціни оновлено " + DateTime.Now.ToString("HH:mm:ss")
                + ". Вибір і кількість копій збережено.";
        }

        private void Search_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { Search_OnClick(sender, e); e.Handled = true; }
        }

        private void Filter_OnChanged(object sender, RoutedEventArgs e)
        {
            // `_template` is still null during construction, so filter events raised then are
            // ignored.
            if (_template != null) Try(() => { Commit(); FilterRows(); });
        }

        private void LabelsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void IncludeSelected_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() => Bulk(() =>
            {
                Commit();
                // Only the selected rows are changed; `Bulk` keeps the summary to a single
                // refresh.
                foreach (LabelPrintItem row in LabelsGrid.SelectedItems) row.Included = true;
            }));
        }

        private void IncludeVisible_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() => Bulk(() =>
            {
                Commit();
                // `Items` holds only the rows the current filter shows.
                foreach (LabelPrintItem row in LabelsGrid.Items) row.Included = true;
            }));
        }

        private void Clear_OnClick(object sender, RoutedEventArgs e)
        {
            // Every row is cleared, hidden ones too. `FilterRows` then runs so that a basket-only
            // view empties.
            Try(() => { Bulk(() => { Commit(); foreach (var row in _rows) row.Included = false; }); FilterRows(); });
        }

        private void Copies_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Commit();
                int copies;
                // `NumberStyles.None` rejects signs, spaces and separators, so "12" passes while
                // "+5", " 5" and "1,000" fail, and the value must lie between 1 and 1000.
                if (!int.TryParse(CopiesText.Text, NumberStyles.None,
                    CultureInfo.InvariantCulture, out copies) || copies < 1 || copies > 1000)
                    throw new InvalidOperationException("Кількість копій: ціле число від 1 до 1000.");
                if (LabelsGrid.SelectedItems.Count == 0)
                    throw new InvalidOperationException("Виділіть товари через Ctrl / Shift.");
                Bulk(() =>
                {
                    foreach (LabelPrintItem row in LabelsGrid.SelectedItems) row.Copies = copies;
                });
            });
        }

        private void PriceSource_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_rows == null) return;
            // Index 1 switches every row to session prices; any other index turns them off.
            Bulk(() =>
            {
                foreach (var row in _rows)
                    row.UseSessionPrice = PriceSourceCombo.SelectedIndex == 1;
            });
            // The preview is rebuilt here because the row handlers skipped it during the bulk
            // change.
            UpdatePreview();
        }

        private void Bulk(Action action)
        {
            _bulkChange = true;
            // The `finally` resets the flag even when the action throws, then refreshes the
            // summary once.
            try { action(); }
            finally { _bulkChange = false; UpdateSummary(); }
        }

        private void Template_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand();
                PermissionService.Demand(_user, "products.edit", "налаштування шаблону цінника");
                var window = new LabelTemplateWindow(_template,
                    LabelsGrid.SelectedItem as LabelPrintItem
                        ?? _rows.FirstOrDefault()) { Owner = Window.GetWindow(this) };
                // Cancelling leaves the template and the failed flag untouched. Saving happens
                // before the assignment, so a failed save changes nothing either.
                if (!window.ShowDialog().GetValueOrDefault()) return;
                _templates.Save(window.SelectedTemplate);
                _template = window.SelectedTemplate.Clone();
                // A successfully saved template allows printing again.
                _templateFailed = false;
                UpdateTemplate();
            });
        }

        private void Designer_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand();
                PermissionService.Demand(_user, "products.edit", "редагування макета цінника");
                var window = new LabelDesignerWindow(_template,
                    LabelsGrid.SelectedItem as LabelPrintItem
                        ?? _rows.FirstOrDefault()) { Owner = Window.GetWindow(this) };
                // Follows the same save-then-replace order as `Template_OnClick`.
                if (!window.ShowDialog().GetValueOrDefault()) return;
                _templates.Save(window.SelectedTemplate);
                _template = window.SelectedTemplate.Clone();
                _templateFailed = false;
                UpdateTemplate();
            });
        }

        private void Library_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand();
                PermissionService.Demand(_user, "products.edit", "бібліотека шаблонів цінників");
                var window = new LabelTemplateLibraryWindow(_template,
                    LabelsGrid.SelectedItem as LabelPrintItem ?? _rows.FirstOrDefault(), null)
                    { Owner = Window.GetWindow(this) };
                // Follows the same save-then-replace order as `Template_OnClick`.
                if (!window.ShowDialog().GetValueOrDefault()) return;
                _templates.Save(window.SelectedTemplate);
                _template = window.SelectedTemplate.Clone();
                _templateFailed = false;
                UpdateTemplate();
            });
        }

        private void Preview_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand();
                Commit();
                if (_templateFailed)
                    throw new InvalidOperationException("Спочатку виправте й збережіть налаштування цінника.");
                // The included rows and the template are cloned before the window opens. The
                // document and the logging callback use these same objects, not the live grid
                // rows.
                var selected = _rows.Where(row => row.Included).Select(row => row.Clone()).ToList();
                var template = _template.Clone();
                new PrintPreviewWindow(new LabelPrintService().CreateDocument(selected, template), "Цінники NorvaFen", () =>
                {
                    // Each printed row is logged with its product, copy count, price, and a
                    // descriptor built from the template name, size, the barcode symbology and the
                    // barcode source, along with the user id.
                    var modulesRepository = new OptionalModulesRepository();
                    foreach (var row in selected)
                        modulesRepository.LogLabelPrint(row.ProductId, row.Copies, row.Price,
                            template.Name + "-" + template.WidthMm + "x" + template.HeightMm
                            + "-Code128-" + template.BarcodeSource, _user.Id);
                }) { Owner = Window.GetWindow(this) }.ShowDialog();
            });
        }

        private void Try(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Цінники", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
