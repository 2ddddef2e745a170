/*
 * Renders a store dashboard in WPF: cash-shift and service status cards, metric tiles, a sales
 * chart, an attention list and two short preview tables. ReloadAsync runs
 * ModernDashboardRepository.Build on a thread-pool task. It is triggered when the control loads,
 * every 30 seconds by a timer, by the refresh button and after shift or supplier actions.
 * ApplySnapshot stores the result and rebuilds every panel, and Adapt re-lays them out for the
 * current width. A generation counter drops results from loads that started before an unload, a
 * reload or a shift change, and overlapping reload requests are merged into one follow-up load.
 * Clicking a card calls Go, which either opens a dialog itself or raises NavigationRequested with
 * a route name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Every panel container is a field created once. Rebuild methods clear and refill these
    /// containers rather than replacing them, so the visual tree built in the constructor stays the
    /// same for the control's lifetime.
    /// </summary>
    public sealed class ModernDashboardView : UserControl
    {
        private readonly User _user;
        private readonly StackPanel _page = new StackPanel();
        private readonly Grid _statuses = new Grid();
        private readonly UniformGrid _kpis = new UniformGrid { Columns = 4 };
        private readonly Grid _sections = new Grid();
        /// <summary>
        /// Keyed by section id. LayoutSections looks up each section returned by
        /// ModernDashboardLayout through this dictionary's indexer, so any id it returns without an
        /// entry here throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, Border> _sectionCards = new Dictionary<string, Border>();
        private readonly StackPanel _attention = new StackPanel();
        /// <summary>
        /// DrawChart places grid lines between y 10 and 121 and axis labels at y 130 inside this
        /// fixed 150-pixel height; clipping hides anything drawn outside it.
        /// </summary>
        private readonly Canvas _chart = new Canvas { Height = 150, ClipToBounds = true };
        private readonly WrapPanel _periodButtons = new WrapPanel();
        private readonly TextBlock _updated = ModernWorkspaceUi.Text("Завантаження показників…", 11, false, "MutedBrush");
        private readonly TextBlock _chartSubtitle = ModernWorkspaceUi.Text("", 11, false, "MutedBrush");
        private readonly DataGrid _stockGrid = ModernWorkspaceUi.Table(
            "Код", "InternalCode", "65",
            "Товар", "ProductName", "*",
            "Залишок", "Quantity|0.###", "75",
            "Ціна", "RetailPrice|N2", "80");
        private readonly DataGrid _supplierGrid = ModernWorkspaceUi.Table(
            "Постачальник", "Name", "*",
            "Сплачено", "PaidAmount|N2", "95",
            "Борг", "Debt|N2", "100");
        /// <summary>
        /// Started on Loaded and stopped on Unloaded. A tick that arrives while a load is running
        /// does not start a second load; it marks one more load as pending.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private readonly DashboardDisplaySettingsService _settingsService = new DashboardDisplaySettingsService(true);
        private DashboardDisplaySettings _settings;
        private ModernDashboardSnapshot _snapshot;
        /// <summary>
        /// True from the start of ReloadAsync until its finally block runs; while it is set,
        /// further calls only raise _refreshPending.
        /// </summary>
        private bool _loading;
        private bool _refreshPending;
        /// <summary>
        /// Version counter. A load remembers the value it started with and discards its result if
        /// the counter has moved by the time the data arrives.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Number of days shown in the chart. The value 1 switches to hourly buckets for today; any
        /// other value draws one bucket per day ending today.
        /// </summary>
        private int _period;
        private bool _line;
        /// <summary>
        /// Set while a shift open or close is in progress. It blocks a second request, and it keeps
        /// the button disabled if the status cards are rebuilt during the operation.
        /// </summary>
        private bool _shiftBusy;
        /// <summary>
        /// Both properties are replaced each time the status cards are rebuilt, so a reference kept
        /// from an earlier reload points to a detached card.
        /// </summary>
        public Border CashShiftStatusCard { get; private set; }
        public Button CashShiftActionButton { get; private set; }
        /// <summary>
        /// Raised by Go with a route name for every route that Go does not handle itself.
        /// </summary>
        public event Action<string> NavigationRequested;

        /// <summary>
        /// Takes the product ids from the latest snapshot as a new array on every read; before the
        /// first successful load it returns an empty array.
        /// </summary>
        public IReadOnlyList<long> LowStockProductIds
        {
            get
            {
                if (_snapshot != null) return _snapshot.LowStock.Select(p => p.ProductId).ToArray();
                return new long[0];
            }
        }

        public ModernDashboardView(User user)
        {
            _user = user;
            // Settings are loaded for the user's id, or for id 0 when no user is given.
            _settings = _settingsService.Load(user?.Id ?? 0);
            _period = _settings.SalesChartPeriodDays;
            // The comparison ignores case, and any stored value other than "Line" selects stacked
            // bars.
            _line = string.Equals(_settings.SalesChartType, "Line", StringComparison.OrdinalIgnoreCase);
            Background = ModernWorkspaceUi.Brush("BgBrush");
            _page.Margin = new Thickness(8, 6, 8, 6);
            _statuses.Margin = new Thickness(0, 0, 0, 4);
            _page.Children.Add(_statuses);
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(ModernWorkspaceUi.Button("Налаштувати екран", ToggleSettings));
            actions.Children.Add(ModernWorkspaceUi.Button("Оновити", async () => await ReloadAsync()));
            ModernCompactUi.Buttons(actions.Children.OfType<Button>().ToArray());
            DockPanel.SetDock(actions, System.Windows.Controls.Dock.Right);
            top.Children.Add(actions);
            var title = ModernWorkspaceUi.Text("Командний центр магазину", 18, true, "TextBrush");
            ModernCompactUi.SingleLine(title);
            top.Children.Add(title);
            _page.Children.Add(top);
            _kpis.Margin = new Thickness(0, 0, 0, 2);
            _page.Children.Add(_kpis);
            var chartBody = new StackPanel();
            var chartHeader = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            chartHeader.Children.Add(ModernWorkspaceUi.Text("Продажі за період", 14, true, "TextBrush"));
            _periodButtons.HorizontalAlignment = HorizontalAlignment.Left;
            _periodButtons.Margin = new Thickness(0, 3, 0, 0);
            chartHeader.Children.Add(_periodButtons);
            chartBody.Children.Add(chartHeader);
            chartBody.Children.Add(_chartSubtitle);
            chartBody.Children.Add(_chart);
            var legend = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            legend.Children.Add(ModernWorkspaceUi.Text("● Готівка   ", 11, true, "AccentBrush"));
            legend.Children.Add(ModernWorkspaceUi.Text("● Картка   ", 11, true, "SuccessBrush"));
            legend.Children.Add(ModernWorkspaceUi.Text("● Інші оплати", 11, true, "MutedBrush"));
            chartBody.Children.Add(legend);
            var attentionBody = new StackPanel();
            var attentionTitle = new DockPanel();
            attentionTitle.Children.Add(ModernWorkspaceUi.Text("Потребує уваги", 16, true, "TextBrush"));
            attentionBody.Children.Add(attentionTitle);
            attentionBody.Children.Add(_attention);
            // All four section cards are built once here. LayoutSections only changes their grid
            // position, span and margin.
            _sectionCards.Add("Chart", ModernWorkspaceUi.Surface(chartBody, 8));
            _sectionCards.Add("Attention", ModernWorkspaceUi.Surface(attentionBody, 8));
            _stockGrid.Height = 150;
            _supplierGrid.Height = 150;
            _sectionCards.Add("LowStockTable", PreviewTable("Скоро закінчиться", _stockGrid,
                () => Go("ProductsSoonEnding")));
            _sectionCards.Add("SupplierDebtTable", PreviewTable("Борги постачальникам", _supplierGrid,
                () => Go("SupplierDebts")));
            _page.Children.Add(_sections);
            _updated.Margin = new Thickness(0, 8, 0, 0);
            _page.Children.Add(_updated);
            Content = ModernWorkspaceUi.Scroll(_page);
            // The chart depends on its own ActualWidth, so it has to be redrawn whenever its size
            // changes.
            _chart.SizeChanged += (s, e) => DrawChart();
            SizeChanged += (s, e) => Adapt();
            _timer.Tick += async (s, e) => await ReloadAsync();
            // The counter is bumped before the timer starts, so a load left over from an earlier
            // Loaded/Unloaded cycle is discarded when it finishes. Adapt runs before any data
            // exists so the grids get their columns; it skips metrics and the chart while
            // _snapshot is null.
            Loaded += async (s, e) =>
            {
                _generation++;
                _timer.Start();
                Adapt();
                await ReloadAsync();
            };
            // Bumping the counter here makes any load still in flight discard its result once it
            // completes after the control has left the tree.
            Unloaded += (s, e) => { _generation++; _timer.Stop(); };
            _stockGrid.MouseDoubleClick += (s, e) => Go("ProductsSoonEnding");
            _supplierGrid.MouseDoubleClick += async (s, e) => await PaySupplierAsync();
            // The period row is built once up front so the chart header is complete before the
            // first snapshot arrives.
            BuildPeriodButtons();
        }

        /// <summary>
        /// The button is added and docked right before the title because DockPanel fills its last
        /// child with the remaining space. That leaves the title to take the rest of the header
        /// width.
        /// </summary>
        private Border PreviewTable(string title, DataGrid table, Action all)
        {
            var body = new StackPanel();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var button = ModernWorkspaceUi.Button("Переглянути всі ›", all);
            ModernCompactUi.Buttons(button);
            DockPanel.SetDock(button, System.Windows.Controls.Dock.Right);
            header.Children.Add(button);
            var text = ModernWorkspaceUi.Text(title, 14, true, "TextBrush");
            ModernCompactUi.SingleLine(text);
            header.Children.Add(text);
            body.Children.Add(header);
            body.Children.Add(table);
            return ModernWorkspaceUi.Surface(body, 8);
        }

        /// <summary>
        /// Picks column counts from the current width: status cards use 5, 3 or 2 columns at widths
        /// of 720 and 520, and metric tiles use 4, 3 or 2 at 720 and 500. Before the first layout
        /// pass ActualWidth is 0, so both grids start at 2 columns. On the widest layout the first
        /// status column, which holds the cash-shift card, is 1.7 times as wide as the others.
        /// </summary>
        private void Adapt()
        {
            int kpiColumns = ActualWidth >= 720 ? 5 : ActualWidth >= 520 ? 3 : 2;
            _statuses.ColumnDefinitions.Clear();
            _statuses.RowDefinitions.Clear();
            for (int i = 0; i < kpiColumns; i++)
                _statuses.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(i == 0 && kpiColumns == 5 ? 1.7 : 1, GridUnitType.Star) });
            for (int i = 0; i < _statuses.Children.Count; i++)
            {
                // A row is added whenever a card starts a new row. For example, 5 cards at width
                // 600 use 3 columns: cards 0 to 2 go in row 0 and cards 3 and 4 in row 1.
                if (i % kpiColumns == 0) _statuses.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(_statuses.Children[i], i % kpiColumns);
                Grid.SetRow(_statuses.Children[i], i / kpiColumns);
            }
            _kpis.Columns = ActualWidth >= 720 ? 4 : ActualWidth >= 500 ? 3 : 2;
            // Metrics are rebuilt rather than just moved because AddMetric decides whether to show
            // a sparkline from ActualWidth at build time.
            if (_snapshot != null) BuildMetrics();
            LayoutSections();
            DrawChart();
        }

        /// <summary>
        /// Sorts sections by the saved order and drops hidden ones. The supplier-debt table is also
        /// dropped when the user lacks the supplier permission. The rest go into two columns at
        /// widths of 720 and above, otherwise one. A card spans both columns when there is only one
        /// column, or when it is the last card and starts a row on its own. For example, three
        /// visible cards at width 800 give a pair in row 0 and a full-width card in row 1.
        /// </summary>
        private void LayoutSections()
        {
            // The same Border instances are added back below, and WPF refuses to add an element
            // that already has a parent, so the grid is emptied first.
            _sections.Children.Clear();
            _sections.RowDefinitions.Clear();
            _sections.ColumnDefinitions.Clear();
            _sections.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _sections.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var visible = ModernDashboardLayout.Ordered(_settings.SectionOrder, ModernDashboardLayout.Sections)
                .Where(x => x.IsVisible(_settings) && (x.Id != "SupplierDebtTable" ||
                    PermissionService.Has(_user, "suppliers.manage")))
                .ToList();
            int columns = ActualWidth >= 720 ? 2 : 1;
            for (int i = 0; i < visible.Count; i++)
            {
                if (i % columns == 0) _sections.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var surface = _sectionCards[visible[i].Id];
                bool wide = columns == 1 || (i == visible.Count - 1 && i % columns == 0);
                Grid.SetRow(surface, i / columns);
                Grid.SetColumn(surface, i % columns);
                Grid.SetColumnSpan(surface, wide ? 2 : 1);
                // Only the left card of a pair gets a right margin, which keeps a gap between two
                // cards that share a row.
                surface.Margin = new Thickness(0, 0, !wide && i % columns == 0 ? 6 : 0, 6);
                _sections.Children.Add(surface);
            }
        }

        private async Task ReloadAsync()
        {
            // GUI приймає готові дані, але не працює з БД безпосередньо і не блокує рендеринг.
            if (_loading) { _refreshPending = true; return; }
            _loading = true;
            // The counter value is captured before the await so the result can be compared against
            // any bump made while the data was loading.
            int version = _generation;
            try
            {
                // The repository is created inside the task, so the database work runs on a
                // thread-pool thread and the UI thread only receives the finished snapshot.
                var snapshot = await Task.Run(() => new ModernDashboardRepository().Build(_user));
                // A result from a load that was superseded, or that finished after the control
                // unloaded, is dropped without any message.
                if (!IsLoaded || version != _generation) return;
                ApplySnapshot(snapshot);
            }
            catch (Exception ex)
            {
                // A failure updates the footer text only when this load is still current, but it
                // is written to the operational log either way.
                if (IsLoaded && version == _generation)
                { _updated.Text = LocalizationService.T("Не вдалося оновити показники: ") + ex.Message; _updated.Foreground = ModernWorkspaceUi.Brush("ErrorBrush"); }
                DiagnosticsService.WriteOperationalLog("modern-dashboard", ex);
            }
            finally { _loading = false; if (_refreshPending && IsLoaded) { _refreshPending = false; await ReloadAsync(); } }
        }

        /// <summary>
        /// A null value is ignored and the previous snapshot stays on screen. _snapshot is assigned
        /// first because the Build methods read the field rather than a parameter. The preview
        /// tables show only the first five rows of each list.
        /// </summary>
        public void ApplySnapshot(ModernDashboardSnapshot value)
        {
            if (value == null) return;
            _snapshot = value;
            BuildStatuses();
            BuildAttention();
            _stockGrid.ItemsSource = value.LowStock.Take(5).ToList();
            _supplierGrid.ItemsSource = value.SupplierDebts.Take(5).ToList();

            // Adapt rebuilds the metric tiles and the section layout with the new data. Because it
            // already draws the chart, the DrawChart call below redraws it a second time.
            Adapt();
            _updated.Text = LocalizationService.T("Оновлено ") + value.CapturedAt.ToString("HH:mm:ss") + " · " + LocalizationService.T("Порівняння: з учорашнім днем до цього самого часу");
            _updated.Foreground = ModernWorkspaceUi.Brush("MutedBrush");
            DrawChart();
        }

        /// <summary>
        /// The cash-shift card is added first, so Adapt places it in the first column, which is the
        /// wider one on a wide layout. The status cards number four, or five when the user may view
        /// backups. Their order decides which grid cell each card occupies.
        /// </summary>
        private void BuildStatuses()
        {
            _statuses.Children.Clear();
            var snapshot = _snapshot;
            AddCashShiftStatus();
            AddStatus("Фіскалізація", snapshot.FiscalStatus, snapshot.FiscalRoute, false);
            // The queue dot turns green only when there are no pending documents and no documents
            // awaiting review. The fiscalization card above passes false, so its dot always uses
            // the muted color.
            AddStatus("Фіскальна черга", snapshot.PendingDocuments + " " + LocalizationService.T("документів"), snapshot.FiscalRoute, snapshot.PendingDocuments == 0 && snapshot.ReviewDocuments == 0);
            // Cloud text depends on state. When sync is disabled it shows "Вимкнено". When it is
            // enabled with no recorded success it shows "not yet synced". Otherwise it shows the
            // last success time, converted from UTC to local, prefixed with "Є зміни" if the state
            // is pending or events are queued, or "Передано" if neither is true.
            string cloud = snapshot.CloudEnabled
                ? (snapshot.CloudState?.LastSuccessAtUtc != null
                    ? LocalizationService.T(snapshot.CloudState.IsPending || snapshot.CloudPendingEvents > 0
                        ? "Є зміни · " : "Передано · ")
                        + snapshot.CloudState.LastSuccessAtUtc.Value.ToLocalTime().ToString("HH:mm")
                    : LocalizationService.T("Ще не синхронізовано"))
                : LocalizationService.T("Вимкнено");
            // The cloud dot is green only when sync is enabled, has succeeded at least once, has
            // nothing pending or queued, and reports no last error.
            AddStatus("Cloud", cloud, "SettingsCloud", snapshot.CloudEnabled &&
                snapshot.CloudState?.LastSuccessAtUtc != null &&
                !snapshot.CloudState.IsPending && snapshot.CloudPendingEvents == 0 &&
                string.IsNullOrWhiteSpace(snapshot.CloudState.LastError));
            if (PermissionService.Has(_user, "backups.view"))
                AddStatus("Резервна копія", snapshot.LastBackup == null ? "Копії немає" : "Створено " + snapshot.LastBackup.CreatedAt.ToString("dd.MM HH:mm"), "SettingsBackups", false);
        }

        private void AddStatus(string label, string value, string route, bool healthy)
        {
            var body = new DockPanel();
            // The icon is docked right and added before the text stack, so the stack fills the
            // remaining width.
            var icon = ModernWorkspaceUi.Text("●", 12, true, healthy ? "SuccessBrush" : "MutedBrush");
            DockPanel.SetDock(icon, System.Windows.Controls.Dock.Right);
            body.Children.Add(icon);
            var stack = new StackPanel();
            var labelText = ModernWorkspaceUi.Text(label, 11, true, "TextBrush");
            ModernCompactUi.SingleLine(labelText);
            var valueText = ModernWorkspaceUi.Text(value, 11, false, "MutedBrush");
            ModernCompactUi.SingleLine(valueText);
            stack.Children.Add(labelText);
            stack.Children.Add(valueText);

            body.Children.Add(stack);
            var surface = ModernWorkspaceUi.Surface(body, 6);
            surface.Margin = new Thickness(0, 0, 4, 0);
            WireNavigation(surface, route, label + ": " + value);
            _statuses.Children.Add(surface);
        }

        /// <summary>
        /// The shift counts as open whenever the snapshot carries a shift object. The button's
        /// handler captures that flag when the card is built, so a click acts on the state shown in
        /// the last snapshot. ChangeCashShiftAsync then checks that state against the repository
        /// again.
        /// </summary>
        private void AddCashShiftStatus()
        {
            bool open = _snapshot.Shift != null;
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleText = ModernWorkspaceUi.Text("Касова зміна", 11, true, "TextBrush");
            var stateText = ModernWorkspaceUi.Text(open ? "Відкрита #" + _snapshot.Shift.Id : "Закрита",
                11, false, "TextBrush");
            titleText.Foreground = stateText.Foreground = Brushes.White;
            ModernCompactUi.SingleLine(titleText);
            ModernCompactUi.SingleLine(stateText);
            var text = new StackPanel();
            text.Children.Add(titleText); text.Children.Add(stateText);
            content.Children.Add(text);
            CashShiftActionButton = ModernWorkspaceUi.Button(open ? "Закрити зміну" : "Відкрити зміну",
                async () => await ChangeCashShiftAsync(open));
            ModernCompactUi.Buttons(CashShiftActionButton);
            CashShiftActionButton.FontSize = 11;
            CashShiftActionButton.Margin = new Thickness(4, 0, 0, 0);
            CashShiftActionButton.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(CashShiftActionButton, 1);
            // The button is enabled only when no shift change is running and the user has the
            // cash-shift permission.
            CashShiftActionButton.IsEnabled = !_shiftBusy &&
                PermissionService.Has(_user, "cash.shift");
            content.Children.Add(CashShiftActionButton);
            CashShiftStatusCard = ModernWorkspaceUi.Surface(content, 6);
            CashShiftStatusCard.Margin = new Thickness(0, 0, 4, 0);
            CashShiftStatusCard.Background = new SolidColorBrush(open
                ? Color.FromRgb(33, 128, 52) : Color.FromRgb(180, 35, 24));
            CashShiftStatusCard.BorderBrush = CashShiftStatusCard.Background;
            _statuses.Children.Add(CashShiftStatusCard);
        }

        /// <summary>
        /// The argument is true to close the current shift and false to open a new one. The literal
        /// 1 passed to every cash call is the register number, the same register the cash-balance
        /// tile labels as register 1. Every exit path, including a cancelled dialog or an early
        /// return, passes through the finally block, which reloads the dashboard.
        /// </summary>
        private async Task ChangeCashShiftAsync(bool closeShift)
        {
            if (_shiftBusy ||
                !PermissionService.Has(_user, "cash.shift")) return;
            _shiftBusy = true; if (CashShiftActionButton != null) CashShiftActionButton.IsEnabled = false;
            try
            {
                var repository = new CashRepository();
                var current = repository.GetOpenShift(1);
                // The request is rejected when the state it was based on no longer holds. For
                // example, Close was clicked (true) but the repository finds no open shift
                // (false).
                if (closeShift != (current != null))
                {
                    MessageBox.Show("Стан зміни вже змінився. Оновіть показники та повторіть дію.",
                        "NorvaFen"); return;
                }
                // Closing suggests the balance the program expects to be in the drawer, and
                // opening suggests the opening balance taken from the previous close. The user can
                // edit either amount in the dialog.
                decimal suggested = closeShift ? repository.GetExpectedBalance(1) :
                    repository.GetSuggestedOpeningBalance(1);
                var dialog = closeShift ? new CashAmountWindow("Закриття касової зміни",
                        "Фактична готівка в касі", "Закрити зміну",
                        "За програмою очікується " + suggested.ToString("N2") + " грн.",
                        suggested, false, false)
                    : new CashAmountWindow("Відкриття касової зміни",
                        "Початковий залишок готівки", "Відкрити зміну",
                        "Автоматично підставлено фактичний залишок при закритті попередньої зміни. За потреби суму можна виправити вручну.", suggested, false, false);
                dialog.Owner = Window.GetWindow(this);
                if (dialog.ShowDialog() != true) return;
                // On close, the shift-report prompt is offered before the coordinator runs; on
                // open, it is offered after the new shift exists.
                if (closeShift)
                    MiniT400ShiftReportPrompt.Offer(_user, Window.GetWindow(this), true);
                _updated.Text = LocalizationService.T(closeShift
                    ? "Закриваю касову зміну…" : "Відкриваю касову зміну…");
                var coordinator = new NorvaFen.Infrastructure.CashFiscalShiftCoordinator();
                var result = closeShift ? await coordinator.CloseAsync(1, dialog.Amount, _user.Id)
                    : await coordinator.OpenAsync(1, dialog.Amount, _user.Id);
                if (!closeShift) MiniT400ShiftReportPrompt.Offer(_user, Window.GetWindow(this), false);

                // A result message is shown only in linked mode. Any warning is appended after a
                // blank line.
                if (result.LinkedMode)
                    MessageBox.Show(result.Message +
                        (string.IsNullOrWhiteSpace(result.Warning) ? ""
                         : "\n\n" + result.Warning), "ПРРО / зміна");
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("modern-dashboard-shift", ex);
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _shiftBusy = false;
                // Bumping the counter discards any load that started before the shift changed. If
                // a load is still running, this reload is only marked pending, so a fresh load
                // runs as soon as the stale one finishes.
                _generation++; await ReloadAsync();
                // The button is re-enabled from the permission alone. The reload above may already
                // have replaced the button with a new one.
                if (CashShiftActionButton != null) CashShiftActionButton.IsEnabled =
                    PermissionService.Has(_user, "cash.shift");
            }
        }

        /// <summary>
        /// Walks the metric definitions in the saved order and skips hidden ones. Each remaining id
        /// adds at most one tile. Comparing the child count before and after tells whether a tile
        /// was actually added, since the supplier-debt case adds nothing without permission and
        /// unknown ids add nothing. Only a new tile gets the id as its Tag.
        /// </summary>
        private void BuildMetrics()
        {
            var snapshot = _snapshot;
            _kpis.Children.Clear();
            foreach (var item in ModernDashboardLayout.Ordered(_settings.MetricOrder, ModernDashboardLayout.Metrics))
            {
                if (!item.IsVisible(_settings)) continue;
                int before = _kpis.Children.Count;
                switch (item.Id)
                {
                    // The four comparable metrics also pass a selector for their sparkline and a
                    // note color based on the change since yesterday.
                    case "Revenue": AddMetric("Виручка сьогодні", Money(snapshot.Revenue), Delta(snapshot.Revenue, snapshot.PreviousRevenue), "↗", "Sales", "AccentBrush", point => point.Revenue, DeltaColor(snapshot.Revenue, snapshot.PreviousRevenue)); break;
                    case "Returns": AddMetric("Повернення сьогодні", Money(snapshot.Returns), "Проведені повернення товарів", "↶", "Sales", "ErrorBrush"); break;
                    case "Receipts": AddMetric("Чеків", snapshot.Receipts.ToString("N0"), Delta(snapshot.Receipts, snapshot.PreviousReceipts), "▤", "Sales", "AccentBrush", point => point.Receipts, DeltaColor(snapshot.Receipts, snapshot.PreviousReceipts)); break;
                    case "LowStock": AddMetric("Скоро закінчиться", snapshot.LowStock.Count + " " + LocalizationService.T("товарів"), "Потребують перевірки залишку", "!", "ProductsSoonEnding", "WarningTextBrush"); break;
                    case "Cash": AddMetric("Готівкові продажі", Money(snapshot.Cash), Delta(snapshot.Cash, snapshot.PreviousCash), "₴", "Finance", "SuccessBrush", point => point.Cash, DeltaColor(snapshot.Cash, snapshot.PreviousCash)); break;
                    case "Card": AddMetric("Продажі карткою", Money(snapshot.Card), Delta(snapshot.Card, snapshot.PreviousCard), "▣", "Sales", "AccentBrush", point => point.Card, DeltaColor(snapshot.Card, snapshot.PreviousCard)); break;
                    case "NegativeStock": AddMetric("Продажі понад залишок", snapshot.NegativeStockIncidents.ToString("N0"), "За останні 7 днів", "↘", "NegativeStock", "ErrorBrush"); break;
                    case "OtherPayments": AddMetric("Інші оплати", Money(snapshot.OtherPayments), "Інші способи оплати сьогодні", "▣", "Sales", "MutedBrush"); break;
                    case "FiscalProblems": AddMetric("Фіскальні проблеми", snapshot.ReviewDocuments.ToString("N0"), snapshot.ReviewDocuments == 0 ? "Неузгоджених документів немає" : "Потрібна звірка документів", snapshot.ReviewDocuments == 0 ? "✓" : "!", snapshot.FiscalRoute, snapshot.ReviewDocuments == 0 ? "SuccessBrush" : "ErrorBrush"); break;
                    // The result is zero when there are no receipts, which avoids dividing by
                    // zero. Otherwise the two amounts are added and divided by the count: Revenue
                    // 900 and Returns 100 with 10 receipts give 100.00 грн.
                    case "AverageReceipt": AddMetric("Середній чек", Money(snapshot.Receipts == 0 ? 0 : (snapshot.Revenue + snapshot.Returns) / snapshot.Receipts), "Сума проведених продажів до повернень / кількість чеків", "≈", "Sales", "AccentBrush"); break;
                    case "CashBalance": AddMetric("Сума в касі", Money(snapshot.CashBalance), "За журналом касових рухів · каса №1", "₴", "Finance", "SuccessBrush"); break;
                    case "StockValue": AddMetric("Вартість залишку", Money(snapshot.StockValue), "За собівартістю · основний склад", "▦", "Products", "AccentBrush"); break;
                    case "SupplierDebt":
                        if (!PermissionService.Has(_user, "suppliers.manage")) break;
                        AddMetric("Борги постачальникам", Money(snapshot.SupplierDebts.Sum(x => x.Debt)), snapshot.SupplierDebts.Count + " " + LocalizationService.T("постачальників"), "♙", "SupplierDebts", "WarningTextBrush"); break;
                    case "PendingDocuments": AddMetric("Фіскальна черга", snapshot.PendingDocuments.ToString("N0"), "Документи очікують завершення", "▤", snapshot.FiscalRoute, "WarningTextBrush"); break;
                }
                if (_kpis.Children.Count > before)
                    ((FrameworkElement)_kpis.Children[_kpis.Children.Count - 1]).Tag = item.Id;
            }
        }
        /// <summary>
        /// An equal value gives the muted color, a higher value gives success and a lower value
        /// gives error.
        /// </summary>
        private static string DeltaColor(decimal value, decimal previous)
        {
            if (value >= previous) return value == previous ? "MutedBrush" : "SuccessBrush";
            return "ErrorBrush";
        }

        /// <summary>
        /// The optional note color replaces the tile color for the note line only. A sparkline is
        /// added only when a series is given and the control was at least 1000 pixels wide when the
        /// tile was built.
        /// </summary>
        private void AddMetric(string label, string value, string note, string icon, string route, string color, Func<DashboardPeriodPoint, decimal> series = null, string noteColor = null)
        {
            var grid = new Grid
            {
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(23) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            var leading = ModernWorkspaceUi.Text(icon, 19, true, color); leading.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(leading);
            var body = new StackPanel(); Grid.SetColumn(body, 1);
            var labelText = ModernWorkspaceUi.Text(label, 11, true, "MutedBrush"); ModernCompactUi.SingleLine(labelText);
            body.Children.Add(labelText);
            var valueText = ModernWorkspaceUi.Text(value, 18, true, "TextBrush");
            valueText.Margin = new Thickness(0, 1, 0, 1); ModernCompactUi.SingleLine(valueText);
            body.Children.Add(valueText);
            var noteText = ModernWorkspaceUi.Text(note, 10.5, false, noteColor ?? color); ModernCompactUi.SingleLine(noteText);
            body.Children.Add(noteText);
            if (series != null && ActualWidth >= 1000) body.Children.Add(Sparkline(series, color));
            grid.Children.Add(body);
            var surface = ModernWorkspaceUi.Surface(grid, 6);
            surface.Margin = new Thickness(0, 0, 4, 4);
            surface.MinHeight = 62;
            WireNavigation(surface, route, label + ": " + value);
            _kpis.Children.Add(surface);
        }

        /// <summary>
        /// Sums the selected value for each of the last seven calendar days, with index 6 being the
        /// snapshot's date. The minimum is capped at 0 and the range is at least 1, so values fall
        /// between y 2 and 17 on the 19-pixel canvas. For values rising from 0 to 30, the last
        /// point sits at y 2. The line is drawn on Loaded and redrawn on every resize, because
        /// ActualWidth is 0 until layout, and each draw reads the current _snapshot field.
        /// </summary>
        private Canvas Sparkline(Func<DashboardPeriodPoint, decimal> selector, string color)
        {
            var canvas = new Canvas { Height = 19, Margin = new Thickness(0, 4, 0, 0) };
            Action draw = () =>
            {
                canvas.Children.Clear();
                var values = Enumerable.Range(0, 7).Select(i => _snapshot.Points
                    .Where(p => p.LocalTime.Date == _snapshot.CapturedAt.Date.AddDays(i - 6))
                    .Sum(selector)).ToList();
                var min = Math.Min(0, values.Min()); var range = Math.Max(1, values.Max() - min);
                var line = new Polyline { Stroke = ModernWorkspaceUi.Brush(color), StrokeThickness = 1.5 };
                // The width is spread over six gaps between seven points. A floor of 10 keeps the
                // points apart when the canvas has no width yet.
                for (int i = 0; i < values.Count; i++) line.Points.Add(new Point(i * Math.Max(10, canvas.ActualWidth - 4) / 6, 17 - (double)((values[i] - min) / range) * 15));
                canvas.Children.Add(line);
            };
            canvas.SizeChanged += (s, e) => draw(); canvas.Loaded += (s, e) => draw();
            return canvas;
        }
        /// <summary>
        /// Each row is marked as a warning when its count or amount needs attention. For fiscal
        /// documents, documents awaiting review take precedence over queued ones, and only review
        /// turns the row red. The backup row is red when there is no backup or when the last one is
        /// more than one day older than the snapshot time.
        /// </summary>
        private void BuildAttention()
        {
            var snapshot = _snapshot;
            _attention.Children.Clear();
            Attention("Товари скоро закінчаться", snapshot.LowStock.Count.ToString(), "ProductsSoonEnding", snapshot.LowStock.Count > 0);
            Attention("Продажі понад залишок", snapshot.NegativeStockIncidents.ToString(), "NegativeStock", snapshot.NegativeStockIncidents > 0);
            if (PermissionService.Has(_user, "suppliers.manage"))
                Attention("Борги постачальникам", Money(snapshot.SupplierDebts.Sum(x => x.Debt)), "SupplierDebts", snapshot.SupplierDebts.Count > 0);
            Attention("Фіскальні документи", snapshot.ReviewDocuments > 0 ? snapshot.ReviewDocuments + " " + LocalizationService.T("потребують звірки") : snapshot.PendingDocuments > 0 ? snapshot.PendingDocuments + " " + LocalizationService.T("у черзі") : LocalizationService.T("Черга порожня"), snapshot.FiscalRoute, snapshot.ReviewDocuments > 0);
            if (PermissionService.Has(_user, "backups.view"))
                Attention("Локальна резервна копія", snapshot.LastBackup == null ? "Копії немає" : "Створено " + snapshot.LastBackup.CreatedAt.ToString("dd.MM HH:mm"), "SettingsBackups", snapshot.LastBackup == null || snapshot.CapturedAt - snapshot.LastBackup.CreatedAt > TimeSpan.FromDays(1));
        }

        private void Attention(string title, string value, string route, bool warning)
        {
            var grid = new Grid { Margin = new Thickness(0, 9, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(ModernWorkspaceUi.Text(title, 12, false, "TextBrush"));
            // The value goes through the localization lookup just as the title does, even when it
            // is a plain number or amount.
            var amount = ModernWorkspaceUi.Text(LocalizationService.T(value) + "  ›", 11, true, warning ? "ErrorBrush" : "MutedBrush");
            amount.Margin = new Thickness(8, 0, 0, 0); Grid.SetColumn(amount, 1); grid.Children.Add(amount);
            var surface = ModernWorkspaceUi.Surface(grid, 6); surface.BorderThickness = new Thickness(0);
            WireNavigation(surface, route, title + ": " + value);
            _attention.Children.Add(surface);
        }

        /// <summary>
        /// Makes a card act like a button: it can take focus, shows a hand cursor, and responds to
        /// a left click or to Enter and Space. Marking the events handled stops them reaching
        /// enclosing elements. The tooltip and the automation name both use the same localized
        /// label.
        /// </summary>
        private void WireNavigation(Border surface, string route, string label)
        {
            surface.Cursor = Cursors.Hand;
            surface.Focusable = true;
            surface.ToolTip = LocalizationService.T(label);
            System.Windows.Automation.AutomationProperties.SetName(surface, LocalizationService.T(label));
            surface.MouseLeftButtonUp += (s, e) => { e.Handled = true; Go(route); };
            surface.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Return && e.Key != Key.Space) return;
                e.Handled = true;
                Go(route);
            };
        }

        /// <summary>
        /// Rebuilds the whole row after every choice, because the boolean passed to each button is
        /// fixed when the button is created. It is true only for the button matching the current
        /// period or chart type. Each click stores the choice, saves the settings, rebuilds this
        /// row and redraws the chart.
        /// </summary>
        private void BuildPeriodButtons()
        {
            _periodButtons.Children.Clear();
            foreach (var value in new[] { 1, 7, 14, 30 })
            {
                int period = value;
                _periodButtons.Children.Add(ModernWorkspaceUi.Button(value == 1 ? "Сьогодні" : value + " днів", () => { _period = period; SaveChartSettings(); BuildPeriodButtons(); DrawChart(); }, _period == period));
            }
            _periodButtons.Children.Add(ModernWorkspaceUi.Button("Стовпчики", () => { _line = false; SaveChartSettings(); BuildPeriodButtons(); DrawChart(); }, !_line));
            _periodButtons.Children.Add(ModernWorkspaceUi.Button("Лінія", () => { _line = true; SaveChartSettings(); BuildPeriodButtons(); DrawChart(); }, _line));
            foreach (Button button in _periodButtons.Children.OfType<Button>())
            {
                button.FontSize = 10.5;
                button.Padding = new Thickness(6, 3, 6, 3);
                button.MinHeight = 26;
                button.Margin = new Thickness(0, 0, 3, 0);
            }
        }

        /// <summary>
        /// The shared settings object is changed before saving, so the new choice stays in effect
        /// for this session even if saving fails. A failed save is reported in the footer and not
        /// rethrown.
        /// </summary>
        private void SaveChartSettings()
        {
            _settings.SalesChartPeriodDays = _period;
            _settings.SalesChartType = _line ? "Line" : "Bars";
            try
            { _settingsService.Save(_user?.Id ?? 0, _settings); }
            catch (Exception ex)
            { _updated.Text = LocalizationService.T("Не вдалося зберегти вигляд: ") + ex.Message; }
        }

        /// <summary>
        /// Clears the canvas, then stops when there is no data or the canvas is narrower than 100
        /// pixels. That includes the time before layout, when ActualWidth is 0.
        /// </summary>
        private void DrawChart()
        {
            _chart.Children.Clear();
            if (_snapshot == null || _chart.ActualWidth < 100) return;
            var points = new List<DashboardPeriodPoint>();
            DateTime now = _snapshot.CapturedAt;
            // The first hour is capped at 8 but moves earlier when a sale happened before 8. At
            // least two hourly buckets are always drawn. With sales at 10:00 and 14:00 and a
            // snapshot at 15:20, buckets run from 08 to 15.
            if (_period == 1)
            {
                var today = _snapshot.Points.Where(p => p.LocalTime.Date == now.Date).ToList();
                int first = today.Count == 0 ? 8 : Math.Min(8, today.Min(p => p.LocalTime.Hour));
                int last = Math.Max(first + 1, now.Hour);
                for (int hour = first; hour <= last; hour++)
                    points.Add(Sum(today.Where(p => p.LocalTime.Hour == hour),
                        now.Date.AddHours(hour)));
            }
            else
                for (int day = 1 - _period; day <= 0; day++)
                    points.Add(Sum(_snapshot.Points.Where(p => p.LocalTime.Date == now.Date.AddDays(day)), now.Date.AddDays(day)));
            _chartSubtitle.Text = LocalizationService.T(_line ? "Чиста виручка з урахуванням повернень" : "Оплати продажів за способами оплати");
            // The top is at least 1, so every later division by top or range is non-zero. Bars are
            // scaled by the tallest stacked total, while the line uses revenue with a floor of at
            // most 0, so days with negative revenue still fit on the chart.
            decimal top = Math.Max(1, points.Max(p => _line ? p.Revenue : p.Cash + p.Card + p.Other));
            decimal low = _line ? Math.Min(0, points.Min(p => p.Revenue)) : 0;
            decimal range = top - low; double left = 52; double width = _chart.ActualWidth - left;
            // Four grid lines at y 10, 47, 84 and 121 are labelled from top down to low. For
            // example, top 900 and low 0 give labels 900, 600, 300 and 0.
            for (int i = 0; i <= 3; i++)
            {
                double y = 10 + i * 111.0 / 3;
                _chart.Children.Add(new Line { X1 = 46, X2 = _chart.ActualWidth - 4, Y1 = y, Y2 = y, Stroke = ModernWorkspaceUi.Brush("BorderBrush"), StrokeThickness = 1 });
                var label = ModernWorkspaceUi.Text((top - i * range / 3).ToString("0"), 10, false, "MutedBrush");
                Canvas.SetTop(label, y - 6); _chart.Children.Add(label);
            }
            var line = new Polyline { Stroke = ModernWorkspaceUi.Brush("AccentBrush"), StrokeThickness = 2.5 };
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                // The plot width after the 52-pixel label margin is split evenly between points,
                // and each point sits at the center of its column.
                double columnWidth = width / points.Count; double x = 48 + columnWidth * (i + .5);
                if (_line)
                    line.Points.Add(new Point(x, 121 - (double)((point.Revenue - low) / range) * 111));
                else
                {
                    // Cash, card and other payments are stacked upward from the baseline, and
                    // parts with zero or negative height are skipped. Each bar is 58 percent of
                    // the column width but never narrower than 2 pixels.
                    double accumulated = 121;
                    var values = new[]{point.Cash,point.Card,point.Other};
                    var colors = new[]{"AccentBrush","SuccessBrush","MutedBrush"};
                    for (int part = 0; part < 3; part++)
                    {
                        double height = (double)(values[part] / top) * 111;
                        if (height <= 0) continue;
                        accumulated -= height;
                        var bar = new Rectangle { Width = Math.Max(2, columnWidth * .58), Height = height, Fill = ModernWorkspaceUi.Brush(colors[part]), ToolTip = point.LocalTime.ToString(_period == 1 ? "HH:mm" : "dd.MM") + " · " + Money(values[part]) };
                        Canvas.SetLeft(bar, x - bar.Width / 2); Canvas.SetTop(bar, accumulated); _chart.Children.Add(bar);
                    }
                }
                // Only every nth point is labelled so there are at most about ten labels. For
                // example, 30 points label every third and 14 points label every second.
                int every = Math.Max(1, (int)Math.Ceiling(points.Count / 10.0));
                if (i % every == 0)
                {
                    var label = ModernWorkspaceUi.Text(point.LocalTime.ToString(_period == 1 ? "HH:mm" : "dd.MM"), 10, false, "MutedBrush");
                    Canvas.SetLeft(label, x - 16); Canvas.SetTop(label, 130); _chart.Children.Add(label);
                }
            }
            // In line mode the polyline is added after the grid lines, so it is drawn above them.
            if (_line) _chart.Children.Add(line);
        }

        /// <summary>
        /// Merges any number of points into one point stamped with the given time; an empty source
        /// gives all-zero amounts.
        /// </summary>
        private static DashboardPeriodPoint Sum(IEnumerable<DashboardPeriodPoint> source, DateTime at)
        {
            var values = source.ToList();
            return new DashboardPeriodPoint { LocalTime = at, Revenue = values.Sum(p => p.Revenue), Cash = values.Sum(p => p.Cash), Card = values.Sum(p => p.Card), Other = values.Sum(p => p.Other), Receipts = values.Sum(p => p.Receipts) };
        }
        private static string Money(decimal value) { return value.ToString("N2") + " грн"; }
        /// <summary>
        /// Shows the signed difference followed by the percentage change: 120 against 100 gives
        /// "+20.00 (+20.0%)", and 80 against 100 gives "-20.00 (-20.0%)". A previous value of 0
        /// replaces the percentage with a fixed suffix, which avoids dividing by zero. Dividing by
        /// the absolute previous value keeps the percentage's sign the same as the difference's.
        /// </summary>
        private static string Delta(decimal value, decimal previous) { var delta = value - previous; var prefix = delta > 0 ? "+" : ""; return prefix + delta.ToString("N2") + (previous == 0 ? LocalizationService.T(" · учора 0") : " (" + prefix + (delta / Math.Abs(previous) * 100).ToString("0.0") + "%)"); }
        /// <summary>
        /// Supplier debts and negative-stock incidents open modal windows here after a permission
        /// check. Without the permission nothing happens, and no event is raised for these two
        /// routes. The supplier window is followed by a reload that is not awaited. Every other
        /// route is passed to NavigationRequested, and nothing happens when no handler is attached.
        /// </summary>
        private void Go(string route)
        {
            if (route == "SupplierDebts")
            {
                if (!PermissionService.Has(_user, "suppliers.manage")) return;
                new SuppliersWindow(_user) { Owner = Window.GetWindow(this) }.ShowDialog();
                ReloadAsync();
                return;
            }
            if (route == "NegativeStock")
            {
                if (PermissionService.Has(_user, "inventory.view"))
                    new NegativeStockIncidentsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
                return;
            }
            NavigationRequested?.Invoke(route);
        }

        /// <summary>
        /// The editor receives the current settings and a callback that saves a settings value for
        /// this user. Only when the editor closes with OK does the view take its result and
        /// re-apply the current snapshot. That rebuilds statuses, attention rows, metrics and
        /// section layout with the new order and visibility.
        /// </summary>
        private void ToggleSettings()
        {
            var editor = new DashboardLayoutWindow(_settings, value =>
            {
                _settingsService.Save(_user?.Id ?? 0, value);
            }) { Owner = Window.GetWindow(this) };
            if (editor.ShowDialog() != true) return;
            _settings = editor.Result;
            if (_snapshot != null) ApplySnapshot(_snapshot);
        }

        /// <summary>
        /// Requires the selected row to be a Supplier and the user to hold the supplier permission.
        /// A fresh copy of the supplier is read by id on a thread-pool thread, and nothing happens
        /// if it no longer exists. After the payment dialog is confirmed, the payment is recorded
        /// on the UI thread with the user's id and the literal 1, and the dashboard reloads. Any
        /// exception is shown in an error box owned by the parent window.
        /// </summary>
        private async Task PaySupplierAsync()
        {
            if (!(_supplierGrid.SelectedItem is Supplier row) || !PermissionService.Has(_user, "suppliers.manage")) return;
            try
            {
                var supplier = await Task.Run(() => new SupplierRepository().GetById(row.Id));
                if (supplier == null) return;
                var dialog = new SupplierPaymentWindow(supplier) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() != true) return;
                new SupplierRepository().AddPayment(supplier.Id, dialog.Amount,
                    dialog.PaymentMethod, dialog.Comment, _user.Id, 1);
                await ReloadAsync();
            }
            catch (Exception ex)
            { MessageBox.Show(Window.GetWindow(this), ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
