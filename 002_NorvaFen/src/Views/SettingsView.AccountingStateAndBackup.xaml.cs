/*
 * Drives the accounting and backup parts of the settings screen by turning service results into
 * status texts and button states, and by sending each button click to the matching service call.
 * Slow work runs through Task.Run, and control values are read on the UI thread before that.
 * Examples are the history preview, backup creation, verification and network checks. Accounting
 * history preparation has two steps: a preview is stored in _accountingHistoryPreview, only that
 * stored preview can be executed, and it is then cleared. Connector controls are rebuilt by
 * re-reading state through RefreshAccountingConnector and rendering it in
 * DisplayAccountingConnectorState. Each backup and Google Drive button handler checks a permission
 * first, and a successful restore shuts the application down.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Cloud;
using NorvaFen.Infrastructure.Accounting;
using NorvaFen.Infrastructure.Sync;
using NorvaFen.Models;
using NorvaFen.Security;
using NorvaFen.Services;
using QRCoder;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Builds a read-only preview of missing accounting events, for super admins only; other
        /// users get no feedback at all. The Execute button is turned off first so a stale preview
        /// cannot be run while a new one is built, and it stays off if the preview fails.
        /// </summary>
        private async void PreviewAccountingHistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            ExecuteAccountingHistoryButton.IsEnabled = false;
            AccountingHistoryStatusText.Text = "Формую read-only preview…";
            try
            {
                // The date picker is read here on the UI thread because WPF controls cannot be
                // touched from the Task.Run worker. A null date is passed on to Preview as it is.
                DateTime? fromDate = AccountingHistoryFromDatePicker.SelectedDate;
                _accountingHistoryPreview = await System.Threading.Tasks.Task.Run(() => _accountingHistoryPreparation.Preview(fromDate));
                AccountingHistoryStatusText.Text = "Знайдено відсутніх подій: " + _accountingHistoryPreview.TotalCount + " · продажі " + _accountingHistoryPreview.SaleCount + " · повернення " + _accountingHistoryPreview.ReturnCount + " · закупівлі " + _accountingHistoryPreview.PurchaseCount + " · оплати постачальникам " + _accountingHistoryPreview.SupplierPaymentCount + " · погашення боргів " + _accountingHistoryPreview.DebtPaymentCount + " · касові рухи " + _accountingHistoryPreview.CashMovementCount + ". SHA-256 preview: " + _accountingHistoryPreview.PreviewSha256;
                // Execution is offered only when the preview reports it can run and found at least
                // one event. A preview with zero events leaves the button off even when CanExecute
                // is true.
                ExecuteAccountingHistoryButton.IsEnabled = _accountingHistoryPreview.CanExecute && _accountingHistoryPreview.TotalCount > 0;
            }
            catch (Exception ex)
            {
                // Dropping the preview on failure means ExecuteAccountingHistoryButton_OnClick has
                // nothing to act on until a new preview succeeds.
                _accountingHistoryPreview = null;
                AccountingHistoryStatusText.Text = "✕ Не вдалося створити preview: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs the preparation for exactly the preview the user last saw. If no preview is stored,
        /// or the user is not a super admin, it returns silently.
        /// </summary>
        private async void ExecuteAccountingHistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin || _accountingHistoryPreview == null) return;
            // Any answer other than Yes cancels, and No is the default button, so an accidental
            // Enter does not start the preparation.
            if (MessageBox.Show(Window.GetWindow(this), "Підготувати " + _accountingHistoryPreview.TotalCount + " подій за підтвердженим preview?\n\nПеред зміною outbox буде створено й перевірено резервну копію. Господарські документи не змінюються.", "Підготовка історії", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            ExecuteAccountingHistoryButton.IsEnabled = false;
            AccountingHistoryStatusText.Text = "Створюю резервну копію та події…";
            try
            {
                // The preview is captured in a local before the await, so the worker uses the
                // approved object even if the field changes while it runs.
                var approved = _accountingHistoryPreview;
                // The audit entry is written before Execute runs, so the attempt is recorded even
                // when the preparation later throws.
                SecurityAudit.SensitiveAction(_currentUser, "AccountingHistoryPrepare", "Preview=" + approved.PreviewId + "; Count=" + approved.TotalCount);
                var result = await System.Threading.Tasks.Task.Run(() => _accountingHistoryPreparation.Execute(approved, _currentUser.Id));
                // Each preview can be used once. A second run needs a fresh preview, whether this
                // run succeeded or failed.
                _accountingHistoryPreview = null;
                AccountingHistoryStatusText.Text = "✓ Створено подій: " + result.CreatedEventCount + ". SHA-256: " + result.ResultSha256 + ". Перевірена копія: " + result.BackupPath;
                // Re-reading the connector state here makes the outbox row count and last ID
                // reflect the events just created.
                RefreshAccountingConnector();
            }
            catch (Exception ex)
            {
                _accountingHistoryPreview = null;
                AccountingHistoryStatusText.Text = "✕ Підготовку скасовано: " + ex.Message;
            }
        }

        /// <summary>
        /// Reloads the connector state from the lifecycle service and renders it. For
        /// non-super-admins it returns early and leaves every connector control as it was. An error
        /// only replaces the status text, so the other fields keep showing the previous state.
        /// </summary>
        private void RefreshAccountingConnector()
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            try
            {
                DisplayAccountingConnectorState(_accountingConnectorLifecycle.GetState());
            }
            catch (Exception ex)
            {
                AccountingConnectorStatusText.Text = "✕ " + ex.Message;
            }
        }

        /// <summary>
        /// Maps one AccountingConnectorState snapshot onto all connector fields and button states,
        /// so every caller gets the same enablement rules.
        /// </summary>
        private void DisplayAccountingConnectorState(AccountingConnectorState state)
        {
            if (_activeAccountingPairingCode != null)
            {
                // A visible pairing code is dropped when the gateway is disabled, the code
                // has expired, or the installation/store/gateway identity has changed.
                if (!state.Enabled || !HasCurrentAccountingPairingCode() ||
                    state.SourceInstallationId != _activeAccountingPairingCode.SourceInstallationId ||
                    !string.Equals(state.StoreGlobalId, _activeAccountingPairingCode.StoreGlobalId, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(state.GatewayInstanceId, _activeAccountingPairingCode.GatewayInstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    ClearActiveAccountingPairingCode();
                }
            }
            AccountingEnabledText.Text = state.Enabled ? "Увімкнено" : "Вимкнено";
            // Example: Mode SamePc with Enabled and AutostartConfigured gives the loopback label
            // plus the autostart suffix. A null Mode shows Disabled, and an unknown mode string is
            // shown as it is. When the gateway is off, no autostart suffix is added.
            AccountingModeText.Text = (state.Mode == "SamePc" ? "Цей ПК · loopback" : state.Mode == "LanVpn" ? "LAN / VPN · HTTPS" : (state.Mode ?? "Disabled")) + (state.Enabled ? (state.AutostartConfigured ? " · автозапуск Windows" : " · без автозапуску") : string.Empty);
            AccountingEndpointText.Text = state.EndpointUrl ?? "—";
            AccountingStoreNameText.Text = state.StoreName ?? "—";
            // Guid.Empty is shown as a dash. Any other id is printed in hyphenated D format and
            // upper-cased, like the store id below.
            AccountingSourceIdText.Text = state.SourceInstallationId == Guid.Empty ? "—" : state.SourceInstallationId.ToString("D").ToUpperInvariant();
            AccountingStoreIdText.Text = string.IsNullOrWhiteSpace(state.StoreGlobalId) ? "—" : state.StoreGlobalId.ToUpperInvariant();
            AccountingProtocolText.Text = "Source Gateway v1 · " + (state.Mode == "SamePc" ? "loopback HTTP (TLS не потрібен)" : "HTTPS обов’язковий");
            AccountingOutboxText.Text = state.OutboxEventCount + " рядків · останній ID " + state.OutboxMaxId;
            DateTimeOffset checkpointAt;
            // The last request time arrives as a string. A null or unparseable value falls back to
            // the not-yet text instead of throwing, and a parsed value is shown in local time.
            AccountingLastRequestText.Text = DateTimeOffset.TryParse(state.LastSuccessfulRequestAtUtc, out checkpointAt) ? checkpointAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : "ще не було";
            AccountingAuthenticatedClientsGrid.ItemsSource = state.ConnectedClients;

            // Internet relay controls are only updated while their card is visible, so a hidden
            // card keeps whatever enablement it had before.
            if (AccountingInternetRelayCard.Visibility == Visibility.Visible)
            {
                AccountingInternetRelayStatusText.Text = state.InternetRelayEnabled
                    ? "Internet relay увімкнений; оновіть список, щоб перевірити підключені ПК."
                    : "Internet relay вимкнений.";
                bool accountingAdministrator = _currentUser != null && _currentUser.IsSuperAdmin;
                // Relay actions need both a super admin and the compile-time feature switch.
                // Exporting a link also needs an unexpired pairing code.
                bool internetRelayFeatureAvailable = accountingAdministrator && AccountingInternetRelayFeature.CompiledEnabled;
                CreateAccountingPairingCodeButton.IsEnabled = internetRelayFeatureAvailable && state.Enabled;
                ExportAccountingPairingLinkButton.IsEnabled = internetRelayFeatureAvailable
                    && state.Enabled && HasCurrentAccountingPairingCode();
                RefreshAccountingInternetGrantsButton.IsEnabled = internetRelayFeatureAvailable && state.Enabled;
                RevokeAccountingInternetGrantButton.IsEnabled = internetRelayFeatureAvailable && state.Enabled;
                DisableAccountingInternetRelayButton.IsEnabled = internetRelayFeatureAvailable && state.InternetRelayEnabled;
            }
            // The status line has a check mark only when the local health check passed. Then comes
            // the service message, or a default for enabled or disabled, and last the most recent
            // error if there is one.
            AccountingConnectorStatusText.Text = (state.LocalHealthPassed ? "✓ " : string.Empty) + (state.Message ?? (state.Enabled ? "Gateway увімкнено." : "Gateway вимкнено.")) + (string.IsNullOrWhiteSpace(state.LastError) ? string.Empty : " Остання помилка: " + state.LastError);
            bool superAdmin = _currentUser != null && _currentUser.IsSuperAdmin;
            EnableAccountingConnectorButton.IsEnabled = superAdmin && !state.Enabled;
            TestAccountingConnectorButton.IsEnabled = superAdmin && state.Enabled;
            RotateAccountingConnectorTokenButton.IsEnabled = superAdmin && state.Enabled;
            // Rebinding depends on Configured instead of Enabled, so it stays available for a
            // configured gateway that is currently off.
            RebindAccountingConnectorButton.IsEnabled = superAdmin && state.Configured;
            DisableAccountingConnectorButton.IsEnabled = superAdmin && state.Enabled;
            CreateAccountingConnectorDiagnosticsButton.IsEnabled = superAdmin;
            InspectAccountingLanVpnButton.IsEnabled = superAdmin;
            // Mode is compared case-sensitively here, unlike the case-insensitive identity checks
            // above. An active LanVpn gateway turns the activate button into an update action.
            bool refreshLanVpn = state.Enabled && string.Equals(state.Mode, "LanVpn", StringComparison.Ordinal);
            ActivateAccountingLanVpnButton.Content = refreshLanVpn ? "Оновити LAN/VPN (UAC)" : "Увімкнути LAN/VPN (UAC)";
            ActivateAccountingLanVpnButton.IsEnabled = superAdmin;
            ExportAccountingLanVpnLinkButton.IsEnabled = superAdmin && state.Enabled && string.Equals(state.Mode, "LanVpn", StringComparison.Ordinal);
        }

        /// <summary>
        /// A code counts as current only while its UTC expiry is strictly later than now, so a code
        /// expiring exactly now is already stale. A missing code is never current.
        /// </summary>
        private bool HasCurrentAccountingPairingCode()
        {
            return _activeAccountingPairingCode != null && _activeAccountingPairingCode.ExpiresAtUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// Expires a pairing code once its time has run out; a tick with no code does nothing.
        /// </summary>
        private void AccountingPairingExpiryTimer_OnTick(object sender, EventArgs e)
        {
            if (_activeAccountingPairingCode != null && !HasCurrentAccountingPairingCode()) ExpireActiveAccountingPairingCode();
        }

        /// <summary>
        /// The warning colour is set through a resource reference, so it follows later changes to
        /// the WarningBrush resource instead of fixing the current brush.
        /// </summary>
        private void ExpireActiveAccountingPairingCode()
        {
            ClearActiveAccountingPairingCode();
            AccountingInternetRelayStatusText.Text = "Строк дії одноразового коду завершився. Створіть новий код для підключення.";
            AccountingInternetRelayStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
        }

        /// <summary>
        /// Stops the expiry timer before dropping the code, so no later tick acts on it, then
        /// blanks the code texts and hides the QR panel. Calling it again with no code just repeats
        /// the same resets.
        /// </summary>
        private void ClearActiveAccountingPairingCode()
        {
            _accountingPairingExpiryTimer.Stop();
            _activeAccountingPairingCode = null;
            AccountingInternetPairingCodeText.Text = string.Empty;
            AccountingInternetPairingDetailsText.Text = string.Empty;
            ExportAccountingPairingLinkButton.IsEnabled = false;
            AccountingPairingQrImage.Source = null;
            AccountingPairingQrPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Turns off every connector button while an operation runs. Leaving busy mode does not
        /// restore saved flags; it re-reads the state through RefreshAccountingConnector, so the
        /// buttons match the result of the operation. For a non-super-admin that refresh returns
        /// early, and the buttons stay off.
        /// </summary>
        private void SetAccountingConnectorButtonsBusy(bool busy)
        {
            if (busy)
            {
                EnableAccountingConnectorButton.IsEnabled = false;
                TestAccountingConnectorButton.IsEnabled = false;
                RotateAccountingConnectorTokenButton.IsEnabled = false;
                RebindAccountingConnectorButton.IsEnabled = false;
                DisableAccountingConnectorButton.IsEnabled = false;
                CreateAccountingConnectorDiagnosticsButton.IsEnabled = false;
                InspectAccountingLanVpnButton.IsEnabled = false;
                ActivateAccountingLanVpnButton.IsEnabled = false;
                ExportAccountingLanVpnLinkButton.IsEnabled = false;
                SetAccountingInternetButtonsBusy(true);
                return;
            }
            RefreshAccountingConnector();
        }

        /// <summary>
        /// Fills the network identity and cloud sync panels from one identity snapshot plus the
        /// stored cloud settings. An exception is shown in the foundation status text, and fields
        /// set before the failure keep their new values.
        /// </summary>
        private void RefreshNetworkFoundation()
        {
            try
            {
                NetworkIdentitySnapshot snapshot = _networkIdentityService.GetSnapshot();
                CloudSyncSettings cloudSettings = _cloudSyncSettingsService.Load();
                bool cloudDeviceEnrolled = _cloudSyncSettingsService.IsEnrolled();
                CloudServiceUrlText.Text = "https://norvafen-sync-api.example";
                CloudSyncEnabledCheckBox.IsChecked = cloudSettings.Enabled;
                NetworkCompanyText.Text = snapshot.CompanyName + " (local id " + snapshot.CompanyLocalId + ")";
                NetworkCompanyIdText.Text = snapshot.CompanyGlobalId;
                NetworkStoreText.Text = snapshot.StoreName + " (local id " + snapshot.StoreLocalId + ")";
                NetworkStoreIdText.Text = snapshot.StoreGlobalId;
                NetworkDeviceText.Text = snapshot.DeviceName;
                NetworkDeviceIdText.Text = snapshot.DeviceId;
                NetworkSchemaText.Text = snapshot.SchemaVersion;

                // Transport is reported as on only when sync is enabled and the device is
                // enrolled. Enabled without enrollment still reads as off.
                NetworkFoundationStatusText.Text =
                    "Transport: " + ((cloudSettings.Enabled && cloudDeviceEnrolled) ? "УВІМКНЕНО" : "ВИМКНЕНО") +
                    " · Protocol v" + snapshot.ProtocolVersion +
                    " · Outbox capture: " + (snapshot.OutboxCaptureEnabled ? "ON" : "OFF") +
                    " · GlobalId: " + snapshot.IdentityCount +
                    " · Outbox: " + snapshot.OutboxTotalCount +
                    " (pending " + snapshot.PendingOutboxCount +
                    ", retry " + snapshot.RetryOutboxCount +
                    ", failed " + snapshot.FailedOutboxCount + ")" +
                    " · Inbox: " + snapshot.InboxCount + ".";
                // An enrolled device sees the background update flag, the last push in local time
                // and the last error. A device that is not enrolled gets pairing instructions
                // instead.
                CloudSyncStatusText.Text = cloudDeviceEnrolled
                    ? "ПК підключено · фонове оновлення " + (cloudSettings.Enabled ? "увімкнено" : "вимкнено") +
                      " · остання успішна передача: " +
                      (snapshot.LastPushAtUtc.HasValue ? snapshot.LastPushAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : "ще не було") +
                      (string.IsNullOrWhiteSpace(snapshot.LastError) ? string.Empty : " · остання помилка: " + snapshot.LastError)
                    : "ПК ще не підключено. Створіть одноразовий код у вебкабінеті та введіть його вище.";
            }
            catch (Exception ex)
            {
                NetworkFoundationStatusText.Text = "Не вдалося прочитати network foundation: " + ex.Message;
            }
        }

        /// <summary>
        /// Shows the data folder and the stored network duplication settings; a null path is shown
        /// as an empty box.
        /// </summary>
        private void LoadLocalSettings()
        {
            DataFolderText.Text = AppPaths.DataDirectory;
            BackupSettings settings = _settingsService.Load();
            NetworkEnabledCheckBox.IsChecked = settings.NetworkEnabled;
            NetworkPathTextBox.Text = settings.NetworkPath ?? string.Empty;
        }

        /// <summary>
        /// Rebuilds the backup list from the backup service by clearing and refilling the same
        /// collection instead of replacing it.
        /// </summary>
        public void Refresh()
        {
            Backups.Clear();
            foreach (BackupInfo item in _backupService.GetBackups()) Backups.Add(item);

            // Picks the first automatic or end-of-day backup, in the order GetBackups returns
            // them, whose local creation date is today. Copies from earlier days never count.
            BackupInfo lastAutomatic = Backups.FirstOrDefault(delegate(BackupInfo x)
            {
                return (x.Kind == "Автоматична" || x.Kind == "Кінець дня") && x.CreatedAt.Date == DateTime.Now.Date;
            });
            AutomaticBackupStatusText.Text = lastAutomatic == null ? "Сьогоднішня автоматична копія ще не створена. NorvaFen створить її автоматично під час роботи." : "Остання сьогоднішня копія: " + lastAutomatic.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss") + " · " + lastAutomatic.SizeText + " · " + lastAutomatic.Kind;

            StatusText.Text = "Локальних копій: " + Backups.Count;
        }
        /// <summary>
        /// Reports Google Drive state in three stages. Without credentials the connect button is
        /// turned off. Credentials without a token stop before any network call. Only with a token
        /// is the remote status fetched. Any exception becomes the status text.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshGoogleStatusAsync()
        {
            try
            {
                BackupSettings settings = _settingsService.Load();
                if (!_googleDrive.HasCredentials)
                {
                    GoogleDriveStatusText.Text = "Не налаштовано: імпортуйте credentials.json типу Desktop app.";
                    ConnectGoogleButton.IsEnabled = false;
                    return;
                }
                ConnectGoogleButton.IsEnabled = true;
                if (!_googleDrive.HasToken)
                {
                    GoogleDriveStatusText.Text = "OAuth credentials імпортовано. Google-акаунт ще не підключено.";
                    return;
                }

                GoogleDriveStatusText.Text = "Перевірка Google Drive...";
                GoogleDriveBackupStatus status = await _googleDrive.GetStatusAsync();
                if (!status.Connected)
                {
                    if (!_googleDrive.HasToken && settings.GoogleDriveEnabled)
                    {
                        // Without a usable token automatic upload cannot succeed, so Drive
                        // duplication stays off until the account is reconnected.
                        settings.GoogleDriveEnabled = false;
                        _settingsService.Save(settings);
                    }
                    GoogleDriveStatusText.Text = "Підключення потребує уваги: " + status.Message;
                    return;
                }

                // A blank account email falls back to a generic connected label, and a missing
                // last backup time shows none yet.
                string email = string.IsNullOrWhiteSpace(status.AccountEmail) ? "Google-акаунт підключено" : status.AccountEmail;
                string last = status.LastBackupAt.HasValue ? status.LastBackupAt.Value.ToString("dd.MM.yyyy HH:mm:ss") : "ще немає";
                GoogleDriveStatusText.Text = email + " · копій у Drive: " + status.RemoteBackupCount + " · остання: " + last + (settings.GoogleDriveEnabled ? " · автодублювання увімкнено" : " · автодублювання вимкнено");
            }
            catch (Exception ex)
            {
                GoogleDriveStatusText.Text = "Google Drive недоступний: " + ex.Message;
            }
        }

        private async void CreateBackupButton_OnClick(object sender, RoutedEventArgs e)
        {
            await CreateBackupAsync();
        }

        /// <summary>
        /// The permission check sits here, so it travels with the action. The manual backup runs on
        /// a worker thread. Then pending remote copies are synced, the list and Google status are
        /// refreshed, and the sync text is included in the final message.
        /// </summary>
        private async System.Threading.Tasks.Task CreateBackupAsync()
        {
            if (!RequirePermission("backups.manage", "створення резервної копії")) return;
            try
            {
                StatusText.Text = "Створення копії...";
                BackupInfo backup = await System.Threading.Tasks.Task.Run(delegate { return _backupService.CreateManualBackup(); });
                string remoteSync = await _backupService.SyncPendingRemoteCopiesAsync();
                Refresh();
                await RefreshGoogleStatusAsync();
                StatusText.Text = "Створено: " + backup.CreatedAt.ToString("HH:mm:ss");
                MessageBox.Show("Резервну копію створено і перевірено.\n\n" + backup.FilePath + "\n\n" + remoteSync, "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Помилка створення копії";
                MessageBox.Show("Не вдалося створити резервну копію.\n\n" + ex.Message, "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SaveAsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "збереження резервної копії в інше місце")) return;
            // The suggested name includes the local date and time to the second, so repeated saves
            // get different default names.
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Зберегти резервну копію NorvaFen",
                Filter = "Стиснена копія NorvaFen (*.zip)|*.zip|База NorvaFen (*.db)|*.db|Усі файли (*.*)|*.*",
                FileName = "NorvaFen_BACKUP_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip",
                AddExtension = true,
                DefaultExt = ".zip"
            };
            // ShowDialog returns a nullable bool; anything other than true, including cancel, ends
            // the handler.
            if (dialog.ShowDialog() != true) return;

            try
            {
                StatusText.Text = "Копіювання...";
                BackupInfo backup = await System.Threading.Tasks.Task.Run(delegate { return _backupService.CreateBackupAt(dialog.FileName); });
                StatusText.Text = "Копію збережено";
                MessageBox.Show("Копію збережено і перевірено.\n\n" + backup.FilePath, "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Помилка копіювання";
                MessageBox.Show("Не вдалося зберегти копію.\n\n" + ex.Message, "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void VerifyButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.view", "перевірка резервної копії")) return;
            BackupInfo backup = BackupsGrid.SelectedItem as BackupInfo;
            if (backup == null) { MessageBox.Show("Оберіть резервну копію зі списку.", "Перевірка копії"); return; }
            try
            {
                StatusText.Text = "Перевірка...";
                string result = await System.Threading.Tasks.Task.Run(delegate { return _backupService.VerifyBackup(backup.FilePath); });
                // Only the exact string ok, ignoring case, counts as a pass. Any other text from
                // VerifyBackup is shown to the user as the failure reason.
                backup.IntegrityStatus = string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase) ? "Справна" : "Помилка";
                StatusText.Text = backup.IntegrityStatus;
                MessageBox.Show(backup.IntegrityStatus == "Справна" ? "Резервна копія справна.\n\nSQLite integrity_check: ok" : "Резервна копія не пройшла перевірку.\n\n" + result, "Перевірка копії", MessageBoxButton.OK, backup.IntegrityStatus == "Справна" ? MessageBoxImage.Information : MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // A check that throws also marks the selected item as failed, the same as a non-ok
                // result.
                backup.IntegrityStatus = "Помилка";
                StatusText.Text = "Помилка перевірки";
                MessageBox.Show("Не вдалося перевірити резервну копію.\n\n" + ex.Message, "Перевірка копії", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RestoreSelectedButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "відновлення робочої бази з резервної копії")) return;
            BackupInfo backup = BackupsGrid.SelectedItem as BackupInfo;
            // Both restore entry points end in Restore, which verifies the file itself, so the
            // IntegrityStatus shown in the grid is not relied on.
            if (backup == null) { MessageBox.Show("Оберіть резервну копію зі списку.", "Відновлення"); return; }
            Restore(backup.FilePath);
        }

        private void RestoreFromFileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "відновлення робочої бази з файлу")) return;
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Вибрати резервну копію NorvaFen",
                Filter = "Резервні копії NorvaFen (*.zip;*.db)|*.zip;*.db|ZIP (*.zip)|*.zip|База (*.db)|*.db|Усі файли (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            // A cancelled dialog does nothing.
            if (dialog.ShowDialog() == true) Restore(dialog.FileName);
        }

        /// <summary>
        /// Restores synchronously on the UI thread in a fixed order: verify the file, ask for
        /// confirmation with No as default, restore, then shut down. A copy that fails verification
        /// never reaches the confirmation prompt.
        /// </summary>
        private void Restore(string path)
        {
            try
            {
                StatusText.Text = "Перевірка перед відновленням...";
                string verification = _backupService.VerifyBackup(path);
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    StatusText.Text = "Копія пошкоджена";
                    MessageBox.Show("Цю копію не можна відновити.\n\nПеревірка цілісності: " + verification, "Відновлення", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (MessageBox.Show("Відновити базу з цієї резервної копії?\n\nПоточна база буде замінена. Перед цим NorvaFen автоматично створить страховочну копію поточного стану. Якщо поточна БД пошкоджена настільки, що SQLite не може її прочитати, сирі DB/WAL/SHM будуть складені в QUARANTINE-ZIP.\n\nПісля успішного відновлення програма закриється — її потрібно буде запустити знову.", "Відновлення бази", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    StatusText.Text = "Відновлення скасовано";
                    return;
                }

                StatusText.Text = "Відновлення...";
                // Restore returns the safety copy of the state it replaced, and its path is shown
                // so the user can find it.
                BackupInfo preRestore = _backupService.Restore(path);
                MessageBox.Show("Базу успішно відновлено.\n\nСтраховочний файл попереднього стану:\n" + preRestore.FilePath + "\n\nNorvaFen зараз закриється. Запустіть програму знову.", "Відновлення завершено", MessageBoxButton.OK, MessageBoxImage.Information);
                // The application exits with code 0 right after the message, because the user was
                // told to start it again.
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Помилка відновлення";
                MessageBox.Show("Не вдалося відновити базу.\n\n" + ex.Message + "\n\nПеревірте Backups\\Local — перед заміною NorvaFen створює PRE_RESTORE або QUARANTINE-копію.", "Помилка відновлення", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validation runs before Save. Enabling duplication with an empty or blank path throws, so
        /// that combination is never stored, and the path is trimmed before saving.
        /// </summary>
        private async void SaveNetworkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "зміна мережевих налаштувань резервного копіювання")) return;
            try
            {
                BackupSettings settings = _settingsService.Load();
                settings.NetworkEnabled = NetworkEnabledCheckBox.IsChecked == true;
                settings.NetworkPath = (NetworkPathTextBox.Text ?? string.Empty).Trim();
                if (settings.NetworkEnabled && string.IsNullOrWhiteSpace(settings.NetworkPath)) throw new InvalidOperationException("Увімкнено дублювання, але шлях не вказаний.");

                _settingsService.Save(settings);
                NetworkStatusText.Text = "Налаштування збережено. Перевіряю синхронізацію...";
                // Pending network copies are pushed only when duplication is enabled; otherwise a
                // fixed message takes the place of the sync result.
                string syncResult = settings.NetworkEnabled
                    ? await System.Threading.Tasks.Task.Run(delegate { return _backupService.SyncPendingNetworkCopies(); })
                    : "Мережеве дублювання вимкнено";
                NetworkStatusText.Text = "Налаштування збережено. " + syncResult;
            }
            catch (Exception ex)
            {
                NetworkStatusText.Text = "Помилка: " + ex.Message;
                MessageBox.Show("Не вдалося зберегти налаштування дублювання.\n\n" + ex.Message, "Мережевий backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void TestNetworkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "перевірка мережевого шляху резервного копіювання")) return;
            try
            {
                NetworkStatusText.Text = "Перевірка доступу...";
                // The text is copied into a local on the UI thread before the worker runs. The
                // string TestNetworkPath returns is what gets displayed.
                string networkPath = NetworkPathTextBox.Text;
                string path = await System.Threading.Tasks.Task.Run(delegate { return _backupService.TestNetworkPath(networkPath); });
                NetworkStatusText.Text = "Доступ є. NorvaFen може записувати копії в: " + path;
            }
            catch (Exception ex)
            {
                NetworkStatusText.Text = "Немає доступу: " + ex.Message;
            }
        }


        /// <summary>
        /// Imports a credentials file and then re-runs the status check, which sets the final state
        /// of the connect button.
        /// </summary>
        private async void ImportGoogleCredentialsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "імпорт OAuth credentials Google Drive")) return;
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "OAuth credentials Google Drive (Desktop app)",
                Filter = "Google OAuth credentials (*.json)|*.json|JSON (*.json)|*.json|Усі файли (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _googleDrive.ImportCredentials(dialog.FileName);
                GoogleDriveStatusText.Text = "credentials.json імпортовано. Тепер натисніть «Підключити Google Drive».";
                ConnectGoogleButton.IsEnabled = true;
                await RefreshGoogleStatusAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося імпортувати credentials.json.\n\n" + ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Drive duplication is turned on in settings only after ConnectAsync returns without
        /// throwing. EnsureDailyBackup then runs before the Drive sync, and both finish before the
        /// status refresh and the success message.
        /// </summary>
        private async void ConnectGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "підключення Google Drive")) return;
            if (!_googleDrive.HasCredentials)
            {
                MessageBox.Show("Спочатку імпортуйте credentials.json типу Desktop app.", "Google Drive");
                return;
            }
            try
            {
                // The button stays off while waiting for the browser sign-in, so a second click
                // cannot start another flow. The finally block turns it back on whenever
                // credentials exist, on success or failure.
                ConnectGoogleButton.IsEnabled = false;
                GoogleDriveStatusText.Text = "Очікую вхід Google у браузері...";
                GoogleDriveBackupStatus status = await _googleDrive.ConnectAsync();
                BackupSettings settings = _settingsService.Load();
                settings.GoogleDriveEnabled = true;
                _settingsService.Save(settings);
                await System.Threading.Tasks.Task.Run(delegate { return _backupService.EnsureDailyBackup(); });
                await _backupService.SyncPendingGoogleDriveCopiesAsync();
                await RefreshGoogleStatusAsync();
                MessageBox.Show("Google Drive підключено.\n\nNorvaFen автоматично дублюватиме туди перевірені важливі ZIP-копії. Пароль Google програма не отримувала і не зберігала." + (string.IsNullOrWhiteSpace(status.AccountEmail) ? string.Empty : "\n\nАкаунт: " + status.AccountEmail), "Google Drive", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                GoogleDriveStatusText.Text = "Не підключено: " + ex.Message;
                MessageBox.Show("Не вдалося підключити Google Drive.\n\n" + ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ConnectGoogleButton.IsEnabled = _googleDrive.HasCredentials;
            }
        }

        /// <summary>
        /// Uploads pending copies on demand. An upload count of zero is reported as Drive already
        /// holding current copies.
        /// </summary>
        private async void SyncGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "ручна синхронізація резервних копій з Google Drive")) return;
            try
            {
                GoogleDriveStatusText.Text = "Відправлення перевірених копій...";
                int uploaded = await _backupService.SyncPendingGoogleDriveCopiesAsync();
                await RefreshGoogleStatusAsync();
                MessageBox.Show(uploaded == 0 ? "Google Drive вже містить актуальні копії." : "У Google Drive передано копій: " + uploaded, "Google Drive");
            }
            catch (Exception ex)
            {
                GoogleDriveStatusText.Text = "Помилка синхронізації: " + ex.Message;
                MessageBox.Show("Не вдалося синхронізувати Google Drive.\n\nЛокальні backup-и залишилися неушкодженими.\n\n" + ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
