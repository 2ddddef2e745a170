/*
 * Window listing payment/fiscal sagas for one store and driving them through the saga service.
 * From it the user can prepare a sale or return saga from a posted document id, prepare the fiscal
 * payload locally, advance a saga, prepare compensation reversals, or open the document inspector.
 * Viewing needs prro.view, checked in the constructor, and each changing action checks prro.manage
 * again before calling the service. After every successful action Reload refetches the list,
 * restores the selection, and recomputes the summary and button states; UpdateButtons also runs on
 * each selection change.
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
    public partial class PrroPaymentFiscalSagaWindow
    {
        private readonly User _currentUser;
        private readonly PrroPaymentFiscalSagaService _service = new PrroPaymentFiscalSagaService();
        private readonly PrroFiscalPostCommitPreparationService _payloadPreparation = new PrroFiscalPostCommitPreparationService();
        private readonly long _storeId;
        /// <summary>
        /// Saga to select and scroll to after each reload when it is in the fetched list; null
        /// means there is no preferred saga.
        /// </summary>
        private readonly long? _focusSagaId;

        public PrroPaymentFiscalSagaWindow(User currentUser, long storeId, long? focusSagaId = null)
        {
            // The null check runs before the permission check, so a missing user fails with
            // ArgumentNullException.
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            PermissionService.Demand(_currentUser, "prro.view", "перегляд Payment/Fiscal Saga");
            _storeId = storeId;
            _focusSagaId = focusSagaId;
            InitializeComponent();
            Loaded += delegate { Reload(); };
        }

        private PrroPaymentFiscalSagaRecord Selected
        {
            get { return SagaGrid.SelectedItem as PrroPaymentFiscalSagaRecord; }
        }

        private void Reload()
        {
            try
            {
                var sagas = _service.GetSagas(_storeId, 300);
                SagaGrid.ItemsSource = sagas;

                // The focus saga takes precedence on every reload. Otherwise an existing selection
                // is kept, and an empty selection falls back to the first row.
                var focus = _focusSagaId.HasValue
                    ? sagas.FirstOrDefault(x => x.Id == _focusSagaId.Value)
                    : null;
                if (focus != null)
                {
                    SagaGrid.SelectedItem = focus;
                    SagaGrid.ScrollIntoView(focus);
                }
                else if (SagaGrid.SelectedItem == null && sagas.Count > 0)
                {
                    SagaGrid.SelectedIndex = 0;
                }

                // Active means any status other than Completed, Compensated or Cancelled, so
                // NeedsReview sagas count in both figures. For example, five sagas with two
                // Completed, one NeedsReview and two in other states show 5, 3 and 1.
                SummaryText.Text = "Saga: " + sagas.Count.ToString()
                    + " · активні: " + sagas.Count(x => x.Status != "Completed" && x.Status != "Compensated" && x.Status != "Cancelled")
                    + " · NeedsReview: " + sagas.Count(x => x.Status == "NeedsReview");
                UpdateButtons();
            }
            catch (Exception ex)
            {
                // A failure at any step of the reload only updates the status line, without a
                // message box.
                StatusText.Text = "Не вдалося прочитати saga: " + ex.Message;
            }
        }

        private void UpdateButtons()
        {
            var saga = Selected;
            // Inspecting needs only a selection, while the other actions also need prro.manage.
            // Payload preparation is blocked for Completed, Compensated and Cancelled sagas, but
            // Advance is blocked only for Completed and Compensated, so a Cancelled saga can still
            // be advanced.
            bool manage = PermissionService.Has(_currentUser, "prro.manage");
            InspectorButton.IsEnabled = saga != null;
            PayloadButton.IsEnabled = manage && saga != null && saga.Status != "Completed" && saga.Status != "Compensated" && saga.Status != "Cancelled";
            AdvanceButton.IsEnabled = manage && saga != null && saga.Status != "Completed" && saga.Status != "Compensated";
            if (manage && saga != null)
            {
                // Compensation eligibility is decided by the policy on a freshly loaded snapshot,
                // which costs one service read per selection change; any failure there just
                // disables the button.
                try { CompensateButton.IsEnabled = PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(_service.GetSnapshot(saga.Id)); }
                catch { CompensateButton.IsEnabled = false; }
            }
            else CompensateButton.IsEnabled = false;
        }

        private void PrepareSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrepareSource(true);
        }

        private void PrepareReturnButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrepareSource(false);
        }

        private void PrepareSource(bool sale)
        {
            PermissionService.Demand(_currentUser, "prro.manage", sale ? "підготовку sale saga" : "підготовку return saga");
            long id;
            // The id must parse as a long and be positive, so blank text, 0, -3 or abc are
            // rejected and the box is refocused with its text selected.
            if (!long.TryParse((SourceIdBox.Text ?? string.Empty).Trim(), out id) || id <= 0)
            {
                StatusText.Text = "Вкажіть коректний ID вже проведеного документа.";
                SourceIdBox.Focus();
                SourceIdBox.SelectAll();
                return;
            }

            try
            {
                var snapshot = sale ? _service.PrepareSale(_storeId, id) : _service.PrepareReturn(_storeId, id);
                StatusText.Text = snapshot.Saga.SourceDisplay + " → " + snapshot.Saga.StatusDisplay + ". Зовнішніх викликів не виконувалось.";
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void InspectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null)
            {
                return;
            }

            try
            {
                // Opens modally with this window as owner, so the list stays blocked until the
                // inspector closes.
                var inspector = new PrroFiscalDocumentInspectorWindow(_currentUser, saga.Id, null);
                inspector.Owner = this;
                inspector.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void PayloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null)
            {
                return;
            }

            PermissionService.Demand(_currentUser,
                "prro.manage",
                "локальну підготовку fiscal payload");
            try
            {
                // Prepares the payload for the selected saga by id. The result message is shown
                // with a note appended, and the list is reloaded to pick up the new status.
                var result = _payloadPreparation.PrepareSaga(saga.Id);
                StatusText.Text = result.Message + " XML/КЕП/DPS не викликались.";
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void AdvanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null)
            {
                return;
            }

            PermissionService.Demand(_currentUser, "prro.manage", "перерахунок payment/fiscal saga");
            try
            {
                var snapshot = _service.Advance(saga.Id);
                StatusText.Text = "Saga #" + saga.Id.ToString() + " → " + snapshot.Saga.StatusDisplay;
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void CompensateButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null)
            {
                return;
            }

            PermissionService.Demand(_currentUser, "prro.manage", "підготовку компенсаційного reversal");
            // Asks for explicit confirmation first, since the prompt warns that durable
            // compensation jobs will be created; any answer other than Yes returns before the
            // service is called.
            if (MessageBox.Show("Підготувати reversal усіх підтверджених карткових оплат цієї saga?\n\nДія НЕ викликає банк зараз, але створить durable compensation jobs. Виконуйте лише після підтвердження, що фіскального ефекту немає.", "Payment / Fiscal Saga", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                _service.PrepareSaleCompensation(saga.Id);
                StatusText.Text = "Компенсаційні reversal jobs підготовлено.";
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void SagaGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                Reload();
            }
            else if (e.Key == Key.F6 && Selected != null)
            {
                e.Handled = true;
                InspectorButton_OnClick(InspectorButton, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        private void ShowError(Exception ex)
        {
            // Falls back to a generic text when the exception or its message is null, then shows
            // the text both in the status line and in a message box.
            string message = (ex == null ? null : ex.Message) ?? "Невідома помилка.";
            StatusText.Text = message;
            MessageBox.Show(message, "Payment / Fiscal Saga", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
