/*
 * Shows a filterable register of product batches and expiry dates, either for all stock or
 * narrowed to one purchase session, with a details pane and actions for editing, reconciling,
 * archiving, history and CSV export. A load runs through ReloadAsync, which fetches a snapshot on
 * a worker thread and then, on the UI thread, rebuilds the filter lists in SetChoices and applies
 * them in Filter. Filter reads every control into the shared BatchFilter, refreshes the grid, chip
 * counters and summary, and then saves the filter per user. ShowSelected keeps the details text
 * and button states in step with the selected row and the busy flag. Each successful action starts
 * a fresh reload.
 */
using Microsoft.Win32;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
namespace NorvaFen.Views
{
    public sealed class BatchExpiryWorkspaceView : UserControl
    {
        private readonly User _user;
        /// <summary>
        /// When set, the view runs in purchase-session mode: rows are narrowed to that session,
        /// saved filters are neither restored nor written, and a help button is added.
        /// </summary>
        private readonly long? _sessionId;
        private readonly BatchExpiryRepository _repo = new BatchExpiryRepository();
        private readonly BatchExpirySettingsService _settings = new BatchExpirySettingsService();
        /// <summary>
        /// Background refresh. The Tick handler skips it while a load is running, while the view is
        /// hidden, or while any window owned by the host window is visible.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private BatchFilter _filter;
        private BatchSnapshot _snapshot;
        /// <summary>
        /// True while SetChoices repopulates the combos, so the SelectionChanged events it raises
        /// do not run Filter against half-built lists or overwrite the filter being restored.
        /// </summary>
        private bool _setting;
        /// <summary>
        /// Set for the duration of a load. While it holds, ShowSelected disables the action
        /// buttons, and Edit, Reconcile and Archive return early.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Incremented by each load and by Unloaded. A load applies its result and clears _busy
        /// only if the counter still equals the value it took at the start, so older overlapping
        /// loads are discarded.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Belongs to the newest load; each new load and Unloaded cancel it before replacing or
        /// abandoning it.
        /// </summary>
        private CancellationTokenSource _cancel;
        private readonly TextBox _search = ReplenishmentUi.Input("");
        private readonly ComboBox _warehouse = Choice("Склад");
        private readonly ComboBox _category = Choice("Категорія");
        private readonly ComboBox _supplier = Choice("Постачальник");
        private readonly ComboBox _tax = Choice("Податкова група");
        private readonly ComboBox _active = Choice("Активність товару");
        private readonly ComboBox _state = Choice("Термін / стан");
        private readonly CheckBox _archive = new CheckBox { Content = "Архів", VerticalAlignment = VerticalAlignment.Center };
        private readonly Button _edit, _reconcile, _history, _archiveButton, _new;
        private readonly TextBlock _status = ModernWorkspaceUi.Text("", 11);
        private readonly TextBlock _summary = ModernWorkspaceUi.Text("", 11);
        private readonly TextBlock _title = ModernWorkspaceUi.Text("Оберіть партію", 15, true);
        private readonly TextBlock _details = ModernWorkspaceUi.Text("", 12);
        private readonly TextBlock _hint = ModernWorkspaceUi.Text("", 12);
        private readonly List<Button> _chips = new List<Button>();
        private readonly Grid _split;
        private readonly ScrollViewer _pane;
        /// <summary>
        /// Keys of the form ProductId:WarehouseId for the groups the session touches. It is null
        /// outside session mode, and then no virtual row matches in SessionContains.
        /// </summary>
        private HashSet<string> _sessionGroups;
        public DataGrid ItemsGrid { get; }
        public BatchSnapshot Snapshot => _snapshot;
        /// <summary>
        /// The latest load started by the view, so callers can await it; each reload trigger
        /// replaces it.
        /// </summary>
        public Task CurrentLoad { get; private set; } = Task.CompletedTask;
        public BatchExpiryWorkspaceView(User user, long? sessionId = null)
        {
            // Permission checks run before any UI is built, so a user lacking inventory.view, or
            // purchases.view in session mode, gets the exception from Demand instead of a view.
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _sessionId = sessionId;
            PermissionService.Demand(user, "inventory.view", "переглядати партії та терміни");
            if (sessionId.HasValue) PermissionService.Demand(user, "purchases.view", "переглядати партії закупівлі");
            _filter = _settings.Load(user.Id);
            // Session mode starts from a default filter and keeps only the user's warning
            // threshold, so saved warehouse or state filters cannot hide session rows.
            if (sessionId.HasValue) _filter = new BatchFilter { SoonDays = _filter.SoonDays };
            var root = new Grid { Margin = new Thickness(4) };
            // The rows hold the header, the main filters, the extended-filter expander, the state
            // chips, the grid with its details pane taking the remaining height, and the status
            // bar.
            foreach (GridLength row in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) root.RowDefinitions.Add(new RowDefinition { Height = row });

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            _new = ReplenishmentUi.Button("Додати партію", () => Edit(true), true);
            actions.Children.Add(_new);
            actions.Children.Add(ReplenishmentUi.Button("Параметри", Options));
            actions.Children.Add(ReplenishmentUi.Button("Оновити", () => { CurrentLoad = ReloadAsync(); }));
            // Only super admins get the automation dialog. It receives the current snapshot and
            // the selected row's group, and a reload follows only when the dialog returns true.
            if (user.IsSuperAdmin) actions.Children.Add(ReplenishmentUi.Button("Автооблік", () => {
                try { if (_snapshot != null && new BatchAutomationWindow(_user, _snapshot, Selected()?.Group) { Owner = Window.GetWindow(this) }.ShowDialog() == true) CurrentLoad = ReloadAsync(); }
                catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
            }));
            if (sessionId.HasValue) actions.Children.Add(ModuleHelp.Button(this, "batch-expiry"));
            header.Children.Add(actions);
            var title = ModernWorkspaceUi.Text(sessionId.HasValue ? "Партії закупівельної сесії" : "Партії та строки придатності", 17, true);
            ModernCompactUi.SingleLine(title);
            header.Children.Add(title);
            root.Children.Add(header);

            var main = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            foreach (GridLength width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(150), new GridLength(180) }) main.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            _search.ToolTip = "Назва, код, артикул, штрихкод, номер партії чи сесії — без залежності від регістру";
            FrameworkElement[] mainItems = { _search, _warehouse, _state };
            for (int i = 0; i < mainItems.Length; i++) { mainItems[i].Margin = new Thickness(0, 0, 4, 0); Grid.SetColumn(mainItems[i], i); main.Children.Add(mainItems[i]); }
            Grid.SetRow(main, 1); root.Children.Add(main);

