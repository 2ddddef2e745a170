/*
 * Shows one store's NeedsReview reconciliation cases and events, the recent test probe runs and
 * the signing-session runtime state. From there a user can copy an evidence packet for a case or,
 * when a gate allows it, run a read-only test query against the tax service. Reload gathers three
 * sources: the reconciliation snapshot, the probe snapshot and the static runtime snapshot.
 * RefreshButtons then re-assesses the query gate from the manage flag, the selected case, the
 * probe registry and a fresh runtime snapshot. The probe click reuses that stored gate result,
 * asks for confirmation, awaits the query and reloads.
 */
using System;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroTransportReconciliationWindow : Window
    {
        private readonly PrroTransportReconciliationService _service = new PrroTransportReconciliationService();
        private readonly PrroTestReconciliationProbeService _probeService = new PrroTestReconciliationProbeService();
        private readonly User _user;
        private readonly long _storeId;
        private readonly bool _canManage;

        /// <summary>
        /// Replaced on every Reload; BuildProbeStatus reads it, and a null value is shown as
        /// unavailable.
        /// </summary>
        private PrroTestReconciliationProbeSnapshot _probeSnapshot;
        /// <summary>
        /// Refreshed both in Reload and in RefreshButtons, so the gate sees the runtime state at
        /// refresh time.
        /// </summary>
        private PrroIitEusignArmSnapshot _armSnapshot;
        /// <summary>
        /// Overwritten by every RefreshButtons call and read by the probe click right after its own
        /// refresh.
        /// </summary>
        private PrroDpsTestQueryGateAssessment _selectedQueryGate;

        public PrroTransportReconciliationWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО NeedsReview reconciliation");
            _canManage = PermissionService.Has(_user, "prro.manage");
            InitializeComponent();
            Loaded += delegate { Reload(); };
        }

        private void Reload()
        {
            try
            {
                var snapshot = _service.GetSnapshot(_storeId);
                CasesGrid.ItemsSource = snapshot.Cases;
                EventsGrid.ItemsSource = snapshot.Events;
                // Kept in a field because BuildProbeStatus reads it after this method assigns the
                // arm snapshot.
                _probeSnapshot = _probeService.GetSnapshot(_storeId);
                ProbeRunsGrid.ItemsSource = _probeSnapshot.Runs;
                _armSnapshot = PrroIitEusignRuntime.GetSnapshot();
                SummaryText.Text = snapshot.Summary + " · v0.34 real DPS TEST read-only gate";
                // Built only after both snapshots are assigned.
                ProbeStatusText.Text = BuildProbeStatus();
                if (CasesGrid.SelectedItem == null && CasesGrid.Items.Count > 0)
                {
                    CasesGrid.SelectedIndex = 0;
                }
                RefreshButtons();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Reconciliation error: " + ex.Message;
                CopyPacketButton.IsEnabled = false;
                // On failure both actions are disabled; the grids keep any ItemsSource assigned
                // before the exception.
                ProbeButton.IsEnabled = false;
            }
        }

        private string BuildProbeStatus()
        {
            // A null or unarmed snapshot gives the unarmed text; otherwise the text carries the
            // profile id, identity and local sign-verify results as PASS/FAIL, and the expiry
            // converted to local time as HH:mm:ss, or a dash when none is set.
            var runtimeText = _armSnapshot == null || !_armSnapshot.IsArmed
                ? "KEP session not armed"
                : "KEP ARMED profile #" + _armSnapshot.FiscalProfileId +
                  " · identity=" + (_armSnapshot.IdentityVerified ? "PASS" : "FAIL") +
                  " · local sign→verify=" + (_armSnapshot.LocalSmokeTestPassed ? "PASS" : "FAIL") +
                  " · expires " + (_armSnapshot.ExpiresAtUtc.HasValue
                      ? _armSnapshot.ExpiresAtUtc.Value.ToLocalTime().ToString("HH:mm:ss")
                      : "—");
            // A null ConfigurationMessage becomes an empty string, so the probe text then ends
            // with a bare separator.
            var probeText = _probeSnapshot == null
                ? "probe snapshot unavailable"
                : _probeSnapshot.Summary + " · " + (_probeSnapshot.ConfigurationMessage ?? string.Empty);
            return probeText + " · " + runtimeText;
        }

        private void RefreshButtons()
        {
            var row = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            // Copying needs only a selected case; it does not depend on the gate.
            CopyPacketButton.IsEnabled = row != null;

            // Registry and runtime snapshots are fetched fresh on each refresh rather than reused
            // from the last Reload.
            var registry = PrroTestReconciliationProbeRegistry.GetSnapshot();
            _armSnapshot = PrroIitEusignRuntime.GetSnapshot();
            _selectedQueryGate = PrroDpsTestQueryGate.Assess(_canManage, row, registry, _armSnapshot);
            // CanExecute alone drives enabling; a refusal's Reason is surfaced in the tooltip.
            ProbeButton.IsEnabled = _selectedQueryGate.CanExecute;
            ProbeButton.ToolTip = _selectedQueryGate.CanExecute
                ? "READ-ONLY TEST: lastChk + statusRro; one attempt each; no sendChk."
                : "BLOCKED: " + _selectedQueryGate.Reason;
        }


        private void CopyPacketButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            if (row == null) return;
            // The service formats the packet from the row; the row itself is not changed.
            System.Windows.Clipboard.SetText(_service.BuildEvidencePacket(row));
            SummaryText.Text = "Evidence packet скопійовано. Він не є дозволом на retry/resolve.";
        }

        private async void ProbeButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            if (row == null) return;

            // The gate is re-assessed at click time, since runtime state may have changed since
            // the selection.
            RefreshButtons();
            if (_selectedQueryGate == null || !_selectedQueryGate.CanExecute)
            {
                SummaryText.Text = "DPS TEST query BLOCKED: " + (_selectedQueryGate == null ? "gate unavailable." : _selectedQueryGate.Reason);
                return;
            }

            var confirmation = PrroDpsTestQueryGate.BuildOperatorConfirmation(row, _selectedQueryGate);
            // No is the default result, and any answer other than Yes cancels before a network
            // call.
            if (MessageBox.Show(this, confirmation, "Native ПРРО · DPS TEST read-only query", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                SummaryText.Text = "DPS TEST query скасовано оператором. Мережевий виклик не виконувався.";
                return;
            }

            try
            {
                // Disabled for the duration of the await so a second click cannot start another
                // query; the Reload in finally re-derives its state.
                ProbeButton.IsEnabled = false;
                SummaryText.Text = "Виконую TEST-only lastChk + statusRro. По 1 спробі, без retry…";
                // CancellationToken.None means the query cannot be cancelled from this window.
                var result = await _probeService.RunPreviewAsync(row, _user, System.Threading.CancellationToken.None);
                SummaryText.Text = "DPS TEST query завершено: " + result.PreviewDecision + ". Evidence записано. Fiscal/reconciliation state не змінено.";
            }
            catch (Exception ex)
            {
                SummaryText.Text = "DPS TEST query: " + ex.Message;
            }
            finally
            {
                // Runs after success or error but not after the early returns above. The outcome
                // is saved because Reload overwrites SummaryText, and it is then prefixed to the
                // reloaded summary.
                var outcome = SummaryText.Text;
                Reload();
                SummaryText.Text = outcome + " · " + SummaryText.Text;
            }
        }

        private void ExecutorButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            // Passes the case's HandoffId, not the case's own id, or null when no case is
            // selected.
            var window = new PrroTestTransportExecutionWindow(_user, _storeId, row == null ? (long?)null : row.HandoffId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void KepDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the user is passed here; the Reload after the dialog picks up any runtime state
            // it left.
            var window = new PrroKepDiagnosticsWindow(_user) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void CasesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }

        /// <summary>
        /// Escape closes and F5 reloads; Handled stops further key processing.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                Reload();
            }
        }
    }
}
