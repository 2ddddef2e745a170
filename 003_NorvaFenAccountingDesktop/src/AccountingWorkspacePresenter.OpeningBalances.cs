/*
 * Builds the WPF screens that carry an organization's existing balances into the ledger as a
 * controlled opening-balance batch. The batch screen lists batches from `_runtime.OpeningBalances`
 * and hands the selected row's Id to the open, resume and post actions, or runs recovery over
 * unfinished ones. The wizard collects financial and per-warehouse stock lines in memory, asks the
 * runtime for a preview plan and its SHA-256, and allows preparing the batch only while that
 * preview is still current. Any edit to the lines, the date or the description discards the plan,
 * so preparation must follow a fresh preview. A nested dialog builds one financial line and asks
 * for an analytic value only when the chosen account requires one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Creates a resizable dialog centred on the active window, or on the main window if none
        /// is active, and has no owner when no WPF application is running. Minimum sizes are capped
        /// at 560×480, so a 1080×780 request still lets the user shrink it to 560×480.
        /// </summary>
        private static Window ManualWindow(string title, double width, double height)
        {
            // The `??` falls back to `MainWindow` only when no open window reports `IsActive`.
            Window active = Application.Current == null ? null :
                Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Application.Current.MainWindow;
            return new Window
            {
                Title = title,
                Width = width,
                Height = height,
                MinWidth = Math.Min(width, 560d),
                MinHeight = Math.Min(height, 480d),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = active
            };
        }

        /// <summary>
        /// Wraps a table's `DefaultView` in a read-only, single-selection grid whose columns are
        /// generated automatically. Any column named in `hiddenColumns` stays in the table and
        /// remains readable through `DataRowView`, but is never shown.
        /// </summary>
        private static DataGrid EditableSupportGrid(DataTable table, params string[] hiddenColumns)
        {
            // A null `hiddenColumns` array is treated as empty, and names are matched exactly and
            // case-sensitively.
            HashSet<string> hidden = new HashSet<string>(hiddenColumns ?? new string[0], StringComparer.Ordinal);
            DataGrid grid = new DataGrid
            {
                ItemsSource = table.DefaultView,
                AutoGenerateColumns = true,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Margin = new Thickness(0, 4, 0, 8)
            };
            // Cancelling generation hides only the visual column, so the value remains available
            // to code that reads the row.
            grid.AutoGeneratingColumn += (sender, e) => { if (hidden.Contains(e.PropertyName)) e.Cancel = true; };
            return grid;
        }

        /// <summary>
        /// Converts a positive hryvnia amount typed by the user into whole kopecks. Malformed,
        /// zero, negative, finer-than-kopeck or oversized input throws `InvalidOperationException`
        /// with a message that starts with `fieldName`.
        /// </summary>
        private static long ParseMoneyMinor(string value, string fieldName)
        {
            // Normal and non-breaking spaces are removed so that grouped input such as "1 234,56"
            // is read as 1234,56.
            string text = (value ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
            decimal amount;
            // The first attempt uses the current culture without group separators. The fallback
            // turns commas into dots and parses invariantly, so in a culture whose decimal mark is
            // "." the input "12,50" fails the first attempt and is read as 12.50 by the second.
            if (!decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount) &&
                !decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                throw new InvalidOperationException(fieldName + ": введіть коректне число.");
            if (amount <= 0m) throw new InvalidOperationException(fieldName + " повинна бути більшою за нуль.");
            // Example: 12.50 becomes 1250 kopecks, while 0.005 becomes 0.5, whose truncation
            // differs, so the next check rejects it.
            decimal coins = amount * 100m;
            if (decimal.Truncate(coins) != coins) throw new InvalidOperationException(fieldName + " може містити не більше двох знаків після коми.");
            // This check keeps the later cast from overflowing, so it must come before the
            // conversion to `long`.
            if (coins > long.MaxValue) throw new InvalidOperationException(fieldName + " завелика.");
            return (long)coins;
        }

        /// <summary>
        /// Returns the scrollable batch-management panel. Every button except "Новий пакет…" and
        /// "Оновити" acts on the row currently selected in the grid.
        /// </summary>
        private FrameworkElement BuildOpeningBalances(long organizationId, DateTime accountingDateLocal)
        {
            StackPanel root = Vertical();
            root.Children.Add(Title("Початкові залишки"));
            root.Children.Add(Note("Майстер переносить залишки діючого бізнесу контрольованим пакетом: попередній перегляд → незмінний SHA-256 план → чернетки за контрагентами та складами → проведення → відновлення. Звичайні проведені операції на дату переходу блокують створення пакета."));
            WrapPanel commands = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button create = Button("Новий пакет…");
            Button open = Button("Відкрити пакет");
            Button resumePrepare = Button("Відновити підготовку");
            Button post = Button("Провести пакет");
            Button recover = Button("Відновити незавершені");
            Button reload = Button("Оновити");
            commands.Children.Add(create); commands.Children.Add(open); commands.Children.Add(resumePrepare); commands.Children.Add(post); commands.Children.Add(recover); commands.Children.Add(reload);
            root.Children.Add(commands);
            TextBlock status = Note("");
            root.Children.Add(status);
            ContentControl host = new ContentControl();
            root.Children.Add(host);
            // `reloadAction` replaces the grid each time it runs, so the `selected` lambda reads
            // whichever grid is current. The previous selection is lost after every reload.
            DataGrid grid = null;
            Action reloadAction = () =>
            {
                var rows = _runtime.OpeningBalances.List(organizationId, 100);
                DataTable table = new DataTable();
                // Id is kept as a column so that `selected` can read it, and the grid then hides
                // it from view.
                foreach (string column in new [] { "Id", "Дата переходу", "Стан", "Фінансових рядків", "Товарних рядків", "Документів", "Запаси", "SHA-256", "Помилка" }) table.Columns.Add(column);
                foreach (var row in rows) table.Rows.Add(row.Id, row.AsOfDateLocal.ToString("dd.MM.yyyy"), OpeningState(row.Status), row.FinancialLineCount, row.StockLineCount, row.DocumentCount, Money(row.InventoryTotalMinor), OpeningShortSha(row.PlanSha256), row.LastError ?? "");
                grid = Grid(table, 430);
                grid.AutoGeneratingColumn += (sender, e) => { if (e.PropertyName == "Id") e.Cancel = true; };
                host.Content = grid;
                status.Text = rows.Count == 0 ? "Пакета ще немає. Для нової діяльності з нульовими залишками цей екран можна не використовувати." : "Пакетів: " + rows.Count + ". Для однієї організації зберігається один канонічний незмінний план.";
            };
            // Returns null when nothing is selected or the grid has not been built yet. The
            // callers respond by showing the "select a batch" message.
            Func<Nullable<long>> selected = () => grid != null && grid.SelectedItem is DataRowView ? Convert.ToInt64(((DataRowView)grid.SelectedItem)["Id"]) : default(Nullable<long>);
            // The list reloads only when the wizard reports that a batch was actually prepared.
            create.Click += (sender, e) => { if (ShowOpeningBalanceWizard(organizationId, accountingDateLocal)) reloadAction(); };
            // The list is refreshed after the batch window closes, so status changes made there
            // become visible.
            open.Click += (sender, e) => { var id = selected(); if (!id.HasValue) { SelectOpeningBatchMessage(); return; } ShowOpeningBalanceBatch(id.Value, accountingDateLocal); reloadAction(); };
            resumePrepare.Click += (sender, e) =>
            {
                var id = selected();
                if (!id.HasValue) { SelectOpeningBatchMessage(); return; }
                try
                {
                    // Resume returns the batch's new state, which is shown to the user and then
                    // reflected in the refreshed grid.
                    var s = _runtime.OpeningBalances.Resume(id.Value, default(Nullable<long>), DateTime.UtcNow);
                    MessageBox.Show("Пакет #" + s.Id + ": " + OpeningState(s.Status) + ".", "Відновлення", MessageBoxButton.OK, MessageBoxImage.Information);
                    reloadAction();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Не вдалося відновити підготовку", MessageBoxButton.OK, MessageBoxImage.Warning); reloadAction(); }
            };
            post.Click += (sender, e) => { var id = selected(); if (!id.HasValue) { SelectOpeningBatchMessage(); return; } ApplyOpeningBalanceBatch(id.Value, accountingDateLocal); reloadAction(); };
            recover.Click += (sender, e) =>
            {
                try
                {
                    // Recovery runs over pending batches rather than the selected one, so it needs
                    // no selection. Its per-batch results are joined into one message with a line
                    // per batch.
                    var report = _runtime.OpeningBalanceRecovery.RecoverPending(100, default(Nullable<long>), DateTime.UtcNow);
                    MessageBox.Show(report.Items.Count == 0 ? "Незавершених пакетів немає." : string.Join(Environment.NewLine, report.Items.Select(i => "#" + i.BatchId + " — " + OpeningState(i.Status) + ": " + i.Message)), "Відновлення початкових залишків", MessageBoxButton.OK, MessageBoxImage.Information);
                    reloadAction();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Помилка відновлення", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            reload.Click += (sender, e) => reloadAction();
            // The first load fills the grid before the panel is shown.
            reloadAction();
            return Scroll(root);
        }

        /// <summary>
        /// Shows the modal wizard and returns true only after a batch was prepared (frozen).
        /// Closing the wizard or cancelling it returns false.
        /// </summary>
        private bool ShowOpeningBalanceWizard(long organizationId, DateTime suggestedDate)
        {
            Window window = Dialog("Майстер початкових залишків", 1080, 780);
            window.ResizeMode = ResizeMode.CanResize;
            StackPanel root = Vertical();
            root.Children.Add(Title("Новий контрольований пакет"));
            root.Children.Add(Note("Вводьте сальдо станом на кінець дати переходу. Грошові рахунки потребують конкретної каси/банку, розрахункові — контрагента. Запаси вводяться окремо за кожним складом і товаром."));
            WrapPanel header = new WrapPanel();
            header.Children.Add(InlineLabel("Дата переходу:"));
            DatePicker asOf = new DatePicker { SelectedDate = suggestedDate.Date, Width = 140, Margin = new Thickness(0, 0, 12, 8) };
            header.Children.Add(asOf);
            header.Children.Add(InlineLabel("Валюта: UAH"));
            root.Children.Add(header);
            TextBox description = Field(root, "Підстава / примітка", "Перенесення залишків діючого бізнесу");
            // These lists hold the lines the user has entered. `plan` holds the last successful
            // preview and is null whenever the inputs differ from what was previewed.
            List<OpeningBalanceFinancialInput> financial = new List<OpeningBalanceFinancialInput>();
            List<OpeningBalanceStockInput> stock = new List<OpeningBalanceStockInput>();
            OpeningBalanceImportPlan plan = null;
            TabControl tabs = new TabControl { MinHeight = 340, Margin = new Thickness(0, 4, 0, 10) };
            ContentControl financialHost = new ContentControl();
            ContentControl stockHost = new ContentControl();
            StackPanel financialPanel = Vertical();
            WrapPanel financialButtons = new WrapPanel();
            Button addFinancial = Button("Додати фінансовий рядок…");
            Button removeFinancial = Button("Видалити обраний");
            financialButtons.Children.Add(addFinancial); financialButtons.Children.Add(removeFinancial);
            financialPanel.Children.Add(financialButtons);
            financialPanel.Children.Add(financialHost);
            StackPanel stockPanel = Vertical();
            WrapPanel stockButtons = new WrapPanel();
            Button addStock = Button("Додати товарний залишок…");
            Button removeStock = Button("Видалити обраний");
            stockButtons.Children.Add(addStock); stockButtons.Children.Add(removeStock);
            stockPanel.Children.Add(stockButtons);
            stockPanel.Children.Add(stockHost);
            tabs.Items.Add(Tab("Фінансові залишки", financialPanel));
            tabs.Items.Add(Tab("Запаси за складами", stockPanel));
            root.Children.Add(tabs);
            TextBlock previewText = Note("Спочатку додайте рядки, потім виконайте попередній перегляд.");
            root.Children.Add(previewText);
            WrapPanel buttons = new WrapPanel();
            Button preview = Button("Попередній перегляд");
            Button freeze = Button("Зафіксувати незмінний пакет");
            freeze.IsEnabled = false;
            Button closeWindow = Button("Закрити");
            buttons.Children.Add(preview); buttons.Children.Add(freeze); buttons.Children.Add(closeWindow);
            root.Children.Add(buttons);
            DataGrid fin = null;
            DataGrid stk = null;
            // Called after every change to lines, date or description. It disables freezing so the
            // user cannot prepare a plan whose SHA-256 no longer matches the inputs.
            Action invalidate = () => { plan = null; freeze.IsEnabled = false; previewText.Text = "Дані змінено — виконайте попередній перегляд ще раз."; };
            // Rebuilds both grids from the lists in list order, so a grid's `SelectedIndex` is
            // used as the list index by the remove handlers.
            Action reloadLines = () =>
            {
                DataTable f = new DataTable(); foreach (string column in new [] { "Рахунок", "Сторона", "Сума", "Аналітика" }) f.Columns.Add(column);
                // `Side` holds the strings "Debit" or "Credit", as set by the line dialog. Any
                // other value is displayed as "Кт".
                foreach (var row in financial) f.Rows.Add(row.AccountCodeSnapshot + " — " + row.AccountNameSnapshot, row.Side == "Debit" ? "Дт" : "Кт", Money(row.AmountMinor), row.DimensionValueNameSnapshot ?? "");
                fin = Grid(f, 230); financialHost.Content = fin;
                DataTable s = new DataTable(); foreach (string column in new [] { "Склад", "Товар", "Кількість", "Вартість" }) s.Columns.Add(column);
                foreach (var row in stock) s.Rows.Add(row.WarehouseNameSnapshot, row.ProductNameSnapshot, row.QuantityDecimal, Money(row.CostTotalMinor));
                stk = Grid(s, 230); stockHost.Content = stk;
            };
            // If the date picker is cleared, account options are looked up for the suggested date.
            addFinancial.Click += (sender, e) => { OpeningBalanceFinancialInput line; if (ShowFinancialOpeningLine(organizationId, asOf.SelectedDate.GetValueOrDefault(suggestedDate), out line)) { financial.Add(line); invalidate(); reloadLines(); } };
            // The bounds check skips removal when no row is selected (index -1).
            removeFinancial.Click += (sender, e) => { if (fin != null && fin.SelectedIndex >= 0 && fin.SelectedIndex < financial.Count) { financial.RemoveAt(fin.SelectedIndex); invalidate(); reloadLines(); } };
            addStock.Click += (sender, e) => { OpeningBalanceStockInput line; if (ShowStockOpeningLine(out line)) { stock.Add(line); invalidate(); reloadLines(); } };
            removeStock.Click += (sender, e) => { if (stk != null && stk.SelectedIndex >= 0 && stk.SelectedIndex < stock.Count) { stock.RemoveAt(stk.SelectedIndex); invalidate(); reloadLines(); } };
            preview.Click += (sender, e) =>
            {
                try
                {
                    var request = OpeningRequest(organizationId, asOf.SelectedDate, description.Text, financial, stock);
                    // A failed preview throws, and the catch below clears `plan` and keeps
                    // freezing disabled. A successful preview stores the plan whose hash the
                    // freeze step sends back.
                    plan = _runtime.OpeningBalances.Preview(request);
                    previewText.Text = "ПЛАН ГОТОВИЙ · документів: " + plan.Documents.Count + " · введено Дт/Кт: " + Money(plan.EnteredDebitMinor) + " / " + Money(plan.EnteredCreditMinor) + " · запаси: " + Money(plan.InventoryTotalMinor) + " · авт. баланс Дт/Кт: " + Money(plan.BalancingDebitMinor) + " / " + Money(plan.BalancingCreditMinor) + Environment.NewLine + "SHA-256: " + plan.PlanSha256 + Environment.NewLine + string.Join(Environment.NewLine, plan.Documents.Select(x => "• " + x.DisplayName + " — " + x.Draft.DocumentType));
                    freeze.IsEnabled = true;
                }
                catch (Exception ex) { plan = null; freeze.IsEnabled = false; previewText.Text = "Попередній перегляд заблоковано: " + ex.Message; }
            };
            freeze.Click += (sender, e) =>
            {
                try
                {
                    // This guard only matters if the button is reached without a plan. Normally
                    // `freeze.IsEnabled` already prevents it.
                    if (plan == null) throw new InvalidOperationException("Спочатку виконайте попередній перегляд.");
                    if (MessageBox.Show(window, "Зафіксувати пакет? Після цього його рядки, дата і SHA-256 не змінюються.\n\n" + plan.PlanSha256, "Незмінний пакет", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    // The request is rebuilt from the current inputs and sent with the previewed
                    // hash. Because every edit clears `plan`, those inputs are the same ones that
                    // produced the hash.
                    var prepared = _runtime.OpeningBalances.Prepare(OpeningRequest(organizationId, asOf.SelectedDate, description.Text, financial, stock), plan.PlanSha256, default(Nullable<long>), DateTime.UtcNow);
                    MessageBox.Show(window, "Пакет #" + prepared.Id + " підготовлено. Документів: " + prepared.Documents.Count + ". Перевірте деталі та окремо натисніть «Провести пакет».", "Пакет зафіксовано", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting `DialogResult` closes the modal window and makes `ShowDialog` return
                    // true.
                    window.DialogResult = true;
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Не вдалося зафіксувати пакет", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            closeWindow.Click += (sender, e) => window.DialogResult = false;
            // Date and description are part of the request, so changing either of them also
            // invalidates the preview.
            asOf.SelectedDateChanged += (sender, e) => invalidate();
            description.TextChanged += (sender, e) => invalidate();
            reloadLines();
            window.Content = new ScrollViewer { Content = root, Margin = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Closing with the window's own close button leaves `DialogResult` unset, which also
            // yields false.
            return window.ShowDialog() == true;
        }

        /// <summary>
        /// Shows the financial-line dialog. `result` is assigned only when the user confirms a
        /// valid line, and stays null in every other case, including when there are no accounts.
        /// </summary>
        private bool ShowFinancialOpeningLine(long organizationId, DateTime date, out OpeningBalanceFinancialInput result)
        {
            result = null;
            OpeningBalanceFinancialInput created = null;
            // Accounts are listed for the given transition date, and an empty list stops the
            // dialog before it opens.
            var accounts = _runtime.OpeningBalances.ListAccountOptions(organizationId, date);
            if (accounts.Count == 0) { MessageBox.Show("Немає доступних рахунків. Спочатку застосуйте стартову конфігурацію.", "Початкові залишки", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
            Window w = Dialog("Фінансовий залишок", 600, 460);
            StackPanel root = Vertical();
            root.Children.Add(Note("Сума вводиться у гривнях. Для сальдо за дебетом оберіть Дт, за кредитом — Кт."));
            ComboBox account = new ComboBox { ItemsSource = accounts, DisplayMemberPath = "DisplayName", SelectedIndex = 0, Width = 520, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,4,0,8) };
            root.Children.Add(Label("Рахунок")); root.Children.Add(account);
            ComboBox side = new ComboBox { ItemsSource = new [] { "Debit", "Credit" }, SelectedIndex = 0, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,4,0,8) };
            root.Children.Add(Label("Сторона сальдо (Debit=Дт, Credit=Кт)")); root.Children.Add(side);
            TextBox amount = Field(root, "Сума, грн", "");
            TextBlock dimensionLabel = Label("");
            root.Children.Add(dimensionLabel);
            ComboBox dimension = new ComboBox { DisplayMemberPath = "DisplayName", Width = 520, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,4,0,8) };
            root.Children.Add(dimension);
            Button ok = Button("Додати рядок");
            root.Children.Add(ok);
            // Sets the analytic picker from the selected account's `RequiredDimensionTypeCode`.
            // When there is no code, the picker is disabled and emptied. When there is a code, it
            // loads the values for that type and preselects the first one.
            Action reloadDimension = () =>
            {
                var selected = account.SelectedItem as OpeningBalanceAccountOption;
                string code = selected == null ? null : selected.RequiredDimensionTypeCode;
                dimensionLabel.Text = string.IsNullOrWhiteSpace(code) ? "Аналітика не потрібна" : "Обов’язкова аналітика: " + DimensionName(code);
                dimension.IsEnabled = !string.IsNullOrWhiteSpace(code);
                dimension.ItemsSource = string.IsNullOrWhiteSpace(code) ? null : _runtime.DesktopDirectory.ListAnalyticValues(code, false, 10000);
                // When `ItemsSource` is null or empty the item count is 0, so nothing is selected.
                if (dimension.Items.Count > 0) dimension.SelectedIndex = 0;
            };
            account.SelectionChanged += (sender, e) => reloadDimension();
            ok.Click += (sender, e) =>
            {
                try
                {
                    var selected = account.SelectedItem as OpeningBalanceAccountOption;
                if (selected == null) throw new InvalidOperationException("Оберіть рахунок.");
                    var analytic = dimension.SelectedItem as AnalyticDirectoryRow;
                    // An account that requires an analytic cannot be saved without a selected
                    // value. For other accounts the disabled picker is empty, so `analytic` stays
                    // null.
                    if (!string.IsNullOrWhiteSpace(selected.RequiredDimensionTypeCode) && analytic == null) throw new InvalidOperationException("Оберіть " + DimensionName(selected.RequiredDimensionTypeCode) + ".");
                    // The code, names and analytic display name are copied as snapshots alongside
                    // the ids. These copies are what the wizard grid displays later.
                    created = new OpeningBalanceFinancialInput
                    {
                        AccountId = selected.AccountId,
                        AccountCodeSnapshot = selected.AccountCode,
                        AccountNameSnapshot = selected.AccountName,
                        Side = Convert.ToString(side.SelectedItem),
                        AmountMinor = ParseMoneyMinor(amount.Text),
                        DimensionTypeCode = selected.RequiredDimensionTypeCode,
                        DimensionValueStableUid = analytic == null ? null : analytic.StableUid,
                        DimensionValueNameSnapshot = analytic == null ? null : analytic.DisplayName
                    };
                    w.DialogResult = true;
                }
                catch (Exception ex) { MessageBox.Show(w, ex.Message, "Некоректний рядок", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            // The account was preselected in the initializer before the `SelectionChanged` handler
            // was attached, so the analytic picker is filled here explicitly.
            reloadDimension();
            w.Content = new ScrollViewer { Content = root, Margin = new Thickness(16) };
            bool dialogResult = w.ShowDialog() == true;
            // `created` was assigned in the OK handler just before `DialogResult` was set to true,
            // so it is non-null here.
            if (dialogResult) result = created;
            return dialogResult;
        }
    }
}
