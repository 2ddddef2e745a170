/*
 * Shows one store's fiscal transport handoffs with their recent events, and lets a user with
 * manage permission roll a prepared handoff back before its transport has started. The constructor
 * checks view permission and reads the manage permission once. Reload pulls the service snapshot
 * and events into the grids, and RefreshButtons derives the rollback button state from the
 * selected row. Every child dialog and every rollback attempt ends with a Reload, so the grids
 * show whatever the service now holds.
 */
using System;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroTransportHandoffWindow : Window
    {
        /// <summary>
        /// One service instance serves this window; each Reload and rollback goes through it.
        /// </summary>
        private readonly PrroTransportHandoffService _service = new PrroTransportHandoffService();
        private readonly User _user;
        private readonly long _storeId;
        /// <summary>
        /// Read once in the constructor, so a permission change while the window is open is not
        /// picked up until it is reopened.
        /// </summary>
        private readonly bool _canManage;

        public PrroTransportHandoffWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            // The view check runs before any control is built; the manage flag captured next is
            // reused by every button refresh and by the rollback handler.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО TEST transport handoff");
            _canManage = PermissionService.Has(_user, "prro.manage");
            InitializeComponent();
            // Loading waits for Loaded so the grids exist before they are filled; any load error
            // is shown in SummaryText rather than thrown.
            Loaded += delegate { Reload(); };
        }

        private void Reload()
        {
            try
            {
                var snapshot = _service.GetSnapshot(_storeId);
                HandoffsGrid.ItemsSource = snapshot.Handoffs;
                // Events are fetched separately from the snapshot and capped at the 300 most
                // recent for this store.
                EventsGrid.ItemsSource = _service.GetRecentEvents(_storeId, 300);
                SummaryText.Text = snapshot.Summary + " · v0.26 transport можливий лише через зареєстрований TEST-only executor.";
                // After a reload with a fresh ItemsSource, the first row is selected when nothing
                // is, so RefreshButtons has a row to judge.
                if (HandoffsGrid.SelectedItem == null && HandoffsGrid.Items.Count > 0)
                {
                    HandoffsGrid.SelectedIndex = 0;
                }
                RefreshButtons();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Transport handoff error: " + ex.Message;
                // On failure only the rollback button is disabled; grids keep whatever ItemsSource
                // was assigned before the exception.
                RollbackButton.IsEnabled = false;
            }
        }

        private void RefreshButtons()
        {
            var row = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            // All four must hold: manage right, a selected row, IsPrepared true and
            // TransportStarted false. A prepared row whose transport has started therefore leaves
            // the button disabled.
            RollbackButton.IsEnabled = _canManage && row != null && row.IsPrepared && !row.TransportStarted;
        }

        private void RollbackButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            // The click handler rechecks selection, prepared state and permission; the
            // transport-start condition is left to SafeRollback, whose false result is reported
            // below.
            if (row == null || !row.IsPrepared) return;
            if (!_canManage)
            {
                SummaryText.Text = "Потрібне право prro.manage.";
                return;
            }
            var visual = MessageBox.Show(
                this,
                "Безпечно повернути handoff #" + row.Id + " у Pending?\n\n" +
                "Це дозволено тільки доки transport_started_at/send_started_at/external_request_id порожні. Armed session залишиться Consumed, тому перед новою спробою потрібен новий Arm.",
                "Native ПРРО · safe rollback",
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation);
            // Any answer other than Yes ends here without calling the service.
            if (visual != MessageBoxResult.Yes) return;
            try
            {
                // Passes the handoff id, the acting user's id and a fixed reason text.
                var ok = _service.SafeRollback(row.Id, _user.Id, "Safe rollback requested from v0.26 Transport Handoff UI.");
                // A false result means the service refused, for example because the row changed
                // after it was loaded; the UI reloads instead of retrying and then reports it
                // ahead of the reloaded summary.
                Reload();
                SummaryText.Text = (ok
                    ? "Handoff скасовано до transport start; fiscal job повернено в Pending. Потрібен новий Arm."
                    : "Rollback відхилено: transport boundary уже міг бути перетнутий або стан змінився.") + " · " + SummaryText.Text;
            }
            catch (Exception ex)
            {
                // Reloads after an error too, so the grid reflects whatever state the service
                // left, and keeps the error ahead of the reloaded summary.
                Reload();
                SummaryText.Text = "Rollback error: " + ex.Message + " · " + SummaryText.Text;
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void HandoffsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }

        private void SessionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Each child window is modal with this window as owner; the Reload after ShowDialog
            // picks up anything changed there.
            var window = new PrroExecutionSessionWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }


        private void ExecutorButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            // The selected handoff's id is passed along, or null when no row is selected.
            var window = new PrroTestTransportExecutionWindow(_user, _storeId, row == null ? (long?)null : row.Id) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        /// <summary>
        /// Escape closes and F5 reloads; Handled stops the key from reaching focused controls.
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
