/*
 * Builds a director's analytics workspace as a WPF user control. It lays out section buttons,
 * period and comparison pickers, warehouse/cash/seller selectors, per-section filters and an
 * action bar above a content area and a one-line status. Changing a filter calls ReloadAsync,
 * which copies the query and loads a DirectorSnapshot on a worker thread; if no newer load has
 * started, it stores the result in _data and calls Render, which builds the chosen section as
 * cards with a canvas chart, a DataGrid, the payroll history or the network page. Generation
 * counters and a cancellation token make stale loads drop their results. The query is saved
 * through DirectorSettingsService after loads, section switches and chart changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Every render and most button actions call DirectorAccess.Demand for the actor again, so
    /// losing director rights stops the view from building or acting even after it was constructed.
    /// </summary>
    public sealed class DirectorWorkspaceView : UserControl
    {
        /// <summary>
        /// Sections and SectionNames are parallel arrays, and index i of one labels index i of the
        /// other. The button loop and Export both pair them by position, so a new section needs an
        /// entry in both arrays in the same place, plus a branch in Render.
        /// </summary>
        private static readonly string[] Sections = { "Overview", "Trend", "Products", "Categories", "Sellers", "Cash", "Stock", "Debts", "Payroll", "Network" };
        private static readonly string[] SectionNames = { "Огляд", "Динаміка", "Товари", "Категорії", "Продавці", "Каса та зміни", "Запаси й ризики", "Борги", "Зарплатня", "Мережа" };
        /// <summary>
        /// Maps overview card keys to their captions. Saved card keys that are missing here are
        /// dropped by Overview, Layout and Export. CardValue needs a case for each key, or that
        /// card shows a dash.
        /// </summary>
        internal static readonly Dictionary<string, string> CardNames = new Dictionary<string, string>
        {
            {"Revenue","Чиста виручка"},{"Profit","Валовий прибуток"},{"Receipts","Чеків"},{"Average","Середній чек"},{"Returns","Повернення"},
            {"Cash","Сума у відкритих касах"},{"Stock","Вартість запасу"},{"CustomerDebt","Борги клієнтів"},{"SupplierDebt","Борги постачальникам"},
            {"Critical","Критичний залишок"},{"Dormant","Без продажів 60+ днів"},{"Fiscal","ПРРО: потребують уваги"},{"Margin","Маржа"},{"Discount","Знижки мінус повернені"}
        };

        /// <summary>
        /// When the available width is finite, the root content's MaxWidth is capped to it, so wide
        /// children such as many-column grids stay inside the control. An infinite width, as given
        /// by a horizontal scroll host, leaves the cap unchanged.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (!double.IsInfinity(constraint.Width)
                && Content is FrameworkElement content)
                content.MaxWidth = Math.Max(0d, constraint.Width);
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// Holds the last snapshot that was applied. It is null before the first load finishes and
        /// again after a load fails.
        /// </summary>
        public DirectorSnapshot CurrentSnapshot => _data;

        /// <summary>
        /// _repo.Load runs on a thread-pool thread in ReloadAsync and receives the load's
        /// cancellation token.
        /// </summary>
        private readonly User _actor; private readonly DirectorRepository _repo = new DirectorRepository();
        private readonly PayrollRepository _payroll = new PayrollRepository();
        private readonly DirectorSettingsService _prefs = new DirectorSettingsService();
        private readonly WrapPanel _sectionNavigation = new WrapPanel
        {
            Name = "DirectorSectionNavigation",
            Margin = new Thickness(0, 0, 0, 4)
        };
        /// <summary>
        /// Section key to its navigation button, so UpdateSectionNavigation can restyle the
        /// selected button.
        /// </summary>
        private readonly Dictionary<string, Button> _sectionButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Render sets columns 1 and 2 of this row to zero width when the category or state filter
        /// is hidden, so no empty gap is left.
        /// </summary>
        private readonly Grid _filters = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        private readonly ComboBox _warehouse = new ComboBox(), _cash = new ComboBox(), _seller = new ComboBox(),
            _period, _comparison, _grouping, _metric, _category, _state;
        private readonly DatePicker _from = new DatePicker(), _to = new DatePicker();
        private readonly TextBox _search = ReplenishmentUi.Input("");
        private readonly TextBlock _status = ModernWorkspaceUi.Text("", 11, false, "TextBrush");
        private readonly ContentControl _content = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        private readonly CheckBox _lines = PayrollUi.Check("Лінії", false);
        /// <summary>
        /// _query is the live, mutable query that handlers edit. _data carries its own Query copy
        /// taken when the load started, which is what the status line, comparison and Export use
        /// for non-payroll sections.
        /// </summary>
        private readonly WrapPanel _actions = new WrapPanel(); private DirectorQuery _query; private DirectorSnapshot _data;
        /// <summary>
        /// _generation is bumped when a load starts, on Unload and on a switch to Payroll, and a
        /// load applies its result only if its captured number still matches. _ready stays false
        /// during construction so setup selections trigger nothing. _changing marks programmatic
        /// period and date writes so their handlers return early.
        /// </summary>
        private CancellationTokenSource _cancel; private int _generation; private bool _ready, _changing;
        /// <summary>
        /// _payrollGeneration plays the same role for payroll history loads. _payrollHistoryReady
        /// blocks CSV export of the payroll page until its rows have arrived.
        /// </summary>
        private string _sectionKey; private DataGrid _table; private int _payrollGeneration; private bool _payrollHistoryReady;
        /// <summary>
        /// The latest reload task, exposed so callers can await whatever load the last user action
        /// started.
        /// </summary>
        public Task CurrentLoad { get; private set; } = Task.CompletedTask;
        public Task CurrentPayrollLoad { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// The order matters: access check, saved preferences, controls initialised from them,
        /// handlers wired, then _ready is set and Render runs. Data loading waits for the Loaded
        /// event.
        /// </summary>
        public DirectorWorkspaceView(User actor)
        {
            // The check runs before any preferences or choice lists are read for this actor.
            DirectorAccess.Demand(actor);
            _actor = actor;
            _query = _prefs.Load(actor);
            // Choice takes a key array and a caption array by position, and the third argument is
            // the key to preselect.
            _period = PayrollUi.Choice(
                new[] { "Today", "Yesterday", "7", "14", "30", "90", "180", "365", "Week", "Month", "PreviousMonth", "Quarter", "Year", "Custom" },
                new[] { "Сьогодні", "Вчора", "7 днів", "14 днів", "30 днів", "90 днів", "180 днів", "365 днів", "Цей тиждень", "Цей місяць", "Минулий місяць", "Цей квартал", "Цей рік", "Власний період" },
                _query.Range.Period);
            _comparison = PayrollUi.Choice(new[] { "Previous", "Year", "None" }, new[] { "Попередній період", "Торік", "Без порівняння" }, _query.Comparison);
            // The initial section comes from saved preferences, not from a fixed default.
            _sectionKey = _query.Section;
            _grouping = PayrollUi.Choice(new[] { "Day", "Week", "Month", "Hour", "Weekday" }, new[] { "За днями", "За тижнями", "За місяцями", "Години доби", "Дні тижня" }, _query.Grouping);
            _metric = PayrollUi.Choice(new[] { "Revenue", "Profit", "Receipts", "Returns" }, new[] { "Чиста виручка", "Валовий прибуток", "Кількість чеків", "Повернення" }, _query.Metric);
            _lines.IsChecked = _query.Lines;
            _category = new ComboBox
            {
                DisplayMemberPath = "Name",
                SelectedValuePath = "Id",
                MinHeight = 28
            };
            // Index 0 is selected first. Filter narrows rows by category only when the selected
            // value is a long.
            _category.ItemsSource = new AnalyticsRepository().Choices("Category");
            _category.SelectedIndex = 0;
            _state = PayrollUi.Choice(
                new[] { "All", "Critical", "Dormant", "Negative", "Inactive" },
                new[] { "Усі стани", "Критичний залишок", "Без продажів 60+ днів", "Від'ємний залишок", "Неактивні" },
                "All");
            // Six rows: navigation, period controls, selectors, filters, star-sized content,
            // status.
            var root = new Grid { Margin = new Thickness(4) };
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                root.RowDefinitions.Add(new RowDefinition { Height = height });
            for (int sectionIndex = 0; sectionIndex < Sections.Length; sectionIndex++)
            {
                // The key is copied into a variable scoped to this iteration, so each button's
                // lambda selects its own section and not the last one.
                var secKey = Sections[sectionIndex];
                var secButton = ReplenishmentUi.Button(
                    SectionNames[sectionIndex],
                    () => SelectSection(secKey),
                    false);
                secButton.Tag = secKey;
                secButton.Height = 28;
                secButton.MinHeight = 0;
                secButton.Padding = new Thickness(8, 2, 8, 2);
                secButton.Margin = new Thickness(0, 0, 4, 3);
                _sectionButtons[secKey] = secButton;
                _sectionNavigation.Children.Add(secButton);
            }
            root.Children.Add(_sectionNavigation);
            var controls = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // In this width list 0 means a star column, NaN means auto, and any other number is
            // pixels; for example 135 gives the period picker a fixed 135-pixel column.
            foreach (var width in new[] { 135, 112, 112, 155, 0, double.NaN })
                controls.ColumnDefinitions.Add(new ColumnDefinition { Width = width == 0 ? new GridLength(1, GridUnitType.Star) : double.IsNaN(width) ? GridLength.Auto : new GridLength(width) });
            _from.SelectedDate = _query.Range.FromLocal.Date;
            // The picker shows the inclusive last day, while the range keeps an exclusive end, so
            // one day is subtracted here and added back in ReloadAsync.
            _to.SelectedDate = _query.Range.ToLocalExclusive.AddDays(-1).Date;
            // The empty Border takes the star column and pushes the refresh button to the right
            // edge.
            AddColumns(controls, _period, _from, _to, _comparison, new Border(), ReplenishmentUi.Button("Оновити", () => CurrentLoad = ReloadAsync(), true));
            Grid.SetRow(controls, 1); root.Children.Add(controls);
            var selectors = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), GridLength.Auto })
                selectors.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            // Each selector is filled from AnalyticsRepository and preselects the id saved in the
            // query, falling back to the first item.
            Choice(_warehouse, "Warehouse", _query.Range.WarehouseId, "Склад операцій і поточних залишків");
            Choice(_cash, "Cash", _query.Range.CashRegisterId, "Каса продажів і змін");
            Choice(_seller, "User", _query.Range.UserId, "Продавець початкового продажу; власник робочої зміни");
            AddColumns(selectors, TransferUi.Label("Оберіть склад", _warehouse), TransferUi.Label("Оберіть касу", _cash), TransferUi.Label("Продавець", _seller), ReplenishmentUi.Button("CSV", Export, false));
            Grid.SetRow(selectors, 2); root.Children.Add(selectors);
            // Four filter columns: search takes the rest, category 160, state 170, and the action
            // bar is auto-sized.
            var filters = _filters;
            filters.ColumnDefinitions.Add(new ColumnDefinition());
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The search tooltip states that searching only filters visible table rows and never
            // the totals.
            _search.ToolTip = "Пошук у видимій таблиці — без залежності від регістру. Не змінює загальні показники."; AddColumns(filters, _search, _category, _state, _actions); Grid.SetRow(filters, 3); root.Children.Add(filters);
            Grid.SetRow(_content, 4); root.Children.Add(_content);
            ModernCompactUi.SingleLine(_status); Grid.SetRow(_status, 5); root.Children.Add(_status);
            Content = root;
            // A preset period recomputes the range from today and writes both pickers with
            // _changing set, so DatesChanged does not flip the period back to Custom. Choosing
            // Custom keeps the current dates, and either way a reload follows.
            _period.SelectionChanged += delegate
            {
                if (!_ready || _changing)
                    return;
                _query.Range.Period = PayrollUi.Key(_period);
                if (_query.Range.Period != "Custom")
                {
                    AnalyticsCalculator.ApplyPeriod(_query.Range, DateTime.Today);
                    _changing = true;
                    _from.SelectedDate = _query.Range.FromLocal;
                    _to.SelectedDate = _query.Range.ToLocalExclusive.AddDays(-1.0);
                    _changing = false;
                }
                CurrentLoad = ReloadAsync();
            };
            // Warehouse, cash, seller and comparison changes reload at once; the checks on _ready
            // ignore the selections made while constructing.
            _warehouse.SelectionChanged += delegate
            {
                if (_ready)
                {
                    CurrentLoad = ReloadAsync();
                }
            };
            _cash.SelectionChanged += delegate
            {
                if (_ready)
                {
                    CurrentLoad = ReloadAsync();
                }
            };
            _seller.SelectionChanged += delegate
            {
                if (_ready)
                {
                    CurrentLoad = ReloadAsync();
                }
            };
            _comparison.SelectionChanged += delegate
            {
                if (_ready)
                {
                    CurrentLoad = ReloadAsync();
                }
            };
            // Editing a date only marks the period as Custom and asks for a refresh; it does not
            // reload.
            _from.SelectedDateChanged += delegate { DatesChanged(); };
            _to.SelectedDateChanged += delegate { DatesChanged(); };
            // Search, category and state only refilter the current table's view and never fetch
            // data again.
            _search.TextChanged += delegate { Filter(); };
            _category.SelectionChanged += delegate { Filter(); };
            _state.SelectionChanged += delegate { Filter(); };
            // Grouping, metric and line-mode changes redraw from the loaded snapshot without
            // reloading.
            _grouping.SelectionChanged += delegate { GraphChanged(); };
            _metric.SelectionChanged += delegate { GraphChanged(); };
            _lines.Checked += delegate { GraphChanged(); };
            _lines.Unchecked += delegate { GraphChanged(); };
            // Set only after every initial selection and handler is in place, so none of those
            // setup changes started a load.
            _ready = true;
            // The first render shows either the loading placeholder or the payroll page, which
            // needs no snapshot.
            Render();
            Loaded += delegate
            {
                ModernCompactUi.Date(_from);
                ModernCompactUi.Date(_to);
                // The first analytics load waits until the control is in the visual tree. A
                // control that is unloaded and later loaded again with data already present does
                // not reload.
                if (_data == null)
                {
                    CurrentLoad = ReloadAsync();
                }
            };
            Unloaded += delegate
            {
                // Bumping both generations and cancelling makes any load still running discard its
                // result after the control leaves the tree.
                _generation++;
                _payrollGeneration++;
                _cancel?.Cancel();
            };
            SizeChanged += delegate { UpdateActionWidth(); };
        }

        /// <summary>
        /// Places the elements in consecutive columns from 0, replacing each element's margin with
        /// a 4-pixel right gap.
        /// </summary>
        private static void AddColumns(Grid grid, params FrameworkElement[] elements) { for (int i = 0; i < elements.Length; i++) { elements[i].Margin = new Thickness(0, 0, 4, 0); Grid.SetColumn(elements[i], i); grid.Children.Add(elements[i]); } }
        /// <summary>
        /// Needs Choices to return at least one item, because the first item is renamed to the
        /// "all" caption for its kind. If the saved id matches nothing, for example a removed
        /// entity, SelectedIndex stays below 0 and the first item is chosen instead.
        /// </summary>
        private void Choice(ComboBox c, string kind, long? id, string tip) { c.DisplayMemberPath = "Name"; c.SelectedValuePath = "Id"; var items = new AnalyticsRepository().Choices(kind); items[0].Name = kind == "Warehouse" ? "Усі склади" : kind == "Cash" ? "Усі каси" : "Усі продавці"; c.ItemsSource = items; c.SelectedValue = id; c.MinHeight = 28; c.FontSize = 12; c.ToolTip = tip; if (c.SelectedIndex < 0) c.SelectedIndex = 0; }
        /// <summary>
        /// Payroll gives the action bar nearly the full width because it holds four buttons, and
        /// other sections cap it at 500 pixels or 55 percent. For a 1000-pixel control that gives
        /// 810 for Payroll and min(500, 550) = 500 elsewhere, and never less than 180.
        /// </summary>
        private void UpdateActionWidth()
        {
            _actions.MaxWidth = Math.Max(
                180,
                _sectionKey == "Payroll"
                    ? ActualWidth - 190
                    : Math.Min(500, ActualWidth * 0.55));
        }

        private void SelectSection(string key)
        {
            // Unknown keys throw ArgumentException rather than leaving _sectionKey pointing at a
            // section Render cannot build.
            if (!Sections.Contains(key))
                throw new ArgumentException("Невідомий розділ кабінету.");

            _sectionKey = key;
            ActivateSection();
        }

        /// <summary>
        /// Payroll needs no snapshot, so it cancels any analytics load, renders (which starts a new
        /// history load) and then points CurrentLoad at that history task, so awaiting callers wait
        /// for it. Other sections load only if nothing is loaded yet; otherwise they re-render the
        /// existing snapshot.
        /// </summary>
        private void ActivateSection()
        {
            if (!_ready)
                return;

            _query.Section = _sectionKey;
            // Bumping this on every switch invalidates a payroll history load still running when
            // the user leaves Payroll or enters it again.
            _payrollGeneration++;
            if (_query.Section == "Payroll")
            {
                _generation++; _cancel?.Cancel();
                Render();
                CurrentLoad = CurrentPayrollLoad;
            }
            else if (_data == null)
                CurrentLoad = ReloadAsync();
            else
                Render();
            SavePrefs();
        }

        private void UpdateSectionNavigation()
        {
            foreach (var pair in _sectionButtons)
            {
                // The selected button gets the primary modern style and semibold weight. With the
                // classic interface every button shares the secondary style, and only the weight
                // marks the selection.
                bool selected = pair.Key == _sectionKey;
                pair.Value.Style = FindResource(
                    AppearanceSettingsService.IsModernInterfaceActive
                        ? selected ? "ModernButtonStyle" : "ModernSecondaryButtonStyle"
                        : "SecondaryButton") as Style;
                pair.Value.FontWeight = selected
                    ? FontWeights.SemiBold
                    : FontWeights.Normal;
            }
            UpdateActionWidth();
        }

        /// <summary>
        /// The Custom value is written with _changing set, so the period handler neither recomputes
        /// dates nor reloads. ReloadAsync later reads the period from the combo box.
        /// </summary>
        private void DatesChanged() { if (!_ready || _changing) return; _changing = true; _period.SelectedValue = "Custom"; _changing = false; _status.Text = "Дати змінено. Натисніть «Оновити»."; }
        /// <summary>
        /// The chart settings are written to both the live query and the loaded snapshot's Query,
        /// since Draw reads Metric and Lines from _query and Comparison from _data.Query.
        /// </summary>
        private void GraphChanged() { if (!_ready) return; _query.Grouping = PayrollUi.Key(_grouping); _query.Metric = PayrollUi.Key(_metric); _query.Lines = _lines.IsChecked == true; if (_data != null) { _data.Query.Grouping = _query.Grouping; _data.Query.Metric = _query.Metric; _data.Query.Lines = _query.Lines; } Render(); SavePrefs(); }

        /// <summary>
        /// Each call gets a new version number and cancels the previous token, so only the most
        /// recent call can apply its snapshot. Missing dates throw InvalidOperationException, which
        /// the catch below shows in place of the content.
        /// </summary>
        public async Task ReloadAsync()
        {
            var version = ++_generation;
            _cancel?.Cancel();
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            try
            {
                _query.Range.Period = PayrollUi.Key(_period);
                if (_from.SelectedDate == null)
                    throw new InvalidOperationException("Оберіть початок періоду.");
                _query.Range.FromLocal = _from.SelectedDate.Value.Date;
                if (_to.SelectedDate == null)
                    throw new InvalidOperationException("Оберіть кінець періоду.");
                // The selected last day becomes an exclusive end by adding one day, so a range
                // covering a single day spans one full day.
                _query.Range.ToLocalExclusive = _to.SelectedDate.Value.Date.AddDays(1);
                _query.Range.AsOfLocal = DateTime.Now;
                _query.Comparison = PayrollUi.Key(_comparison);
                // Any selected value that is not a long becomes null here.
                _query.Range.WarehouseId = _warehouse.SelectedValue as long?;
                _query.Range.CashRegisterId = _cash.SelectedValue as long?;
                _query.Range.UserId = _seller.SelectedValue as long?;
                // The worker gets a validated copy, so edits made to _query while the load runs
                // cannot change the query in use.
                var query = _query.Copy();
                query.Validate();
                _status.Text = "Оновлюю локальні дані…";
                // The payroll page has its own history load. Render starts it and this call only
                // awaits it, without touching the snapshot.
                if (_sectionKey == "Payroll")
                {
                    Render();
                    await CurrentPayrollLoad;
                    SavePrefs();
                    return;
                }
                // The placeholder appears only when nothing is loaded yet; on a reload the
                // previous data stays visible until the new snapshot arrives.
                if (_data == null)
                    Render();
                var snapshot = await Task.Run(() => _repo.Load(_actor, query, token), token);
                // A newer call or an Unload has bumped the generation, so this result is dropped
                // rather than overwriting newer state.
                if (version != _generation)
                    return;
                _data = snapshot;
                Render();
                SavePrefs();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from stale calls are ignored. A current failure clears _data so that the
                // next section switch triggers a fresh load.
                if (version != _generation)
                    return;
                _data = null;
                _content.Content = ModernWorkspaceUi.Text("Не вдалося сформувати кабінет: " + ex.Message, 13, false, "TextBrush");
                _status.Text = "Перевірте параметри та повторіть оновлення.";
            }
        }

        /// <summary>
        /// A failed save only shows its message in the status line and does not undo the load or
        /// change that called it.
        /// </summary>
        private void SavePrefs()
        {
            try
            {
                _prefs.Save(_actor, _query);
            }
            catch (Exception ex)
            {
                _status.Text = "Не вдалося зберегти параметри: " + ex.Message;
            }
        }
        /// <summary>
        /// Rebuilds the action bar and the content for _sectionKey. Any exception, including a
        /// failed access check, replaces the content with its message rather than propagating.
        /// </summary>
        private void Render()
        {
            if (!_ready)
                return;
            try
            {
                DirectorAccess.Demand(_actor);
                _actions.Children.Clear();
                // Clearing _table keeps Filter and Export from acting on the previous section's
                // grid until Table assigns a new one.
                _table = null;
                string section = _sectionKey;
                UpdateSectionNavigation();
                // The category filter applies to Products and Stock, the state filter only to
                // Stock.
                _category.Visibility = section == "Products" || section == "Stock"
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                _state.Visibility = section == "Stock" ? Visibility.Visible : Visibility.Collapsed;
                _filters.ColumnDefinitions[1].Width = _category.Visibility == Visibility.Visible ? new GridLength(160) : new GridLength(0);
                _filters.ColumnDefinitions[2].Width = _state.Visibility == Visibility.Visible ? new GridLength(170) : new GridLength(0);
                // Payroll is handled before the _data check, so it works while analytics are still
                // loading or after they failed.
                if (section == "Payroll")
                {
                    Payroll();
                    return;
                }
                if (_data == null)
                {
                    _content.Content = ModernWorkspaceUi.Text(
                        "Завантажую показники. Розділи доступні одразу; умови зарплатні не потребують очікування аналітики.", 13, false, "TextBrush");
                    return;
                }
                // Table arguments come in triples: header, property path with an optional
                // "|format" suffix, and width, where "*" is a star column. Products and Stock show
                // the same rows with different columns.
                if (section == "Overview") Overview();
                else if (section == "Trend") Trend();
                else if (section == "Products") Table(_data.Products.Rows, "Код", "InternalCode", "65", "Товар", "ProductName", "*", "Категорія", "CategoryName", "140", "Продано", "SoldQuantity|N3", "85", "Повернено", "ReturnedQuantity|N3", "85", "Виручка", "NetRevenue|N2", "115", "Вал. прибуток", "GrossProfit|N2", "115", "Маржа, %", "MarginPercent|N1", "85", "ABC", "AbcClass", "45");
                else if (section == "Categories") Table(_data.Products.Categories, "Категорія", "CategoryName", "*", "Товарів", "ProductCount", "85", "Виручка", "NetRevenue|N2", "125", "Вал. прибуток", "GrossProfit|N2", "125", "Маржа, %", "MarginPercent|N1", "90", "Зміна виручки", "RevenueChange|N2", "130");
                else if (section == "Sellers") Table(_data.Sellers, "Продавець", "Name", "*", "Чеків", "Receipts", "75", "Виручка", "Revenue|N2", "125", "Вал. прибуток", "Profit|N2", "125", "Середній чек", "Average|N2", "115", "Повернення", "ReturnAmount|N2", "115", "Знижки", "Discount|N2", "110");
                else if (section == "Cash") Table(_data.Shifts, "Зміна", "Id", "65", "Працівник", "Employee", "*", "Каса", "Register", "140", "Відкрито", "StartDisplay", "155", "Закрито", "EndDisplay", "155", "Початок", "Opening|N2", "100", "Фактично", "Actual|N2", "100", "Різниця", "Difference|N2", "95");
                else if (section == "Stock") Table(_data.Products.Rows, "Код", "InternalCode", "65", "Товар", "ProductName", "*", "Категорія", "CategoryName", "140", "Залишок зараз", "Stock|N3", "120", "Мінімум", "MinimumStock|N3", "100", "Вартість запасу", "InventoryCost|N2", "125", "Останній продаж", "LastSaleDisplay", "130", "Стан", "State", "160");
                else if (section == "Debts") Table(_data.Debts, "Контрагент", "Name", "*", "Тип", "Kind", "160", "Поточний борг, грн", "Amount|N2", "160");
                else if (section == "Payroll") Payroll();
                else if (section == "Network") Network();
                // The status line uses the snapshot's own query, so it describes the loaded data
                // even if the pickers have since changed. Filter then applies the current search
                // and filters to the new table.
                _status.Text = _data.Query.Range.FromLocal.ToString("dd.MM.yyyy") + " — " + _data.Query.Range.EffectiveTo.ToString("dd.MM.yyyy HH:mm") + " · оновлено " + _data.CapturedAt.ToString("HH:mm") + " · валовий, не чистий прибуток. Запаси/борги/мережа — поточні; каса/продавець не звужують їх. Час — власник відкриття зміни. Пошук — лише таблиця.";
                Filter();
            }
            catch (Exception ex) { _content.Content = ModernWorkspaceUi.Text(ex.Message, 13, false, "TextBrush"); _status.Text = "Доступ або формування даних недоступні."; }
        }
        /// <summary>
        /// Builds the grid for the current section, keyed by section and actor id, and makes it the
        /// content. Double-clicking a data row opens a product card after a products.view
        /// permission check, or the saved payroll calculation. Clicks on headers or empty space hit
        /// no DataGridRow and do nothing.
        /// </summary>
        private void Table(IEnumerable rows, params string[] columns)
        {
            _table = ReplenishmentUi.Table("Director" + _sectionKey + _actor.Id.ToString(), columns);
            _table.ItemsSource = rows;
            _table.MouseDoubleClick += delegate (object s, MouseButtonEventArgs e)
            {
                if (ItemsControl.ContainerFromElement(_table, e.OriginalSource as DependencyObject) is DataGridRow)
                    try
                    {
                        if (_table.SelectedItem is AnalyticsProductRow product)
                        {
                            PermissionService.Demand(_actor, "products.view", "відкрити картку товару");
                            var info = new ProductInfoWindow(_actor, product.ProductId);
                            info.Owner = Window.GetWindow(this);
                            info.ShowDialog();
                        }
                        else if (_table.SelectedItem is PayrollDocument payroll)
                            ShowPayroll(payroll);
                    }
                    catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
            };
            _content.Content = _table;
        }
        /// <summary>
        /// The filter is set on the default collection view of ItemsSource, so it shapes both what
        /// the grid shows and the Items that Export writes. Category and state apply only to
        /// AnalyticsProductRow rows; every row type goes through the text search.
        /// </summary>
        private void Filter()
        {
            if (_table?.ItemsSource == null)
                return;
            long? category = _category.SelectedValue as long?;
            string state = PayrollUi.Key(_state);
            string section = _sectionKey;
            ICollectionView view = CollectionViewSource.GetDefaultView(_table.ItemsSource);
            view.Filter = o =>
            {
                var row = o as AnalyticsProductRow;
                if (row != null)
                {
                    // A row with no category is compared as 0, so it is hidden whenever a category
                    // is chosen.
                    if (category.HasValue && row.CategoryId.GetValueOrDefault() != category.Value)
                        return false;
                    if (section == "Stock")
                    {
                        // Each state pairs with one test: Critical keeps critical rows, Dormant
                        // keeps dormant ones, Negative keeps stock below zero, Inactive keeps
                        // inactive products, and All removes nothing.
                        if (state == "Critical" && !row.IsCritical || state == "Dormant" && !row.IsDormant || state == "Negative" && row.Stock >= 0m || state == "Inactive" && row.IsActive)
                            return false;
                    }
                }
                // The search text is compared with all of the row's public string properties
                // joined by spaces; numeric columns such as revenue are not searched.
                return string.IsNullOrWhiteSpace(_search.Text) || SearchTextMatcher.NormalizedContains(string.Join(" ", o.GetType().GetProperties().Where(x => x.PropertyType == typeof(string)).Select(x => Convert.ToString(x.GetValue(o, null)))), _search.Text);
            };
            view.Refresh();
        }

        /// <summary>
        /// Cards follow the saved order from _query.Cards, with unknown keys and duplicates dropped
        /// and at most 14 shown, four per row. Below them the chart takes two thirds of the width
        /// and a scrollable attention panel the rest.
        /// </summary>
        private void Overview()
        {
            _actions.Children.Add(ReplenishmentUi.Button("Блоки та порядок", Layout));
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            var cards = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 4) };
            foreach (var key in (_query.Cards ?? new List<string>()).Where(CardNames.ContainsKey).Distinct().Take(14))
            {
                string value = CardValue(key);
                var panel = new StackPanel();
                panel.Children.Add(ModernWorkspaceUi.Text(CardNames[key], 11, false, "TextBrush"));
                panel.Children.Add(ModernWorkspaceUi.Text(value, 17, true, "TextBrush"));
                var card = new Border { Child = panel, Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(0, 0, 4, 4), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
                card.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
                card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                cards.Children.Add(card);
            }
            grid.Children.Add(cards);
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.Children.Add(Graph());
            var side = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                Children =
                {
                    ModernWorkspaceUi.Text("Потребує уваги", 16, true, "TextBrush")
                }
            };
            ModernWorkspaceUi.Field(side, "Критичний залишок", _data.Products.Rows.Count(x => x.IsCritical).ToString());
            ModernWorkspaceUi.Field(side, "Від'ємний залишок", _data.Products.Rows.Count(x => x.Stock < 0m).ToString());
            ModernWorkspaceUi.Field(side, "Без продажів 60+ днів", _data.Products.Rows.Count(x => x.IsDormant).ToString());
            ModernWorkspaceUi.Field(side, "ПРРО: черга чеків", _data.FiscalPending.ToString());
            ModernWorkspaceUi.Field(side, "ПРРО: проблемні чеки", _data.FiscalReview.ToString());
            side.Children.Add(ModernWorkspaceUi.Text("Порівняння виручки", 14, true, "TextBrush"));
            ModernWorkspaceUi.Field(side, "Поточний період", _data.Revenue.ToString("N2") + " грн");
            // With no comparison chosen, the compared amount and the change show placeholders
            // instead of a zero difference.
            ModernWorkspaceUi.Field(side, "Порівнюваний", _data.Query.Comparison == "None" ? "Не обрано" : _data.PreviousRevenue.ToString("N2") + " грн");
            ModernWorkspaceUi.Field(side, "Зміна", _data.Query.Comparison == "None" ? "—" : (_data.Revenue - _data.PreviousRevenue).ToString("N2") + " грн");
            side.Children.Add(ModernWorkspaceUi.Text("Поточний запас оцінено за закупівельною ціною картки, не FIFO. " +
                "Середній чек — продажі після знижок / кількість чеків, без віднімання повернень. ПРРО — локальна черга чеків, не перевірка фізичного MINI-T400.", 11, false, "TextBrush"));
            var sideScroll = ModernWorkspaceUi.Scroll(side);
            Grid.SetColumn(sideScroll, 1);
            content.Children.Add(sideScroll);
            Grid.SetRow(content, 1);
            grid.Children.Add(content);
            _content.Content = grid;
        }
        /// <summary>
        /// Formats one card from the snapshot. Debts are split by exact Kind captions, the discount
        /// card sums event discounts, and an unknown key shows a dash.
        /// </summary>
        private string CardValue(string key) { switch (key) { case "Revenue": return _data.Revenue.ToString("N2") + " грн"; case "Profit": return _data.Profit.ToString("N2") + " грн"; case "Receipts": return _data.Receipts.ToString("N0"); case "Average": return _data.Average.ToString("N2") + " грн"; case "Returns": return _data.Returns.ToString("N2") + " грн"; case "Discount": return _data.Events.Sum(x => x.Discount).ToString("N2") + " грн"; case "Margin": return _data.Margin?.ToString("N1") + " %"; case "Stock": return _data.Products.InventoryCost.ToString("N2") + " грн"; case "CustomerDebt": return _data.Debts.Where(x => x.Kind == "Клієнт").Sum(x => x.Amount).ToString("N2") + " грн"; case "SupplierDebt": return _data.Debts.Where(x => x.Kind == "Постачальник").Sum(x => x.Amount).ToString("N2") + " грн"; case "Critical": return _data.Products.Rows.Count(x => x.IsCritical).ToString(); case "Dormant": return _data.Products.Rows.Count(x => x.IsDormant).ToString(); case "Cash": return _data.CashBalance.ToString("N2") + " грн"; case "Fiscal": return _data.FiscalReview.ToString(); default: return "—"; } }

        /// <summary>
        /// The same grouping, metric and lines controls are reused on every render. A WPF element
        /// can have only one parent, so each is removed from its old panel before being placed in
        /// the new header. The canvas redraws whenever its size changes, which also gives the first
        /// draw.
        /// </summary>
        private FrameworkElement Graph()
        {
            var wrap = new Grid();
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            wrap.RowDefinitions.Add(new RowDefinition());
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foreach (Control control in new Control[] { _grouping, _metric, _lines })
                if (control.Parent is Panel panel)
                    panel.Children.Remove(control);
            AddColumns(header, _grouping, _metric, _lines);
            wrap.Children.Add(header);
            var canvas = new Canvas { ClipToBounds = true, MinHeight = 80, Margin = new Thickness(0, 4, 0, 0) };
            canvas.SizeChanged += delegate (object s, SizeChangedEventArgs e) { Draw(canvas); };
            Grid.SetRow(canvas, 1);
            wrap.Children.Add(canvas);
            return wrap;
        }
        private void Draw(Canvas canvas)
        {
            canvas.Children.Clear();
            // Nothing is drawn below 100 by 80 pixels or when there are no points, and the canvas
            // is left empty.
            if (_data == null || canvas.ActualWidth < 100 || canvas.ActualHeight < 80)
                return;
            var points = DirectorRepository.Points(_data);
            if (points.Count == 0)
                return;
            decimal[] values = points.Select(p => p.Value(_query.Metric)).ToArray();
            decimal[] previous = points.Select(p => p.Previous).ToArray();
            bool comparison = _data.Query.Comparison != "None";
            // The value range always includes zero, so bars grow from a baseline, and it includes
            // comparison values when comparison is on. When every value is equal, for example all
            // zero, max is raised by 1 so the scale divides by 1 and not by 0.
            decimal min = Math.Min(0m, (comparison ? values.Concat(previous) : values).Min());
            decimal max = Math.Max(0m, (comparison ? values.Concat(previous) : values).Max());
            if (max == min)
                max = min + 1;
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            double bottom = height - 48;
            double left = 54;
            double graphWidth = width - left - 6;
            // Maps a value to a pixel row with a 12-pixel top margin. For a 200-pixel canvas,
            // bottom is 152; with min 0 and max 100, the value 100 sits at 12, 50 at 88 and 0 at
            // 164, leaving room for the axis labels at 172 and the legend at 187.
            Func<decimal, double> y = v => 12 + (double)((max - v) / (max - min)) * bottom;
            double zero = y(0);
            // Five gridlines at 0, 25, 50, 75 and 100 percent of the range, each labelled on the
            // left.
            for (int i = 0; i <= 4; i++)
            {
                decimal value = min + (max - min) * i / 4;
                double yy = y(value);
                canvas.Children.Add(new Line
                {
                    X1 = left,
                    X2 = width,
                    Y1 = yy,
                    Y2 = yy,
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 0.5
                });
                var label = ModernWorkspaceUi.Text(value.ToString("0.#"), 10, false, "TextBrush");
                Canvas.SetLeft(label, 0);
                Canvas.SetTop(label, yy - 6);
                canvas.Children.Add(label);
            }
            // Aims at about one axis label per 70 pixels. With a 700-pixel plot there are 10 label
            // slots, so 30 points give a step of 3 and every third point is labelled.
            int labelStep = Math.Max(1, (int)Math.Ceiling(points.Count / Math.Max(1.0, graphWidth / 70.0)));
            Point? previousCurrentPoint = null, previousPreviousPoint = null;
            for (int index = 0; index < points.Count; index++)
            {
                // Each point sits in the centre of its equal slot, graphWidth / count wide.
                double x = left + graphWidth * (index + 0.5) / points.Count, yValue = y(values[index]);
                string tip = points[index].Label + " · " + values[index].ToString("N2") + (comparison ? " · порівняння " + previous[index].ToString("N2") : "");
                var dot = new Ellipse
                {
                    Width = 5,
                    Height = 5,
                    Fill = Brushes.MediumPurple,
                    ToolTip = tip
                };
                Canvas.SetLeft(dot, x - 2.5);
                Canvas.SetTop(dot, yValue - 2.5);
                canvas.Children.Add(dot);
                if (_query.Lines)
                {
                    // In line mode each dot joins the previous one, and the first point has
                    // nothing to join.
                    if (previousCurrentPoint != null)
                        canvas.Children.Add(new Line
                        {
                            X1 = previousCurrentPoint.Value.X,
                            Y1 = previousCurrentPoint.Value.Y,
                            X2 = x,
                            Y2 = yValue,
                            Stroke = Brushes.MediumPurple,
                            StrokeThickness = 2
                        });
                }
                else
                {
                    // The bar spans from the zero line to the value, so negative values hang below
                    // zero; its width is 65 percent of a slot, at least one pixel.
                    var bar = new Rectangle
                    {
                        Width = Math.Max(1, graphWidth / points.Count * 0.65),
                        Height = Math.Max(1, Math.Abs(zero - yValue)),
                        Fill = Brushes.MediumPurple,
                        Opacity = 0.85,
                        ToolTip = tip
                    };
                    Canvas.SetLeft(bar, x - bar.Width / 2);
                    Canvas.SetTop(bar, Math.Min(yValue, zero));
                    canvas.Children.Add(bar);
                }
                previousCurrentPoint = new Point(x, yValue);
                // The comparison series is always drawn as a dashed grey line, whether the current
                // series uses bars or lines.
                if (comparison)
                {
                    double yPrevious = y(previous[index]);
                    if (previousPreviousPoint != null)
                        canvas.Children.Add(new Line
                        {
                            X1 = previousPreviousPoint.Value.X,
                            Y1 = previousPreviousPoint.Value.Y,
                            X2 = x,
                            Y2 = yPrevious,
                            Stroke = Brushes.SlateGray,
                            StrokeThickness = 1,
                            StrokeDashArray = { 4, 3 }
                        });
                    previousPreviousPoint = new Point(x, yPrevious);
                }
                if (index % labelStep == 0)
                {
                    var lab = ModernWorkspaceUi.Text(points[index].Label, 10, false, "TextBrush");
                    Canvas.SetLeft(lab, Math.Max(left, x - 24));
                    Canvas.SetTop(lab, height - 28);
                    canvas.Children.Add(lab);
                }
            }
            var legend = ModernWorkspaceUi.Text(comparison ? "Фіолетовий — поточний · сірий — порівняння" : "Фіолетовий — поточний період", 10, false, "TextBrush");
            Canvas.SetLeft(legend, left);
            Canvas.SetTop(legend, height - 13);
            canvas.Children.Add(legend);
        }

        /// <summary>
        /// Table sets the grid as the content first, so the content is cleared before the grid is
        /// moved into a two-row layout with the chart above it.
        /// </summary>
        private void Trend()
        {
            Table(DirectorRepository.Points(_data), "Період", "Label", "*", "Виручка", "Revenue|N2", "125", "Вал. прибуток", "Profit|N2", "125", "Чеків", "Receipts", "80", "Повернення", "Returns|N2", "120", "Порівняння показника", "Previous|N2", "180");
            _content.Content = null;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.Children.Add(Graph());
            Grid.SetRow(_table, 1);
            grid.Children.Add(_table);
            _content.Content = grid;
        }

        /// <summary>
        /// Loads the actor's payroll documents on a worker thread, keeps those for the selected
        /// seller if one is set, and keeps those whose period overlaps the range. Both ends are
        /// half-open, so a document touching any day of the range counts. Results apply only if the
        /// generation, the table and the section are all still current.
        /// </summary>
        private async Task LoadPayrollDocumentsAsync(
            DataGrid table,
            AnalyticsQuery range,
            int generation)
        {
            try
            {
                var documents = await Task.Run(
                    () => _payroll.Documents(_actor)
                        .Where(document => !range.UserId.HasValue
                            || document.EmployeeId == range.UserId.Value)
                        .Where(document => document.FromLocal < range.ToLocalExclusive
                            && document.ToLocalExclusive > range.FromLocal)
                        .ToList());
                if (generation != _payrollGeneration
                    || !ReferenceEquals(table, _table)
                    || _sectionKey != "Payroll")
                    return;
                table.ItemsSource = documents;
                _payrollHistoryReady = true;
                Filter();
                _status.Text = "Зарплатня · " + range.FromLocal.ToString("dd.MM.yyyy")
                    + " — " + range.ToLocalExclusive.AddDays(-1).ToString("dd.MM.yyyy")
                    + " · документів: " + documents.Count
                    + ". Умови профілів також доступні в Налаштування → Зарплатня.";
            }
            catch (Exception ex)
            {
                // Failures are reported only for a load that is still current, and the status
                // notes that condition settings still work.
                if (generation == _payrollGeneration && ReferenceEquals(table, _table))
                    _status.Text = "Не вдалося завантажити історію зарплатні: " + ex.Message
                        + ". Налаштування умов залишаються доступними.";
            }
        }

        /// <summary>
        /// The history table starts empty, so the page and its buttons work before documents
        /// arrive, and export stays blocked until they do. The load receives a copy of the range
        /// and a fresh generation number.
        /// </summary>
        private void Payroll()
        {
            _payrollHistoryReady = false;
            Table(
                new List<PayrollDocument>(),
                "№", "Id", "55", "Працівник", "Employee", "*", "Період", "Period", "205",
                "Статус", "StatusDisplay", "150", "Нараховано", "Accrued|N2", "110",
                "До виплати", "Payable|N2", "110", "Виплачено", "PaidAmount|N2", "110",
                "Автор", "Author", "140", "Створено", "At", "145");
            _actions.Children.Add(ReplenishmentUi.Button("Розрахувати", () =>
            {
                try
                {
                    // The calculation window gets the inclusive last day and the selected seller.
                    // Confirming it re-renders, which reloads the history.
                    var w = new PayrollCalculationWindow(
                        _actor,
                        _query.Range.FromLocal,
                        _query.Range.ToLocalExclusive.AddDays(-1),
                        _seller.SelectedValue as long?);
                    w.Owner = Window.GetWindow(this);
                    if (w.ShowDialog() == true)
                        Render();
                }
                catch (Exception ex)
                {
                    ReplenishmentUi.Error(this, ex);
                }
            }, true));
            var rulesButton = ReplenishmentUi.Button("Умови працівника", EditPayrollRule);
            rulesButton.Name = "DirectorEmployeeConditionsButton";
            _actions.Children.Add(rulesButton);
            _actions.Children.Add(ReplenishmentUi.Button("Скасувати розрахунок", () =>
            {
                try
                {
                    // A selected document is required. The dialog warns that the history stays and
                    // that a cash payout is not reversed by this action.
                    var selected = _table.SelectedItem as PayrollDocument
                        ?? throw new InvalidOperationException("Оберіть невиплачений розрахунок.");
                    var reason = ReplenishmentUi.Input("");
                    var panel = new StackPanel { Margin = new Thickness(12) };
                    panel.Children.Add(ModernWorkspaceUi.Text(
                        "Скасувати #" + selected.Id
                        + "? Історія залишиться. Виплату з каси ця дія не повертає.", 12, false, "TextBrush"));
                    ReplenishmentUi.Field(panel, "Причина *", reason);
                    var cancelDialog = new Window
                    {
                        Owner = Window.GetWindow(this)
                    };
                    panel.Children.Add(ReplenishmentUi.Button("Скасувати документ", () =>
                    {
                        // If Cancel throws, the error is shown over the dialog and the dialog
                        // stays open, so the reason can be corrected and tried again.
                        try
                        {
                            _payroll.Cancel(_actor, selected.Id, reason.Text);
                            cancelDialog.DialogResult = true;
                        }
                        catch (Exception ex)
                        {
                            ReplenishmentUi.Error(cancelDialog, ex);
                        }
                    }, true));
                    PayrollUi.Dialog(cancelDialog, "Скасування розрахунку", panel, 550, 270);
                    if (cancelDialog.ShowDialog() == true)
                        Render();
                }
                catch (Exception ex)
                {
                    ReplenishmentUi.Error(this, ex);
                }
            }));
            // Opens the payroll policy settings in a dialog; the page is not re-rendered
            // afterwards.
            _actions.Children.Add(ReplenishmentUi.Button("Дозвіл самовиплати", () =>
            {
                try
                {
                    DirectorAccess.Demand(_actor);
                    var settingsDialog = new Window { Owner = Window.GetWindow(this) };
                    PayrollUi.Dialog(settingsDialog,
                        "Налаштування зарплатні",
                        ModernWorkspaceUi.Scroll(new PayrollPolicySettingsView(_actor)),
                        720, 440);
                    settingsDialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    ReplenishmentUi.Error(this, ex);
                }
            }));
            _status.Text = "Умови працівника доступні одразу. Завантажую історію зарплатні…";
            CurrentPayrollLoad = LoadPayrollDocumentsAsync(
                _table, _query.Range.Copy(), ++_payrollGeneration);
        }

        /// <summary>
        /// Shows a saved calculation from the snapshot stored with the document, not a new
        /// calculation, along with its author, payout, adjustment and cancellation details and a
        /// grid of daily turnover and bonus. A missing paid amount shows a dash.
        /// </summary>
        private void ShowPayroll(PayrollDocument d)
        {
            DirectorAccess.Demand(_actor);
            var preview = PayrollRepository.ReadSnapshot(d.Snapshot);
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(ModernWorkspaceUi.Text(
                "Розрахунок #" + d.Id + " · " + d.StatusDisplay,
                18, true, "TextBrush"));
            panel.Children.Add(PayrollUi.Summary(preview));
            panel.Children.Add(ModernWorkspaceUi.Text(
                "Зафіксовано: " + d.Author + " · " + d.At
                + "\nПричина уточнень: " + preview.Input.Reason
                + "\nВиплачено: " + (d.PaidAmount?.ToString("N2") ?? "—")
                + " грн · рух #" + d.CashMovementId
                + "\nПричина коригування: " + d.AdjustmentReason
                + "\nСкасування: " + d.CancelReason,
                12, false, "TextBrush"));
            var daily = ReplenishmentUi.Table(
                "SavedPayrollDaily",
                "Дата", "DayDisplay", "100",
                "Оборот", "Turnover|N2", "140",
                "Бонус", "StepBonus|N2", "130");
            daily.ItemsSource = preview.Facts.Daily;
            daily.Height = 200;
            panel.Children.Add(daily);
            var savedDialog = new Window { Owner = Window.GetWindow(this) };
            PayrollUi.Dialog(savedDialog, "Зафіксований розрахунок",
                ModernWorkspaceUi.Scroll(panel), 760, 600);
            savedDialog.ShowDialog();
        }

        /// <summary>
        /// Shows only local sync state: settings, queue counters and one row per business day of
        /// the loaded range, using the inclusive last day. Render calls this only after its _data
        /// null check. Rows are anonymous objects, so the reflection-based search still finds their
        /// string properties.
        /// </summary>
        private void Network()
        {
            DirectorAccess.Demand(_actor);
            var s = new CloudSyncSettingsService().Load();
            var repo = new SyncRepository();
            var stats = repo.GetStats();
            var page = new Grid();
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition());
            var intro = new StackPanel();
            intro.Children.Add(ModernWorkspaceUi.Text(
                "Мережа: ця локальна точка", 18, true, "TextBrush"));
            intro.Children.Add(ModernWorkspaceUi.Text(
                (s.Enabled ? "Cloud увімкнено" : "Cloud вимкнено")
                + " · " + (new CloudSyncSettingsService().IsEnrolled()
                    ? "ПК підключено" : "ПК не підключено")
                + " · у черзі " + stats.Pending
                + " · повтор " + stats.Retry
                + " · помилки " + stats.Failed
                + " · передано " + stats.Sent,
                12, false, "TextBrush"));
            intro.Children.Add(ModernWorkspaceUi.Text(
                "Тут лише локальні підтвердження передачі, не вигаданий звіт інших магазинів. "
                + "Відкриття сторінки не виконує синхронізацію й не надсилає дані. "
                + "Вебкабінет має власну авторизацію.",
                11, false, "TextBrush"));
            page.Children.Add(intro);
            Table(repo.GetDayStates(
                _data.Query.Range.FromLocal.Date,
                _data.Query.Range.ToLocalExclusive.AddDays(-1).Date)
                .Select(x => new
                {
                    Day = x.BusinessDate,
                    Status = SyncCaption(x.Status),
                    Attempts = x.AttemptCount,
                    Success = x.LastSuccessAtUtc?.ToLocalTime()
                        .ToString("dd.MM.yyyy HH:mm") ?? "—",
                    Pending = x.IsPending ? "Очікує передачі" : "Підтверджено"
                })
                .ToList(),
                "День", "Day", "110", "Стан", "Status", "*", "Спроб", "Attempts", "90",
                "Останнє підтвердження", "Success", "200", "Зміни", "Pending", "160");
            _content.Content = null;
            Grid.SetRow(_table, 1);
            page.Children.Add(_table);
            _content.Content = page;
            _actions.Children.Add(ReplenishmentUi.Button("Мережа / Cloud", () =>
            {
                try
                {
                    DirectorAccess.Demand(_actor);
                    var settings = new SettingsView(_actor);
                    settings.OpenDashboardSection("Cloud");
                    var window = new Window { Owner = Window.GetWindow(this) };
                    PayrollUi.Dialog(window, "Мережа / Cloud", settings, 1080, 720);
                    window.ShowDialog();
                }
                catch (Exception ex)
                {
                    ReplenishmentUi.Error(this, ex);
                }
            }));
            _actions.Children.Add(ReplenishmentUi.Button("Вебкабінет", () =>
            {
                try
                {
                    CloudSyncService.OpenDirectorCabinet(_actor);
                }
                catch (Exception ex)
                {
                    ReplenishmentUi.Error(this, ex);
                }
            }));
        }

        /// <summary>
        /// Maps sync status codes to captions: Synced and Sent share one, Failed and Error share
        /// another, and any other value, including null, gets the default caption.
        /// </summary>
        private static string SyncCaption(string value)
        {
            switch (value)
            {
                case "Synced":
                case "Sent":
                    return "Передано";
                case "Sending":
                    return "Передається";
                case "Pending":
                    return "Очікує";
                case "Retry":
                    return "Повтор";
                case "Failed":
                case "Error":
                    return "Потребує уваги";
                default:
                    return "Немає підтвердження";
            }
        }
        /// <summary>
        /// Lists saved cards first in their saved order, then every other known card unchecked.
        /// Because refresh rebuilds the checkboxes, the check states are captured before each move,
        /// so reordering keeps the user's choices. Apply saves the checked keys in list order,
        /// which becomes the overview's card order.
        /// </summary>
        private void Layout()
        {
            try
            {
                DirectorAccess.Demand(_actor);
                var rows = (_query.Cards ?? new List<string>()).Where(CardNames.ContainsKey)
                    .Distinct().Concat(CardNames.Keys.Except(_query.Cards ?? new List<string>())).ToList();
                var selected = (_query.Cards ?? new List<string>()).ToList();
                var list = new ListBox { MinHeight = 200 };
                Action refresh = () =>
                {
                    list.ItemsSource = null;
                    list.ItemsSource = rows.Select(x => new CheckBox
                    {
                        Content = CardNames[x],
                        Tag = x,
                        IsChecked = selected.Contains(x)
                    }).ToList();
                };
                refresh();
                var panel = new Grid { Margin = new Thickness(12) };
                panel.RowDefinitions.Add(new RowDefinition());
                panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                panel.Children.Add(list);
                var d = new Window { Owner = Window.GetWindow(this) };
                var buttons = new WrapPanel();
                Action capture = () => selected = list.Items.Cast<CheckBox>().Where(x => x.IsChecked == true)
                    .Select(x => (string)x.Tag).ToList();
                Action<int> move = delta =>
                {
                    int index = list.SelectedIndex;
                    // Moves outside the list are ignored; for example Up on the first item or Down
                    // on the last does nothing.
                    if (index < 0 || index + delta < 0 || index + delta >= rows.Count)
                        return;
                    capture();
                    string item = rows[index];
                    rows.RemoveAt(index);
                    rows.Insert(index + delta, item);
                    refresh();
                    list.SelectedIndex = index + delta;
                };
                buttons.Children.Add(ReplenishmentUi.Button("Вище", () => move(-1)));
                buttons.Children.Add(ReplenishmentUi.Button("Нижче", () => move(1)));
                buttons.Children.Add(ReplenishmentUi.Button("Застосувати", () =>
                {
                    capture();
                    _query.Cards = selected;
                    SavePrefs();
                    d.DialogResult = true;
                }, true));
                Grid.SetRow(buttons, 1);
                panel.Children.Add(buttons);
                PayrollUi.Dialog(d, "Блоки огляду · порядок згори донизу", panel, 560, 600);
                if (d.ShowDialog() == true)
                    Render();
            }
            catch (Exception ex)
            {
                ReplenishmentUi.Error(this, ex);
            }
        }

        /// <summary>
        /// Payroll exports only after its history has loaded and uses the live query; other
        /// sections use the snapshot's own query, so the period header matches the rows. Access is
        /// checked again after the save dialog, since the dialog can stay open for a while.
        /// </summary>
        private void Export()
        {
            try
            {
                DirectorAccess.Demand(_actor);
                if (_sectionKey == "Payroll" && !_payrollHistoryReady)
                    throw new InvalidOperationException(
                        "Дочекайтеся завантаження історії зарплатні.");
                DirectorQuery q = _sectionKey == "Payroll"
                    ? _query
                    : _data?.Query ?? throw new InvalidOperationException("Спочатку оновіть кабінет.");
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV|*.csv",
                    FileName = "NorvaFen-Director-" + _sectionKey + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv"
                };
                if (save.ShowDialog(Window.GetWindow(this)) != true)
                    return;
                DirectorAccess.Demand(_actor);
                // The first line declares the semicolon separator for spreadsheet readers,
                // followed by title, period and note cells.
                var lines = new List<string> { "sep=;", AnalyticsCsvExporter.Cell("Кабінет директора · " + SectionNames[Array.IndexOf(Sections, _sectionKey)]), AnalyticsCsvExporter.Cell("Період: " + q.Range.FromLocal.ToString("dd.MM.yyyy") + " — " + q.Range.EffectiveTo.ToString("dd.MM.yyyy HH:mm")), AnalyticsCsvExporter.Cell("Поточні залишки та борги, валовий прибуток. Пошук фільтрує рядки таблиці, не загальні показники.") };
                if (_table != null)
                {
                    // Only visible text columns are written, in their on-screen order. Each value
                    // is read by reflection from the column's binding path, and a column without a
                    // path gives an empty cell. Items already reflect the search filter, so only
                    // the filtered rows are exported.
                    var columns = _table.Columns.OfType<DataGridTextColumn>().Where(x => x.Visibility == Visibility.Visible).OrderBy(x => x.DisplayIndex).ToList();
                    lines.Add(string.Join(";", columns.Select(x => AnalyticsCsvExporter.Cell(x.Header))));
                    foreach (var row in _table.Items.Cast<object>().Where(x => !ReferenceEquals(x, CollectionView.NewItemPlaceholder)))
                        lines.Add(string.Join(";", columns.Select(x => AnalyticsCsvExporter.Cell(row.GetType().GetProperty((x.Binding as Binding)?.Path?.Path ?? "")?.GetValue(row, null)))));
                }
                else
                {
                    // Without a table, as on the overview, each known saved card is written as a
                    // caption and value pair.
                    lines.Add("Показник;Значення");
                    foreach (string key in (_query.Cards ?? new List<string>()).Where(CardNames.ContainsKey))
                        lines.Add(AnalyticsCsvExporter.Cell(CardNames[key]) + ";" + AnalyticsCsvExporter.Cell(CardValue(key)));
                }
                // Written as UTF-8 with a byte-order mark.
                System.IO.File.WriteAllLines(save.FileName, lines, new System.Text.UTF8Encoding(true));
                _status.Text = "Експортовано: " + save.FileName;
            }
            catch (Exception ex)
            {
                ReplenishmentUi.Error(this, ex);
            }
        }

        /// <summary>
        /// Takes the employee from the selected payroll document, otherwise from the seller filter,
        /// and opens that employee's rule editor. If neither gives an id, it opens a list for
        /// choosing an employee.
        /// </summary>
        private void EditPayrollRule()
        {
            try
            {
                var selected = _table.SelectedItem as PayrollDocument;
                long? id = selected?.EmployeeId ?? _seller.SelectedValue as long?;
                if (id != null)
                {
                    var editor = new PayrollRuleWindow(_actor, _payroll.GetRule(_actor, id.Value))
                    {
                        Owner = Window.GetWindow(this)
                    };
                    editor.ShowDialog();
                    return;
                }
                var rulesDialog = new Window { Owner = Window.GetWindow(this) };
                PayrollUi.Dialog(rulesDialog, "Оберіть працівника для налаштування зарплатні",
                    new PayrollEmployeeRulesView(_actor), 760, 350);
                rulesDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ReplenishmentUi.Error(this, ex);
            }
        }

    }
}
