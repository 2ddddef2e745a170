/*
 * Shows a cashier's dashboard: cash-shift state, today's money figures, stock value, items that
 * will soon run out, supplier debts, negative-stock incidents and a daily net-sales chart.
 * ReloadAsync builds a DashboardSnapshot on a thread-pool thread through BuildSnapshot and then
 * writes it to the controls on the UI thread through ApplySnapshot. The _reloadRunning and
 * _reloadPending flags merge overlapping reload requests into one running loop. Reloads start on
 * Loaded, when the 20-second timer sees a new calendar day, after shift open or close, after some
 * dialogs and payments, and after a settings save that changes the chart period. Per-user display
 * settings, loaded in the constructor, control which cards are visible and the chart type and
 * period. The last snapshot is kept so the chart can be redrawn without a new query.
 */
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace NorvaFen.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// The repositories and services belong to this view instance. BuildSnapshot calls several
        /// of them from a thread-pool thread, while the button handlers call them on the UI thread.
        /// </summary>
        private readonly StockRepository _stock = new StockRepository();
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly ReturnRepository _returns = new ReturnRepository();
        private readonly CashRepository _cash = new CashRepository();
        private readonly FiscalRepository _fiscal = new FiscalRepository();
        private readonly SupplierRepository _suppliers = new SupplierRepository();
        private readonly NegativeStockControlRepository _negativeStockControl = new NegativeStockControlRepository();
        private readonly CashFiscalShiftCoordinator _shiftCoordinator = new CashFiscalShiftCoordinator();
        private readonly DashboardDisplaySettingsService _dashboardSettingsService = new DashboardDisplaySettingsService();
        /// <summary>
        /// Ticks every 20 seconds while the view is loaded. Its only job is to notice when the
        /// calendar day changes.
        /// </summary>
        private readonly DispatcherTimer _dayTimer;
        private readonly User _currentUser;
        private readonly bool _canManageSuppliers;
        /// <summary>
        /// The date that the figures on screen belong to. Each timer tick compares it with
        /// DateTime.Today.
        /// </summary>
        private DateTime _displayedDay;
        /// <summary>
        /// Together with _reloadPending, this merges reload requests. Both flags are read and set
        /// only by UI-thread code, either before an await or in its continuation.
        /// </summary>
        private bool _reloadRunning;
        private bool _reloadPending;
        /// <summary>
        /// The current user's settings. BuildSnapshot reads the chart period from it, and the
        /// render methods read the chart type and visibility from it.
        /// </summary>
        private DashboardDisplaySettings _displaySettings;
        /// <summary>
        /// The most recently applied snapshot, so a settings save can redraw the chart without a
        /// new query. It stays null until the first ApplySnapshot.
        /// </summary>
        private DashboardSnapshot _lastSnapshot;

        /// <summary>
        /// Order matters here. InitializeComponent must run before any named control is touched,
        /// and _canManageSuppliers must be set before LoadDashboardDisplaySettings, which uses it
        /// to decide card and checkbox visibility. The timer is created here but starts only on
        /// Loaded.
        /// </summary>
        public DashboardView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            _canManageSuppliers = PermissionService.Has(_currentUser, "suppliers.manage");
            // The shift buttons are enabled only once, here. Their handlers check the permission
            // again before acting.
            DashboardOpenShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            DashboardCloseShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            SupplierDebtsTab.Visibility = _canManageSuppliers ? Visibility.Visible : Visibility.Collapsed;
            LoadDashboardDisplaySettings();
            _displayedDay = DateTime.Today;
            _dayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _dayTimer.Tick += DayTimer_OnTick;
            // Each time the view is loaded, the timer starts if it is stopped and the figures are
            // reloaded, so returning to the dashboard shows fresh data. Unloaded stops the timer,
            // so no ticks arrive while the view is hidden.
            Loaded += async (s, e) =>
            {
                if (!_dayTimer.IsEnabled)
                    _dayTimer.Start();
                await ReloadAsync();
            };
            Unloaded += (s, e) => _dayTimer.Stop();
        }

        /// <summary>
        /// This is an async void timer handler, so any exception from the reload is swallowed here
        /// instead of reaching the dispatcher. An example is an exception thrown while applying a
        /// snapshot, which ReloadAsync itself does not catch.
        /// </summary>
        private async void DayTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                var today = DateTime.Today;
                if (today != _displayedDay)
                {
                    // _displayedDay is updated before the await. A tick that arrives while the
                    // reload is still running therefore sees no day change and does not start a
                    // second reload.
                    _displayedDay = today;
                    await ReloadAsync();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When a reload is already running, the method only sets _reloadPending and returns at
        /// once, so that caller's await ends before fresh data appears. The running call loops: it
        /// clears the flag, builds a snapshot and applies it. If another request came in meanwhile,
        /// it makes one more pass. Any number of requests during one pass therefore cause at most
        /// one extra pass. The loop stops early when the view is unloaded.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (_reloadRunning)
            {
                _reloadPending = true;
                return;
            }

            _reloadRunning = true;
            try
            {
                do
                {
                    _reloadPending = false;
                    DashboardSnapshot snapshot;
                    try
                    {
                        // BuildSnapshot runs off the UI thread and must not touch controls. It
                        // reads only fields such as _displaySettings and _canManageSuppliers.
                        snapshot = await Task.Run(() => BuildSnapshot());
                    }
                    catch (Exception ex)
                    {
                        // The error is shown only while the view is still loaded. The return ends
                        // the loop, so a request that arrived during the failed pass is not
                        // retried. The next ReloadAsync call clears the leftover pending flag when
                        // it starts its own pass.
                        if (IsLoaded)
                        {
                            StatusText.Foreground = (Brush)FindResource("ErrorBrush");
                            StatusText.Text = "Не вдалося завантажити частину статистики: " + ex.Message;
                        }
                        return;
                    }

                    // Skips applying the snapshot when the view was unloaded while it was being
                    // built.
                    if (!IsLoaded)
                        return;
                    ApplySnapshot(snapshot);
                }
                while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so a later call can start
                // a new loop.
                _reloadRunning = false;
            }
        }

        private DashboardSnapshot BuildSnapshot()
        {
            // The auto-close call runs before GetOpenShift, so the shift that is read already
            // reflects whatever the auto-close did.
            _cash.AutoCloseExpiredShift(1L);
            var shift = _cash.GetOpenShift(1L);
            var fiscalSuffix = string.Empty;
            // The fiscal suffix is filled only when a shift is open and linked mode is on.
            // Otherwise it stays empty, and ApplySnapshot appends it unchanged.
            if (shift != null && _shiftCoordinator.IsLinkedModeEnabled())
            {
                var fiscalShift = _fiscal.GetShiftForLocalCashShift(shift.Id);
                fiscalSuffix = fiscalShift == null ? " · ПРРО: не зв’язано" : " · ПРРО: " + (fiscalShift.Status ?? "UNKNOWN");
            }

            // Only users with the supplier permission get supplier rows. Only debts above 0.004
            // are kept, so 0.004 or less counts as settled. Rows are sorted by largest debt first,
            // and ties are ordered by name. Other users get an empty list, so every count and
            // total derived from it is zero.
            var supplierDebts = _canManageSuppliers
                ? _suppliers.GetAll(false)
                    .Where(x => x.Debt > 0.004m)
                    .OrderByDescending(x => x.Debt)
                    .ThenBy(x => x.Name)
                    .ToList()
                : new List<Supplier>();
            // Without settings the chart uses 7 days. Example: with 7 days and today the 10th,
            // chartFrom is the 4th, so the range covers the 4th through the 10th inclusive.
            var chartDays = _displaySettings == null ? 7 : NormalizeChartPeriod(_displaySettings.SalesChartPeriodDays);
            var chartFrom = DateTime.Today.AddDays(-(chartDays - 1));
            var chartSales = _sales.GetSalesByPeriod(chartFrom, DateTime.Today, 50000);
            // Sales are fetched once for the whole range and grouped in memory. Every day gets a
            // point, with 0 when it has no sales. Each day's value is the sum of TotalAmount minus
            // ReturnedAmount for sales whose CreatedAt falls on that date. Example: sales of 200
            // with 50 returned and 100 with nothing returned give 250.
            var salesTrend = Enumerable.Range(0, chartDays)
                .Select(offset => chartFrom.AddDays(offset))
                .Select(day => new DailySalesPoint
                {
                    Day = day,
                    Value = chartSales.Where(x => x.CreatedAt.Date == day.Date).Sum(x => x.TotalAmount - x.ReturnedAmount)
                })
                .ToList();
            // The remaining figures are queried one after another on this worker thread. Any
            // exception from any of these calls fails the whole snapshot, and ReloadAsync reports
            // it in StatusText.
            return new DashboardSnapshot
            {
                Shift = shift,
                FiscalSuffix = fiscalSuffix,
                CashBalance = _cash.GetCurrentCashBalance(1L),
                TodayCashSales = _sales.TodayPaymentTotal("Cash"),
                TodayCardSales = _sales.TodayPaymentTotal("Card"),
                TodayReceiptCount = _sales.TodayReceiptCount(),
                TodayRevenue = _sales.TodayRevenue(),
                TodayReturns = _returns.TodayReturns(),
                StockValue = _stock.TotalInventoryValue(1L),
                SoonEnding = _stock.GetSoonEndingProducts(1L),
                SupplierDebts = supplierDebts,
                SupplierDebtTotal = supplierDebts.Sum(x => x.Debt),
                NegativeStockIncidentCount = _negativeStockControl.GetRecentIncidentCount(7),
                NegativeStockPolicy = _negativeStockControl.GetSettings().Policy,
                SalesTrend = salesTrend
            };
        }

        /// <summary>
        /// Runs on the UI thread. The snapshot is stored first so that a later settings save can
        /// redraw the chart from it. The open and close buttons swap visibility according to
        /// whether a shift exists, and the card colours come from theme resources.
        /// </summary>
        private void ApplySnapshot(DashboardSnapshot snapshot)
        {
            _lastSnapshot = snapshot;
            var shift = snapshot.Shift;
            var hasShift = shift != null;
            DashboardOpenShiftButton.Visibility = hasShift ? Visibility.Collapsed : Visibility.Visible;
            DashboardCloseShiftButton.Visibility = hasShift ? Visibility.Visible : Visibility.Collapsed;
            CashShiftCard.Background = (Brush)FindResource(hasShift ? "SuccessBrush" : "ErrorBrush");
            var tone = (Brush)FindResource(hasShift ? "SuccessTextBrush" : "ErrorTextBrush");
            CashShiftStatusText.Foreground = tone;
            CashShiftDetailsText.Foreground = tone;
            CashShiftStatusText.Text = hasShift ? "Відкрита" : "Закрита";
            // The fiscal suffix from BuildSnapshot is appended only to the text for an open shift.
            CashShiftDetailsText.Text = hasShift
                ? "Зміна #" + shift.Id + " · відкрита " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + snapshot.FiscalSuffix
                : "Готівкові операції потребують відкритої зміни";

            CashBalanceText.Text = snapshot.CashBalance.ToString("N2") + " грн";
            TodayCashSalesText.Text = snapshot.TodayCashSales.ToString("N2") + " грн";
            TodayCardSalesText.Text = snapshot.TodayCardSales.ToString("N2") + " грн";
            TodaySalesText.Text = snapshot.TodayReceiptCount.ToString();
            TodayRevenueText.Text = snapshot.TodayRevenue.ToString("N2") + " грн";
            TodayReturnsText.Text = snapshot.TodayReturns.ToString("N2") + " грн";
            StockValueText.Text = snapshot.StockValue.ToString("N2") + " грн";
            SoonEndingGrid.ItemsSource = snapshot.SoonEnding;
            // The low-stock card and the tab header both show the number of items that will soon
            // run out.
            LowStockText.Text = snapshot.SoonEnding.Count.ToString();
            SoonEndingTab.Header = "Скоро закінчиться (" + snapshot.SoonEnding.Count + ")";
            SupplierDebtTotalText.Text = snapshot.SupplierDebtTotal.ToString("N2") + " грн";
            SupplierDebtSummaryText.Text = "Загальний борг: " + snapshot.SupplierDebtTotal.ToString("N2") + " грн";
            SupplierDebtsGrid.ItemsSource = snapshot.SupplierDebts;
            SupplierDebtsTab.Header = "Борги постачальникам (" + snapshot.SupplierDebts.Count + ")";
            OpenSupplierDebtsButton.IsEnabled = _canManageSuppliers && snapshot.SupplierDebts.Count > 0;
            NegativeStockIncidentText.Text = snapshot.NegativeStockIncidentCount.ToString();
            NegativeStockPolicyText.Text = "за 7 днів · " + NegativeStockControlRepository.PolicyTitle(snapshot.NegativeStockPolicy);
            // Selects the first debt row when nothing is selected, so the pay button can be used
            // right away. The pay button state is then computed from whatever selection results.
            if (snapshot.SupplierDebts.Count > 0 && SupplierDebtsGrid.SelectedItem == null)
                SupplierDebtsGrid.SelectedIndex = 0;
            PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem != null;
            RenderSalesChart(snapshot);

            // Every successful apply clears the status line, including an error left by an earlier
            // failed reload.
            StatusText.Text = string.Empty;
        }

        /// <summary>
        /// Called from the constructor before the first snapshot. User id 0 is used when there is
        /// no current user, for both load and save.
        /// </summary>
        private void LoadDashboardDisplaySettings()
        {
            _displaySettings = _dashboardSettingsService.Load(_currentUser == null ? 0L : _currentUser.Id);
            PopulateDashboardSettingsControls(_displaySettings);
            ShowSupplierDebtCheckBox.Visibility = _canManageSuppliers ? Visibility.Visible : Visibility.Collapsed;
            ApplyDashboardDisplaySettings();
        }

        /// <summary>
        /// A null settings object is replaced with defaults. Any chart type other than "Line", in
        /// any letter case, shows as Bars, and the period passes through NormalizeChartPeriod.
        /// </summary>
        private void PopulateDashboardSettingsControls(DashboardDisplaySettings settings)
        {
            settings = settings ?? new DashboardDisplaySettings();
            ShowCashBalanceCheckBox.IsChecked = settings.ShowCashBalance;
            ShowTodayCashSalesCheckBox.IsChecked = settings.ShowTodayCashSales;
            ShowTodayCardSalesCheckBox.IsChecked = settings.ShowTodayCardSales;
            ShowTodayReceiptCountCheckBox.IsChecked = settings.ShowTodayReceiptCount;
            ShowTodayRevenueCheckBox.IsChecked = settings.ShowTodayRevenue;
            ShowTodayReturnsCheckBox.IsChecked = settings.ShowTodayReturns;
            ShowStockValueCheckBox.IsChecked = settings.ShowStockValue;
            ShowLowStockCheckBox.IsChecked = settings.ShowLowStock;
            ShowSupplierDebtCheckBox.IsChecked = settings.ShowSupplierDebt;
            ShowNegativeStockCheckBox.IsChecked = settings.ShowNegativeStock;
            ShowSalesChartCheckBox.IsChecked = settings.ShowSalesChart;
            ShowAdditionalInfoCheckBox.IsChecked = settings.ShowAdditionalInfo;
            SalesChartTypeBox.SelectedValue = string.Equals(settings.SalesChartType, "Line", StringComparison.OrdinalIgnoreCase) ? "Line" : "Bars";
            SalesChartPeriodBox.SelectedValue = NormalizeChartPeriod(settings.SalesChartPeriodDays).ToString();
        }

        /// <summary>
        /// Builds a new settings object from the controls. A null checkbox state counts as
        /// unchecked. The period text is parsed and normalized, so "14" gives 14 while "abc" or "5"
        /// gives 7.
        /// </summary>
        private DashboardDisplaySettings ReadDashboardSettingsControls()
        {
            return new DashboardDisplaySettings
            {
                ShowCashBalance = ShowCashBalanceCheckBox.IsChecked == true,
                ShowTodayCashSales = ShowTodayCashSalesCheckBox.IsChecked == true,
                ShowTodayCardSales = ShowTodayCardSalesCheckBox.IsChecked == true,
                ShowTodayReceiptCount = ShowTodayReceiptCountCheckBox.IsChecked == true,
                ShowTodayRevenue = ShowTodayRevenueCheckBox.IsChecked == true,
                ShowTodayReturns = ShowTodayReturnsCheckBox.IsChecked == true,
                ShowStockValue = ShowStockValueCheckBox.IsChecked == true,
                ShowLowStock = ShowLowStockCheckBox.IsChecked == true,
                ShowSupplierDebt = ShowSupplierDebtCheckBox.IsChecked == true,
                ShowNegativeStock = ShowNegativeStockCheckBox.IsChecked == true,
                ShowSalesChart = ShowSalesChartCheckBox.IsChecked == true,
                ShowAdditionalInfo = ShowAdditionalInfoCheckBox.IsChecked == true,
                SalesChartType = Convert.ToString(SalesChartTypeBox.SelectedValue) == "Line" ? "Line" : "Bars",
                SalesChartPeriodDays = NormalizeChartPeriod(ParseInt(Convert.ToString(SalesChartPeriodBox.SelectedValue), 7))
            };
        }

        /// <summary>
        /// Called at load and after each save. The supplier-debt card needs both the setting and
        /// the supplier permission.
        /// </summary>
        private void ApplyDashboardDisplaySettings()
        {
            var settings = _displaySettings ?? new DashboardDisplaySettings();
            CashBalanceCard.Visibility = settings.ShowCashBalance ? Visibility.Visible : Visibility.Collapsed;
            TodayCashSalesCard.Visibility = settings.ShowTodayCashSales ? Visibility.Visible : Visibility.Collapsed;
            TodayCardSalesCard.Visibility = settings.ShowTodayCardSales ? Visibility.Visible : Visibility.Collapsed;
            TodayReceiptCountCard.Visibility = settings.ShowTodayReceiptCount ? Visibility.Visible : Visibility.Collapsed;
            TodayRevenueCard.Visibility = settings.ShowTodayRevenue ? Visibility.Visible : Visibility.Collapsed;
            TodayReturnsCard.Visibility = settings.ShowTodayReturns ? Visibility.Visible : Visibility.Collapsed;
            StockValueCard.Visibility = settings.ShowStockValue ? Visibility.Visible : Visibility.Collapsed;
            LowStockCard.Visibility = settings.ShowLowStock ? Visibility.Visible : Visibility.Collapsed;
            // Even when the setting is on, this card stays hidden for users without the supplier
            // permission.
            SupplierDebtCard.Visibility = settings.ShowSupplierDebt && _canManageSuppliers ? Visibility.Visible : Visibility.Collapsed;
            NegativeStockCard.Visibility = settings.ShowNegativeStock ? Visibility.Visible : Visibility.Collapsed;
            SalesChartPanel.Visibility = settings.ShowSalesChart ? Visibility.Visible : Visibility.Collapsed;
            AdditionalInfoCard.Visibility = settings.ShowAdditionalInfo ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Both chart containers are cleared first, so with the chart turned off or no snapshot yet
        /// the chart area stays empty. The title uses the period from settings, not the number of
        /// points in the snapshot.
        /// </summary>
        private void RenderSalesChart(DashboardSnapshot snapshot)
        {
            SalesChartColumns.Children.Clear();
            SalesChartLineCanvas.Children.Clear();
            if (_displaySettings == null || !_displaySettings.ShowSalesChart || snapshot == null) return;
            var points = snapshot.SalesTrend ?? new List<DailySalesPoint>();
            SalesChartTitleText.Text = "Продажі за " + (_displaySettings.SalesChartPeriodDays == 1 ? "сьогодні" : _displaySettings.SalesChartPeriodDays + " днів");
            SalesChartDescriptionText.Text = "Чиста виручка після повернень, у гривнях. Тип діаграми і період задаються в налаштуванні екрана.";
            if (string.Equals(_displaySettings.SalesChartType, "Line", StringComparison.OrdinalIgnoreCase))
            {
                RenderSalesLine(points);
                return;
            }
            SalesChartColumns.Visibility = Visibility.Visible;
            SalesChartLineCanvas.Visibility = Visibility.Collapsed;
            // Bars mode uses one uniform column per point. The width is at least 420 and otherwise
            // 90 per point, so 30 days gives 2700.
            SalesChartColumns.Columns = Math.Max(1, points.Count);
            SalesChartColumns.Width = Math.Max(420, points.Count * 90);
            var values = points.Select(x => new ChartValue(x.Day.ToString("dd.MM"), x.Value, "SuccessBrush")).ToArray();
            // Bars scale against the largest absolute value. When every value is below 0.01 in
            // size, max becomes 1, which avoids dividing by zero and leaves all bars flat.
            var max = values.Max(x => Math.Abs(x.Value));
            if (max < 0.01m) max = 1m;
            foreach (var item in values)
            {
                var column = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Bottom };
                column.Children.Add(new TextBlock { Text = item.Value.ToString("N2") + " грн", HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
                var host = new Grid { Height = 145 };
                // Bar height is proportional to the value. With max 1000, a value of 250 gives
                // 36.25 pixels. Any nonzero value gets at least 5 pixels so that it stays visible,
                // and negative values are drawn by their size.
                var height = item.Value == 0 ? 0 : Math.Max(5, (double)(Math.Abs(item.Value) / max) * 145.0);
                var bar = new Border { Width = 64, Height = height, CornerRadius = new CornerRadius(6, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, ToolTip = item.Title + ": " + item.Value.ToString("N2") + " грн" };
                // SetResourceReference makes the bar follow later changes to the brush resource,
                // unlike the one-time FindResource lookups.
                bar.SetResourceReference(Border.BackgroundProperty, item.BrushKey);
                host.Children.Add(bar);
                column.Children.Add(host);
                column.Children.Add(new TextBlock { Text = item.Title, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 8, 0, 0) });
                SalesChartColumns.Children.Add(column);
            }
        }

        /// <summary>
        /// The canvas is at least 620 wide and otherwise 70 per point. Points are spread evenly
        /// between x = 25 and width − 25, and a single point is centered. With width 620 and 7
        /// points, the step is 95, so x runs 25, 120, …, 595.
        /// </summary>
        private void RenderSalesLine(IList<DailySalesPoint> points)
        {
            SalesChartColumns.Visibility = Visibility.Collapsed;
            SalesChartLineCanvas.Visibility = Visibility.Visible;
            var width = Math.Max(620, points.Count * 70);
            SalesChartLineCanvas.Width = width;
            SalesChartLineCanvas.Height = 205;
            // Empty input uses max 1, so the loop below simply draws nothing instead of failing on
            // Max.
            var max = points.Count == 0 ? 1m : points.Max(x => Math.Abs(x.Value));
            if (max < 0.01m) max = 1m;
            var line = new Polyline
            {
                Stroke = (Brush)FindResource("SuccessBrush"),
                StrokeThickness = 3,
                StrokeLineJoin = PenLineJoin.Round
            };
            for (var i = 0; i < points.Count; i++)
            {
                var point = points[i];
                var x = points.Count == 1 ? width / 2.0 : 25 + i * ((width - 50.0) / (points.Count - 1));
                // The y value is 15 for the largest value and 160 for zero, and negative values
                // are clamped to zero. A value at half of max gives 15 + 0.5 × 145 = 87.5.
                var y = 15 + (1 - (double)(Math.Max(0, point.Value) / max)) * 145;
                line.Points.Add(new Point(x, y));
                var dot = new Ellipse { Width = 9, Height = 9, Fill = (Brush)FindResource("AccentBrush"), ToolTip = point.Day.ToString("dd.MM.yyyy") + ": " + point.Value.ToString("N2") + " грн" };
                // The 9-pixel dot is shifted by half its size so that its center sits on the line
                // vertex.
                Canvas.SetLeft(dot, x - 4.5); Canvas.SetTop(dot, y - 4.5); SalesChartLineCanvas.Children.Add(dot);
                var label = new TextBlock { Text = point.Day.ToString("dd.MM"), FontSize = 10, Foreground = (Brush)FindResource("MutedBrush") };
                Canvas.SetLeft(label, x - 18); Canvas.SetTop(label, 174); SalesChartLineCanvas.Children.Add(label);
            }
            // Canvas children are drawn in order, so inserting the line at index 0 keeps it
            // beneath the dots and date labels.
            SalesChartLineCanvas.Children.Insert(0, line);
        }

        /// <summary>
        /// Only 1, 14 and 30 pass through unchanged. Every other value, including 7 itself, returns
        /// 7.
        /// </summary>
        private static int NormalizeChartPeriod(int value)
        {
            return value == 1 || value == 14 || value == 30 ? value : 7;
        }
        /// <summary>
        /// A null or non-integer string returns the fallback.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            int parsed; return int.TryParse(value, out parsed) ? parsed : fallback;
        }
        /// <summary>
        /// One bar in bars mode: a date label, the day's net value, and the resource key of its
        /// brush.
        /// </summary>
        private sealed class ChartValue
        {
            public ChartValue(string title, decimal value, string brushKey)
            {
                Title = title;
                Value = value;
                BrushKey = brushKey;
            }

            public string Title { get; }
            public decimal Value { get; }
            public string BrushKey { get; }
        }

        /// <summary>
        /// Built off the UI thread and only read on it. The list properties default to empty lists
        /// so that ApplySnapshot can read Count without null checks.
        /// </summary>
        private sealed class DashboardSnapshot
        {
            public CashShift Shift { get; set; }
            public string FiscalSuffix { get; set; }
            public decimal CashBalance { get; set; }
            public decimal TodayCashSales { get; set; }
            public decimal TodayCardSales { get; set; }
            public int TodayReceiptCount { get; set; }
            public decimal TodayRevenue { get; set; }
            public decimal TodayReturns { get; set; }
            public decimal StockValue { get; set; }
            public decimal SupplierDebtTotal { get; set; }
            public int NegativeStockIncidentCount { get; set; }
            public NegativeStockPolicy NegativeStockPolicy { get; set; }
            public List<LowStockProduct> SoonEnding { get; set; } = new List<LowStockProduct>();
            public List<Supplier> SupplierDebts { get; set; } = new List<Supplier>();
            public List<DailySalesPoint> SalesTrend { get; set; } = new List<DailySalesPoint>();
        }

        /// <summary>
        /// One chart day. Value is net sales after returns and can be zero or negative.
        /// </summary>
        private sealed class DailySalesPoint
        {
            public DateTime Day { get; set; }
            public decimal Value { get; set; }
        }

        /// <summary>
        /// Shows or hides the settings panel. Nothing is saved until the save button is pressed.
        /// </summary>
        private void CustomizeDashboardButton_OnClick(object sender, RoutedEventArgs e)
        {
            DashboardSettingsPanel.Visibility = DashboardSettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void SaveDashboardLayoutButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // _displaySettings is replaced before the reload-free redraw, so RenderSalesChart
                // uses the new type. A changed period starts a reload so the chart gets data for
                // that period.
                _displaySettings = ReadDashboardSettingsControls();
                _dashboardSettingsService.Save(_currentUser == null ? 0L : _currentUser.Id, _displaySettings);
                ApplyDashboardDisplaySettings();
                RenderSalesChart(_lastSnapshot);
                // Trend length equals the period of the snapshot that was built. Example:
                // switching from 7 to 30 days first redraws the 7 old points under the 30-day
                // title, then reloads to fetch 30 days. Switching only the chart type needs no
                // reload.
                if (_lastSnapshot == null || _lastSnapshot.SalesTrend.Count != _displaySettings.SalesChartPeriodDays)
                    await ReloadAsync();
                DashboardSettingsPanel.Visibility = Visibility.Collapsed;
                StatusText.Foreground = (Brush)FindResource("SuccessBrush");
                StatusText.Text = "Вигляд головного екрана збережено для користувача «" + (_currentUser == null ? "—" : _currentUser.DisplayName) + "».";
            }
            catch (Exception ex)
            {
                StatusText.Foreground = (Brush)FindResource("ErrorBrush");
                StatusText.Text = "Не вдалося зберегти вигляд головного екрана: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes the defaults into the controls, then runs the save handler. That handler reads
        /// the controls back, so the defaults go through the same normalization and are saved for
        /// the user. The save handler is async void and is not awaited.
        /// </summary>
        private void RestoreDashboardLayoutButton_OnClick(object sender, RoutedEventArgs e)
        {
            _displaySettings = new DashboardDisplaySettings();
            PopulateDashboardSettingsControls(_displaySettings);
            SaveDashboardLayoutButton_OnClick(sender, e);
        }

        /// <summary>
        /// The permission is checked again because enabling the button happens only once, in the
        /// constructor. The suggested amount fills the modal dialog in advance, and cancelling it
        /// changes nothing. This path uses _currentUser.Id directly.
        /// </summary>
        private async void DashboardOpenShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift"))
                return;

            var suggestedAmount = _cash.GetSuggestedOpeningBalance(1L);
            var dialog = new CashAmountWindow(
                "Відкриття касової зміни",
                "Початковий залишок готівки",
                "Відкрити зміну",
                "Автоматично підставлено фактичний залишок при закритті попередньої зміни. За потреби суму можна виправити вручну.",
                suggestedAmount) { Owner = Window.GetWindow(this) };

            if (dialog.ShowDialog() != true)
                return;

            // The button stays disabled while the open call is awaited, so it cannot be started
            // twice. ApplySnapshot hides the button once a shift exists, even after finally
            // enables it again.
            DashboardOpenShiftButton.IsEnabled = false;
            try
            {
                CashShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Відкриваю локальну та фіскальну зміни…"
                    : "Відкриваю касову зміну…";

                var result = await _shiftCoordinator.OpenAsync(1L, dialog.Amount, _currentUser.Id);
                await ReloadAsync();
                // Only linked mode shows a message box. The coordinator's warning, when present,
                // follows the message after a blank line.
                if (result.LinkedMode)
                {
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning), "ПРРО / зміна");
                }
            }
            catch (Exception ex)
            {
                // A reload follows the error as well, so the card shows whatever shift state
                // actually resulted.
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally
            {
                DashboardOpenShiftButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Mirrors the open handler. The expected balance is both the prefilled amount and the
        /// figure in the hint text, and the user enters the counted cash.
        /// </summary>
        private async void DashboardCloseShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift"))
                return;

            var expectedBalance = _cash.GetExpectedBalance(1L);
            var dialog = new CashAmountWindow(
                "Закриття касової зміни",
                "Фактична готівка в касі",
                "Закрити зміну",
                "За програмою очікується " + expectedBalance.ToString("N2") + " грн.",
                expectedBalance) { Owner = Window.GetWindow(this) };

            if (dialog.ShowDialog() != true)
                return;

            DashboardCloseShiftButton.IsEnabled = false;
            try
            {
                CashShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Перевіряю ПРРО та закриваю зв’язані зміни…"
                    : "Закриваю касову зміну…";

                var result = await _shiftCoordinator.CloseAsync(1L, dialog.Amount, _currentUser.Id);
                await ReloadAsync();
                if (result.LinkedMode)
                {
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning), "ПРРО / зміна");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally
            {
                DashboardCloseShiftButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reloads after the modal dialog closes, whatever its result, so cash figures reflect any
        /// withdrawals made in it.
        /// </summary>
        private async void WithdrawalsButton_OnClick(object sender, RoutedEventArgs e)
        {
            new CashWithdrawalsWindow(DateTime.Today, _currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
            await ReloadAsync();
        }

        /// <summary>
        /// Reloads after the modal dialog closes, whatever its result.
        /// </summary>
        private async void AdditionalInfoButton_OnClick(object sender, RoutedEventArgs e)
        {
            new AdditionalInfoWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            await ReloadAsync();
        }

        /// <summary>
        /// Switches to the debt tab, selects the first row if none is selected, and moves keyboard
        /// focus to the grid.
        /// </summary>
        private void OpenSupplierDebtsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_canManageSuppliers)
                return;

            DashboardTabs.SelectedItem = SupplierDebtsTab;
            if (SupplierDebtsGrid.Items.Count > 0 && SupplierDebtsGrid.SelectedItem == null)
                SupplierDebtsGrid.SelectedIndex = 0;
            SupplierDebtsGrid.Focus();
        }

        private void OpenNegativeStockIncidentsButton_OnClick(object sender, RoutedEventArgs e)
        {
            new NegativeStockIncidentsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>
        /// The pay button is enabled only when the user has the supplier permission and the
        /// selected row is a Supplier.
        /// </summary>
        private void SupplierDebtsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem is Supplier;
        }

        /// <summary>
        /// A double-click on a selected row runs the same path as the pay button.
        /// </summary>
        private void SupplierDebtsGrid_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SupplierDebtsGrid.SelectedItem is Supplier)
                PaySupplierButton_OnClick(sender, e);
        }

        /// <summary>
        /// The supplier is read again by id, so the payment dialog sees the current debt rather
        /// than the copy held in the grid. If that supplier is missing or its debt is 0.004 or
        /// less, the handler shows a message and reloads. AddPayment runs synchronously on the UI
        /// thread.
        /// </summary>
        private async void PaySupplierButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_canManageSuppliers)
                return;

            var selected = SupplierDebtsGrid.SelectedItem as Supplier;
            if (selected == null)
            {
                MessageBox.Show("Оберіть постачальника.");
                return;
            }

            try
            {
                var supplier = _suppliers.GetById(selected.Id);
                if (supplier == null || supplier.Debt <= 0.004m)
                {
                    MessageBox.Show("Борг цього постачальника вже погашено.");
                    await ReloadAsync();
                    return;
                }

                var dialog = new SupplierPaymentWindow(supplier) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() != true)
                    return;

                PaySupplierButton.IsEnabled = false;
                _suppliers.AddPayment(
                    supplier.Id,
                    dialog.Amount,
                    dialog.PaymentMethod,
                    dialog.Comment,
                    _currentUser.Id,
                    1L);

                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally
            {
                // Runs after cancel, success or failure, and sets the button from the current
                // selection and permission.
                PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem is Supplier;
            }
        }
    }
}
