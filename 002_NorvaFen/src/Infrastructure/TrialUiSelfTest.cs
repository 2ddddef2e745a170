/*
 * Drives real WPF views inside the running application against a throwaway database, with the
 * desktop trial-access decision replaced by a local variable. It checks how the settings page
 * shows each access state for a guest, and that read-only pages and module tabs load without error
 * text in states that forbid writing. It also checks how the main window reacts to access changes
 * and shuts down. Shared process state is changed during the run and restored in finally blocks:
 * the QA data-directory environment variable, the access override, ModuleRuntime and the
 * application's ShutdownMode. The return value is the number of checks that passed.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NorvaFen.Views;

namespace NorvaFen.Infrastructure;

/// <summary>Runs inside NorvaFen.exe on an STA UI thread.</summary>
internal static class TrialUiSelfTest
{
    internal static int Run()
    {
        // Requires a current Application and an STA thread; without them the views cannot be
        // built.
        if (System.Windows.Application.Current == null || Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("Trial UI QA requires the isolated STA theme harness.");
        // A fresh GUID-named folder keeps each run's database apart.
        var directory = Path.Combine(Path.GetTempPath(), "NorvaFen-TrialUi-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Saved so the finally block can put the variable back; restoring null removes the
        // variable again.
        var oldData = Environment.GetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY");
        int checks = 0;
        // Compared at the end to confirm that the override scope removed itself.
        var hadOverrideBefore = DesktopEntitlement.HasQaOverride;
        // Each call counts one check before testing it, so the returned count equals the number of
        // checks that passed.
        Action<bool, string> verify = (ok, reason) =>
        {
            checks++;
            if (!ok) throw new InvalidOperationException("Trial UI: " + reason);
        };
        try
        {
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", directory);
            using var _ = Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(directory, "ui.db"));
            var guest = new NorvaFen.Models.User { Id = 0, RoleCode = "Guest", DisplayName = "Trial QA guest", IsActive = true };
            // The factory passed to UseQaDecision captures this variable, not the object.
            // Assigning a new decision later, here or through the setter given to
            // TestMainWindowLifecycle, changes what the override returns.
            var decision = new TrialAccessDecision();
            using (DesktopEntitlement.UseQaDecision(() => decision))
            {
                foreach (TrialAccessState state in new[]
                {
                    TrialAccessState.ActivationRequired, TrialAccessState.TrialActive,
                    TrialAccessState.TrialExpired, TrialAccessState.ClockReview, TrialAccessState.Licensed
                })
                {
                    // Remaining is 2 days 3 hours 4 minutes, so the badge must contain "2" and
                    // "03:04". The expiry has 56 seconds, so the message must show "34:56".
                    decision = new TrialAccessDecision
                    {
                        State = state,
                        Remaining = TimeSpan.FromDays(2) + TimeSpan.FromHours(3) + TimeSpan.FromMinutes(4),
                        ExpiresAtUtc = new DateTimeOffset(2026, 10, 16, 12, 34, 56, TimeSpan.Zero)
                    };
                    var settings = new SettingsView(guest);
                    verify(settings.OpenDashboardSection("License"), "guest cannot open activation page");
                    verify(((FrameworkElement)settings.FindName("LicensePanel")).Visibility == Visibility.Visible, "wrong settings branch");
                    // The trial card is hidden only in the Licensed state and shown in the other
                    // four.
                    verify(((FrameworkElement)settings.FindName("TrialAccessCard")).Visibility == (state == TrialAccessState.Licensed ? Visibility.Collapsed : Visibility.Visible), "trial card state");
                    verify(((TextBlock)settings.FindName("LicenseDetailsText")).Text == DesktopEntitlement.Message(decision), "details don't match verified access");
                    // For a guest, none of the access states may show the modules, payroll or
                    // remove-license buttons.
                    verify(((FrameworkElement)settings.FindName("ModulesCategoryButton")).Visibility == Visibility.Collapsed
                        && ((FrameworkElement)settings.FindName("PayrollCategoryButton")).Visibility == Visibility.Collapsed
                        && ((FrameworkElement)settings.FindName("RemoveLicenseButton")).Visibility == Visibility.Collapsed,
                        "activation grants administrative rights");
                    verify(!((Button)settings.FindName("ActivateTrialButton")).IsEnabled, "QA can perform live activation");
                    if (state == TrialAccessState.TrialActive)
                    {
                        verify(((TextBlock)settings.FindName("LicenseStatusText")).Text == LocalizationService.T("Пробний доступ активний"), "active trial shown as demo");
                        verify(DesktopEntitlement.Badge(decision).Contains("2") && DesktopEntitlement.Badge(decision).Contains("03:04"), "remaining time missing");
                        verify(DesktopEntitlement.Message(decision).Contains("34:56"), "exact expiry seconds missing");
                    }
                    // Activation must be refused with InvalidOperationException in this context.
                    // Any other exception type escapes and ends the run.
                    bool callRejected = false;
                    try { DesktopEntitlement.ActivateTrialAsync(CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (InvalidOperationException) { callRejected = true; }
                    verify(callRejected, "staging/QA contacted live issuer");
                }

                // Turns on all eight module flags, which the tab count check later relies on. The
                // runtime is reset afterwards so that it uses the saved settings.
                new ModuleSettingsService().Save(new NorvaFen.Models.ModuleSettings
                {
                    PurchaseOrders = true, AutoReplenishment = true, MultiLocationTransfers = true,
                    PromotionsLoyalty = true, LabelsPrinting = true, BatchExpiry = true,
                    AdvancedAnalytics = true, DirectorNetwork = true
                });
                ModuleRuntime.ResetForTests();
                var chief = new NorvaFen.Models.User { Id = 1, RoleCode = "Admin", IsSuperAdmin = true, IsActive = true, DisplayName = "QA" };
                // These three states do not allow business writes; every page must still build and
                // load in read-only form.
                foreach (TrialAccessState state in new[] { TrialAccessState.ActivationRequired, TrialAccessState.TrialExpired, TrialAccessState.ClockReview })
                {
                    decision = new TrialAccessDecision { State = state, ExpiresAtUtc = DateTimeOffset.UtcNow };
                    Func<FrameworkElement>[] pages =
                    {
                        () => new ProductsView(chief), () => new PurchasesView(chief), () => new CustomersView(chief),
                        () => new FinanceView(chief), () => new ReportsView(chief), () => new InventoryWriteOffView(chief),
                        () => new ModernDashboardView(chief), () => new DashboardView(chief)
                    };
                    foreach (var factory in pages)
                    {
                        var view = factory();
                        // Layout at 1100×700 is run before hosting so that a construction or
                        // layout failure is reported against that page type.
                        view.Measure(new Size(1100, 700));
                        view.Arrange(new Rect(0, 0, 1100, 700));
                        verify(view.IsMeasureValid && view.IsArrangeValid, "read-only page cannot be constructed/measured: " + view.GetType().Name);
                        PumpLoadedView(view, null, verify);
                    }
                    var hub = new ModulesHubView(chief);
                    var tabs = (TabControl)hub.FindName("ModulesTabs");
                    verify(tabs.Items.Count == 8, "read-only module navigation lost configured modules");
                    // Tabs are switched inside the loaded host so that each tab's load code runs.
                    // A visible ModulesStateCard is treated as a failed load.
                    PumpLoadedView(hub, () =>
                    {
                        foreach (TabItem tab in tabs.Items)
                        {
                            tabs.SelectedItem = tab;
                            PumpUntilReady(hub);
                            verify(((FrameworkElement)hub.FindName("ModulesStateCard")).Visibility == Visibility.Collapsed, "read-only module load failed: " + tab.Tag);
                        }
                    }, verify);
                }
                TestMainWindowLifecycle(chief, value => decision = value, verify);
            }
            // Runs after the override scope is disposed, so it confirms the override is gone.
            verify(DesktopEntitlement.HasQaOverride == hadOverrideBefore, "QA access leaked");
            return checks;
        }
        finally
        {
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", oldData);
            // Reset again so module state from this run does not carry over to later code.
            ModuleRuntime.ResetForTests();
        }
    }

    private static void TestMainWindowLifecycle(NorvaFen.Models.User chief, Action<TrialAccessDecision> setDecision, Action<bool, string> verify)
    {
        var app = System.Windows.Application.Current!;
        var oldShutdown = app.ShutdownMode;
        // OnExplicitShutdown keeps the application running when the test windows close.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        MainWindow? window = null;
        Exception? failure = null;
        // Dispatcher exceptions are recorded and marked handled, so they fail a later check with
        // their message and do not end the application.
        DispatcherUnhandledExceptionEventHandler handler = (_, args) =>
        {
            failure = args.Exception;
            args.Handled = true;
        };
        app.DispatcherUnhandledException += handler;
        try
        {
            setDecision(new TrialAccessDecision { State = TrialAccessState.TrialActive, Remaining = TimeSpan.FromDays(1), ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(1) });
            // Placed off-screen, fully transparent, not activated and not in the taskbar, so the
            // window loads without showing.
            window = new MainWindow(chief) { Left = -30000, Top = -30000, Width = 1100, Height = 700, ShowActivated = false, ShowInTaskbar = false, Opacity = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            window.Show();
            PumpUntilReady(window);
            var button = (Button)window.FindName("TrialStatusButton");
            verify(window.IsLoaded && button.Visibility == Visibility.Visible, "main trial window did not load");
            verify(Convert.ToString(button.Content) == DesktopEntitlement.Badge(DesktopEntitlement.GetDecision()), "main countdown is stale");
            var refresh = typeof(MainWindow).GetMethod("RefreshTrialStatus", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            foreach (TrialAccessState state in new[] { TrialAccessState.TrialExpired, TrialAccessState.ClockReview, TrialAccessState.ActivationRequired, TrialAccessState.Licensed })
            {
                setDecision(new TrialAccessDecision { State = state, ExpiresAtUtc = DateTimeOffset.UtcNow });
                // Calls the private refresh directly and also raises the entitlement change
                // notification before pumping, so the button and the write permission are checked
                // after both have run.
                refresh.Invoke(window, null);
                DesktopEntitlement.NotifyChanged();
                PumpUntilReady(window);
                verify(button.Visibility == (state == TrialAccessState.Licensed ? Visibility.Collapsed : Visibility.Visible), "main access change not reflected: " + state);
                // Business writes are allowed only in the Licensed state.
                verify(DesktopEntitlement.CanBusinessWrite() == (state == TrialAccessState.Licensed), "main access transition permits wrong operations: " + state);
                if (state == TrialAccessState.TrialExpired)
                {
                    // Only the expired state tests the click handler; it must leave a SettingsView
                    // with the license panel in MainContent.
                    typeof(MainWindow).GetMethod("TrialStatusButton_OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(window, new object?[] { button, new RoutedEventArgs() });
                    PumpUntilReady(window);
                    var host = window.FindName("MainContent") as ContentControl;
                    verify(host?.Content is SettingsView settings && ((FrameworkElement)settings.FindName("LicensePanel")).Visibility == Visibility.Visible, "expired main CTA cannot reach License");
                }
            }
            // Waits up to 15 seconds, pumping the dispatcher, for the three maintenance flags to
            // clear.
            var maintenanceWatch = System.Diagnostics.Stopwatch.StartNew();
            while (MaintenanceRunning(window) && maintenanceWatch.Elapsed.TotalSeconds < 15) PumpUntilReady(window);
            verify(!MaintenanceRunning(window), "main background maintenance did not finish");
            verify(failure == null, "main Loaded/expiry callback failed: " + failure?.Message);
        }
        finally
        {
            if (window != null)
            {
                // The private field is set to true before Close; the window is then expected to
                // have stopped _shiftTimer.
                typeof(MainWindow).GetField("_allowFinalClose", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(window, true);
                window.Close();
                var timer = (System.Windows.Threading.DispatcherTimer)typeof(MainWindow).GetField("_shiftTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
                verify(!timer.IsEnabled, "closed main window retained trial timer");
            }
            app.DispatcherUnhandledException -= handler;
            app.ShutdownMode = oldShutdown;
        }
    }

    /// <summary>
    /// A non-zero value in any of the three int fields counts as maintenance still running.
    /// </summary>
    private static bool MaintenanceRunning(MainWindow window)
    {
        foreach (string name in new[] { "_cashMaintenanceRunning", "_fiscalMaintenanceRunning", "_backupMaintenanceRunning" })
        {
            var field = typeof(MainWindow).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            if ((int)field.GetValue(window)! != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Hosts the view in a hidden throwaway window, pumps until it is idle, and then checks for
    /// dispatcher exceptions and a raised Loaded event. The optional action runs while the view is
    /// still shown. ShutdownMode and the exception handler are restored in any case.
    /// </summary>
    private static void PumpLoadedView(FrameworkElement view, Action? inside, Action<bool, string> verify)
    {
        var app = System.Windows.Application.Current!;
        var oldShutdown = app.ShutdownMode;
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var host = new Window { Content = view, Width = 1100, Height = 700, Left = -30000, Top = -30000, ShowActivated = false, ShowInTaskbar = false, Opacity = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        Exception? failure = null;
        DispatcherUnhandledExceptionEventHandler handler = (_, args) =>
        {
            failure = args.Exception;
            args.Handled = true;
        };
        app.DispatcherUnhandledException += handler;
        try
        {
            host.Show();
            PumpUntilReady(view);
            verify(failure == null, "Loaded handler failed: " + view.GetType().Name + ": " + failure?.Message);
            verify(view.IsLoaded, "Loaded event did not run: " + view.GetType().Name);
            inside?.Invoke();
        }
        finally
        {
            // The content is cleared before Close so the view is detached from the host window.
            host.Content = null;
            host.Close();
            app.DispatcherUnhandledException -= handler;
            app.ShutdownMode = oldShutdown;
        }
    }

    /// <summary>
    /// Each pass pushes a nested dispatcher frame. Queued work runs until a 25 ms
    /// Background-priority timer ends the frame. The loop lasts at least 200 ms and then continues
    /// while Busy reports work, up to 5000 ms. For example, a view busy until 1.3 s exits on the
    /// first check after that, after about 52 passes. The view must not still be busy, and then no
    /// error text may be visible.
    /// </summary>
    private static void PumpUntilReady(FrameworkElement view)
    {
        var deadline = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(25) };
            timer.Tick += (_, __) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
        while (deadline.ElapsedMilliseconds < 200 || (Busy(view) && deadline.ElapsedMilliseconds < 5000));
        if (Busy(view)) throw new InvalidOperationException("Loaded UI timed out: " + view.GetType().Name);
        VerifyLoadErrors(view);
    }

    /// <summary>
    /// Walks the element and all of its visual descendants. An element is busy if any of the named
    /// private fields is a bool set to true, or is a SemaphoreSlim with no free slot. Names that
    /// are missing or of another type are ignored.
    /// </summary>
    private static bool Busy(DependencyObject view)
    {
        foreach (string name in new[] { "_reloadRunning", "_reloadPending", "_loading", "_refreshPending" })
        {
            var field = view.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field?.FieldType == typeof(bool) && (bool)field.GetValue(view)!) return true;
        }
        foreach (string name in new[] { "_summaryLoadGate", "_tabLoadGate" })
        {
            var field = view.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field?.GetValue(view) is SemaphoreSlim gate && gate.CurrentCount == 0) return true;
        }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(view); i++)
            if (Busy(VisualTreeHelper.GetChild(view, i))) return true;
        return false;
    }

    /// <summary>
    /// Fails on any visible TextBlock whose trimmed text starts, ignoring case, with the Ukrainian
    /// or Russian wording for a failed load or a failed refresh of figures. The whole visual tree
    /// is searched.
    /// </summary>
    private static void VerifyLoadErrors(DependencyObject view)
    {
        if (view is TextBlock text && text.IsVisible)
        {
            var value = (text.Text ?? "").Trim();
            if (value.StartsWith("Не вдалося завантажити", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Не удалось загрузить", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Не вдалося оновити показники", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Не удалось обновить показатели", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Read-only Loaded UI error: " + value);
        }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(view); i++)
            VerifyLoadErrors(VisualTreeHelper.GetChild(view, i));
    }
}
