/*
 * Builds three inventory screens: a stock balance view filtered by warehouse and date, a register
 * of stock count sessions, and a modal dialog that creates a draft count. Each screen first lays
 * out its controls and then defines a reload closure that queries a service on _runtime and swaps
 * the result into a ContentControl host. Button and selection handlers either call reload directly
 * or open a dialog and reload when it reports a change. Exceptions inside reload are caught and
 * written into a status note, so a failed query leaves an empty host rather than an unhandled
 * error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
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
        /// Returns the balance screen wrapped in a scroll view. Every refresh reads the warehouse
        /// combo box and date picker at the moment it runs, so the filter always matches what the
        /// user currently sees.
        /// </summary>
        private FrameworkElement BuildInventoryBalances(long organizationId, DateTime accountingDateLocal)
        {
            var panel = Vertical();
            panel.Children.Add(Title("Складські залишки"));
            panel.Children.Add(Note("Залишки формуються лише з проведених товарних документів. Переміщення створює парні рухи між складами, а списання перевіряє доступну кількість і облікову вартість у транзакції проведення."));

            var warehouses = _runtime.DesktopDirectory.ListAnalyticValues("Warehouse", false, 10000);
            // Synthetic first entry shown as all warehouses. Its null StableUid is passed straight
            // through as the WarehouseStableUid filter.
            var filter = new AnalyticDirectoryRow { StableUid = null, DisplayName = "Усі склади", IsActive = true };
            var allWarehouses = new List<AnalyticDirectoryRow> { filter };
            allWarehouses.AddRange(warehouses);

            var toolbar = new WrapPanel();
            toolbar.Children.Add(InlineLabel("Склад:"));
            var warehouse = new ComboBox { ItemsSource = allWarehouses, SelectedIndex = 0, Width = 280, Margin = new Thickness(0, 0, 10, 6) };
            toolbar.Children.Add(warehouse);
            toolbar.Children.Add(InlineLabel("Станом на:"));
            var date = new DatePicker { SelectedDate = accountingDateLocal.Date, Width = 135, Margin = new Thickness(0, 0, 10, 6) };
            toolbar.Children.Add(date);
            var refresh = Button("Оновити");
            var transfer = Button("Переміщення…");
            var writeOff = Button("Списання…");
            toolbar.Children.Add(refresh); toolbar.Children.Add(transfer); toolbar.Children.Add(writeOff);
            panel.Children.Add(toolbar);
            var status = Note("");
            panel.Children.Add(status);
            var host = new ContentControl();
            panel.Children.Add(host);

            // Rebuilds the whole table on each call instead of updating rows, so repeated calls do
            // not accumulate stale data.
            Action reload = () =>
            {
                try
                {
                    // Throwing here sends the message through the catch below, so a cleared date
                    // picker shows a hint in the status line.
                    if (!date.SelectedDate.HasValue) throw new InvalidOperationException("Укажіть дату залишків.");
                    // SelectedItem is null when nothing is selected, which yields the same null
                    // filter as the all-warehouses row.
                    var selected = warehouse.SelectedItem as AnalyticDirectoryRow;
                    var rows = _runtime.InventoryRead.ListBalances(new InventoryBalanceFilter
                    {
                        OrganizationId = organizationId,
                        WarehouseStableUid = selected == null ? null : selected.StableUid,
                        AsOfLocal = date.SelectedDate.Value.Date,
                        IncludeZero = false,
                        Limit = 10000
                    });
                    var table = Table("Товар", "Склад", "Кількість", "Облікова вартість", "Контроль");
                    long totalValue = 0;
                    foreach (var row in rows)
                    {
                        // The checked sum throws OverflowException instead of wrapping to a wrong
                        // total. The catch below then reports it in the status line.
                        totalValue = checked(totalValue + row.InventoryValueMinor);
                        table.Rows.Add(row.ProductName, row.WarehouseName,
                            InventoryQuantityPolicy.FormatMicrounits(row.QuantityMicrounits),
                            MoneyWithCurrency(row.InventoryValueMinor, "UAH"),
                            row.QuantityMicrounits < 0 || row.InventoryValueMinor < 0 ? "Негативний залишок" : "OK");
                    }
                    host.Content = Grid(table, 520);
                    // The position count is the number of rows returned, not the sum of
                    // quantities.
                    status.Text = "Позицій: " + rows.Count.ToString(CultureInfo.InvariantCulture)
                        + ". Облікова вартість: " + MoneyWithCurrency(totalValue, "UAH") + ".";
                }
                catch (Exception exception)
                {
                    // Clears the old grid so earlier figures are not left next to the error
                    // message.
                    host.Content = null;
                    status.Text = "Не вдалося завантажити залишки: " + exception.Message;
                }
            };
            refresh.Click += (_, __) => reload();
            warehouse.SelectionChanged += (_, __) => reload();
            // Clearing the picker also raises this event, and that path hits the date guard in
            // reload.
            date.SelectedDateChanged += (_, __) => reload();
            transfer.Click += (_, __) =>
            {
                // The third argument distinguishes the two buttons: true for transfer and false
                // for write-off. An empty date falls back to the accounting date. The grid reloads
                // only when the dialog returns true.
                if (ShowInventoryOperationDialog(organizationId,
                        date.SelectedDate.GetValueOrDefault(accountingDateLocal), true, null))
                    reload();
            };
            writeOff.Click += (_, __) =>
            {
                if (ShowInventoryOperationDialog(organizationId,
                        date.SelectedDate.GetValueOrDefault(accountingDateLocal), false, null))
                    reload();
            };
            // The initial load runs after every handler is wired, so the screen opens already
            // populated.
            reload();
            return Scroll(panel);
        }

        /// <summary>
        /// Returns the count-session register. The selected row, the Open button state and the
        /// readiness line are all refreshed together by reload.
        /// </summary>
        private FrameworkElement BuildInventoryCounts(long organizationId, DateTime accountingDateLocal)
        {
            var panel = Vertical();
            panel.Children.Add(Title("Реєстр інвентаризацій"));
            panel.Children.Add(Note("Керований цикл: чернетка → фіксація очікуваного залишку → введення факту → замороження → бухгалтерський review → автоматичні документи нестачі/надлишку → проведення. Очікуваний snapshot і журнал подій не перезаписуються."));
            var toolbar = new WrapPanel();
            toolbar.Children.Add(InlineLabel("Від:"));
            // Defaults the range to the start of the accounting month. For example, an accounting
            // date of 17.03 gives a From date of 01.03.
            var from = new DatePicker { SelectedDate = new DateTime(accountingDateLocal.Year, accountingDateLocal.Month, 1), Width = 125, Margin = new Thickness(0, 0, 8, 6) };
            toolbar.Children.Add(from);
            toolbar.Children.Add(InlineLabel("До:"));
            var to = new DatePicker { SelectedDate = accountingDateLocal.Date, Width = 125, Margin = new Thickness(0, 0, 8, 6) };
            toolbar.Children.Add(to);
            var refresh = Button("Застосувати");
            var create = Button("Нова інвентаризація…");
            var open = Button("Відкрити сесію");
            var approve = Button("Затвердити політику оцінки");
            var recover = Button("Recovery незавершених");
            toolbar.Children.Add(refresh); toolbar.Children.Add(create); toolbar.Children.Add(open); toolbar.Children.Add(approve); toolbar.Children.Add(recover);
            panel.Children.Add(toolbar);
            var readiness = Note("");
            panel.Children.Add(readiness);
            var host = new ContentControl();
            panel.Children.Add(host);

            // Each reload replaces this variable with a new grid. selectedId reads the captured
            // variable, so it always looks at the grid currently shown.
            DataGrid grid = null;
            Func<long?> selectedId = () =>
            {
                var row = (grid == null ? null : grid.SelectedItem) as DataRowView;
                // SessionId is hidden as a column but still present in the row view, which is why
                // it can be read here.
                return row == null ? (long?)null : Convert.ToInt64(row["SessionId"], CultureInfo.InvariantCulture);
            };
            // Declared as null first so the lambda can call itself from the double-click handler
            // it attaches.
            Action reload = null;
            reload = () =>
            {
                try
                {
                    if (!from.SelectedDate.HasValue || !to.SelectedDate.HasValue)
                        throw new InvalidOperationException("Укажіть діапазон дат.");
                    var rows = _runtime.InventoryCounts.List(organizationId,
                        from.SelectedDate.Value.Date, to.SelectedDate.Value.Date, 5000);
                    var table = Table("SessionId", "Дата", "Склад", "Стан", "Пораховано", "Розбіжності", "Batch",
                        "Нестача doc", "Надлишок doc", "Примітка");
                    foreach (var row in rows)
                        table.Rows.Add(row.SessionId, row.CountDateLocal.ToString("dd.MM.yyyy"), row.WarehouseName,
                            CountStateDisplay(row.Status), row.CountedLineCount.ToString() + " / " + row.LineCount.ToString(),
                            row.VarianceLineCount,
                            row.AdjustmentBatchId.HasValue ? "#" + row.AdjustmentBatchId + " · " + row.AdjustmentBatchStatus : "—",
                            row.ShortageDocumentId.HasValue ? "#" + row.ShortageDocumentId : "—",
                            row.SurplusDocumentId.HasValue ? "#" + row.SurplusDocumentId : "—",
                            row.Memo ?? "");
                    // Handlers are attached to the newly built grid. The previous grid is
                    // discarded along with its handlers.
                    grid = Grid(table, 500);
                    // Hides the key column from display while keeping its value for selection.
                    grid.AutoGeneratingColumn += (_, e) => { if (e.PropertyName == "SessionId") e.Cancel = true; };
                    grid.SelectionChanged += (_, __) => { open.IsEnabled = selectedId().HasValue; };
                    grid.MouseDoubleClick += (_, __) =>
                    {
                        var id = selectedId();
                        if (id.HasValue) { ShowInventoryCountWorkbench(id.Value); reload(); }
                    };
                    host.Content = grid;
                    // A freshly built grid has no selection, so Open stays disabled until a row is
                    // picked.
                    open.IsEnabled = false;
                    // Readiness is checked against the accounting date, not the From/To range
                    // chosen in the toolbar.
                    var readinessReport = _runtime.InventoryVarianceReadiness.Check(organizationId, accountingDateLocal.Date);
                    readiness.Text = "Сесій у реєстрі: " + rows.Count.ToString(CultureInfo.InvariantCulture) +
                        ". Готовність автоматичних коригувань: " + (readinessReport.Ready ? "готово" :
                        "є блокери — перевірте політику, рахунки та правила проведення") + ".";
                }
                catch (Exception exception)
                {
                    // Resetting grid makes selectedId return null while no table is shown.
                    grid = null;
                    host.Content = null;
                    open.IsEnabled = false;
                    readiness.Text = "Не вдалося завантажити інвентаризації: " + exception.Message;
                }
            };
            refresh.Click += (_, __) => reload();
            create.Click += (_, __) =>
            {
                var id = ShowInventoryCountCreate(organizationId, accountingDateLocal);
                // The first reload puts the new draft into the register. The second reload picks
                // up any state change made inside the workbench.
                if (id.HasValue) { reload(); ShowInventoryCountWorkbench(id.Value); reload(); }
            };
            open.Click += (_, __) =>
            {
                var id = selectedId();
                if (id.HasValue) { ShowInventoryCountWorkbench(id.Value); reload(); }
            };
            approve.Click += (_, __) =>
            {
                var answer = MessageBox.Show("Буде затверджено нову незмінну ревізію політики: нестачі й надлишки оцінюються за замороженою середньою обліковою вартістю, а коли її немає — за введеною вручну вартістю. Дата дії — перший день поточного місяця. Продовжити?",
                    "Політика оцінки інвентаризації", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes leaves the policy unchanged.
                if (answer != MessageBoxResult.Yes) return;
                try
                {
                    // The effective date is the first day of the accounting month, matching the
                    // confirmation text. The method code is passed as a fixed string.
                    var revision = _runtime.InventoryVariancePolicies.ApproveNewRevision(
                        organizationId, new DateTime(accountingDateLocal.Year, accountingDateLocal.Month, 1),
                        "BookAverageOrManual", null, DateTime.UtcNow);
                    // Shows the revision number and configuration hash returned by the service.
                    // The register is reloaded only after a successful approval.
                    MessageBox.Show("Затверджено ревізію №" + revision.RevisionNo.ToString() +
                        ". SHA-256: " + revision.ConfigurationSha256, "Політика затверджена", MessageBoxButton.OK, MessageBoxImage.Information);
                    reload();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Політику не затверджено", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            recover.Click += (_, __) =>
            {
                try
                {
                    // The report contains one item per batch the call processed, and each item
                    // carries a Recovered flag and a message.
                    var report = _runtime.StocktakeAdjustmentRecovery.RecoverPending(100, null, DateTime.UtcNow);
                    var recovered = report.Items.Count(x => x.Recovered);
                    // Failures are every item not marked Recovered. For example, 5 items with 3
                    // recovered give 2 failures.
                    var failed = report.Items.Count - recovered;
                    // With no items, a fixed line replaces the empty list. Otherwise each batch id
                    // is listed on its own line with its message.
                    string details = report.Items.Count == 0 ? "Незавершених batch немає." :
                        string.Join("\n", report.Items.Select(x => "#" + x.BatchId.ToString() + ": " + x.Message));
                    MessageBox.Show("Відновлено: " + recovered.ToString(CultureInfo.InvariantCulture) +
                        ". Не відновлено: " + failed.ToString(CultureInfo.InvariantCulture) + ".\n\n" + details,
                        "Recovery інвентаризацій", MessageBoxButton.OK, failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    // Reloads even after partial failure, because batches that were recovered may
                    // have changed the document columns.
                    reload();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Recovery не завершено", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            reload();
            return Scroll(panel);
        }

        /// <summary>
        /// Returns the id of the created draft, or null if there are no warehouses, the dialog is
        /// cancelled, or creation never succeeds.
        /// </summary>
        private long? ShowInventoryCountCreate(long organizationId, DateTime accountingDateLocal)
        {
            var warehouses = _runtime.DesktopDirectory.ListAnalyticValues("Warehouse", false, 10000);
            // With an empty warehouse list the dialog is not shown at all.
            if (warehouses.Count == 0)
            {
                MessageBox.Show("Спочатку створіть хоча б один активний склад.", "Нова інвентаризація",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            var window = Dialog("Нова інвентаризація", 580, 430);
            var panel = Vertical();
            panel.Children.Add(Note("Чернетка ще не фіксує залишки. Після створення відкрийте сесію і натисніть «Почати»: саме тоді програма збере незмінний очікуваний snapshot на обрану дату."));
            panel.Children.Add(Label("Склад"));
            var warehouse = new ComboBox { ItemsSource = warehouses, SelectedIndex = 0, Width = 420, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(warehouse);
            panel.Children.Add(Label("Дата інвентаризації"));
            var date = new DatePicker { SelectedDate = accountingDateLocal.Date, Width = 150, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(date);
            var memo = Field(panel, "Примітка / номер наказу", "");
            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var save = Button("Створити чернетку"); var cancel = Button("Відміна"); cancel.IsCancel = true; save.IsDefault = true;
            footer.Children.Add(save); footer.Children.Add(cancel); panel.Children.Add(footer);
            // Stays null unless CreateDraft returns. Closing with Cancel therefore yields null.
            long? createdId = null;
            save.Click += (__, ___) =>
            {
                try
                {
                    var row = warehouse.SelectedItem as AnalyticDirectoryRow;
                    // Both checks raise one combined message, which is shown by the catch without
                    // closing the window.
                    if (row == null || !date.SelectedDate.HasValue) throw new InvalidOperationException("Оберіть склад і дату.");
                    createdId = _runtime.InventoryCounts.CreateDraft(organizationId, row.StableUid, date.SelectedDate.Value.Date,
                        memo.Text, null, DateTime.UtcNow);
                    // Setting DialogResult closes the modal window. On an exception the window
                    // stays open so the user can correct the input and retry.
                    window.DialogResult = true;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(window, exception.Message, "Чернетку не створено", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            window.Content = new Border { Child = panel, Padding = new Thickness(16) };
            // Blocks until the window closes, after which createdId holds the outcome of the save
            // handler.
            window.ShowDialog();
            return createdId;
        }
    }
}
