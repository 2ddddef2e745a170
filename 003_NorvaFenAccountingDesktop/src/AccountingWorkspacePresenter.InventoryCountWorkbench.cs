/*
 * Builds and runs a modal window for one inventory count session. The window moves the session
 * through counting, freezing, review, preparing an adjustment batch, resuming that batch, applying
 * it and cancelling. One reload closure reads the session snapshot and the adjustment workbench
 * state again. It then rebuilds three tabs (count lines, corrections and documents, audit events)
 * and sets which command buttons are enabled. Each command handler calls a runtime service and
 * then reload, so the screen shows stored state, not local edits. Handlers read user input back
 * from the DataTable that the latest reload built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Opens the workbench for sessionId and blocks until the user closes it. All state lives
        /// in locals that the lambdas below capture.
        /// </summary>
        private void ShowInventoryCountWorkbench(long sessionId)
        {
            var window = new Window
            {
                Title = "Інвентаризація #" + sessionId,
                Width = 1180,
                Height = 820,
                MinWidth = 900,
                MinHeight = 650,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current == null ? null : Application.Current.MainWindow
            };
            var root = new DockPanel { Margin = new Thickness(14) };
            var commands = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var start = Button("Почати й зафіксувати snapshot");
            var saveCounts = Button("Зберегти весь факт");
            var freeze = Button("Заморозити підрахунок");
            var review = Button("Підтвердити review…");
            var prepare = Button("Підготувати коригування…");
            var resume = Button("Відновити batch");
            var apply = Button("Провести коригування");
            var cancel = Button("Скасувати сесію…");
            var close = Button("Закрити");
            foreach (var item in new[] { start, saveCounts, freeze, review, prepare, resume, apply, cancel, close }) commands.Children.Add(item);
            DockPanel.SetDock(commands, Dock.Bottom);
            root.Children.Add(commands);
            var host = new ContentControl();
            root.Children.Add(host);
            window.Content = root;
            // These locals are shared by reload and every click handler. Reload reassigns them on
            // each pass, so a handler always works on the table, grid and batch from the latest
            // successful build.
            InventoryCountSessionSnapshot snapshot = null;
            StocktakeAdjustmentWorkbenchSnapshot batch = null;
            DataTable lineTable = null;
            DataGrid lineGrid = null;
            ComboBox extraProduct = null;
            TextBox extraQuantity = null;
            // reload is declared as null first so the lambda can refer to itself. The add-extra
            // handler and the document buttons created inside it call or pass reload.
            Action reload = null;
            reload = () =>
            {
                try
                {
                    // Both reads come before anything is built. If either throws, the catch below
                    // replaces the whole content with an error view.
                    snapshot = _runtime.InventoryCounts.Get(sessionId);
                    batch = _runtime.StocktakeAdjustmentWorkbench.Get(sessionId);
                    window.Title = "Інвентаризація #" + sessionId + " · " + CountStateDisplay(snapshot.Status);
                    var body = Vertical();
                    body.Children.Add(Title(snapshot.WarehouseName + " — " + snapshot.CountDateLocal.ToString("dd.MM.yyyy")));
                    // A line counts as uncounted when CountedQuantityMicrounits is null. A
                    // discrepancy is only a variance that has a value and is non-zero, so a
                    // counted line that matches expectation adds to neither figure.
                    body.Children.Add(Note("Стан: " + CountStateDisplay(snapshot.Status) + ". Рядків: " + snapshot.Lines.Count +
                        ". Непорахованих: " + snapshot.Lines.Count(x => !x.CountedQuantityMicrounits.HasValue) +
                        ". Розбіжностей: " + snapshot.Lines.Count(x => x.VarianceMicrounits.HasValue && x.VarianceMicrounits.Value != 0) +
                        ". Batch: " + (batch.BatchId.HasValue ? "#" + batch.BatchId + " · " + batch.BatchStatus : "ще не створено") + "."));
                    if (!string.IsNullOrWhiteSpace(batch.LastError)) body.Children.Add(Note("Остання помилка batch: " + batch.LastError));
                    var tabs = new TabControl();
                    var linesPanel = Vertical();
                    linesPanel.Children.Add(Note("У стані «Підрахунок» колонка «Факт» редагується. Порожнє значення означає «ще не пораховано», а 0 — фактичну відсутність. У Reviewed можна ввести ручну загальну вартість розбіжності у гривнях; вона потрібна для нового товару без замороженої облікової ціни."));
                    // LineId and ProductUid are hidden from the grid at column generation. They
                    // stay in each row so the save and prepare handlers can map edited rows back
                    // to service keys.
                    lineTable = Table("LineId", "ProductUid", "№", "Товар", "Очікується", "Очікувана вартість", "Факт", "Розбіжність", "Ручна вартість, грн", "Оцінка");
                    // ToDictionary throws if two batch lines share a CountLineId, and the outer
                    // catch then turns the whole view into the error display.
                    var lineById = batch.Lines.ToDictionary(x => x.CountLineId);
                    foreach (var line in snapshot.Lines)
                    {
                        StocktakeAdjustmentWorkbenchLine item;
                        // item stays null when the batch has no line for this count line,
                        // including when no batch exists yet.
                        lineById.TryGetValue(line.LineId, out item);
                        var adjustment = line.VarianceMicrounits;
                        // Without a batch line, a missing or zero variance shows a dash. A
                        // non-zero variance shows "average book cost" only when both expected
                        // quantity and expected value are positive, otherwise "manual required".
                        // For example, an unexpected product added with expected 0 and counted 2
                        // needs a manual cost. With a batch line, the batch's valuation source and
                        // cost are shown instead.
                        var evaluation = item == null
                            ? (adjustment.HasValue && adjustment.Value != 0
                                ? (line.ExpectedQuantityMicrounits > 0 && line.ExpectedValueMinor > 0 ? "Буде середня облікова" : "Потрібна ручна")
                                : "—")
                            : item.ValuationSource + " · " + MoneyWithCurrency(item.AdjustmentCostMinor.GetValueOrDefault(), "UAH");
                        // The "Факт" cell is left empty for uncounted lines, and the save handler
                        // skips empty cells. The manual-cost cell shows AdjustmentCostMinor
                        // divided by 100 in the current culture, for example 12345 shows as 123.45
                        // or 123,45.
                        lineTable.Rows.Add(line.LineId, line.ProductStableUid, line.LineNo, line.ProductName,
                            InventoryQuantityPolicy.FormatMicrounits(line.ExpectedQuantityMicrounits), MoneyWithCurrency(line.ExpectedValueMinor, "UAH"),
                            line.CountedQuantityMicrounits.HasValue ? InventoryQuantityPolicy.FormatMicrounits(line.CountedQuantityMicrounits.Value) : "",
                            adjustment.HasValue ? InventoryQuantityPolicy.FormatMicrounits(adjustment.Value) : "—",
                            item == null || !item.AdjustmentCostMinor.HasValue ? "" : ((decimal)item.AdjustmentCostMinor.Value / 100).ToString("0.00", CultureInfo.CurrentCulture), evaluation);
                    }
                    lineGrid = new DataGrid
                    {
                        ItemsSource = lineTable.DefaultView,
                        AutoGenerateColumns = true,
                        IsReadOnly = false,
                        CanUserAddRows = false,
                        CanUserDeleteRows = false,
                        SelectionMode = DataGridSelectionMode.Single,
                        HeadersVisibility = DataGridHeadersVisibility.Column,
                        MinHeight = 310,
                        MaxHeight = 430,
                        Margin = new Thickness(0, 4, 0, 8)
                    };
                    // Each column's read-only flag is set as it is generated from the current
                    // snapshot. "Факт" is editable only while Counting. Manual cost is editable
                    // only in Reviewed before any batch exists, because a prepared batch cannot be
                    // changed.
                    lineGrid.AutoGeneratingColumn += (sender, e) =>
                    {
                        if (e.PropertyName == "LineId" || e.PropertyName == "ProductUid") { e.Cancel = true; return; }
                        var editable = (e.PropertyName == "Факт" && snapshot.Status == "Counting") ||
                            (e.PropertyName == "Ручна вартість, грн" && snapshot.Status == "Reviewed" && !batch.BatchId.HasValue);
                        e.Column.IsReadOnly = !editable;
                    };
                    linesPanel.Children.Add(lineGrid);
                    if (snapshot.Status == "Counting")
                    {
                        // Offers up to 10000 products from the directory, leaving out any product
                        // already on the session, matched case-insensitively by stable UID.
                        var available = _runtime.DesktopDirectory.ListAnalyticValues("Product", false, 10000)
                            .Where(x => snapshot.Lines.All(y => !string.Equals(y.ProductStableUid, x.StableUid, StringComparison.OrdinalIgnoreCase))).ToList();
                        var extra = new WrapPanel();
                        extra.Children.Add(InlineLabel("Неочікуваний товар:"));
                        extraProduct = new ComboBox { ItemsSource = available, Width = 330, Margin = new Thickness(0, 0, 8, 6) };
                        // The first product is preselected, so the add button works without a
                        // choice when the list is not empty.
                        if (available.Count > 0) extraProduct.SelectedIndex = 0;
                        extraQuantity = new TextBox { Width = 110, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 6), ToolTip = "Фактична кількість" };
                        var addExtra = Button("Додати факт");
                        extra.Children.Add(extraProduct); extra.Children.Add(extraQuantity); extra.Children.Add(addExtra);
                        linesPanel.Children.Add(extra);
                        addExtra.Click += (_, __) =>
                        {
                            try
                            {
                                var product = extraProduct.SelectedItem as AnalyticDirectoryRow;
                                if (product == null) throw new InvalidOperationException("Оберіть товар.");
                                // The quantity text goes unparsed to RecordCount, which handles
                                // validation. A rejected value surfaces through the warning below.
                                _runtime.InventoryCounts.RecordCount(sessionId, product.StableUid, extraQuantity.Text, null, DateTime.UtcNow);
                                reload();
                            }
                            catch (Exception ex) { MessageBox.Show(window, ex.Message, "Факт не додано", MessageBoxButton.OK, MessageBoxImage.Warning); }
                        };
                    }
                    tabs.Items.Add(Tab("Фактичний підрахунок", linesPanel));
                    var correctionPanel = Vertical();
                    correctionPanel.Children.Add(Note("Підготовка створює незмінний batch і окремі системні чернетки для нестачі та надлишку. Проведення змінює одночасно складський і фінансовий облік. Повторна дія є ідемпотентною."));
                    var batchTable = Table("Об’єкт", "ID", "Стан");
                    batchTable.Rows.Add("Batch", batch.BatchId.HasValue ? "#" + batch.BatchId : "—", batch.BatchStatus ?? "—");
                    batchTable.Rows.Add("Документ нестачі", batch.ShortageDocumentId.HasValue ? "#" + batch.ShortageDocumentId : "—", batch.ShortageDocumentState ?? "—");
                    batchTable.Rows.Add("Документ надлишку", batch.SurplusDocumentId.HasValue ? "#" + batch.SurplusDocumentId : "—", batch.SurplusDocumentState ?? "—");
                    correctionPanel.Children.Add(Grid(batchTable, 180));
                    var docButtons = new WrapPanel();
                    if (batch.ShortageDocumentId.HasValue)
                    {
                        // The id is copied into a block-local variable so each click lambda keeps
                        // its own document id. reload is handed to ShowAccountingDocument with it.
                        var id = batch.ShortageDocumentId.Value; var b = Button("Відкрити документ нестачі");
                        b.Click += (_, __) => ShowAccountingDocument(id, reload); docButtons.Children.Add(b);
                    }
                    if (batch.SurplusDocumentId.HasValue)
                    {
                        var id = batch.SurplusDocumentId.Value; var b = Button("Відкрити документ надлишку");
                        b.Click += (_, __) => ShowAccountingDocument(id, reload); docButtons.Children.Add(b);
                    }
                    correctionPanel.Children.Add(docButtons);
                    tabs.Items.Add(Tab("Коригування і документи", correctionPanel));
                    var eventsPanel = Vertical();
                    var events = Table("UTC", "Подія", "Рядок", "Попереднє", "Нове", "User", "Повідомлення");
                    // Events are requested with a limit of 5000. Times are written with the "u"
                    // universal sortable pattern, and missing line, state or user values show as
                    // dashes.
                    foreach (var item in _runtime.InventoryCounts.ListEvents(sessionId, 5000))
                        events.Rows.Add(item.CreatedAtUtc.ToString("u"), item.EventType, item.InventoryCountLineId.HasValue ? "#" + item.InventoryCountLineId : "—",
                            item.PreviousState ?? "—", item.NewState ?? "—", item.UserId.HasValue ? "#" + item.UserId : "—", item.Message ?? "");
                    eventsPanel.Children.Add(Grid(events, 430));
                    tabs.Items.Add(Tab("Незмінний аудит", eventsPanel));
                    body.Children.Add(tabs);
                    host.Content = body;
                    // Enabling follows the freshly read status. Recording also needs at least one
                    // line, and freezing takes into account whether uncounted lines remain.
                    start.IsEnabled = InventoryCountWorkflowPolicy.CanStart(snapshot.Status);
                    saveCounts.IsEnabled = InventoryCountWorkflowPolicy.CanRecord(snapshot.Status) && snapshot.Lines.Count > 0;
                    freeze.IsEnabled = InventoryCountWorkflowPolicy.CanFreeze(snapshot.Status, snapshot.HasUncounted);
                    review.IsEnabled = InventoryCountWorkflowPolicy.CanReview(snapshot.Status);
                    prepare.IsEnabled = batch.CanPrepare;
                    // Resume is offered only for an existing batch in Creating or NeedsReview,
                    // which is what makes BatchId.Value safe to read in the resume handler.
                    resume.IsEnabled = batch.BatchId.HasValue && (batch.BatchStatus == "Creating" || batch.BatchStatus == "NeedsReview");
                    apply.IsEnabled = batch.CanApply;
                    cancel.IsEnabled = InventoryCountWorkflowPolicy.CanCancel(snapshot.Status);
                }
                catch (Exception exception)
                {
                    // Every command except Close is disabled, so after a failed load the user can
                    // still leave the window. The stale snapshot and batch from the previous pass
                    // are not used.
                    host.Content = Error(exception);
                    foreach (var item in new[] { start, saveCounts, freeze, review, prepare, resume, apply, cancel }) item.IsEnabled = false;
                }
            };
            start.Click += (_, __) =>
            {
                // Starting fixes the expected snapshot permanently, so it asks for confirmation
                // first and does nothing unless the answer is Yes.
                if (MessageBox.Show(window, "Програма зафіксує очікувані кількості та облікову вартість на дату сесії. Цей snapshot стане незмінним. Продовжити?", "Початок інвентаризації", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try { _runtime.InventoryCounts.StartCounting(sessionId, DateTime.UtcNow); reload(); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Інвентаризацію не розпочато", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            saveCounts.Click += (_, __) =>
            {
                try
                {
                    // Committing the cell and then the row pushes a value still being typed into
                    // the bound DataRow. Without this, the last edited cell would be missed by the
                    // loop below.
                    lineGrid.CommitEdit(DataGridEditingUnit.Cell, true); lineGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    var entries = new List<InventoryCountEntry>();
                    foreach (DataRow row in lineTable.Rows)
                    {
                        // Convert.ToString turns DBNull into an empty string. An empty cell means
                        // "not counted yet" and is skipped, while "0" is sent as a real zero
                        // count.
                        var value = Convert.ToString(row["Факт"], CultureInfo.InvariantCulture).Trim();
                        if (value.Length == 0) continue;
                        entries.Add(new InventoryCountEntry { ProductStableUid = Convert.ToString(row["ProductUid"], CultureInfo.InvariantCulture), CountedQuantityDecimal = value });
                    }
                    // Requiring at least one entry stops an empty save. The message tells the user
                    // to enter 0 for an absent item.
                    if (entries.Count == 0) throw new InvalidOperationException("Введіть хоча б одну фактичну кількість. Для відсутнього товару введіть 0.");
                    _runtime.InventoryCounts.RecordCounts(sessionId, entries, null, DateTime.UtcNow);
                    reload();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Фактичні кількості не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            freeze.Click += (_, __) =>
            {
                if (MessageBox.Show(window, "Після замороження фактичні кількості більше не можна редагувати. Продовжити?", "Замороження підрахунку", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try { _runtime.InventoryCounts.Freeze(sessionId, DateTime.UtcNow); reload(); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Підрахунок не заморожено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            review.Click += (_, __) =>
            {
                // A null reason means the prompt was dismissed, and the handler returns without
                // calling the service.
                var reason = PromptReason("Бухгалтерський review інвентаризації", "Підтвердьте, чому підрахунок і розбіжності перевірені. Після review буде доступна підготовка документів коригування.");
                if (reason == null) return;
                try { _runtime.InventoryCounts.MarkReviewed(sessionId, reason, null, DateTime.UtcNow); reload(); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Review не завершено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            prepare.Click += (_, __) =>
            {
                var reason = PromptReason("Підготовка коригувань", "Укажіть підставу для створення документів нестачі/надлишку. За потреби перед продовженням введіть у таблиці ручну загальну вартість окремих розбіжностей у гривнях.");
                if (reason == null) return;
                try
                {
                    lineGrid.CommitEdit(DataGridEditingUnit.Cell, true); lineGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    // Manual costs are keyed by count LineId. Each non-empty cell is parsed by
                    // ParseMoneyMinor into a long, and a parse exception stops the preparation
                    // before the service is called.
                    var manual = new Dictionary<long, long>();
                    foreach (DataRow row in lineTable.Rows)
                    {
                        var value = Convert.ToString(row["Ручна вартість, грн"], CultureInfo.InvariantCulture).Trim();
                        if (value.Length > 0) manual.Add(Convert.ToInt64(row["LineId"], CultureInfo.InvariantCulture), ParseMoneyMinor(value, "Ручна вартість"));
                    }
                    var result = _runtime.StocktakeAdjustments.PrepareReviewedVariance(sessionId, manual, reason, null, DateTime.UtcNow);
                    MessageBox.Show(window, "Підготовлено batch #" + result.Id + " у стані " + result.Status + ".", "Коригування підготовлені", MessageBoxButton.OK, MessageBoxImage.Information);
                    reload();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Коригування не підготовлено", MessageBoxButton.OK, MessageBoxImage.Warning); reload(); }
            };
            resume.Click += (_, __) =>
            {
                try
                {
                    // BatchId comes from the batch read by the last reload. The button is enabled
                    // only when that batch has an id.
                    var result = _runtime.StocktakeAdjustments.Resume(batch.BatchId.Value, null, DateTime.UtcNow);
                    MessageBox.Show(window, "Batch #" + result.Id + ": " + result.Status, "Recovery", MessageBoxButton.OK, MessageBoxImage.Information);
                    reload();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Batch не відновлено", MessageBoxButton.OK, MessageBoxImage.Warning); reload(); }
            };
            apply.Click += (_, __) =>
            {
                // Applying changes stock, finance and month-close control, so it needs an explicit
                // Yes.
                if (MessageBox.Show(window, "Системні документи нестачі/надлишку будуть проведені. Це змінить складські залишки, фінансові рахунки та контроль закриття місяця. Продовжити?", "Проведення коригувань", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                try
                {
                    // The batch id again comes from the last reload. Success and failure both
                    // reload so the batch state and document states are read back.
                    var result = _runtime.StocktakeAdjustmentApplication.Apply(batch.BatchId.Value, null, DateTime.UtcNow);
                    MessageBox.Show(window, result.Message + "\nBatch #" + result.BatchId + ": " + result.Status, "Коригування проведені", MessageBoxButton.OK, MessageBoxImage.Information);
                    reload();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Проведення не завершено", MessageBoxButton.OK, MessageBoxImage.Warning); reload(); }
            };
            cancel.Click += (_, __) =>
            {
                // The prompt text limits cancellation to Draft, Counting or Frozen. The Cancel
                // button's enabled state comes from InventoryCountWorkflowPolicy.CanCancel.
                var reason = PromptReason("Скасування інвентаризації", "Скасувати можна лише Draft, Counting або Frozen. Введені дані та аудит залишаться в базі, але сесію не можна буде продовжити.");
                if (reason == null) return;
                try { _runtime.InventoryCounts.Cancel(sessionId, reason, null, DateTime.UtcNow); reload(); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Сесію не скасовано", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            close.Click += (_, __) => window.Close();
            // The first reload fills the window and sets button states before ShowDialog blocks
            // until the window closes.
            reload();
            window.ShowDialog();
        }
        /// <summary>
        /// Maps stored status codes to Ukrainian labels for the title and summary. An unknown code
        /// is shown as it is, and null shows as a dash.
        /// </summary>
        private static string CountStateDisplay(string status)
        {
            switch (status)
            {
                case "Draft": return "Чернетка";
                case "Counting": return "Підрахунок";
                case "Frozen": return "Заморожено";
                case "Reviewed": return "Перевірено";
                case "Cancelled": return "Скасовано";
                default: return status ?? "—";
            }
        }
    }
}
