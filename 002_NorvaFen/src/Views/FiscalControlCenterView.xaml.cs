/*
 * Shows one WPF panel with the state of fiscalization: the local cash shift, its linked fiscal
 * shift, the fiscal document queue and recent receipts. From it, users open and close shifts and
 * recheck single documents. A 15-second timer re-reads local data through ReloadLocal. A 60-second
 * timer asks the CheckBox service for its state through RefreshRemoteAsync. That method stores the
 * remote status, error and check time in fields, and ReloadLocal reads those fields to set button
 * states and the overall status. The shift and retry actions set _busy, disable their buttons, and
 * always end by clearing _busy and calling ReloadLocal, which enables the buttons again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class FiscalControlCenterView : UserControl
    {
        private readonly FiscalRepository _fiscal = new FiscalRepository();
        private readonly CashRepository _cash = new CashRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();
        private readonly CashFiscalShiftCoordinator _shiftCoordinator = new CashFiscalShiftCoordinator();
        private readonly CheckBoxSettingsService _settingsService = new CheckBoxSettingsService();
        private readonly User _currentUser;
        /// <summary>
        /// Re-reads local repository state only; the remote check has its own slower timer.
        /// </summary>
        private readonly DispatcherTimer _localTimer;
        private readonly DispatcherTimer _remoteTimer;
        /// <summary>
        /// Last successful CheckBox status. It is null before the first check, after a failed check
        /// and while the integration is disabled, and the shift-button rules read null as "open
        /// shift not confirmed".
        /// </summary>
        private CheckBoxConnectionStatus _remoteStatus;
        private string _remoteError;
        /// <summary>
        /// Set on both success and failure. UpdateOverallStatus reports a local-open/remote-closed
        /// mismatch only once this has a value, so the panel does not claim a mismatch before any
        /// answer has arrived.
        /// </summary>
        private DateTime? _remoteCheckedAt;
        /// <summary>
        /// Set by the shift and retry actions for their whole run. While it is set, buttons stay
        /// disabled and unforced (timer) remote refreshes are skipped.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stops a second remote check from starting while one is still awaiting, for example when
        /// a timer tick, F5 and a button click overlap.
        /// </summary>
        private bool _remoteRefreshRunning;

        public FiscalControlCenterView(User currentUser)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            // The view permission is checked before InitializeComponent, so no controls or timers
            // are created first.
            PermissionService.Demand(_currentUser, "prro.view", "перегляд ПРРО Control Center");

            InitializeComponent();

            _localTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _localTimer.Tick += delegate { ReloadLocal(); };

            _remoteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _remoteTimer.Tick += async delegate { await RefreshRemoteAsync(false); };

            // Timers are started only if they are not already running, so a Loaded after Unloaded
            // resumes them. The first remote check is forced so it runs even if an action has set
            // _busy.
            Loaded += async delegate
            {
                ReloadLocal();
                if (!_localTimer.IsEnabled) _localTimer.Start();
                if (!_remoteTimer.IsEnabled) _remoteTimer.Start();
                await RefreshRemoteAsync(true);
            };

            Unloaded += delegate
            {
                _localTimer.Stop();
                _remoteTimer.Stop();
            };
        }

        /// <summary>
        /// Rebuilds every local display and all button states from fresh repository reads. Every
        /// exception is caught and shown in the status texts, because timer ticks and the finally
        /// blocks of other handlers call this method.
        /// </summary>
        private void ReloadLocal()
        {
            try
            {
                var settings = _settingsService.Load();
                // All shift queries in this view use cash register id 1.
                var shift = _cash.GetOpenShift(1L);
                var stats = _fiscal.GetQueueStats();
                var recent = _fiscal.GetRecentReceipts(25);
                // A fiscal link is looked up only when a local shift is open; with no open shift,
                // link stays null.
                var link = shift == null ? null : _fiscal.GetShiftForLocalCashShift(shift.Id);

                // The selection is captured before ItemsSource is replaced, because replacing the
                // source clears it.
                var previous = RecentGrid.SelectedItem as FiscalReceiptRecord;
                RecentGrid.ItemsSource = recent;
                // The previously selected document is selected again in the new list. The first
                // row is selected only when nothing is selected yet, so a periodic reload does not
                // jump the user's selection to the top.
                var keep = previous == null ? null : recent.FirstOrDefault(r => r.Id == previous.Id);
                if (keep != null) RecentGrid.SelectedItem = keep;
                if (RecentGrid.SelectedItem == null && recent.Count > 0) RecentGrid.SelectedIndex = 0;

                LocalShiftText.Text = shift == null ? "Закрита" : "Відкрита · #" + shift.Id;
                LocalShiftDetailsText.Text = shift == null
                    ? "Немає відкритої локальної касової зміни"
                    : "Від " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + " · початковий залишок " + shift.OpeningBalance.ToString("N2") + " грн";

                // With no local link, the text falls back to the last remote status, so a fiscal
                // shift open at CheckBox still shows as OPENED.
                FiscalShiftText.Text = link == null
                    ? (_remoteStatus != null && _remoteStatus.HasOpenShift ? "OPENED" : "Немає локального зв’язку")
                    : (link.Status ?? "UNKNOWN") + (string.IsNullOrWhiteSpace(link.ProviderShiftId)
                        ? string.Empty
                        : " · " + ShortId(link.ProviderShiftId));

                FiscalShiftDetailsText.Text = link == null
                    ? (settings.LinkCashAndFiscalShifts && shift != null
                        ? "Локальна зміна ще не прив’язана до фіскальної"
                        : "Зв’язана зміна відсутня")
                    : "ФН каси: " + (string.IsNullOrWhiteSpace(link.CashRegisterFiscalNumber) ? "—" : link.CashRegisterFiscalNumber)
                      + " · оновлено " + link.UpdatedAt.ToLocalTime().ToString("dd.MM HH:mm:ss");

                QueueText.Text = "Очікує/обробляється: " + stats.Pending
                                 + " · Помилки: " + stats.Errors
                                 + " · Потрібна увага: " + stats.NeedsReview
                                 + " · Успішно: " + stats.Done;

                // The first row of the recent list is shown as the last receipt.
                var last = recent.FirstOrDefault();
                LastReceiptText.Text = last == null
                    ? "Останній чек: —"
                    : "Останній чек: " + last.DocumentTypeDisplay + " " + last.LocalNumberDisplay + " · " + last.StatusDisplay +
                      (string.IsNullOrWhiteSpace(last.FiscalCode) ? string.Empty : " · " + last.FiscalCode);

                // Enabled when any problem count is non-zero. For example, Pending 0, Errors 1,
                // NeedsReview 0 gives 1 > 0, so the button is enabled.
                RecoveryButton.IsEnabled = stats.Pending + stats.Errors + stats.NeedsReview > 0;
                // Button state depends on _busy and _remoteStatus, so this runs after every
                // refresh and action.
                UpdateShiftButtons(settings, shift);
                UpdateSelectionButtons();
                UpdateOverallStatus(settings, shift, link, stats);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося оновити локальний стан ПРРО: " + ex.Message;
                SetOverall("Помилка локального стану", ex.Message, "ErrorBrush");
            }
        }

        private async Task RefreshRemoteAsync(bool force)
        {
            // A forced refresh skips the _busy check, because the shift actions call it while
            // _busy is still true. An overlapping refresh is always skipped.
            if (_remoteRefreshRunning || (_busy && !force)) return;
            _remoteRefreshRunning = true;
            var settings = _settingsService.Load();
            // This early return comes before the try, so the finally block does not run here. The
            // running flag is therefore cleared by hand in this branch.
            if (!settings.Enabled)
            {
                _remoteStatus = null;
                _remoteError = null;
                _remoteCheckedAt = null;
                CashierText.Text = "ПРРО вимкнено";
                RemoteCheckText.Text = "Увімкніть інтеграцію в Налаштуваннях";
                ReloadLocal();
                _remoteRefreshRunning = false;
                return;
            }

            try
            {
                if (force)
                {
                    // Only forced (user or action) refreshes disable the button and say that a
                    // check is in progress; timer checks run silently.
                    RefreshButton.IsEnabled = false;
                    StatusText.Text = "Перевіряю CheckBox…";
                }

                // Settings and secrets are loaded again on each check, so changes made in settings
                // take effect on the next refresh.
                var api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
                var status = await api.GetStatusAsync();
                _remoteStatus = status;
                _remoteError = null;
                _remoteCheckedAt = DateTime.Now;
                CashierText.Text = string.IsNullOrWhiteSpace(status.CashierName) ? "Підключено" : status.CashierName;
                RemoteCheckText.Text = "Зв’язок є · " + EnvironmentDisplay(settings.Environment) + " · перевірено " + _remoteCheckedAt.Value.ToString("HH:mm:ss");

                // The shift is stored only when CheckBox returns a shift id. Null is passed as the
                // second argument.
                if (!string.IsNullOrWhiteSpace(status.ShiftId))
                    _fiscal.UpsertShift(status, null);

                StatusText.Text = "CheckBox відповідає.";
            }
            catch (Exception ex)
            {
                // Clearing the status here makes the shift buttons and overall status treat the
                // remote side as unknown instead of using stale data.
                _remoteStatus = null;
                _remoteError = ex.Message;
                _remoteCheckedAt = DateTime.Now;
                CashierText.Text = "Немає підтвердженого зв’язку";
                RemoteCheckText.Text = "Остання перевірка " + _remoteCheckedAt.Value.ToString("HH:mm:ss") + " · " + ex.Message;
                StatusText.Text = "CheckBox недоступний: " + ex.Message;
            }
            finally
            {
                _remoteRefreshRunning = false;
                RefreshButton.IsEnabled = true;
                // ReloadLocal runs at the end of every path, so the overall status reflects the
                // new remote fields.
                ReloadLocal();
            }
        }

        /// <summary>
        /// In linked mode, the buttons follow the local shift and need "cash.shift". Otherwise they
        /// follow the remote shift and need "prro.manage", and opening is allowed while the remote
        /// state is unknown (null).
        /// </summary>
        private void UpdateShiftButtons(CheckBoxSettings settings, CashShift shift)
        {
            if (settings.Enabled && settings.LinkCashAndFiscalShifts)
            {
                OpenShiftButton.Content = "Відкрити спільну зміну";
                CloseShiftButton.Content = "Закрити спільну зміну";
                OpenShiftButton.IsEnabled = !_busy && shift == null && PermissionService.Has(_currentUser, "cash.shift");
                CloseShiftButton.IsEnabled = !_busy && shift != null && PermissionService.Has(_currentUser, "cash.shift");
                return;
            }

            OpenShiftButton.Content = "Відкрити ПРРО зміну";
            CloseShiftButton.Content = "Закрити ПРРО зміну";
            var canFiscalManage = settings.Enabled && PermissionService.Has(_currentUser, "prro.manage");
            OpenShiftButton.IsEnabled = !_busy && canFiscalManage && (_remoteStatus == null || !_remoteStatus.HasOpenShift);
            CloseShiftButton.IsEnabled = !_busy && canFiscalManage && _remoteStatus != null && _remoteStatus.HasOpenShift;
        }

        /// <summary>
        /// Picks one status by priority, and the first match wins: disabled, remote error, problem
        /// documents, shift mismatches (linked mode only), pending queue, then ready. Moving a
        /// block changes which condition the user sees when several hold at once.
        /// </summary>
        private void UpdateOverallStatus(CheckBoxSettings settings, CashShift shift, FiscalShiftLinkRecord link, FiscalQueueStats queue)
        {
            if (!settings.Enabled)
            {
                SetOverall("ПРРО вимкнено", "Фіскалізація CheckBox зараз не використовується.", "WarningBrush");
                return;
            }

            if (!string.IsNullOrWhiteSpace(_remoteError))
            {
                SetOverall("Немає зв’язку з CheckBox", _remoteError + QueueSuffix(queue), "ErrorBrush");
                return;
            }

            if (queue.Errors > 0 || queue.NeedsReview > 0)
            {
                SetOverall("Потрібна увага", "Є проблемні фіскальні документи. Відкрийте Recovery Center." + QueueSuffix(queue), "ErrorBrush");
                return;
            }

            if (settings.LinkCashAndFiscalShifts)
            {
                var remoteOpen = _remoteStatus != null && _remoteStatus.HasOpenShift;
                // Shift ids are compared ignoring case, so "Ab12" and "aB12" count as the same
                // shift. The check applies only when both ids are present.
                if (shift != null && link != null && remoteOpen
                    && !string.IsNullOrWhiteSpace(link.ProviderShiftId)
                    && !string.IsNullOrWhiteSpace(_remoteStatus.ShiftId)
                    && !string.Equals(link.ProviderShiftId, _remoteStatus.ShiftId, StringComparison.OrdinalIgnoreCase))
                {
                    SetOverall("Розходження змін", "Локальна зміна прив’язана до іншої фіскальної зміни, ніж та, яку зараз повертає CheckBox. Не проводьте нові чеки до перевірки.", "ErrorBrush");
                    return;
                }

                // This is reached only after a successful check, because a failed check returns
                // earlier through _remoteError.
                if (shift != null && !remoteOpen && _remoteCheckedAt.HasValue)
                {
                    SetOverall("Розходження змін", "Локальна зміна відкрита, але CheckBox не підтверджує відкриту фіскальну зміну.", "ErrorBrush");
                    return;
                }

                if (shift == null && remoteOpen)
                {
                    SetOverall("Розходження змін", "CheckBox має відкриту фіскальну зміну, а локальна зміна NorvaFen закрита.", "ErrorBrush");
                    return;
                }

                if (shift != null && link == null)
                {
                    SetOverall("Зміна не прив’язана", "Локальна касова зміна відкрита, але durable-зв’язок із CheckBox ще не знайдено.", "WarningBrush");
                    return;
                }
            }

            // Pending documents make the status a warning. In this mode the message says the
            // linked shift cannot be closed yet.
            if (queue.Pending > 0)
            {
                SetOverall("Є документи в черзі", "NorvaFen продовжить автоматичну дозвірку. Закривати зв’язану зміну поки не можна." + QueueSuffix(queue), "WarningBrush");
                return;
            }

            // With no remote status (not yet checked), the state is a warning asking for a
            // refresh; with a confirmed status, it is success.
            SetOverall(_remoteStatus == null ? "Готово до перевірки" : "ПРРО готовий", _remoteStatus == null
                ? "Натисніть «Оновити», щоб підтвердити онлайн-стан CheckBox."
                : "CheckBox доступний, проблемних документів немає.", _remoteStatus == null ? "WarningBrush" : "SuccessBrush");
        }

        private void SetOverall(string title, string details, string brushKey)
        {
            OverallStatusTitle.Text = title;
            OverallStatusDetails.Text = details ?? string.Empty;
            // If the brush key is not found among the resources, the dot keeps its previous color.
            var brush = TryFindResource(brushKey) as System.Windows.Media.Brush;
            if (brush != null) OverallStatusDot.Background = brush;
        }

        /// <summary>
        /// For example, Pending 2, Errors 1, NeedsReview 0 gives " Черга: 2, помилки: 1, увага:
        /// 0.". The Done count is not included.
        /// </summary>
        private static string QueueSuffix(FiscalQueueStats stats)
        {
            if (stats == null) return string.Empty;
            return " Черга: " + stats.Pending + ", помилки: " + stats.Errors + ", увага: " + stats.NeedsReview + ".";
        }

        private async void FiscalControlCenterView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While an action is busy, F5 is not handled here and passes on to other handlers.
            if (e.Key == Key.F5 && !_busy)
            {
                e.Handled = true;
                await RefreshRemoteAsync(true);
            }
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RefreshRemoteAsync(true);
        }

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new FiscalRecoveryWindow(_currentUser) { Owner = Window.GetWindow(this) };
            // The dialog is modal, and local state is reloaded after it closes to show any changes
            // made in recovery.
            window.ShowDialog();
            ReloadLocal();
        }

        private async void OpenShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Settings are read fresh, so the mode chosen matches the current configuration even
            // if the buttons were computed earlier.
            if (_busy) return;
            var settings = _settingsService.Load();
            if (!settings.Enabled) return;

            // Every return after this point is inside the try, so cancelling the dialog or
            // declining the confirmation still reaches the finally, which clears _busy.
            _busy = true;
            SetBusyButtons();
            try
            {
                if (settings.LinkCashAndFiscalShifts)
                {
                    PermissionService.Demand(_currentUser, "cash.shift", "відкриття касової зміни");
                    var dialog = new CashAmountWindow("Відкриття касової зміни", "Початковий залишок готівки", "Відкрити зміну",
                        "NorvaFen відкриє фіскальну зміну CheckBox і лише після підтвердження відкриє локальну зміну.", _cash.GetSuggestedOpeningBalance(1L))
                    { Owner = Window.GetWindow(this) };

                    if (dialog.ShowDialog() != true) return;
                    // In linked mode the coordinator performs the open. The dialog text states the
                    // order: the fiscal shift is opened first, and the local shift only after
                    // confirmation.
                    var result = await _shiftCoordinator.OpenAsync(1L, dialog.Amount, _currentUser.Id);
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning), "ПРРО / зміна");
                }
                else
                {
                    PermissionService.Demand(_currentUser, "prro.manage", "відкриття фіскальної зміни");
                    // Only the production environment asks for a yes/no confirmation before a
                    // direct fiscal open; the test environment opens without asking.
                    if (CheckBoxSettingsService.NormalizeEnvironment(settings.Environment) == "Production"
                        && MessageBox.Show("Відкрити БОЙОВУ фіскальну зміну CheckBox?", "ПРРО / CheckBox", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;

                    var api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
                    var status = await api.OpenShiftAsync();
                    // The returned shift is recorded locally before the forced refresh.
                    _fiscal.UpsertShift(status, null);
                    MessageBox.Show(status.Message ?? "Фіскальну зміну відкрито.", "ПРРО / CheckBox");
                }

                // Forced, because _busy is still true and an unforced refresh would be skipped.
                await RefreshRemoteAsync(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                ReloadLocal();
            }
        }

        private async void CloseShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var settings = _settingsService.Load();
            if (!settings.Enabled) return;

            _busy = true;
            SetBusyButtons();
            try
            {
                if (settings.LinkCashAndFiscalShifts)
                {
                    PermissionService.Demand(_currentUser, "cash.shift", "закриття касової зміни");
                    // The expected balance is shown in the dialog text and also used as the
                    // dialog's initial amount.
                    var expected = _cash.GetExpectedBalance(1L);
                    var dialog = new CashAmountWindow("Закриття касової зміни", "Фактична готівка в касі", "Закрити зміну",
                        "NorvaFen спочатку перевірить фіскальну чергу та закриє CheckBox, а потім локальну зміну. За програмою очікується " + expected.ToString("N2") + " грн.", expected)
                    { Owner = Window.GetWindow(this) };

                    if (dialog.ShowDialog() != true) return;
                    var result = await _shiftCoordinator.CloseAsync(1L, dialog.Amount, _currentUser.Id);
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning), "ПРРО / зміна");
                }
                else
                {
                    PermissionService.Demand(_currentUser, "prro.manage", "закриття фіскальної зміни");
                    // As with opening, a production close needs explicit confirmation; the message
                    // says closing also produces a Z-report.
                    if (CheckBoxSettingsService.NormalizeEnvironment(settings.Environment) == "Production"
                        && MessageBox.Show("Закрити БОЙОВУ фіскальну зміну CheckBox і сформувати Z-звіт?", "ПРРО / CheckBox", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;

                    var api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
                    var status = await api.CloseShiftAsync();
                    _fiscal.UpsertShift(status, null);
                    MessageBox.Show(status.Message ?? "Запит на закриття фіскальної зміни виконано.", "ПРРО / CheckBox");
                }

                await RefreshRemoteAsync(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                ReloadLocal();
            }
        }

        /// <summary>
        /// Disables every action button for the duration of an action. The copy button is left as
        /// it is. ReloadLocal in each finally block computes the states again.
        /// </summary>
        private void SetBusyButtons()
        {
            OpenShiftButton.IsEnabled = false;
            CloseShiftButton.IsEnabled = false;
            RetrySelectedButton.IsEnabled = false;
            RecoveryButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
        }

        private void RecentGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectionButtons();
        }

        private void UpdateSelectionButtons()
        {
            var selected = RecentGrid.SelectedItem as FiscalReceiptRecord;
            CopyFiscalCodeButton.IsEnabled = selected != null && !string.IsNullOrWhiteSpace(selected.FiscalCode);
            // A retry is allowed only for a selected document whose status is not "Done"
            // (case-insensitive), when nothing is busy and the user has "prro.manage".
            RetrySelectedButton.IsEnabled = !_busy && selected != null &&
                                            !string.Equals(selected.Status, "Done", StringComparison.OrdinalIgnoreCase) &&
                                            PermissionService.Has(_currentUser, "prro.manage");
        }

        private async void RetrySelectedButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RetrySelectedAsync();
        }

        private async void RecentGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Unlike the view-level handler, this F5 does not check _busy; the running-refresh
            // guard still prevents overlapping checks.
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await RefreshRemoteAsync(true);
                return;
            }

            // Enter follows the retry button's enabled state, so it obeys the same selection,
            // status and permission rules.
            if (e.Key == Key.Return && RetrySelectedButton.IsEnabled)
            {
                e.Handled = true;
                await RetrySelectedAsync();
            }
        }

        private async Task RetrySelectedAsync()
        {
            if (_busy) return;
            // The permission is demanded before the selection is checked, so a user without it is
            // refused even when nothing is selected.
            PermissionService.Demand(_currentUser, "prro.manage", "повторну перевірку фіскального документа");
            var selected = RecentGrid.SelectedItem as FiscalReceiptRecord;
            if (selected == null || string.Equals(selected.Status, "Done", StringComparison.OrdinalIgnoreCase)) return;

            _busy = true;
            SetBusyButtons();
            try
            {
                // A return resets by its return id and a sale by its sale id. A record with
                // neither id is not reset but is still passed to verification.
                if (string.Equals(selected.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && selected.ReturnId.HasValue)
                    _fiscal.ResetReturnForRetry(selected.ReturnId.Value);
                else if (selected.SaleId.HasValue)
                    _fiscal.ResetForRetry(selected.SaleId.Value);

                var result = await _processor.VerifyOrRetryAsync(selected);
                // The icon is a warning only when the document is not fiscalized and needs review;
                // every other outcome uses the information icon.
                MessageBox.Show(result.Message, "ПРРО", MessageBoxButton.OK,
                    result.IsFiscalized ? MessageBoxImage.Information : result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося перевірити документ.\n\n" + ex.Message, "ПРРО", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                ReloadLocal();
            }
        }

        private void CopyFiscalCodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            var selected = RecentGrid.SelectedItem as FiscalReceiptRecord;
            if (selected == null || string.IsNullOrWhiteSpace(selected.FiscalCode)) return;
            try
            {
                // The code is trimmed before copying. A clipboard failure is reported in the
                // status text instead of escaping the handler.
                Clipboard.SetText(selected.FiscalCode.Trim());
                StatusText.Text = "Фіскальний код скопійовано: " + selected.FiscalCode.Trim();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося скопіювати код: " + ex.Message;
            }
        }

        private static string EnvironmentDisplay(string environment)
        {
            // Any environment value that does not normalize to "Production" is displayed as
            // testing.
            return CheckBoxSettingsService.NormalizeEnvironment(environment) == "Production"
                ? "БОЙОВА каса"
                : "Тестування";
        }

        private static string ShortId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "—";
            value = value.Trim();
            // Ids of up to 12 characters are shown in full. Longer ones keep their first 8
            // characters plus "…", so a 36-character id is shown as 9 characters.
            return value.Length <= 12 ? value : value.Substring(0, 8) + "…";
        }
    }
}
