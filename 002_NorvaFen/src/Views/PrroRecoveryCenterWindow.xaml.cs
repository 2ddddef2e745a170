/*
 * Lists recovery problems for one store and shows details for the selected one. A user with manage
 * permission can run a per-item local action or a store-wide normalize of interrupted local
 * states. Each reload re-finds the previously selected row by kind and id, then re-renders the
 * details and button states. Mutating paths go through a permission check, a guard against
 * uncertain items, and a Yes/No confirmation before the service call. The list reloads after a
 * successful service call and after any child window closes, and function keys route to the same
 * handlers as the buttons.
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
    public partial class PrroRecoveryCenterWindow : Window
    {
        private readonly PrroRecoveryService _service = new PrroRecoveryService();
        private readonly User _user;
        private readonly long _storeId;
        /// <summary>
        /// Holds the last successfully loaded snapshot; it is null until the first load and is left
        /// unchanged when a reload fails.
        /// </summary>
        private PrroRecoverySnapshot _snapshot;

        public PrroRecoveryCenterWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            // A zero or negative store id throws before the permission check or any UI is built.
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО Recovery Center");
            InitializeComponent();
            Loaded += (s, e) => ReloadSafe();
        }

        /// <summary>
        /// This is null when no row is selected or when the selection is not a PrroRecoveryItem.
        /// </summary>
        private PrroRecoveryItem Selected { get { return RecoveryGrid.SelectedItem as PrroRecoveryItem; } }

        private void ReloadSafe()
        {
            try
            {
                // Kind and id are captured before ItemsSource is replaced, so the same row can be
                // found again in the new snapshot.
                var selectedKind = Selected?.ItemKind;
                var selectedId = Selected?.ItemId;
                _snapshot = _service.GetSnapshot(_storeId);
                RecoveryGrid.ItemsSource = _snapshot.Items;
                SummaryText.Text = _snapshot.Summary;
                SafetyText.Text = _snapshot.SafetyMessage;
                if (selectedId.HasValue)
                {
                    // The match needs both kind and id, because two items can share an ItemId
                    // under different kinds. If nothing matches, FirstOrDefault gives null and the
                    // fallback below applies.
                    RecoveryGrid.SelectedItem = _snapshot.Items.FirstOrDefault(x => x.ItemKind == selectedKind && x.ItemId == selectedId.Value);
                }
                // The selection falls back to the first row; an empty list leaves nothing
                // selected, and RenderSelected then shows the prompt text.
                if (RecoveryGrid.SelectedItem == null && RecoveryGrid.Items.Count > 0) RecoveryGrid.SelectedIndex = 0;
                RenderSelected();
                // A Total of zero selects the clean-queue message; any other count selects the
                // read-only reminder.
                StatusText.Text = _snapshot.Total == 0
                    ? "Recovery queue локально чиста. Зовнішніх викликів не виконано."
                    : "Recovery snapshot оновлено. NeedsReview/Sending залишаються read-only до звірки.";
            }
            catch (Exception ex)
            {
                // On failure only the status text changes; the grid and _snapshot keep their
                // previous contents.
                StatusText.Text = "Не вдалося прочитати Recovery Center: " + ex.Message;
            }
        }

        private void RenderSelected()
        {
            var item = Selected;
            // The action button needs a selected item, CanMutate and manage permission.
            // SafeActionButton_OnClick checks these again because F6 calls it without regard to
            // IsEnabled.
            SafeActionButton.IsEnabled = item != null && item.CanMutate && PermissionService.Has(_user, "prro.manage");
            SagaButton.IsEnabled = item != null && item.SagaId.HasValue;
            if (item == null)
            {
                DetailsText.Text = "Оберіть проблему.";
                return;
            }
            DetailsText.Text = item.ItemDisplay + " · " + item.SourceDisplay + " · " + item.ProfileDisplay + " · " + item.SeverityDisplay +
                               ". " + item.Message + (string.IsNullOrWhiteSpace(item.LastError) ? string.Empty : " Помилка: " + item.LastError);
            // The label shows the action name with its F6 hint only for mutable items; otherwise
            // it reads as manual reconciliation only.
            SafeActionButton.Content = item.CanMutate ? item.ActionDisplay + "  F6" : "Лише ручна звірка";
        }

        private bool DemandManageSafe(string action)
        {
            // Turns a Demand exception into a warning dialog and returns false, so the caller
            // stops without throwing.
            try { PermissionService.Demand(_user, "prro.manage", action); return true; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Native ПРРО · Recovery Center", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        }

        private void SafeActionButton_OnClick(object sender, RoutedEventArgs e)
        {
            var item = Selected;
            // The permission dialog can appear only after the item and CanMutate checks pass, so
            // F6 on an immutable row stays silent.
            if (item == null || !item.CanMutate || !DemandManageSafe("безпечної recovery-дії Native ПРРО")) return;
            // Uncertain items are refused even when CanMutate is true.
            if (item.IsUncertain)
            {
                MessageBox.Show(this, "Для невизначеного transport-стану автоматична дія заборонена.", "Recovery Center", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var resultText = "Виконати локальну дію «" + item.ActionDisplay + "» для " + item.ItemDisplay + "?\n\n" +
                             item.Message + "\n\nЖодного DPS/bank/MINI/CheckBox transport ця дія не запускає.";
            var result = MessageBox.Show(this, resultText, "Native ПРРО · Recovery Center", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            try
            {
                // Service exceptions go to ShowError, and the list is reloaded only on success.
                var action = _service.ExecuteSafeAction(_storeId, item, _user.Id);
                StatusText.Text = action.Message;
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void NormalizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("локального normalize Native ПРРО")) return;
            var result = MessageBox.Show(this,
                "Нормалізувати тільки перервані локальні стани?\n\nPreparing → Pending. Sending → NeedsReview. Shift Opening/Closing → NeedsReview. Жодного зовнішнього виклику.",
                "Native ПРРО · local recovery", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            try
            {
                // Normalize acts on the whole store and does not use the grid selection.
                var action = _service.NormalizeLocalStates(_storeId, _user.Id);
                StatusText.Text = action.Message;
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void SagaButton_OnClick(object sender, RoutedEventArgs e)
        {
            var item = Selected;
            // With no row selected, item?.SagaId passes null. F8 reaches this handler even while
            // SagaButton is disabled.
            var window = new PrroPaymentFiscalSagaWindow(_user, _storeId, item?.SagaId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void DayButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroDayOperationsWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }
        private void ChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroFiscalChainWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The activation window's own F9 opens another recovery center, so these windows can
            // nest modally.
            var window = new PrroProtocolActivationWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroExecutionPlanWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void RecoveryGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RenderSelected();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            ReloadSafe();
        }

        private void ShowError(Exception ex)
        {
            // A null exception falls back to a generic message, and the status bar and the dialog
            // show the same text.
            StatusText.Text = ex?.Message ?? "Невідома помилка.";
            MessageBox.Show(this, StatusText.Text, "Native ПРРО · Recovery Center", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == Key.F5)
            {
                e.Handled = true;
                ReloadSafe();
            }
            else if (e.Key == Key.F6)
            {
                e.Handled = true;
                // F6 and F7 still go through the permission and confirmation steps inside their
                // handlers.
                SafeActionButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.F7)
            {
                e.Handled = true;
                NormalizeButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.F8)
            {
                e.Handled = true;
                SagaButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.F9)
            {
                e.Handled = true;
                DayButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.F10)
            {
                e.Handled = true;
                ChainButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.F11)
            {
                e.Handled = true;
                ActivationGateButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.F12)
            {
                e.Handled = true;
                ExecutionPlanButton_OnClick(this, new RoutedEventArgs());
            }
        }
    }
}
