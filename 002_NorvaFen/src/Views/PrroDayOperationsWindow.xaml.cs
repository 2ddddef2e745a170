/*
 * Shows the per-profile working-day state of Native ПРРО for one store and lets a user prepare
 * shift, X and Z service jobs locally. ReloadSafe pulls a snapshot from PrroDayOperationsService,
 * binds its profiles to the grid, fills the summary texts and restores the previous selection.
 * RenderSelected redraws the details line whenever the selection changes. Each preparing action
 * first checks the "prro.manage" permission, then may ask for confirmation, then calls the service
 * and reloads. The buttons for related dialogs open them modally and reload after they close.
 * Function keys route to the same handlers, so the same checks apply.
 */
using System;
using System.Linq;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroDayOperationsWindow : Window
    {
        /// <summary>
        /// The window creates and owns its own service instance, and every read and preparation
        /// goes through it.
        /// </summary>
        private readonly PrroDayOperationsService _service = new PrroDayOperationsService();
        private readonly User _user;
        private readonly long _storeId;
        /// <summary>
        /// Holds the last snapshot that loaded. It is null until the first successful load, and a
        /// failed reload leaves the previous one in place.
        /// </summary>
        private PrroDayOperationsSnapshot _snapshot;

        public PrroDayOperationsWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            _storeId = storeId;
            // The view permission is demanded before any control is created. If Demand throws, the
            // window is never built.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО робочого дня");
            InitializeComponent();
            // The first snapshot is fetched once the window has loaded, not in the constructor.
            Loaded += (s, e) => ReloadSafe();
            ProfilesGrid.SelectionChanged += (s, e) => RenderSelected();
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected item is not a profile row.
        /// </summary>
        private PrroDayProfileRow Selected { get { return ProfilesGrid.SelectedItem as PrroDayProfileRow; } }

        private void ReloadSafe()
        {
            try
            {
                // The selected profile's id is captured before ItemsSource is replaced. The new
                // list is then matched by FiscalProfileId, not by object reference.
                long? selectedId = Selected?.FiscalProfileId;
                _snapshot = _service.GetSnapshot(_storeId);
                ProfilesGrid.ItemsSource = _snapshot.Profiles;
                SummaryText.Text = _snapshot.Summary;
                DayCloseText.Text = _snapshot.DayCloseSummary;
                if (selectedId.HasValue)
                    ProfilesGrid.SelectedItem = _snapshot.Profiles.FirstOrDefault(x => x.FiscalProfileId == selectedId.Value);
                // Falls back to the first row when there was no earlier selection or that profile
                // is no longer listed. An empty grid stays with no selection.
                if (ProfilesGrid.SelectedItem == null && ProfilesGrid.Items.Count > 0)
                    ProfilesGrid.SelectedIndex = 0;
                // Called explicitly so the details line is refreshed even when the selection ends
                // up unchanged.
                RenderSelected();
                StatusText.Text = "Локальний day snapshot оновлено. Жодного зовнішнього виклику не виконано.";
            }
            catch (Exception ex) { StatusText.Text = "Не вдалося оновити робочий день: " + ex.Message; }
        }

        private void RenderSelected()
        {
            var row = Selected;
            if (row == null) { SelectedDetailsText.Text = "Оберіть ПРРО."; return; }
            // Timestamps are converted to local time and shown as day.month hours:minutes. A
            // missing value shows a dash.
            string opened = row.OpenedAt.HasValue ? row.OpenedAt.Value.ToLocalTime().ToString("dd.MM HH:mm") : "—";
            string lastX = row.LastXReportAt.HasValue ? row.LastXReportAt.Value.ToLocalTime().ToString("dd.MM HH:mm") : "—";
            SelectedDetailsText.Text = row.FiscalProfileName + " · " + row.LegalEntityName + " · зміна: " + row.ShiftDisplay + " · відкрито: " + opened + " · останній X: " + lastX + ". " + row.BlockReason;
        }

        /// <summary>
        /// Checks the manage permission for each action, not in the constructor, so a view-only
        /// user can still open the window. Any exception from Demand becomes a warning box and a
        /// false result.
        /// </summary>
        private bool DemandManageSafe(string action)
        {
            try { PermissionService.Demand(_user, "prro.manage", action); return true; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        }

        /// <summary>
        /// A fixed local-only note is appended to the prompt. Only the Yes button proceeds.
        /// </summary>
        private bool Confirm(string text, string title)
        {
            return MessageBox.Show(this, text + "\n\nЦе лише локальна підготовка durable service job. ДПС не викликається.", title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private void PrepareOpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = Selected;
            // The short-circuit means no permission check or dialog happens when no profile is
            // selected.
            if (row == null || !DemandManageSafe("підготовки OpenShift Native ПРРО")) return;
            if (!Confirm("Підготувати OpenShift для «" + row.FiscalProfileName + "»?", "Native ПРРО · OpenShift")) return;
            Execute(() => _service.PrepareOpenShift(_storeId, row.FiscalProfileId), "OpenShift service job підготовлено локально.");
        }

        /// <summary>
        /// Unlike OpenShift and Z, the X report is prepared without a confirmation prompt.
        /// </summary>
        private void PrepareXButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = Selected;
            if (row == null || !DemandManageSafe("підготовки X-звіту Native ПРРО")) return;
            // The lambda captures row, so the job targets the profile that was selected when the
            // button was pressed.
            Execute(() => _service.PrepareXReport(_storeId, row.FiscalProfileId), "X service job підготовлено локально.");
        }

        private void PrepareZButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = Selected;
            if (row == null || !DemandManageSafe("підготовки Z-звіту Native ПРРО")) return;
            if (!Confirm("Підготувати Z service job для «" + row.FiscalProfileName + "»?", "Native ПРРО · Z")) return;
            Execute(() => _service.PrepareZReport(_storeId, row.FiscalProfileId), "Z service job підготовлено локально.");
        }

        /// <summary>
        /// The bulk actions work on the whole store and need no selected row.
        /// </summary>
        private void PrepareNeededOpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("масової підготовки OpenShift Native ПРРО")) return;
            if (!Confirm("Підготувати OpenShift лише для закритих ПРРО, у яких уже є незавершена локальна робота?", "Native ПРРО · робочий день")) return;
            try
            {
                var result = _service.PrepareOpenForProfilesWithWork(_storeId);
                // The service messages are appended after a blank line only when there are any.
                // Messages must not be null.
                MessageBox.Show(this, result.Summary + (result.Messages.Count == 0 ? string.Empty : "\n\n" + string.Join("\n", result.Messages)), "Native ПРРО · OpenShift preparation", MessageBoxButton.OK, MessageBoxImage.Information);
                // The reload runs only after the result box is closed, so the grid shows the state
                // after preparation.
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void PrepareEligibleZButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("масової підготовки Z Native ПРРО")) return;
            if (!Confirm("Підготувати Z лише для відкритих ПРРО з повністю чистим day-close preflight? Заблоковані профілі буде пропущено.", "Native ПРРО · day close")) return;
            try
            {
                var result = _service.PrepareZForEligibleOpenProfiles(_storeId);
                MessageBox.Show(this, result.Summary + (result.Messages.Count == 0 ? string.Empty : "\n\n" + string.Join("\n", result.Messages)), "Native ПРРО · Z preparation", MessageBoxButton.OK, MessageBoxImage.Information);
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// ShowDialog blocks until the child window closes. The reload then picks up any change it
        /// made.
        /// </summary>
        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroFiscalChainWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroProtocolActivationWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionPlanWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void SagaButton_OnClick(object sender, RoutedEventArgs e)
        {
            // This dialog is opened with null as its third argument.
            new PrroPaymentFiscalSagaWindow(_user, _storeId, null) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionReadinessWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { ReloadSafe(); }

        /// <summary>
        /// The action returns the id of the prepared job, which is added to the status text. Any
        /// exception skips the reload and goes to ShowError.
        /// </summary>
        private void Execute(Func<long> action, string success)
        {
            try
            {
                long jobId = action();
                StatusText.Text = success + " Job #" + jobId.ToString() + ".";
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Errors are shown twice: in the status line, where they stay, and in a warning box.
        /// </summary>
        private void ShowError(Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Native ПРРО · робочий день", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Each handled key sets Handled and returns, so only one action runs per key press. The
        /// function keys call the click handlers directly, which keeps their selection, permission
        /// and confirmation checks.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key == System.Windows.Input.Key.F5) { e.Handled = true; ReloadSafe(); return; }
            if (e.Key == System.Windows.Input.Key.F2) { e.Handled = true; PrepareOpenButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F6) { e.Handled = true; PrepareXButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F7) { e.Handled = true; PrepareZButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F8) { e.Handled = true; SagaButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F9) { e.Handled = true; RecoveryButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F10) { e.Handled = true; ChainButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F11) { e.Handled = true; ActivationGateButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == System.Windows.Input.Key.F12) { e.Handled = true; ExecutionPlanButton_OnClick(this, new RoutedEventArgs()); }
        }
    }
}