            var extendedGrid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            foreach (GridLength width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(130), new GridLength(130), GridLength.Auto }) extendedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            FrameworkElement[] extended = { _category, _supplier, _tax, _active, _archive };
            for (int i = 0; i < extended.Length; i++) { extended[i].Margin = new Thickness(0, 0, 4, 0); Grid.SetColumn(extended[i], i); extendedGrid.Children.Add(extended[i]); }
            var extendedExpander = new Expander { Header = "Додаткові фільтри", Content = extendedGrid, FontSize = 11 };
            Grid.SetRow(extendedExpander, 2); root.Children.Add(extendedExpander);

            var chips = new Grid { Margin = new Thickness(0, 3, 0, 4) };
            // One chip per state key, in the same order as the labels and keys arrays in Filter,
            // which index _chips by position. Clicking a chip selects the matching state in the
            // combo and reapplies the filter.
            foreach (string key in new[] { "All", "Expired", "Soon", "Unknown", "Reconcile" })
            {
                chips.ColumnDefinitions.Add(new ColumnDefinition());
                string captured = key;
                var chip = ReplenishmentUi.Button("", () => { Select(_state, StateId(captured)); Filter(); });
                chip.MinWidth = 0; chip.HorizontalContentAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(chip, _chips.Count); chips.Children.Add(chip); _chips.Add(chip);
            }
            Grid.SetRow(chips, 3); root.Children.Add(chips);

