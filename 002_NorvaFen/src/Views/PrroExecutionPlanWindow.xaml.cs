/*
 * Shows a dry-run snapshot of planned fiscal jobs for one store and serves as a hub to the related
 * PRRO windows. Reload gets a snapshot from PrroExecutionPlanService and fills the jobs grid, the
 * summary and a contract status block. It runs on Loaded, on Refresh or F5, and after each child
 * dialog closes, so changes made there appear here. Child windows open modally with the same user
 * and store, and the function keys call the same click handlers as the buttons.
 */
using System;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroExecutionPlanWindow : Window
    {
        private readonly User _user;
        /// <summary>
        /// Store whose plan is shown; passed unchanged to every child window.
        /// </summary>
        private readonly long _storeId;
        private readonly PrroExecutionPlanService _service = new PrroExecutionPlanService();

        public PrroExecutionPlanWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;

            // The view permission is checked before InitializeComponent. If Demand throws, no
            // controls are built and no Loaded handler is attached.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО execution dry-run");

            InitializeComponent();
            // The first fetch waits for Loaded, so it runs once the window is being shown rather
            // than during construction.
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                var snapshot = _service.GetSnapshot(_storeId);
                JobsGrid.ItemsSource = snapshot.Jobs;
                SummaryText.Text = snapshot.Summary;
                // Builds three lines: the contract's own summary, then the fingerprint ("—" when
                // null), then the executor and production flags shown as WIRED/DISABLED and
                // ENABLED/DISABLED.
                ContractText.Text = snapshot.Contract.Summary +
                                    Environment.NewLine +
                                    "contract fingerprint: " + (snapshot.Contract.ContractFingerprint ?? "—") +
                                    Environment.NewLine +
                                    "Remote executor: " +
                                    (snapshot.Contract.RemoteSaleReturnExecutionWired ? "WIRED" : "DISABLED") +
                                    " · production: " +
                                    (snapshot.Contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED") + ".";
            }
            catch (Exception ex)
            {
                // A failure replaces only the summary; the grid and contract text keep whatever
                // the last successful load put there.
                SummaryText.Text = "Execution Plan error: " + ex.Message;
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void ActivationButton_OnClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the child closes, and the Reload after it picks up anything
            // the child changed. The other button handlers follow the same pattern.
            var window = new PrroProtocolActivationWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void ChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroFiscalChainWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void EvidenceButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroExecutionEvidenceWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void SessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroExecutionSessionWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                // Marking the key handled stops it from reaching the focused control, such as the
                // grid.
                e.Handled = true;
                Reload();
                return;
            }

            if (e.Key == Key.F9)
            {
                e.Handled = true;
                RecoveryButton_OnClick(this, new RoutedEventArgs());
                return;
            }

            if (e.Key == Key.F10)
            {
                e.Handled = true;
                ChainButton_OnClick(this, new RoutedEventArgs());
                return;
            }

            if (e.Key == Key.F11)
            {
                e.Handled = true;
                ActivationButton_OnClick(this, new RoutedEventArgs());
                return;
            }

            // The session window opens only with Ctrl held. Plain F12 falls through to the Escape
            // check and does nothing.
            if (e.Key == Key.F12 && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                SessionButton_OnClick(this, new RoutedEventArgs());
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
