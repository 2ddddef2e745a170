/*
 * Hosts the signed-in user's shell: a top bar with the user's name and trial badge, a left menu of
 * section buttons, and a content area that Navigate fills with a newly built view for each key.
 * Once loaded, the window refreshes the badge, builds the menu, opens the dashboard and starts a
 * one-minute timer. Each tick repeats the badge refresh and the background maintenance jobs. A
 * change of entitlement rebuilds both badge and menu on the UI thread. Closing is intercepted so
 * the application's graceful shutdown runs first, and only then does the window really close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// The shop's main window: the menu of sections (hidden per user in Settings → Main menu),
    /// the trial badge and the content area. Closing it runs the graceful shutdown first.
    /// </summary>
    public sealed class MainWindow : Window
    {
        private readonly User _user;
        private readonly StackPanel _menu = new StackPanel { Margin = new Thickness(8) };
        private readonly ContentControl _content = new ContentControl();
        private readonly Button _trialStatusButton = new Button { Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
        private readonly DispatcherTimer _shiftTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// Kept in a field so that the exact delegate added to DesktopEntitlement.Changed can be
        /// removed again when the window closes.
        /// </summary>
        private readonly EventHandler _entitlementChanged;
        /// <summary>
        /// _allowFinalClose lets the second Close through once shutdown has finished. _closing
        /// stops a repeated close request from starting a second shutdown while one is still
        /// awaited.
        /// </summary>
        private bool _allowFinalClose;
        private bool _closing;
        /// <summary>
        /// Each flag is 1 while its maintenance job runs and 0 otherwise. RunMaintenance flips them
        /// with Interlocked, so a timer tick never starts a second copy of a job that is still
        /// running.
        /// </summary>
        private int _cashMaintenanceRunning;
        private int _fiscalMaintenanceRunning;
        private int _backupMaintenanceRunning;

        public MainWindow(User user)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            Title = "NorvaFen — " + user.DisplayName;
            Width = 1280;
            Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A fresh name scope lets the badge and the content area be looked up by the names
            // registered below, since the window is built in code.
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("TrialStatusButton", _trialStatusButton);
            RegisterName("MainContent", _content);
            _trialStatusButton.Click += TrialStatusButton_OnClick;

            // LastChildFill is off, so the badge docked to the right keeps its own size instead of
            // stretching over the name.
            var top = new DockPanel { Margin = new Thickness(8), LastChildFill = false };
            top.Children.Add(new TextBlock { Text = user.DisplayName, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(_trialStatusButton, Dock.Right);
            top.Children.Add(_trialStatusButton);
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            var menuScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _menu };
            DockPanel.SetDock(menuScroll, Dock.Left);
            root.Children.Add(menuScroll);
            root.Children.Add(_content);
            Content = root;

            // BeginInvoke queues the refresh on this window's dispatcher, so the controls are
            // touched on the UI thread whichever thread raises Changed.
            _entitlementChanged = (sender, args) => Dispatcher.BeginInvoke(new Action(() => { RefreshTrialStatus(); BuildMenu(); }));
            DesktopEntitlement.Changed += _entitlementChanged;
            // Every minute the badge is re-read, so a trial countdown moves on by itself, and the
            // maintenance jobs are tried again.
            _shiftTimer.Tick += (sender, args) => { RefreshTrialStatus(); RunMaintenance(); };
            // The menu, the dashboard and the timer wait for Loaded. The first maintenance pass
            // runs here instead of after the first minute.
            Loaded += (sender, args) =>
            {
                RefreshTrialStatus();
                BuildMenu();
                Navigate("Dashboard");
                _shiftTimer.Start();
                RunMaintenance();
            };
            Closing += MainWindow_OnClosing;
            Closed += (sender, args) =>
            {
                // Stopping the timer and unsubscribing keep a closed window from being refreshed
                // or held alive through the static Changed event.
                _shiftTimer.Stop();
                DesktopEntitlement.Changed -= _entitlementChanged;
            };
        }

        /// <summary>The badge shows the trial countdown or the action still needed; a licensed program hides it.</summary>
        private void RefreshTrialStatus()
        {
            TrialAccessDecision decision = DesktopEntitlement.GetDecision();
            _trialStatusButton.Content = DesktopEntitlement.Badge(decision);
            _trialStatusButton.ToolTip = DesktopEntitlement.Message(decision);
            _trialStatusButton.Visibility = decision.State == TrialAccessState.Licensed ? Visibility.Collapsed : Visibility.Visible;
        }

        private void TrialStatusButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The badge opens a new settings view directly on its License section, replacing
            // whatever section was shown.
            var settings = new SettingsView(_user);
            _content.Content = settings;
            settings.OpenDashboardSection("License");
        }

        /// <summary>Builds the menu from the user's saved choice; Settings → Main menu calls it again on save.</summary>
        internal void BuildMenu()
        {
            // The old buttons are cleared first, so a call after a save or an entitlement change
            // rebuilds the menu rather than appending to it.
            _menu.Children.Clear();
            MainMenuSettings settings = new MainMenuSettingsService().Load(_user.Id);
            AddMenu(settings, "Dashboard", "Головна", null);
            AddMenu(settings, "Sales", "Продаж", "sales.create");
            AddMenu(settings, "Purchases", "Закупівлі", "purchases.view");
            AddMenu(settings, "InventoryWriteOff", "Списання / Інвентаризація", "inventory.view");
            AddMenu(settings, "Products", "Товари / Склад", "products.view");
            AddMenu(settings, "Customers", "Повернення боргу", "customers.view");
            AddMenu(settings, "Finance", "Фінанси", "cash.shift");
            AddMenu(settings, "Reports", "Звіти", "reports.view");
            AddMenu(settings, "Modules", "Модулі", null);
            // The native PRRO entry also needs its module enabled and its own license. Both are
            // checked on every rebuild, so a licensing change shows or hides the entry.
            if (ModuleRuntime.IsEnabled("native-prro") && NativePrroLicensePolicy.IsLicensed()) AddMenu(settings, "NativePrro", "Native ПРРО", "prro.view");
            AddMenu(settings, "Fiscal", "ПРРО / CheckBox", "prro.view");
            AddMenu(settings, "MiniT400", "РРО MINI-T400", "prro.view");
            // Null settings skip the saved-visibility check and a null permission skips the
            // permission check, so Settings is always added and hidden entries can always be
            // restored.
            AddMenu(null, "Settings", "Налаштування", null);
        }

        private void AddMenu(MainMenuSettings settings, string key, string title, string permission)
        {
            // A button is added only when the user's saved menu choice allows the key and, if a
            // permission is named, the user holds that permission.
            if (settings != null && !settings.IsVisible(key)) return;
            if (permission != null && !PermissionService.Has(_user, permission)) return;
            var button = new Button { Content = LocalizationService.T(title), Tag = key, Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(10, 6, 10, 6), HorizontalContentAlignment = HorizontalAlignment.Left };
            button.Click += (sender, args) => Navigate(key);
            _menu.Children.Add(button);
        }

        /// <summary>Opens the section of a menu key or of a dashboard route.</summary>
        public void Navigate(string key)
        {
            try
            {
                // Each call builds a new view, so every section starts fresh. An unknown key
                // matches no case and leaves the current content as it is.
                switch (key)
                {
                    case "Dashboard":
                        if (AppearanceSettingsService.IsModernInterfaceActive)
                        {
                            var modern = new ModernDashboardView(_user);
                            // The modern dashboard raises route keys such as ProductsSoonEnding or
                            // SettingsCloud, which come back into this same method.
                            modern.NavigationRequested += Navigate;
                            _content.Content = modern;
                        }
                        else _content.Content = new DashboardView(_user);
                        break;
                    case "Sales": _content.Content = new SalesView(_user); break;
                    case "Purchases": _content.Content = new PurchasesView(_user); break;
                    case "InventoryWriteOff": _content.Content = new InventoryWriteOffView(_user); break;
                    case "Products":
                    // Both keys open the product list; only ProductsSoonEnding passes true to
                    // ProductsView.
                    case "ProductsSoonEnding": _content.Content = new ProductsView(_user, key == "ProductsSoonEnding"); break;
                    case "Customers": _content.Content = new CustomersView(_user); break;
                    case "Finance": _content.Content = new FinanceView(_user); break;
                    case "Reports": _content.Content = new ReportsView(_user); break;
                    case "Modules": _content.Content = new ModulesHubView(_user); break;
                    // Native PRRO opens as a modal dialog owned by this window, so the content
                    // area keeps its current section.
                    case "NativePrro": new NativePrroRoutingWindow(_user) { Owner = this }.ShowDialog(); break;
                    case "Fiscal": _content.Content = new FiscalControlCenterView(_user); break;
                    case "MiniT400":
                    case "Settings":
                    case "SettingsCloud":
                    case "SettingsBackups":
                        var settings = new SettingsView(_user);
                        _content.Content = settings;
                        // For example, SettingsCloud opens the Cloud section and SettingsBackups
                        // opens Backup. Plain Settings gets null and stays on the view's default
                        // section.
                        string section = key == "MiniT400" ? "MiniT400" : key == "SettingsCloud" ? "Cloud" : key == "SettingsBackups" ? "Backup" : null;
                        if (section != null) settings.OpenDashboardSection(section);
                        break;
                }
            }
            catch (Exception exception)
            {
                // If a view throws while being built, its message is shown here and the previous
                // content stays in place.
                MessageBox.Show(this, exception.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Background jobs of the running till; each runs once at a time and never on the UI thread.</summary>
        private void RunMaintenance()
        {
            // Exchange sets the flag to 1 and returns the old value, so a job starts only when the
            // old value was 0. The continuation resets the flag to 0 however the job ended, so the
            // next tick can run it again.
            if (Interlocked.Exchange(ref _cashMaintenanceRunning, 1) == 0)
                Task.Run(() => Guard(() => new CashRepository().AutoCloseExpiredShift(1L), "cash-maintenance")).ContinueWith(done => Interlocked.Exchange(ref _cashMaintenanceRunning, 0));
            if (Interlocked.Exchange(ref _fiscalMaintenanceRunning, 1) == 0)
                Task.Run(() => Guard(() => new FiscalStartupRecoveryService().Run(), "fiscal-maintenance")).ContinueWith(done => Interlocked.Exchange(ref _fiscalMaintenanceRunning, 0));
            if (Interlocked.Exchange(ref _backupMaintenanceRunning, 1) == 0)
                Task.Run(() => Guard(() => new BackupService().EnsureRollingBackup(), "backup-maintenance")).ContinueWith(done => Interlocked.Exchange(ref _backupMaintenanceRunning, 0));
        }

        /// <summary>
        /// Catches and logs a job's exception under its area name, so the task ends normally and
        /// one failing job leaves the others alone.
        /// </summary>
        private static void Guard(Action job, string area)
        {
            try { job(); }
            catch (Exception exception) { DiagnosticsService.WriteOperationalLog(area, exception); }
        }

        private async void MainWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The Close made below, after shutdown has finished, reaches this point with the flag
            // set and is let through.
            if (_allowFinalClose) return;
            // Every other close is cancelled at once, because the awaited shutdown cannot finish
            // before this handler returns.
            e.Cancel = true;
            if (_closing) return;
            _closing = true;
            StartupProgressWindow progress = null;
            try
            {
                // Without the App instance there is no shutdown to run, and the window closes
                // directly.
                if (Application.Current is App app)
                {
                    // The shutdown reports each stage (fiscal operations, database, backups) here.
                    progress = new StartupProgressWindow { Owner = this };
                    progress.StartupSubtitleText.Text = "Завершення роботи";
                    progress.Show();
                    // progress.SetStage is the callback through which the shutdown reports each
                    // stage it reaches.
                    await app.PrepareGracefulShutdownAsync(false, progress.SetStage);
                    progress.CloseFromOwner();
                    // Cleared so that the catch block does not close a progress window that is
                    // already closed.
                    progress = null;
                }
                _allowFinalClose = true;
                // Close raises Closing again, which now passes through because _allowFinalClose is
                // set.
                Close();
            }
            catch (Exception exception)
            {
                progress?.CloseFromOwner();
                // On failure the window stays open and _closing is reset, so the user can try to
                // close it again.
                _closing = false;
                MessageBox.Show(this, exception.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