            ItemsGrid = ReplenishmentUi.Table("BatchExpiryRegister_" + user.Id, new[] { "Код", "InternalCode", "65", "Товар", "ProductName", "*", "Партія", "BatchNumber", "125", "Термін", "ExpiryDisplay", "95", "К-сть у записі", "QuantityDisplay", "105", "Контроль", "ControlDisplay", "135", "Склад", "WarehouseName", "125", "Постачальник", "SupplierName", "135", "Категорія", "CategoryName", "120", "Джерело", "SourceDisplay", "115", "Собівартість", "UnitCost|N4", "100" });
            ItemsGrid.Columns[1].MinWidth = 170;
            _split = new Grid();
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            // The details pane column; the SizeChanged handler narrows or restores this width.
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(265), MinWidth = 220 });
            _split.Children.Add(ItemsGrid);
            var splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetColumn(splitter, 1); _split.Children.Add(splitter);
            var info = new StackPanel { Margin = new Thickness(8, 2, 3, 2) };
            info.Children.Add(_title);
            _details.Margin = new Thickness(0, 6, 0, 6); info.Children.Add(_details); info.Children.Add(_hint);
            var actionsPanel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            _edit = ReplenishmentUi.Button("Редагувати · Enter", () => Edit(false), true);
            actionsPanel.Children.Add(_edit);
            _reconcile = ReplenishmentUi.Button("Звірити партії", Reconcile); actionsPanel.Children.Add(_reconcile);
            _history = ReplenishmentUi.Button("Історія", History); actionsPanel.Children.Add(_history);
            _archiveButton = ReplenishmentUi.Button("В архів", Archive); actionsPanel.Children.Add(_archiveButton);
            // Opens the product card for the selected row's product; the button is enabled only
            // with products.view.
            var card = ReplenishmentUi.Button("Картка товару", () => { var x = Selected(); if (x != null) new ProductInfoWindow(_user, x.Group.ProductId) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            card.IsEnabled = PermissionService.Has(user, "products.view"); actionsPanel.Children.Add(card);
            foreach (var child in actionsPanel.Children.OfType<Button>()) child.Margin = new Thickness(0, 0, 4, 4);
            info.Children.Add(actionsPanel);
            _pane = ModernWorkspaceUi.Scroll(info);
            Grid.SetColumn(_pane, 2);
            _split.Children.Add(_pane);
            Grid.SetRow(_split, 4); root.Children.Add(_split);

            var bottom = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var export = ReplenishmentUi.Button("CSV", Export); export.IsEnabled = PermissionService.Has(user, "reports.export"); DockPanel.SetDock(export, Dock.Right); bottom.Children.Add(export);
            var reset = ReplenishmentUi.Button("Скинути фільтри", Reset); DockPanel.SetDock(reset, Dock.Right); bottom.Children.Add(reset);
            var statusPanel = new StackPanel();
            ModernCompactUi.SingleLine(_summary); ModernCompactUi.SingleLine(_status);
            statusPanel.Children.Add(_summary); statusPanel.Children.Add(_status);
            bottom.Children.Add(statusPanel);
            Grid.SetRow(bottom, 5); root.Children.Add(bottom);
            Content = root;

            // Typing refilters without saving settings. The search text is saved later, with the
            // next combo, checkbox or chip change.
            _search.TextChanged += (_, _) => Filter(false);
            foreach (ComboBox combo in new[] { _warehouse, _category, _supplier, _tax, _active, _state }) combo.SelectionChanged += (_, _) => Filter();
            _archive.Checked += (_, _) => Filter(); _archive.Unchecked += (_, _) => Filter();
            ItemsGrid.SelectionChanged += (_, _) => ShowSelected();
            // ContainerFromElement resolves the clicked element to its row, so double-clicks on
            // headers or empty space do not open the editor.
            ItemsGrid.MouseDoubleClick += (_, e) => { if (ItemsGrid.ContainerFromElement(e.OriginalSource as DependencyObject) is DataGridRow) Edit(false); };
            // Handled in the preview phase so the DataGrid's own Enter handling, which moves to
            // the next row, does not run ahead of Edit.
            ItemsGrid.PreviewKeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; Edit(false); } };
            _timer.Tick += (_, _) => { var owner = Window.GetWindow(this); if (!_busy && IsVisible && owner != null && !owner.OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) CurrentLoad = ReloadAsync(); };
            Loaded += (_, _) => { CurrentLoad = ReloadAsync(); _timer.Start(); };
            // Stops the timer and invalidates any load in flight by bumping the generation and
            // cancelling its token. _busy is reset here because the discarded load's finally block
            // no longer clears it.
            Unloaded += (_, _) => { _timer.Stop(); _generation++; _cancel?.Cancel(); _busy = false; };
            SizeChanged += (_, _) => {
                // Below 740 px the pane shrinks to 220. Once the view is wide again, a pane left
                // under 240, whether by this rule or by the splitter, returns to 265.
                if (ActualWidth < 740) _split.ColumnDefinitions[2].Width = new GridLength(220);
                else if (_split.ColumnDefinitions[2].ActualWidth < 240) _split.ColumnDefinitions[2].Width = new GridLength(265);
            };
            // Puts the empty-selection text and disabled buttons in place before the first load.
            ShowSelected();
        }
        private static ComboBox Choice(string tooltip) => new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinHeight = 30, FontSize = 12, ToolTip = tooltip };
        /// <summary>
        /// Chip keys map to state combo ids 1–4, and any other key, including All, becomes 0, the
        /// entry for all terms. StateKey is the inverse: a null or unknown id maps back to All.
        /// </summary>
        private static long StateId(string state) => state == "Expired" ? 1 : state == "Soon" ? 2 : state == "Unknown" ? 3 : state == "Reconcile" ? 4 : 0;
        private static string StateKey(long? id) => id == 1 ? "Expired" : id == 2 ? "Soon" : id == 3 ? "Unknown" : id == 4 ? "Reconcile" : "All";
        /// <summary>
        /// A null filter value becomes -1, which matches the all entries. If the value is not in
        /// the list, for example a warehouse missing from the new snapshot, nothing is selected and
        /// the first entry is chosen instead.
        /// </summary>
        private static void Select(ComboBox combo, long? value) { combo.SelectedValue = value ?? -1; if (combo.SelectedIndex < 0) combo.SelectedIndex = 0; }
        /// <summary>
        /// Runs LoadAsync on the dispatcher and unwraps the result, so the returned task completes
        /// when the load itself finishes, not when it is merely queued. It can therefore be called
        /// from any thread.
        /// </summary>
        public Task ReloadAsync() => Dispatcher.InvokeAsync(LoadAsync).Task.Unwrap();
        private async Task LoadAsync()
        {
            // Taking the new generation and cancelling the previous token first means a slower
            // earlier load cannot overwrite this one's result.
            int generation = ++_generation;
            _cancel?.Cancel(); _cancel = new CancellationTokenSource(); var token = _cancel.Token;
            _busy = true; _status.Text = "Завантажую партії та склад…"; ShowSelected();
            try
            {
                // The snapshot and the session group keys load together on a worker thread. The
                // keys are fetched only in session mode; otherwise Item2 is null and the previous
                // set is kept.
                var data = await Task.Run(() => Tuple.Create(_repo.Load(_user, token), _sessionId.HasValue ? _repo.SessionGroups(_sessionId.Value, _user) : null), token);
                // A newer load or Unloaded has taken over. The finally block fails the same
                // generation check, so it skips its reset too.
                if (generation != _generation || token.IsCancellationRequested) return;
                _snapshot = data.Item1;
                if (data.Item2 != null) SetSessionGroups(data.Item2);
                SetChoices(); Filter();
                _status.Text = "Оновлено " + _snapshot.LoadedLocal.ToString("HH:mm") + " · автооблік " + (_snapshot.AutomationEnabled ? "увімкнено" : "вимкнено") + " · * потрібна звірка; партії не є додатковим складом";
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { if (generation == _generation) { _snapshot = null; ItemsGrid.ItemsSource = null; _status.Text = exception.Message; } }
            finally { if (generation == _generation) { _busy = false; ShowSelected(); } }
        }
        private void SetChoices()
        {
            _setting = true;
            try
            {
                var groups = _snapshot.Groups;
                // Warehouse choices come from the snapshot's groups, one per WarehouseId. Each is
                // named after the first group with that id, sorted by name, and placed after a -1
                // entry for all warehouses.
                _warehouse.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі склади" } }.Concat(groups.GroupBy(x => x.WarehouseId).Select(x => new BatchChoice { Id = x.Key, Name = x.First().WarehouseName }).OrderBy(x => x.Name)).ToList();
                // Category and supplier lists add a 0 entry for none after the -1 entry for all.
                // Groups without a category and entries without a supplier are left out of the
                // named choices. Suppliers are gathered from entries rather than from groups.
                _category.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі категорії" }, new BatchChoice { Id = 0, Name = "Без категорії" } }.Concat(groups.Where(x => x.CategoryId.HasValue).GroupBy(x => x.CategoryId.Value).Select(x => new BatchChoice { Id = x.Key, Name = x.First().CategoryName }).OrderBy(x => x.Name)).ToList();
                _supplier.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі постачальники" }, new BatchChoice { Id = 0, Name = "Без постачальника" } }.Concat(groups.SelectMany(x => x.Entries).Where(x => x.SupplierId.HasValue).GroupBy(x => x.SupplierId.Value).Select(x => new BatchChoice { Id = x.Key, Name = x.First().SupplierName }).OrderBy(x => x.Name)).ToList();
                // Tax groups are a fixed list from 1 to 5 rather than being taken from the data.
                _tax.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі податкові групи" } }.Concat(Enumerable.Range(1, 5).Select(x => new BatchChoice { Id = x, Name = "Група " + x })).ToList();
                _active.ItemsSource = new[] { new BatchChoice { Id = 0, Name = "Усі товари" }, new BatchChoice { Id = 1, Name = "Активні" }, new BatchChoice { Id = 2, Name = "Неактивні" } };
                // The soon label embeds the current SoonDays, which is why Options calls
                // SetChoices after changing it.
                _state.ItemsSource = new[] { new BatchChoice { Id = 0, Name = "Усі терміни" }, new BatchChoice { Id = 1, Name = "Прострочені" }, new BatchChoice { Id = 2, Name = "До " + _filter.SoonDays + " днів" }, new BatchChoice { Id = 3, Name = "Термін невідомий" }, new BatchChoice { Id = 4, Name = "Потрібна звірка" } };
                // Restores the filter into the freshly built lists; with _setting on, these
                // selections do not trigger Filter.
                Select(_warehouse, _filter.WarehouseId); Select(_category, _filter.CategoryId); Select(_supplier, _filter.SupplierId); Select(_tax, _filter.TaxGroup);
                Select(_active, _filter.ActiveState); Select(_state, StateId(_filter.State)); _archive.IsChecked = _filter.IncludeArchive;
            }
            finally { _setting = false; }
        }
        /// <summary>
        /// Negative ids (the all entries) and no selection give null, meaning no restriction. Zero
        /// passes through, so the none choices and the zero entries of the activity and state lists
        /// stay distinct from null.
        /// </summary>
        private static long? Id(ComboBox combo) { return combo.SelectedItem is BatchChoice choice && choice.Id >= 0 ? choice.Id : (long?)null; }
        private BatchEntry Selected() { return ItemsGrid.SelectedItem as BatchEntry; }
        private void Filter(bool persist = true)
        {
            // Does nothing until a snapshot exists, so combo events during construction or after a
            // failed load are ignored.
            if (_setting || _snapshot == null) return;
            _filter.Search = _search.Text; _filter.WarehouseId = Id(_warehouse); _filter.CategoryId = Id(_category);
            _filter.SupplierId = Id(_supplier); _filter.TaxGroup = Id(_tax) is long tax ? (int)tax : (int?)null;
            _filter.ActiveState = (int)(Id(_active) ?? 0); _filter.IncludeArchive = _archive.IsChecked == true;
            _filter.State = StateKey(Id(_state));
            var previous = Selected();
            var rows = _filter.Apply(_snapshot, DateTime.Today);
            // Session mode keeps entries recorded under this session, plus virtual rows whose
            // product and warehouse pair is in the session key set.
            if (_sessionId.HasValue) rows = rows.Where(x => x.PurchaseSessionId == _sessionId || (x.IsVirtual && SessionContains(x.Group))).ToList();
            ItemsGrid.ItemsSource = rows;
            // Keeps the previous selection when an entry with the same id still exists for the
            // same product and warehouse; otherwise the first row is selected.
            ItemsGrid.SelectedItem = rows.FirstOrDefault(x => x.Id == previous?.Id && x.Group.ProductId == previous.Group.ProductId && x.Group.WarehouseId == previous.Group.WarehouseId) ?? rows.FirstOrDefault();
            // The chip counts below reuse _filter with each state in turn. The chosen state is
            // saved here and restored in finally, so the filter that gets saved is the one the
            // user picked.
            string activeState = _filter.State;
            try
            {
                string[] labels = { "Партій", "Прострочено", "До " + _filter.SoonDays + " дн.", "Без терміну", "До звірки" };
                string[] keys = { "All", "Expired", "Soon", "Unknown", "Reconcile" };
                for (int i = 0; i < keys.Length; i++)
                {
                    _filter.State = keys[i];
                    var count = _filter.Apply(_snapshot, DateTime.Today);
                    if (_sessionId.HasValue) count = count.Where(x => x.PurchaseSessionId == _sessionId || (x.IsVirtual && SessionContains(x.Group))).ToList();
                    // Counts differ by chip. All counts only real entries, Reconcile counts
                    // distinct groups rather than rows, and the others count rows, virtual ones
                    // included. For example, three rows of one group needing reconciliation show 1
                    // on that chip.
                    int value = keys[i] == "Reconcile" ? count.Select(x => x.Group).Distinct().Count() : keys[i] == "All" ? count.Count(x => !x.IsVirtual) : count.Count;
                    _chips[i].Content = labels[i] + ": " + value;
                    _chips[i].ToolTip = labels[i] + ": " + value + " · у межах пошуку та інших фільтрів; це кількість записів, не сума товарів";
                }
            }
            finally { _filter.State = activeState; }
            _summary.Text = "Показано " + rows.Count + " записів · склад і непідтверджені партії не підсумовуються";
            ShowSelected();
            // Saving is skipped for typing and in session mode. A save failure is reported in the
            // status line, but the new filter stays applied.
            if (persist && !_sessionId.HasValue) try { _settings.Save(_user.Id, _filter); } catch (Exception ex) { _status.Text = "Не вдалося зберегти фільтри: " + ex.Message; }
        }
        /// <summary>
        /// The key format must match the keys passed to SetSessionGroups: product id, a colon, then
        /// warehouse id, for example 42:3.
        /// </summary>
        private bool SessionContains(BatchGroup group) { return _sessionGroups != null && _sessionGroups.Contains(group.ProductId + ":" + group.WarehouseId); }
        /// <summary>
        /// Replaces the whole set, and duplicate keys collapse into one.
        /// </summary>
        public void SetSessionGroups(IEnumerable<string> keys) { _sessionGroups = new HashSet<string>(keys); }
        private void ShowSelected()
        {
            var row = Selected();
            // Editing actions need inventory.count and an idle view, while history needs only an
            // idle view and a real entry.
            bool permission = !_busy && PermissionService.Has(_user, "inventory.count");
            _new.IsEnabled = permission; _edit.IsEnabled = permission && row != null && !row.IsVirtual && !row.IsArchived;
            // Reconcile is offered only when the row's group has active entries.
            _reconcile.IsEnabled = permission && row != null && row.Group.Active.Any(); _history.IsEnabled = !_busy && row != null && !row.IsVirtual;
            // Archiving applies only to a real, unarchived entry whose quantity is exactly zero.
            _archiveButton.IsEnabled = permission && row != null && !row.IsVirtual && !row.IsArchived && row.Quantity == 0;
            _title.Text = row == null ? "Оберіть партію" : row.InternalCode + " · " + row.ProductName;
            // FEFO shows as on only when automation is enabled in the snapshot and the group is
            // flow-controlled. An unassigned amount of null tells the user to reconcile first.
            _details.Text = row == null ? "Оберіть запис. Автооблік та FEFO налаштовуються окремо; після непідтримуваних рухів потрібна звірка." :
                "Склад: " + row.WarehouseName + "\nПартія: " + row.BatchNumber + "\nТермін: " + row.ExpiryDisplay + "\nКількість у записі: " + row.Quantity.ToString("N3") + " " + row.UnitName +
                "\nКонтроль: " + row.ControlDisplay + "\nFEFO: " + (_snapshot?.AutomationEnabled == true && row.Group.FlowControlled ? "увімкнено" : "вимкнено") + (row.Group.AllowUnknown ? " · невідомі дозволені" : " · невідомі заборонені") +
                "\nЗалишок складу: " + row.Stock.ToString("N3") + " " + row.UnitName +
                "\nЗареєстровано в партіях: " + row.Group.Registered.ToString("N3") + "\nНерозподілено: " + (row.Group.Unassigned?.ToString("N3") ?? "спочатку звірте") +
                "\nДжерело: " + row.SourceDisplay + "\nПостачальник: " + row.SupplierName + (row.VerifiedAt == null ? "" : "\nОстання звірка: " + row.VerifiedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")) + "\n" + row.Comment;
            // The hint comes from the group for today's date, and it is empty when nothing is
            // selected.
            _hint.Text = row?.Group.FefoHint(DateTime.Today) ?? "";
        }
        private void Reset()
        {
            // Clearing the text raises TextChanged, which refilters with the old filter and
            // without saving. The new filter is then pushed into the combos and applied with a
            // save, provided a snapshot exists.
            _search.Text = "";
            // Keeps the warning threshold, which is set only through Options.
            _filter = new BatchFilter { SoonDays = _filter.SoonDays };
            if (_snapshot != null) { SetChoices(); Filter(); }
        }
        private void Options()
        {
            var input = ReplenishmentUi.Input(_filter.SoonDays.ToString());
            var window = new Window { Title = "Параметри термінів", Width = 470, Height = 265, MinWidth = 390, MinHeight = 230, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(12) };
            ReplenishmentUi.Field(panel, "Попереджати за днів", input);
            panel.Children.Add(ModernWorkspaceUi.Text("1–365 днів, включно із сьогодні. Невідомий термін не вважається придатним. Налаштування зберігається для вашого користувача.", 12));
            panel.Children.Add(ReplenishmentUi.Button("Зберегти", () => {
                try
                {
                    // Integer parsing and its error message come from ReplenishmentUi, and only
                    // values below 1 are rejected here. Any exception keeps the dialog open and
                    // shows the error.
                    int days = ReplenishmentUi.Integer(input.Text, "Поріг");
                    if (days < 1) throw new InvalidOperationException("Поріг має бути більшим за нуль.");
                    _filter.SoonDays = days;
                    // Rebuilds the choices so the soon label shows the new day count, then
                    // refilters, which also saves the threshold outside session mode.
                    if (_snapshot != null) { SetChoices(); Filter(); }
                    // Setting DialogResult closes the modal window.
                    window.DialogResult = true;
                }
                catch (Exception ex) { ReplenishmentUi.Error(window, ex); }
            }, true));
            window.Content = ModernWorkspaceUi.Scroll(panel);
            ReplenishmentUi.FitDialog(window);
            window.ShowDialog();
        }
        private void Edit(bool create)
        {
            if (_busy) return;
            // Creating passes no entry and uses the selected row's group as a starting point,
            // while editing requires a real, unarchived row. A dialog result of true triggers a
            // reload.
            try { PermissionService.Demand(_user, "inventory.count", "редагувати партії"); var row = Selected(); if (!create && (row == null || row.IsVirtual || row.IsArchived)) return; if (new BatchEditWindow(_user, _snapshot, create ? null : row, create ? row?.Group : null, _sessionId) { Owner = Window.GetWindow(this) }.ShowDialog() == true) CurrentLoad = ReloadAsync(); }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        private void Reconcile()
        {
            var row = Selected();
            if (_busy || row == null) return;
            var group = row.Group;
            try
            {
                // The reason dialog returns null when the user cancels, and then nothing is sent.
                // The text stresses that every batch of the product is covered, including those
                // hidden by filters.
                var reason = BatchDialogs.Reason(Window.GetWindow(this), "Звірка всіх партій товару", "Перевірте фізичні кількості ВСІХ партій товару, у тому числі прихованих фільтрами.\n" + group.ProductName + " · " + group.WarehouseName + "\nНа складі: " + group.Stock.ToString("N3") + " · у партіях: " + group.Registered.ToString("N3") + "\nЗалишок без партії матиме невідомий термін. Загальний склад не зміниться.");
                if (reason == null) return;
                // Passes the group's Revision from the snapshot the user was viewing, then reloads
                // to show the outcome.
                _repo.Reconcile(group.ProductId, group.WarehouseId, group.Revision, reason, _user); CurrentLoad = ReloadAsync();
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        private void Archive()
        {
            var row = Selected();
            if (_busy || row == null || row.IsVirtual) return;
            // Asks for a reason, and a cancel returns null so nothing is archived. The entry is
            // sent with its group's Revision from the loaded snapshot.
            try { var reason = BatchDialogs.Reason(Window.GetWindow(this), "Архівування партії", "Архівувати нульову партію «" + row.BatchNumber + "»? Історія залишиться, склад не зміниться."); if (reason != null) { _repo.Archive(row.Id, row.Group.Revision, reason, _user); CurrentLoad = ReloadAsync(); } }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        private void History()
        {
            var row = Selected(); if (row == null || row.IsVirtual) return;
            // History is read synchronously on the UI thread before the dialog opens, and failures
            // appear in the error dialog.
            try { new BatchHistoryWindow(_repo.History(row.Id, _user)) { Owner = Window.GetWindow(this) }.ShowDialog(); } catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        /// <summary>
        /// Static, so it builds the text without a view. It writes a sep=; line that tells Excel
        /// the delimiter, a titled timestamp line, a notes line, the filter as JSON, a header row,
        /// and then one line of 13 cells per entry, each value passed through
        /// AnalyticsCsvExporter.Cell.
        /// </summary>
        public static string Csv(BatchFilter filter, IEnumerable<BatchEntry> rows, DateTime at)
        {
            Func<object, string> cell = AnalyticsCsvExporter.Cell;
            var csv = new StringBuilder("sep=;\r\n");
            csv.AppendLine(cell("Партії та строки придатності — " + at.ToString("dd.MM.yyyy HH:mm")));
            csv.AppendLine(cell("* — потрібна звірка. Автооблік закупівель/продажів діє лише за окремим дозволом; контроль продажу налаштовується для товару й складу. Склад та нерозподілені/непідтверджені записи не підсумовуються."));
            // The filter is serialized whole, including Search and the current State, so the file
            // records how the rows were selected.
            csv.AppendLine(cell("Фільтри: " + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(filter)));
            csv.AppendLine(string.Join(";", new[] { "Код", "Товар", "Категорія", "Склад", "Партія", "Термін", "Кількість у записі", "Од.", "Контроль", "Собівартість", "Постачальник", "Джерело", "Коментар" }.Select(x => cell(x))).ToString());
            // Cells follow the header order, and UnitCost reaches Cell as its raw value.
            foreach (var r in rows) csv.AppendLine(string.Join(";", new object[] { r.InternalCode, r.ProductName, r.CategoryName, r.WarehouseName, r.BatchNumber, r.ExpiryDisplay, r.QuantityDisplay, r.UnitName, r.ControlDisplay, r.UnitCost, r.SupplierName, r.SourceDisplay, r.Comment }.Select(cell)));
            return csv.ToString();
        }
        private void Export()
        {
            try
            {
                PermissionService.Demand(_user, "reports.export", "експортувати партії");
                // The default file name carries today's date.
                var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "Партії-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                // Exports ItemsGrid.Items, the rows the grid currently shows after filtering. The
                // timestamp is the snapshot's load time, or now if nothing has loaded, and
                // UTF8Encoding(true) writes a byte order mark.
                File.WriteAllText(dialog.FileName, Csv(_filter, ItemsGrid.Items.Cast<BatchEntry>(), _snapshot?.LoadedLocal ?? DateTime.Now), new UTF8Encoding(true));
            } catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
    }
}
