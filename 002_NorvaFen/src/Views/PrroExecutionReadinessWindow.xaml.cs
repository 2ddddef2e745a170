/*
 * Manages per-profile execution readiness for one store: a profile grid, cashier-block and
 * simulator settings, prepared open-shift, X and Z jobs, recovery, and a DPS TEST runtime panel.
 * Reload takes a snapshot from PrroExecutionReadinessService, fills the grid and checkboxes, then
 * calls RenderTestRuntime, which asks PrroDpsTestExecutionService about availability and the
 * selected row. The constructor checks prro.view. Diagnostics, TEST open-shift, settings, job
 * preparation and recovery call DemandManage first; refresh, the simulator and the activation gate
 * do not. State-changing actions end with Reload so the screen shows the stored result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroExecutionReadinessWindow : Window
    {
        private readonly User _user;
        private readonly long _storeId;
        private readonly PrroExecutionReadinessService _service = new PrroExecutionReadinessService();
        /// <summary>
        /// Separate service for the DPS TEST runtime: availability, per-profile probe state,
        /// diagnostics and the TEST OpenShift job.
        /// </summary>
        private readonly PrroDpsTestExecutionService _dpsTest = new PrroDpsTestExecutionService();

        public PrroExecutionReadinessWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;

            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО execution readiness");

            InitializeComponent();
            Loaded += (s, e) => Reload();
        }

        /// <summary>
        /// Null when no row is selected or the item is not a PrroNativeProfileExecutionRow; each
        /// action returns early in that case.
        /// </summary>
        private PrroNativeProfileExecutionRow Selected => ProfilesGrid.SelectedItem as PrroNativeProfileExecutionRow;

        private void Reload()
        {
            try
            {
                var snapshot = _service.GetSnapshot(_storeId);
                ProfilesGrid.ItemsSource = snapshot.Profiles;
                SummaryText.Text = snapshot.Summary;
                // The checkboxes are overwritten from stored settings on every Reload, so unsaved
                // ticks are lost on Refresh, F5 or after any action.
                BlockCashierBox.IsChecked = snapshot.Settings.BlocksCashier;
                SimulatorBox.IsChecked = snapshot.Settings.SimulatorEnabled;
                // The TEST panel depends on the selection, so it is re-rendered both here and on
                // every selection change.
                RenderTestRuntime();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Помилка: " + ex.Message;
            }
        }


        private void RenderTestRuntime()
        {
            // A separate try/catch keeps a TEST runtime failure in TestRuntimeText instead of
            // replacing the readiness summary.
            try
            {
                var availability = _dpsTest.GetAvailability();
                var selected = Selected;
                // Per-profile probe state is fetched only when a row is selected; with no
                // selection the second line is omitted.
                var profile = selected == null ? null : _dpsTest.GetProfileState(_storeId, selected.FiscalProfileId);
                // Example: a configured, verified boundary with a blank endpoint and message "ok"
                // gives "TEST runtime: READY · TEST-only VERIFIED · — · ok". When a row is
                // selected, a newline and ProbeDisplay follow, plus " · " and LastError when that
                // is not blank.
                TestRuntimeText.Text =
                    (availability.IsConfigured ? "TEST runtime: READY" : "TEST runtime: BLOCKED") +
                    " · " + (availability.TestOnlyBoundaryVerified ? "TEST-only VERIFIED" : "TEST-only BLOCKED") +
                    " · " + (string.IsNullOrWhiteSpace(availability.EndpointDisplay) ? "—" : availability.EndpointDisplay) +
                    " · " + availability.Message +
                    (profile == null ? string.Empty : Environment.NewLine + profile.ProbeDisplay +
                        (string.IsNullOrWhiteSpace(profile.LastError) ? string.Empty : " · " + profile.LastError));
            }
            catch (Exception ex)
            {
                TestRuntimeText.Text = "TEST runtime status error: " + ex.Message;
            }
        }

        private void ProfilesGrid_OnSelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RenderTestRuntime();
        }

        private async void DpsDiagnosticsButton_OnClick(object s, RoutedEventArgs e)
        {
            // The manage check runs before the selection check.
            DemandManage();
            var selected = Selected;
            if (selected == null) return;
            try
            {
                // Placeholder shown while the diagnostics call is awaited; the Reload at the end
                // re-renders the panel over it.
                TestRuntimeText.Text = "DPS TEST: statusRro → infoRro → lastChk → ping…";
                var result = await _dpsTest.RunDiagnosticsAsync(_storeId, selected.FiscalProfileId, CancellationToken.None);
                MessageBox.Show(
                    result.Message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Steps),
                    "DPS TEST diagnostics",
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "DPS TEST", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Reload runs after both success and failure, so the panel is refreshed either way. A
            // missing selection returns before this line.
            Reload();
        }

        private void DpsPrepareOpenButton_OnClick(object s, RoutedEventArgs e)
        {
            DemandManage();
            var selected = Selected;
            if (selected == null) return;
            try
            {
                // Returns the new job's id for the message, which tells the user the network call
                // has not run yet.
                var jobId = _dpsTest.PrepareOpenShift(_storeId, selected.FiscalProfileId);
                MessageBox.Show(
                    "Створено durable DPS TEST OpenShift job #" + jobId + ". " +
                    "Мережевий виклик ще НЕ виконувався.",
                    "DPS TEST",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "DPS TEST", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Reload();
        }

        private async void DpsExecuteOpenButton_OnClick(object s, RoutedEventArgs e)
        {
            DemandManage();
            var selected = Selected;
            if (selected == null) return;
            // No is the default button, so pressing Enter aborts; only an explicit Yes reaches the
            // TEST call.
            var answer = MessageBox.Show(this,
                "Ця дія може РЕАЛЬНО відкрити зміну на developer TEST API ДПС для вибраного ПРРО. " +
                "TEST чеки не є фіскальними, але стан тестової зміни на сервері зміниться. Продовжити?",
                "DPS TEST OpenShift",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                var result = await _dpsTest.ExecuteNextOpenShiftAsync(_storeId, selected.FiscalProfileId, CancellationToken.None);
                // NeedsReview takes precedence and shows a warning even when Success is true;
                // otherwise Success selects the Information icon.
                MessageBox.Show(result.Message, "DPS TEST OpenShift · " + result.FinalState,
                    MessageBoxButton.OK, result.NeedsReview ? MessageBoxImage.Warning :
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "DPS TEST OpenShift", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Reload();
        }

        private void RefreshButton_OnClick(object s, RoutedEventArgs e) => Reload();

        private void ActivationGateButton_OnClick(object s, RoutedEventArgs e)
        {
            var window = new PrroProtocolActivationWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void SaveSettingsButton_OnClick(object s, RoutedEventArgs e)
        {
            DemandManage();
            // IsChecked == true turns an unset (null) checkbox state into false.
            _service.SaveSettings(_storeId, BlockCashierBox.IsChecked == true, SimulatorBox.IsChecked == true, 90);
            Reload();
        }

        private void OpenShiftButton_OnClick(object s, RoutedEventArgs e)
        {
            // RunSelected supplies the selected row; the job id the action returns is not used.
            RunSelected(x => _service.PrepareOpenShift(_storeId, x.FiscalProfileId));
        }

        private void XButton_OnClick(object s, RoutedEventArgs e)
        {
            RunSelected(x => _service.PrepareXReport(_storeId, x.FiscalProfileId));
        }

        private void ZButton_OnClick(object s, RoutedEventArgs e)
        {
            RunSelected(x => _service.PrepareZReport(_storeId, x.FiscalProfileId));
        }

        private void RecoveryButton_OnClick(object s, RoutedEventArgs e)
        {
            DemandManage();
            // The result carries three counts, shown in the message: service jobs returned from
            // Preparing to Pending, moved from Sending to NeedsReview, and shift transitions moved
            // to NeedsReview.
            var result = _service.Recover();
            MessageBox.Show(
                "Recovery: service Preparing→Pending " + result.ServicePreparingReturnedToPending +
                ", Sending→NeedsReview " + result.ServiceSendingMovedToNeedsReview +
                ", shift transitions→NeedsReview " + result.ShiftTransitionsMovedToNeedsReview + ".",
                "Native ПРРО");
            Reload();
        }

        private void SimulatorButton_OnClick(object s, RoutedEventArgs e)
        {
            // Needs no selection or store. The result is only displayed, and no Reload follows.
            var result = _service.RunPureSimulator(8);
            MessageBox.Show(result.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Log),
                "Pure TEST simulation",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Shared path for the three prepare buttons: manage check, selection check, then the
        /// action. Reload runs only on success. On an exception the message box appears and the
        /// screen keeps its previous data.
        /// </summary>
        private void RunSelected(Func<PrroNativeProfileExecutionRow, long> action)
        {
            DemandManage();
            var selected = Selected;
            if (selected == null) return;
            try
            {
                action(selected);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void DemandManage()
        {
            PermissionService.Demand(_user, "prro.manage", "керування Native ПРРО execution readiness");
        }

        private void Window_OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            // Only F5, F11 and Escape are mapped; other keys pass through to the controls.
            if (e.Key == Key.F5) { e.Handled = true; Reload(); }
            else if (e.Key == Key.F11) { e.Handled = true; ActivationGateButton_OnClick(this, new RoutedEventArgs()); }
            else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        }
    }
}
