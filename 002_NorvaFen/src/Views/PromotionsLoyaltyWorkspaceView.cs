/*
 * A WPF workspace for promotion rules and the bonus loyalty program, organised as four tabs:
 * rules, customer bonuses and history, program settings, and promotion statistics. Reload is the
 * central refresh. It loads promotions and, unless the user has unsaved edits, the loyalty
 * settings, then rebuilds groups, the filtered rule list and customer details. It also refreshes
 * whichever data tab is open. The shared flags _loading and _settingsDirty keep programmatic
 * updates from being taken as user edits. Every button action runs through Try, which turns an
 * exception into a status line and a warning box. Exports write semicolon-separated CSV rows from
 * the grids' current items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
namespace NorvaFen.Views
{
    public sealed class PromotionsLoyaltyWorkspaceView : UserControl
    {
        /// <summary>
        /// The view creates its own instances of the three repositories.
        /// </summary>
        readonly User _user; readonly PromotionManagementRepository _rules = new(); readonly LoyaltyProgramRepository _loyalty = new(); readonly OptionalModulesRepository _optional = new();
        readonly TextBox _search = new() { MinWidth = 100, ToolTip = "Назва акції, товар, категорія, група клієнтів або промокод" };
        readonly ComboBox _state = new() { Width = 120, FontSize = 12, MinHeight = 30, Padding = new(6, 2, 6, 2) };
        readonly TextBlock _status = ModernWorkspaceUi.Text("", 11, false, "MutedBrush"), _detail = ModernWorkspaceUi.Text("Оберіть акцію", 13, false, "TextBrush");
        readonly DataGrid _table = ModernWorkspaceUi.Table("Акція", "Name", "*", "Стан", "StateDisplay", "95", "Знижка",
                "DiscountDisplay", "100", "Період", "PeriodDisplay", "145");
        readonly DataGrid _history = ModernWorkspaceUi.Table("Дата", "CreatedAt|dd.MM.yyyy HH:mm", "125", "Клієнт", "CustomerName", "*",
            "Операція", "OperationDisplay", "160", "Бонуси", "Amount|N2", "80", "Чек", "SaleNumber", "120", "Причина", "Comment", "240");
        readonly DataGrid _statistics = ModernWorkspaceUi.Table("Акція", "Name", "*", "Чеків", "ReceiptCount", "80", "Знижки нетто, грн", "DiscountAmount|N2", "140", "Виручка нетто, грн", "NetRevenue|N2", "140");
        readonly DatePicker _from = new() { Width = 112, SelectedDate = DateTime.Today.AddDays(-29) };
        readonly DatePicker _to = new() { Width = 112, SelectedDate = DateTime.Today };
        readonly DatePicker _historyFrom = new() { Width = 112, SelectedDate = DateTime.Today.AddDays(-29) };
        readonly DatePicker _historyTo = new() { Width = 112, SelectedDate = DateTime.Today };
        readonly TextBox _historySearch = new() { MinWidth = 100, ToolTip = "Пошук клієнта, чека, операції або причини; без залежності від регістру" };
        /// <summary>
        /// Holds the last history result, so FilterHistory can re-filter it in memory as the user
        /// types without querying the repository again.
        /// </summary>
        List<LoyaltyHistoryRow> _historyRows = new();
        // Налаштування
        readonly CheckBox _enabled = new() { Content = "Увімкнути бонусну програму" };
        readonly TextBox _earn = new(), _spend = new();
        // Клієнти
        readonly TextBlock _customerCaption = ModernWorkspaceUi.Text("Клієнта не обрано", 13, true, "TextBrush"), _balance = ModernWorkspaceUi.Text("", 13, true, "TextBrush");
        /// <summary>
        /// Assign treats any selected value that is not a positive long as "no group".
        /// </summary>
        readonly ComboBox _customerGroup = new() { Width = 170, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        readonly UniformGrid _metrics = new() { Rows = 1, Columns = 4 };
        readonly TabControl _tabs = ModernWorkspaceUi.Tabs(true);
        /// <summary>
        /// _settings stays unset until the first Reload, which the Loaded handler triggers.
        /// SaveSettings reads _settings.Revision, so settings must be loaded before saving.
        /// _loading is true only while Reload is running.
        /// </summary>
        List<Promotion> _all = new(); LoyaltyProgramSettings _settings = null!; Customer? _customer; bool _loading;
        /// <summary>
        /// Set by user edits to the three settings controls. While it is true, Reload keeps the
        /// on-screen values instead of replacing them with stored settings.
        /// </summary>
        bool _settingsDirty;
        public DataGrid PromotionsTable => _table;

        /// <summary>
        /// Both view permissions are demanded before any UI is built, so a user missing either one
        /// gets no control.
        /// </summary>
        public PromotionsLoyaltyWorkspaceView(User user)
        {
            PermissionService.Demand(user, "products.view", "перегляд акцій"); PermissionService.Demand(user, "customers.view", "перегляд лояльності"); _user = user;
            FontSize = 13; FontWeight = FontWeights.Normal;
            // Applies the current culture to bindings and date pickers, so number and date formats
            // in the grids follow it.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(LocalizationService.CurrentCulture.IetfLanguageTag);
            Background = ModernWorkspaceUi.Brush("BgBrush");
            var grid = new Grid { Margin = new(4) }; Content = grid;
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var toolbar = new Grid { }; toolbar.ColumnDefinitions.Add(new()); toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ModernCompactUi.Input(_search); _search.Margin = new(0, 0, 4, 0); toolbar.Children.Add(_search);
            // The order of these choices must match the states array in Filter index for index.
            // For example, "Заплановані" at index 2 maps to "Scheduled".
            PromotionEditWindow.Choices(_state, "Усі акції", "Діють", "Заплановані", "Завершені", "Призупинені");
            Grid.SetColumn(_state, 1); toolbar.Children.Add(_state);
            var add = Button("Нова акція", () => Edit(null)); add.IsEnabled = CanEditRules; Grid.SetColumn(add, 2);
            toolbar.Children.Add(add);
            var refresh = Button("Оновити", Reload); Grid.SetColumn(refresh, 3);
            toolbar.Children.Add(refresh);
            grid.Children.Add(toolbar);
            _metrics.Margin = new(0, 4, 0, 4); Grid.SetRow(_metrics, 1); grid.Children.Add(_metrics);
            Grid.SetRow(_tabs, 2); grid.Children.Add(_tabs);
            Grid.SetRow(_status, 3); grid.Children.Add(_status);
            ModernCompactUi.SingleLine(_status);
            _detail.VerticalAlignment = VerticalAlignment.Top;
            // Tabs are added in the order rules (0), customers (1), settings (2), statistics (3).
            // The SelectedIndex checks in the tab handler and in Reload rely on this order.
            BuildRules(); BuildCustomers(); BuildSettings(); BuildStatistics();
            _table.Columns[0].MinWidth = 170; _table.Name = "PromotionRules"; _history.Name = "LoyaltyHistory";
            _statistics.Name = "PromotionStatistics"; _statistics.Columns[0].MinWidth = 240;
            _statistics.Columns[1].MinWidth = 80; _statistics.Columns[2].MinWidth = _statistics.Columns[3].MinWidth = 140;
            // Six minimum widths, one for each of the six history columns, in the same order.
            double[] columns = { 125, 180, 200, 80, 120, 240 };
            for (int index = 0; index < columns.Length; index++) _history.Columns[index].MinWidth = columns[index];
            foreach (var table in new[] { _table, _history, _statistics }) DataGridColumnLayoutBehavior.SetRememberLayout(table, true);
            _historySearch.TextChanged += (_, _) => FilterHistory();
            // Reload sets the text boxes in code, which fires TextChanged. The !_loading checks
            // stop those programmatic writes from marking settings as dirty.
            _enabled.Click += (_, _) => _settingsDirty = !_loading; _earn.TextChanged += (_, _) => { if (!_loading) _settingsDirty = true; }; _spend.TextChanged += (_, _) => { if (!_loading) _settingsDirty = true; };
            _search.TextChanged += (_, _) => Filter(); _state.SelectionChanged += (_, _) => Filter();
            _table.SelectionChanged += (_, _) => Detail();
            // Opens the editor only when the double-click started inside a data row, so clicks on
            // headers or on empty grid space do nothing.
            _table.MouseDoubleClick += (_, e) =>
            {
                if (CanEditRules && ItemsControl.ContainerFromElement(_table, e.OriginalSource as DependencyObject) is DataGridRow)
                    Edit(_table.SelectedItem as Promotion);
            };
            // SelectionChanged also bubbles up from the DataGrids and ComboBoxes inside the tabs.
            // Without the source check, picking a row or a group would run the tab logic again.
            _tabs.SelectionChanged += (_, e) =>
            {
                if (e.Source != _tabs) return;
                toolbar.Visibility = _metrics.Visibility = _tabs.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
                _status.Text = string.Empty;
                // History and statistics load lazily when their tab is opened. This is skipped
                // during Reload, which refreshes the open tab itself afterwards.
                if (!_loading && _tabs.SelectedIndex == 1) History();
                else if (!_loading && _tabs.SelectedIndex == 3) Statistics();
            };
            // PreviewKeyDown tunnels from the root, so F5 reloads even when a child control would
            // otherwise handle the key.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.F5) { Reload(); e.Handled = true; } };
            // Date pickers are styled and the first data load happens only once the control is
            // shown, not in the constructor.
            Loaded += (_, _) => { foreach (var picker in new[] { _from, _to, _historyFrom, _historyTo }) ModernCompactUi.Date(picker); Reload(); };
        }
        /// <summary>
        /// These permission checks run on every access. However, the buttons' IsEnabled is set from
        /// them only once, during construction.
        /// </summary>
        bool CanEditRules => PermissionService.Has(_user, "products.edit"); bool CanEditCustomers => PermissionService.Has(_user, "customers.edit");
        /// <summary>
        /// Routes each button action through Try, so a failing action never escapes into the WPF
        /// event loop.
        /// </summary>
        Button Button(string title, Action action) { var b = ModernWorkspaceUi.Button(title, () => Try(action), false); ModernCompactUi.Buttons(b); return b; }
        /// <summary>
        /// Lays out a page with the body in the stretching row and the action buttons wrapping in
        /// an auto-sized row below it.
        /// </summary>
        static Grid Page(UIElement body, params FrameworkElement[] actions)
        {
            var grid = new Grid(); grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.Children.Add(body);
            var row = new WrapPanel { Margin = new(0, 4, 0, 0) };
            foreach (var action in actions) row.Children.Add(action);
            Grid.SetRow(row, 1); grid.Children.Add(row); return grid;
        }
        void BuildRules()
        {
            // The rule grid and the detail panel share the width 1.6 to 1, and the detail panel
            // never narrows below 160.
            var body = new Grid(); body.ColumnDefinitions.Add(new() { Width = new(1.6, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 160 });
            body.Children.Add(_table);
            var side = ModernWorkspaceUi.Surface(ModernWorkspaceUi.Scroll(_detail), 8);
            side.Margin = new(6, 0, 0, 0); Grid.SetColumn(side, 1); body.Children.Add(side);
            var edit = Button("Редагувати", () => Edit(Selected())); var duplicate = Button("Дублювати", Duplicate);
            var toggle = Button("Увімкнути / зупинити", Toggle); edit.IsEnabled = duplicate.IsEnabled = toggle.IsEnabled = CanEditRules;
            ModernWorkspaceUi.Tab(_tabs, "Акції", Page(body, edit, duplicate, toggle,
                Button("Експорт", ExportRules)));
        }
        /// <summary>
        /// Rows from top to bottom: customer picker and balance, group and bonus actions, history
        /// filters, and the history grid, which takes the remaining height.
        /// </summary>
        void BuildCustomers()
        {
            var grid = new Grid();
            for (int index = 0; index < 4; index++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grid.RowDefinitions[3].Height = new(1, GridUnitType.Star);
            var top = new WrapPanel(); top.Children.Add(Button("Обрати клієнта", PickCustomer));
            // Clearing the customer makes CustomerDetail show "all customers" and makes History
            // query with a null customer id.
            top.Children.Add(Button("Усі клієнти", () => { _customer = null; CustomerDetail(); History(); }));
            top.Children.Add(_customerCaption); top.Children.Add(_balance); grid.Children.Add(top);
            var actions = new WrapPanel { Margin = new(0, 4, 0, 4) }; actions.Children.Add(_customerGroup);
            var assign = Button("Призначити групу", Assign);
            var createGroup = Button("Нова група", CreateGroup);
            var adjust = Button("Корекція бонусів", Adjust);
            assign.IsEnabled = createGroup.IsEnabled = adjust.IsEnabled = CanEditCustomers;
            actions.Children.Add(assign);
            actions.Children.Add(createGroup); actions.Children.Add(adjust);
            Grid.SetRow(actions, 1); grid.Children.Add(actions);
            var history = new Grid { Margin = new(0, 0, 0, 4) };
            history.ColumnDefinitions.Add(new()); foreach (var width in new[] { 116.0, 116, 86, 76 })
                history.ColumnDefinitions.Add(new() { Width = new(width) });
            ModernCompactUi.Input(_historySearch); history.Children.Add(_historySearch);
            Grid.SetColumn(_historyFrom, 1); history.Children.Add(_historyFrom);
            Grid.SetColumn(_historyTo, 2); history.Children.Add(_historyTo);
            // Despite the variable name, this button reloads history over the chosen date range,
            // whatever its length.
            var month = Button("Оновити", History); Grid.SetColumn(month, 3); history.Children.Add(month);
            var export = Button("Експорт", ExportHistory); Grid.SetColumn(export, 4); history.Children.Add(export);
            Grid.SetRow(history, 2); grid.Children.Add(history);
            Grid.SetRow(_history, 3); grid.Children.Add(_history);
            ModernWorkspaceUi.Tab(_tabs, "Клієнти та бонуси", grid);
        }
        void BuildSettings()
        {
            var panel = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(_enabled); PromotionEditWindow.Field(panel, "Нарахування за оплачену частину покупки, %", _earn);
            PromotionEditWindow.Field(panel, "Максимальна частка чека для використання бонусів, %", _spend);
            ModernCompactUi.Input(_earn); ModernCompactUi.Input(_spend);
            panel.Children.Add(ModernWorkspaceUi.Text("1 бонус = 1 грн знижки. Нарахування — після всіх знижок, лише на оплачену частину, без боргу. Подальше погашення боргу не нараховує бонусів. Використання — тільки за підтвердженням касира, з дотриманням мінімальних цін.", 12, false, "TextBrush"));
            panel.Children.Add(ModernWorkspaceUi.Text("При поверненні використані бонуси відновлюються, нараховані — скасовуються. Якщо їх уже витрачено, бонусний баланс може стати від’ємним; нове використання недоступне до його відновлення. Це не грошовий борг клієнта. Історія старих чеків не перераховується.", 12, false, "TextBrush"));
            var save = Button("Зберегти налаштування", SaveSettings); save.IsEnabled = CanEditCustomers; panel.Children.Add(save);
            // The dirty flag is cleared first so that Reload overwrites the edited values with the
            // stored settings.
            panel.Children.Add(Button("Скасувати зміни", () => { _settingsDirty = false; Reload(); }));
            _enabled.IsEnabled = _earn.IsEnabled = _spend.IsEnabled = CanEditCustomers;
            ModernWorkspaceUi.Tab(_tabs, "Налаштування", ModernWorkspaceUi.Scroll(panel));
        }
        void BuildStatistics()
        {
            var grid = new Grid(); grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            var controls = new WrapPanel(); controls.Children.Add(_from); controls.Children.Add(_to);
            controls.Children.Add(Button("Розрахувати", Statistics)); controls.Children.Add(Button("Експорт", ExportStatistics));
            grid.Children.Add(controls);
            var note = ModernWorkspaceUi.Text("Детальні дані нових чеків після оновлення. Чеки вибраного періоду, мінус їх повернення до кінцевої дати. Виручка акційних позицій, не всього чека; це не доказ додаткового прибутку від акції.", 11, false, "MutedBrush"); Grid.SetRow(note, 1); grid.Children.Add(note);
            Grid.SetRow(_statistics, 2); grid.Children.Add(_statistics);
            // The statistics tab is the last item added, so it is disabled when the user lacks
            // reports.view.
            ModernWorkspaceUi.Tab(_tabs, "Статистика", grid); ((TabItem)_tabs.Items[_tabs.Items.Count - 1]).IsEnabled = PermissionService.Has(_user, "reports.view");
        }
        /// <summary>
        /// Exceptions are reported and swallowed, not rethrown. Callers simply stop at the failing
        /// step.
        /// </summary>
        void Try(Action action) { try { action(); } catch (Exception ex) { _status.Text = ex.Message; MessageBox.Show(Window.GetWindow(this), ex.Message, "Акції та лояльність", MessageBoxButton.OK, MessageBoxImage.Warning); } }
        /// <summary>
        /// _loading is raised for the whole refresh and reset in finally, even when a repository
        /// call throws. Try then reports the error.
        /// </summary>
        void Reload() => Try(() =>
        {
            _loading = true;
            try
            {
                _all = _rules.Load();
                if (!_settingsDirty)
                {
                    _settings = _loyalty.Settings(); _enabled.IsChecked = _settings.Enabled;
                    // The "0.##" format drops trailing zeros: 3 shows as "3", 2.5 as "2.5", and
                    // 1.234 as "1.23".
                    _earn.Text = _settings.EarnPercent.ToString("0.##"); _spend.Text = _settings.MaximumSpendPercent.ToString("0.##");
                }
                Groups(); Filter(); CustomerDetail();
                // Only the data tab currently open is refreshed. The other tabs load when they are
                // opened.
                if (_tabs.SelectedIndex == 1) History(); else if (_tabs.SelectedIndex == 3) Statistics();
            }
            finally { _loading = false; }
        });
        void Filter()
        {
            // The selected Id is kept so the same promotion stays selected after the list is
            // rebuilt. If it is filtered out, the first row is selected, or nothing when the list
            // is empty.
            long? selected = (_table.SelectedItem as Promotion)?.Id;
            // A SelectedIndex of -1 (no choice) is clamped to 0, which means "All".
            var states = new[] { "All", "Active", "Scheduled", "Expired", "Paused" }; var state = states[Math.Max(0, _state.SelectedIndex)];
            // Name, scope, customer group and promo code are joined with spaces, so one search
            // string can match any of them.
            var rows = _all.Where(x => (state == "All" || x.State == state) && SearchTextMatcher.NormalizedContains($"{x.Name} {x.ScopeName} {x.CustomerGroupName} {x.PromoCode}", _search.Text)).ToList();
            _table.ItemsSource = rows; _table.SelectedItem = rows.FirstOrDefault(x => x.Id == selected) ?? rows.FirstOrDefault();
            // Card counts come from _all, not from the filtered rows, so the totals stay the same
            // whatever the search or state filter.
            _metrics.Children.Clear(); foreach (var key in new[] { "Active", "Scheduled", "Expired", "Paused" })
            {
                var line = new DockPanel(); var count = ModernWorkspaceUi.Text(_all.Count(x => x.State == key).ToString(), 14, true, "TextBrush");
                count.Margin = new(5, 0, 0, 0); DockPanel.SetDock(count, Dock.Right); line.Children.Add(count);
                var title = ModernWorkspaceUi.Text(key switch { "Active" => "Діють", "Scheduled" => "Заплановані", "Expired" => "Завершені", _ => "Призупинені" }, 11, false, "MutedBrush"); ModernCompactUi.SingleLine(title); line.Children.Add(title);
                // Короткий перемикач списку: той самий DataGrid, без окремої статистики.
                var card = ModernWorkspaceUi.Surface(line, 4); card.Margin = new(0, 0, 4, 0); card.Focusable = true;
                card.Cursor = Cursors.Hand; card.ToolTip = $"Показати {title.Text.ToLowerInvariant()}";
                // Setting the state combo raises SelectionChanged, which runs Filter again with
                // that state. Switching to tab 0 also shows the rule list.
                Action choose = () => { _state.SelectedIndex = Array.IndexOf(states, key); _tabs.SelectedIndex = 0; };
                card.MouseLeftButtonDown += (_, _) => choose();
                card.KeyDown += (_, e) => { if (e.Key is Key.Return or Key.Space) { choose(); e.Handled = true; } };
                _metrics.Children.Add(card);
            }
            // Reload calls this, so any status text set before Reload is overwritten by this
            // summary.
            _status.Text = $"Акцій: {rows.Count} із {_all.Count} · одна найвигідніша знижка, без додавання акцій";
            Detail();
        }
        /// <summary>
        /// Throws when no row is selected. Actions that call this rely on Try to show the message.
        /// </summary>
        Promotion Selected() => _table.SelectedItem as Promotion ?? throw new InvalidOperationException("Оберіть акцію.");
        void Detail()
        {
            var p = _table.SelectedItem as Promotion;
            _detail.Text = p is null ? "Оберіть акцію" : $"{p.Name}\n\n{p.StateDisplay} · {p.DiscountDisplay}\n{p.PeriodDisplay}\n\n{p.ScopeDisplay}\nМінімальна кількість: {p.MinimumQuantity:0.###}\nКлієнти: {(p.CustomerGroupId is null ? "Усі" : p.CustomerGroupName)}\nПромокод: {(string.IsNullOrWhiteSpace(p.PromoCode) ? "Не потрібний" : p.PromoCode)}\n\nЯкщо кілька правил підходять, каса обирає найвигідніше. Ручна знижка не додається до акційної. Мінімальна ціна захищена.";
        }
        /// <summary>
        /// Passing null opens the editor for a new promotion. The list reloads only when the dialog
        /// returns true.
        /// </summary>
        void Edit(Promotion? p) => Try(() => { if (new PromotionEditWindow(p, _user) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Reload(); });
        void Duplicate() => Try(() =>
        {
            var item = Selected();
            // The copy starts today and is inactive. The end date is kept only if it has not yet
            // passed, so an end of yesterday becomes null. The promo code is not copied.
            var copy = new Promotion { Name = item.Name + " — копія", ScopeType = item.ScopeType, ScopeId = item.ScopeId, DiscountType = item.DiscountType, DiscountValue = item.DiscountValue, MinimumQuantity = item.MinimumQuantity, CustomerGroupId = item.CustomerGroupId, StartsAt = DateTime.Today, EndsAt = item.EndsAt >= DateTime.Today ? item.EndsAt : null, IsActive = false };
            Edit(copy);
        });
        /// <summary>
        /// The confirmation defaults to No. The flipped IsActive is saved, and Reload runs in
        /// finally, so a failed save still refreshes the list from the repository rather than
        /// leaving the flipped in-memory object on screen.
        /// </summary>
        void Toggle() => Try(() => { var p = Selected(); if (MessageBox.Show(Window.GetWindow(this), (p.IsActive ? "Зупинити " : "Увімкнути ") + p.Name + "? Історія збережеться.", "Підтвердження", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return; p.IsActive = !p.IsActive; try { _rules.Save(p, _user.Id); } finally { Reload(); } });
        /// <summary>
        /// The Revision from the last loaded settings is passed with the new values. The status
        /// message is set after Reload, because Reload's Filter overwrites the status line.
        /// </summary>
        void SaveSettings() => Try(() => { _loyalty.SaveSettings(new() { Enabled = _enabled.IsChecked == true, EarnPercent = PromotionEditWindow.Number(_earn.Text), MaximumSpendPercent = PromotionEditWindow.Number(_spend.Text) }, _settings.Revision, _user.Id); _settingsDirty = false; Reload(); _status.Text = "Налаштування збережено. Діють на наступний продаж; старі бонуси не перераховуються."; });
        /// <summary>
        /// Only active groups are offered, with a "Без групи" entry inserted first.
        /// </summary>
        void Groups()
        { var groups = _optional.GetCustomerGroups().Where(x => x.IsActive).ToList(); groups.Insert(0, new() { Name = "Без групи" }); _customerGroup.ItemsSource = groups; }
        /// <summary>
        /// Cancelling the picker keeps the current customer. Confirming refreshes the caption,
        /// balance, group and history.
        /// </summary>
        void PickCustomer() => Try(() => { var dialog = new CustomerPickerWindow(_user, false) { Owner = Window.GetWindow(this) }; if (dialog.ShowDialog() == true) { _customer = dialog.SelectedCustomer; CustomerDetail(); History(); } });
        void CustomerDetail()
        {
            // The balance is read from the repository on each call, not cached.
            _customerCaption.Text = _customer?.Name ?? "Усі клієнти"; _balance.Text = _customer is null ? "" : " · Бонуси: " + _optional.GetLoyaltyBalance(_customer.Id).ToString("N2");
            // Uses 0 when there is no customer or the customer has no group.
            _customerGroup.SelectedValue = _customer is null ? 0L : _optional.GetCustomerGroupId(_customer.Id) ?? 0L;
        }
        /// <summary>
        /// The permission is checked again at action time. A selected value that is null or not
        /// greater than 0 is passed as null, so choosing "Без групи" (0) removes the group.
        /// </summary>
        void Assign() => Try(() => { PermissionService.Demand(_user, "customers.edit", "призначення групи"); if (_customer is null) throw new InvalidOperationException("Оберіть клієнта."); _optional.AssignCustomerGroup(_customer.Id, _customerGroup.SelectedValue as long? is > 0 and var id ? id : null, _user.Id); CustomerDetail(); });
        /// <summary>
        /// The name is asked for before the permission is demanded. Cancelling returns without a
        /// check. After saving, the group list is rebuilt.
        /// </summary>
        void CreateGroup() => Try(() => { var name = Ask("Нова група клієнтів", "Назва групи"); if (name is null) return; PermissionService.Demand(_user, "customers.edit", "створення групи"); _optional.SaveCustomerGroup(new() { Name = name }, _user.Id); Groups(); });
        /// <summary>
        /// Either prompt can be cancelled to abort the adjustment. The amount text is parsed with
        /// PromotionEditWindow.Number, and the balance and history are refreshed after saving.
        /// </summary>
        void Adjust() => Try(() => { if (_customer is null) throw new InvalidOperationException("Оберіть клієнта."); var amount = Ask("Корекція бонусів", "Сума: додатна — нарахувати, від’ємна — списати"); if (amount is null) return; var reason = Ask("Причина корекції", "Обов’язкова причина"); if (reason is null) return; _loyalty.Adjust(_customer.Id, PromotionEditWindow.Number(amount), reason, _user.Id); CustomerDetail(); History(); });
        /// <summary>
        /// Returns the text box content when "Підтвердити" is clicked, which can be an empty
        /// string, and null when the window is closed any other way.
        /// </summary>
        string? Ask(string title, string caption)
        {
            var window = new Window { Title = title, Width = 450, Height = 185, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = ModernWorkspaceUi.Brush("BgBrush") };
            var panel = new StackPanel { Margin = new(10) }; var box = new TextBox(); ModernCompactUi.Input(box); PromotionEditWindow.Field(panel, caption, box); panel.Children.Add(Button("Підтвердити", () => window.DialogResult = true)); window.Content = panel;
            ReplenishmentUi.FitDialog(window); return window.ShowDialog() == true ? box.Text : null;
        }
        /// <summary>
        /// A missing date on either side defaults to today. A null customer id requests history for
        /// all customers.
        /// </summary>
        void History() => Try(() => { _historyRows = _loyalty.History(_customer?.Id, _historyFrom.SelectedDate ?? DateTime.Today, _historyTo.SelectedDate ?? DateTime.Today, _user.Id); FilterHistory(); });
        /// <summary>
        /// UserName also takes part in the search, though it is not a grid column.
        /// </summary>
        void FilterHistory() => _history.ItemsSource = _historyRows.Where(x => SearchTextMatcher.NormalizedContains(x.CustomerName + " " + x.OperationDisplay + " " + x.SaleNumber + " " + x.Comment + " " + x.UserName, _historySearch.Text)).ToList();
        /// <summary>
        /// Exports the grid's current items, that is, the rows left after the history search
        /// filter, with a header row first.
        /// </summary>
        void ExportHistory() => Export("Історія-бонусів", new[] { "Дата;Клієнт;Операція;Бонуси;Чек;Причина;Користувач" }.Concat(_history.Items.Cast<LoyaltyHistoryRow>().Select(x => string.Join(";", new[] { x.CreatedAt.ToString("dd.MM.yyyy HH:mm"), x.CustomerName, x.OperationDisplay, x.Amount.ToString("N2"), x.SaleNumber, x.Comment, x.UserName }.Select(Csv)))));
        void Statistics() => Try(() => _statistics.ItemsSource = _rules.Statistics(_from.SelectedDate ?? DateTime.Today, _to.SelectedDate ?? DateTime.Today, _user.Id));
        /// <summary>
        /// Null becomes empty. A value whose first non-space character is =, +, - or @ gets a
        /// leading apostrophe, and inner quotes are doubled. For example, "-5.00" becomes "'-5.00"
        /// wrapped in quotes. An empty value yields '\0', which matches none of the four
        /// characters.
        /// </summary>
        static string Csv(string v) { v ??= ""; if ("=+-@".Contains(v.TrimStart().FirstOrDefault())) v = "'" + v; return "\"" + v.Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Exports only the promotions currently shown after the search and state filters.
        /// </summary>
        void ExportRules() => Export("Акції", new[] { "Назва;Стан;Область;Знижка;Період;Промокод;Група;Мінімальна кількість" }.Concat(_table.Items.Cast<Promotion>().Select(p => string.Join(";", new[] { p.Name, p.StateDisplay, p.ScopeDisplay, p.DiscountDisplay, p.PeriodDisplay, p.PromoCode, p.CustomerGroupName, p.MinimumQuantity.ToString("0.###") }.Select(Csv)))));
        void ExportStatistics() => Export("Статистика-акцій", new[] { "Акція;Чеків;Знижки нетто;Виручка нетто" }.Concat(_statistics.Items.Cast<PromotionStatisticsRow>().Select(x => string.Join(";", new[] { x.Name, x.ReceiptCount.ToString(), x.DiscountAmount.ToString("N2"), x.NetRevenue.ToString("N2") }.Select(Csv)))));
        /// <summary>
        /// reports.export is demanded before the dialog opens. The lines sequence is lazy and is
        /// only enumerated when WriteAllLines runs. UTF8Encoding(true) writes a byte-order mark at
        /// the start of the file.
        /// </summary>
        void Export(string name, IEnumerable<string> lines) => Try(() => { PermissionService.Demand(_user, "reports.export", "експорт акцій"); var d = new Microsoft.Win32.SaveFileDialog { Filter = "CSV для Excel|*.csv", FileName = name + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" }; if (d.ShowDialog(Window.GetWindow(this)) == true) System.IO.File.WriteAllLines(d.FileName, lines, new System.Text.UTF8Encoding(true)); });
    }
}
