/*
 * Code-behind for a WPF window listing a store's acquiring jobs and letting users with prro.manage
 * retry, reconcile, cancel or prepare a reversal for the selected job. Each action re-checks the
 * permission at click time, then calls the orchestration or execution service. After each
 * successful action, and after some failures, Reload refreshes the summary and grid, and
 * UpdateButtons recomputes which buttons the selected row's Status and OperationType allow. Only
 * reconciliation is awaited, and it holds the _busy flag while running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Recovery Center для acquiring side. Тут немає Provider.Send: жоден рядок сюди не може
    /// непомітно повторити фінансову операцію або зробити карткову збірку.
    /// </summary>
    public partial class PrroAcquiringRecoveryWindow : Window
    {
        private readonly User _currentUser;
        private readonly long _storeId;
        /// <summary>
        /// Orchestration reads the queue and handles retry, cancel and reversal; _execution is used
        /// only for reconciliation.
        /// </summary>
        private readonly PrroAcquiringOrchestrationService _orchestration = new PrroAcquiringOrchestrationService();
        private readonly PrroAcquiringExecutionService _execution;
        /// <summary>
        /// True only while a reconciliation is awaited; UpdateButtons disables every action button
        /// while it is set.
        /// </summary>
        private bool _busy;

        public PrroAcquiringRecoveryWindow(User currentUser, long storeId, IPrroAcquiringProviderRegistry providers = null)
        {
            // The user is checked before anything else, because every permission check in this
            // window depends on it.
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            // If Demand rejects the user by throwing, construction stops before
            // InitializeComponent, so no window is built.
            PermissionService.Demand(_currentUser, "prro.view", "перегляд Acquiring Recovery Center");
            _storeId = storeId;
            // A null registry is replaced by UnconfiguredPrroAcquiringProviderRegistry, so
            // _execution always receives a registry object.
            _execution = new PrroAcquiringExecutionService(providers ?? new UnconfiguredPrroAcquiringProviderRegistry());
            InitializeComponent();
            // Data is first read on Loaded, not in the constructor, so a read failure shows in
            // StatusText of a visible window instead of stopping construction.
            Loaded += delegate { Reload(); };
        }

        private PrroAcquiringJobRecord Selected
        {
            get { return JobsGrid.SelectedItem as PrroAcquiringJobRecord; }
        }

        private void Reload()
        {
            try
            {
                PrroAcquiringQueueSummary summary = _orchestration.GetQueueSummary(_storeId);
                QueueSummaryText.Text = summary.Display + " · Declined: " + summary.Declined
                    + " · Cancelled: " + summary.Cancelled;
                // The grid is rebound to at most 300 jobs each time; replacing ItemsSource can
                // clear the selection, which the next line handles.
                JobsGrid.ItemsSource = _orchestration.GetJobs(_storeId, 300);
                // Selects the first row only when nothing is selected, so an empty list leaves the
                // selection null and every action button disabled.
                if (JobsGrid.SelectedItem == null && JobsGrid.Items.Count > 0)
                    JobsGrid.SelectedIndex = 0;
                UpdateButtons();
            }
            catch (Exception ex)
            {
                // Failures are shown only in the status line, with no message box, because Reload
                // also runs on load, F5 and after each action.
                StatusText.Text = "Не вдалося прочитати acquiring queue: " + ex.Message;
            }
        }

        private void JobsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Example: a job with OperationType Sale and Status Done enables only Reversal, unless the
        /// policy methods also allow retry or cancel for Done; a non-Sale job in Done never enables
        /// Reversal.
        /// </summary>
        private void UpdateButtons()
        {
            PrroAcquiringJobRecord selected = Selected;
            bool manage = PermissionService.Has(_currentUser, "prro.manage");
            RetryButton.IsEnabled = !_busy && manage && selected != null
                && PrroAcquiringExecutionPolicy.CanManualRetry(selected.Status);
            ReconcileButton.IsEnabled = !_busy && manage && selected != null
                && string.Equals(selected.Status, "NeedsReview", StringComparison.Ordinal);
            CancelJobButton.IsEnabled = !_busy && manage && selected != null
                && PrroAcquiringExecutionPolicy.CanCancelWithoutProviderCall(selected.Status);
            ReversalButton.IsEnabled = !_busy && manage && selected != null
                && string.Equals(selected.OperationType, "Sale", StringComparison.Ordinal)
                && string.Equals(selected.Status, "Done", StringComparison.Ordinal);
        }

        private void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("ручного повтору acquiring job")) return;
            PrroAcquiringJobRecord selected = Selected;
            if (selected == null) return;
            try
            {
                // On success the screen only reports the state change and reloads; it starts no
                // sending itself.
                _orchestration.RetrySafe(selected.Id);
                StatusText.Text = "Job #" + selected.Id + " повернуто в Pending. Автоматичної відправки цей екран не запускає.";
                Reload();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private async void ReconcileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("звірки acquiring NeedsReview")) return;
            PrroAcquiringJobRecord job = Selected;
            if (job == null) return;
            // _busy is set and the buttons are refreshed before the await, so the row's actions
            // stay disabled while the call is pending.
            _busy = true;
            UpdateButtons();
            try
            {
                await _execution.ReconcileNeedsReviewAsync(job.Id);
                StatusText.Text = "Звірку job #" + job.Id + " виконано настільки, наскільки дозволяє налаштований provider.";
            }
            catch (Exception ex) { ShowError(ex); }
            finally
            {
                // The finally block runs on success and on error, so _busy is always cleared and
                // Reload re-reads the job's new status.
                _busy = false;
                Reload();
            }
        }

        private void ReversalButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("підготовки acquiring reversal")) return;
            PrroAcquiringJobRecord original = Selected;
            if (original == null) return;
            // Only the answer Yes continues; closing the dialog counts as No.
            if (MessageBox.Show("Підготувати повний reversal для acquiring job #" + original.Id + " на "
                    + original.Amount.ToString("N2") + " грн?\n\nЦе лише створить durable job. "
                    + "Виклику банку/термінала зараз не буде.",
                    "Acquiring reversal", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // A new reversal job is created and linked to the original through its Id; the
                // status line reports the new job's Id and Status.
                PrroAcquiringJobRecord reversal = _orchestration.PrepareFullReversal(original.Id);
                StatusText.Text = "Reversal job #" + reversal.Id + " підготовлено в стані " + reversal.Status + ".";
                Reload();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void CancelJobButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("локального скасування acquiring job")) return;
            PrroAcquiringJobRecord job = Selected;
            if (job == null) return;
            if (MessageBox.Show("Скасувати acquiring job #" + job.Id + " локально? Це дозволено тільки коли NorvaFen "
                    + "не має невизначеного фінансового результату.", "Acquiring",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                _orchestration.CancelSafe(job.Id);
                StatusText.Text = "Acquiring job #" + job.Id + " скасовано локально.";
                Reload();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Turns a thrown permission failure into a shown error and false, so each click handler
        /// stops before reading or changing the job.
        /// </summary>
        private bool DemandManageSafe(string action)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", action);
                return true;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }
        }

        private void ShowError(Exception ex)
        {
            // A null exception or a null message both fall back to the generic text, so the status
            // line and message box always show something.
            string message = ex == null ? null : ex.Message;
            if (message == null) message = "Невідома помилка.";
            StatusText.Text = message;
            MessageBox.Show(message, "Acquiring Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void SagaButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The saga window is opened modally for the same user and store, and the grid is
            // re-read after it closes.
            PrroPaymentFiscalSagaWindow dialog = new PrroPaymentFiscalSagaWindow(_currentUser, _storeId);
            dialog.Owner = this;
            dialog.ShowDialog();
            Reload();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { Reload(); }
        private void CloseButton_OnClick(object sender, RoutedEventArgs e) { Close(); }

        private void JobsGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                // Marking the key handled keeps F5 from being processed further once the reload
                // has started.
                e.Handled = true;
                Reload();
            }
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window and F5 reloads from anywhere in it; both keys are marked
            // handled.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == Key.F5)
            {
                e.Handled = true;
                Reload();
            }
        }
    }
}
