/*
 * Lists TEST execution session candidates for one store. A user with prro.manage can arm a
 * one-shot session for a job or cancel an armed one. Reload gets a snapshot and recent events from
 * PrroExecutionSessionService, fills both grids and a one-line contract status, then keeps a row
 * selected and sets the button state through RefreshButtons. The manage right is read once in the
 * constructor. The click handlers re-check it together with the row's flags, because the keyboard
 * can reach them directly. Arm and cancel end with Reload whether they succeed or fail.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroExecutionSessionWindow : Window
    {
        private readonly User _user;
        private readonly long _storeId;
        /// <summary>
        /// Cached at construction; a permission change takes effect only when the window is opened
        /// again.
        /// </summary>
        private readonly bool _canManage;
        private readonly PrroExecutionSessionService _service = new PrroExecutionSessionService();

        public PrroExecutionSessionWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО TEST execution sessions");
            _canManage = PermissionService.Has(_user, "prro.manage");
            InitializeComponent();
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                var snapshot = _service.GetSnapshot(_storeId);
                JobsGrid.ItemsSource = snapshot.Jobs;
                // Events come from a separate service call, not from the snapshot.
                EventsGrid.ItemsSource = _service.GetRecentEvents(_storeId, 200);
                SummaryText.Text = snapshot.Summary;
                ContractText.Text =
                    "contract " + Short(snapshot.Contract.ContractFingerprint) + " · " +
                    "TEST-only " + (snapshot.Contract.TestOnlyBoundaryVerified ? "VERIFIED" : "BLOCKED") + " · " +
                    "executor " + (snapshot.Contract.RemoteSaleReturnExecutionWired ? "WIRED" : "DISABLED") + " · " +
                    "production " + (snapshot.Contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED") + " · " +
                    "manage " + (_canManage ? "YES" : "NO");
                // Keeps a row selected after reloads so the buttons reflect a job instead of
                // staying disabled; an empty grid leaves nothing selected.
                if (JobsGrid.SelectedItem == null && JobsGrid.Items.Count > 0) JobsGrid.SelectedIndex = 0;
                RefreshButtons();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "TEST session error: " + ex.Message;
                // On failure both action buttons are disabled, so nothing can be armed or
                // cancelled against a list that failed to load.
                ArmButton.IsEnabled = false;
                CancelArmButton.IsEnabled = false;
            }
        }

        private void RefreshButtons()
        {
            var row = JobsGrid.SelectedItem as PrroExecutionSessionCandidateRow;
            // Arm needs an armable row that is not already armed, and Cancel needs an armed one;
            // both also need prro.manage.
            ArmButton.IsEnabled = _canManage && row != null && row.IsArmable && !row.HasArmedSession;
            CancelArmButton.IsEnabled = _canManage && row != null && row.HasArmedSession;
        }

        private void ArmButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = JobsGrid.SelectedItem as PrroExecutionSessionCandidateRow;
            if (row == null) return;

            // Re-checked here because Ctrl+Enter calls this handler directly, without regard to
            // the button's IsEnabled.
            if (!_canManage)
            {
                SummaryText.Text = "Потрібне право prro.manage.";
                return;
            }
            if (!row.IsArmable)
            {
                SummaryText.Text = "Arm заблоковано: " + row.BlockReason;
                return;
            }

            var answer = MessageBox.Show(this,
                "Створити one-shot TEST session для " + row.JobDisplay + "?\n\n" +
                "Arm сам не викликає ДПС. Коли перевірений TEST executor буде підключено, ця session дозволить рівно один transport handoff і автоматично протухне через 5 хвилин або при зміні evidence/plan/contract.",
                "Native ПРРО · TEST arm",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;

            try
            {
                // Returns the armed session. Its nonce and expiry are shown, with the expiry
                // converted to local time as HH:mm:ss.
                var armed = _service.Arm(_storeId, row.FiscalJobId, _user.Id);
                SummaryText.Text = "TEST session Armed · " + armed.NonceDisplay + " · expires " +
                                   armed.ExpiresAt.ToLocalTime().ToString("HH:mm:ss") +
                                   ". Network call не виконувався.";
                Reload();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Arm відхилено: " + ex.Message;
                // Reload also runs after a rejection, so the grid and buttons show the current
                // state.
                Reload();
            }
        }

        private void CancelArmButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = JobsGrid.SelectedItem as PrroExecutionSessionCandidateRow;
            if (row == null || !row.HasArmedSession) return;
            if (!_canManage)
            {
                SummaryText.Text = "Потрібне право prro.manage.";
                return;
            }
            try
            {
                // False means no active armed session was found; the text reports that instead of
                // treating it as an error.
                SummaryText.Text = _service.Cancel(_storeId, row.FiscalJobId, _user.Id)
                    ? "Armed session скасовано до transport handoff."
                    : "Активної Armed session уже немає.";
                Reload();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Не вдалося скасувати arm: " + ex.Message;
                Reload();
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { Reload(); }
        private void JobsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { RefreshButtons(); }

        private void EvidenceButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionEvidenceWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void PlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionPlanWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void ActivationButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroProtocolActivationWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void HandoffButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroTransportHandoffWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is checked first. Plain F12 opens the plan window, and Ctrl+Enter arms the
            // selected row through the same checks as the button.
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            else if (e.Key == Key.F5) { e.Handled = true; Reload(); }
            else if (e.Key == Key.F11) { e.Handled = true; ActivationButton_OnClick(this, new RoutedEventArgs()); }
            else if (e.Key == Key.F12) { e.Handled = true; PlanButton_OnClick(this, new RoutedEventArgs()); }
            else if (ctrl && e.Key == Key.Return) { e.Handled = true; ArmButton_OnClick(this, new RoutedEventArgs()); }
        }

        private static string Short(string value)
        {
            // Example: a 20-character fingerprint becomes its first 12 characters plus "…". A
            // shorter one is kept whole with "…" appended, and null or blank gives "—".
            return string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
        }
    }
}
