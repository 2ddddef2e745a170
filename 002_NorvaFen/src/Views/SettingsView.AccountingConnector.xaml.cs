/*
 * Event handlers for the accounting connector section of the settings view: rebinding, disabling
 * and diagnostics for the local gateway; checking, activating and exporting a LAN/VPN endpoint;
 * and creating one-time Internet relay pairing codes and managing the access grants that result.
 * Each handler returns unless a super-admin is signed in. Risky actions ask for Yes/No
 * confirmation with No as the default, and most write a SecurityAudit entry. Slow lifecycle calls
 * run through Task.Run, and the awaits resume on the UI thread so controls can be updated
 * afterwards. Shared state is the lifecycle object and _activeAccountingPairingCode, which is set
 * when a code is created, read by the link export and by button gating, and cleared when the relay
 * is disabled.
 */
namespace NorvaFen.Views
{
    using NorvaFen.Infrastructure;
    using NorvaFen.Infrastructure.Accounting;
    using NorvaFen.Models;
    using NorvaFen.Security;
    using Microsoft.Win32;
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Runs in two phases. First it builds a read-only preview; if that fails, an error dialog
        /// is shown and nothing changes. After confirmation it performs the rebind, and any failure
        /// there is reported only in the status text.
        /// </summary>
        private async void RebindAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            // This super-admin guard appears in every click handler in this file, so the handler
            // stays inert even if its button is somehow enabled.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            AccountingConnectorRebindPreview preview;
            try
            {
                // The preview runs on the thread pool to keep the UI responsive. The await resumes
                // on the UI thread, which the MessageBox calls below need.
                preview = await Task.Run(() => _accountingConnectorLifecycle.PreviewRebindToCurrentDatabase());
            }
            catch (Exception exception)
            {
                MessageBox.Show(Window.GetWindow(this),
                                "Не вдалося перевірити поточну базу.\n\n" + exception.Message,
                                "Переприв’язка Бухгалтерії",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            // Guid.Empty means no previous source is recorded, and it is shown as a dash. Real IDs
            // use the hyphenated "D" format in upper case, 36 characters long.
            var oldSource = preview.PreviousSourceInstallationId == Guid.Empty
                ? "—"
                : preview.PreviousSourceInstallationId.ToString("D").ToUpperInvariant();
            var newSource = preview.CurrentSourceInstallationId.ToString("D").ToUpperInvariant();
            // When IdentityChanged is true, an extra warning paragraph is added and the icon
            // becomes Warning. Because the default result is No, pressing Enter does not start the
            // rebind.
            var confirmation = MessageBox.Show(Window.GetWindow(this),
                "Переприв’язати Accounting Connector до поточної робочої бази?\n\n" +
                "Магазин: " + (preview.CurrentStoreName ?? "—") + "\n" +
                "Попередній Source ID: " + oldSource + "\n" +
                "Поточний Source ID: " + newSource + "\n" +
                "Попередній Store ID: " + (preview.PreviousStoreGlobalId ?? "—") + "\n" +
                "Поточний Store ID: " + (preview.CurrentStoreGlobalId ?? "—") + "\n\n" +
                (preview.IdentityChanged ? "УВАГА: identity відрізняється. Переконайтеся, що це справді потрібна база.\n\n" : string.Empty) +
                "Старий токен і Gateway ID буде відкликано. Базу, документи, резервні копії та outbox не буде змінено.",
                "Контрольована переприв’язка",
                MessageBoxButton.YesNo,
                preview.IdentityChanged ? MessageBoxImage.Warning : MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes) return;

            // The buttons are locked before the audit and the rebind, so a second click cannot
            // start a parallel rebind.
            SetAccountingConnectorButtonsBusy(true);
            AccountingConnectorStatusText.Text = "Відкликаю старий доступ і перевіряю новий Gateway…";
            try
            {
                // The audit is written before the rebind runs, so the attempt is recorded even if
                // RebindToCurrentDatabase throws.
                SecurityAudit.SensitiveAction(_currentUser,
                                              "AccountingConnectorRebind",
                                              "IdentityChanged=" + preview.IdentityChanged +
                                              "; OldSource=" + oldSource +
                                              "; NewSource=" + newSource);
                var state = await Task.Run(() => _accountingConnectorLifecycle.RebindToCurrentDatabase());
                // The returned state is displayed before the health check so the new binding is
                // visible even on failure. The throw below then sends the failure to the catch,
                // which writes it to the status text, and the success dialog is skipped.
                DisplayAccountingConnectorState(state);
                if (!state.LocalHealthPassed)
                {
                    // LastError is preferred; the fixed health-test message is used only when it
                    // is null.
                    throw new InvalidOperationException(state.LastError ?? "Новий Gateway не пройшов health test.");
                }
                MessageBox.Show(Window.GetWindow(this),
                                "Переприв’язку завершено. Попередній токен відкликано; Бухгалтерію потрібно підключити повторно.",
                                "NorvaFen Бухгалтерія",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                AccountingConnectorStatusText.Text = "✕ Переприв’язку не завершено: " + exception.Message;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the buttons are never left
                // locked.
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Disables the connector after a default-No confirmation. Unlike rebind there is no
        /// preview step, and failures appear only in the status text.
        /// </summary>
        private async void DisableAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            var confirmation = MessageBox.Show(Window.GetWindow(this),
                "Вимкнути доступ Бухгалтерії до цього NorvaFen?\n\n" +
                "Фоновий Gateway зупиниться, manifest і захищений токен буде видалено. Продажі, outbox та робоча база залишаться без змін.",
                "Вимкнення Accounting Connector",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes) return;

            SetAccountingConnectorButtonsBusy(true);
            try
            {
                SecurityAudit.SensitiveAction(_currentUser, "AccountingConnectorDisable");
                await Task.Run(() => _accountingConnectorLifecycle.Disable());
                // Re-reads the connector view after Disable; this is skipped when Disable throws,
                // so the previous display remains beside the error.
                RefreshAccountingConnector();
            }
            catch (Exception exception)
            {
                AccountingConnectorStatusText.Text = "✕ Не вдалося вимкнути Gateway: " + exception.Message;
            }
            finally
            {
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Builds a support bundle without confirmation. Only this one button is locked, not the
        /// whole connector group. A failure is shown in the status text and also written to the
        /// operational log.
        /// </summary>
        private async void CreateAccountingConnectorDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            CreateAccountingConnectorDiagnosticsButton.IsEnabled = false;
            AccountingConnectorStatusText.Text = "Формую безпечний пакет діагностики конектора…";
            try
            {
                SecurityAudit.SensitiveAction(_currentUser, "AccountingConnectorDiagnostics");
                // A new DiagnosticsService is created for each click, and the returned path is
                // shown to the user in the dialog.
                var path = await Task.Run(() => new DiagnosticsService().CreateSupportBundle());
                RefreshAccountingConnector();
                MessageBox.Show(Window.GetWindow(this),
                                "Пакет діагностики створено.\n\n" +
                                "Токен, retailpos.db і бухгалтерські payload не включені.\n\n" + path,
                                "NorvaFen Бухгалтерія",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                AccountingConnectorStatusText.Text = "✕ Не вдалося створити пакет діагностики: " + exception.Message;
                // The log call comes after the status text is set, so the user sees the error even
                // if logging itself is slow.
                DiagnosticsService.WriteOperationalLog("accounting-connector-diagnostics", exception);
            }
            finally
            {
                // Re-enabled without rechecking the user; the guard at the top of the handler
                // still protects the next click.
                CreateAccountingConnectorDiagnosticsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks LAN/VPN readiness only and applies nothing. The plan's normalised endpoint,
        /// thumbprint and addresses are written back into the inputs, so a later activation, which
        /// reads these same boxes, uses the checked values.
        /// </summary>
        private async void InspectAccountingLanVpnButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            InspectAccountingLanVpnButton.IsEnabled = false;
            AccountingLanVpnStatusText.Text = "Перевіряю endpoint, SAN, EKU, строк, ланцюжок довіри та відкликання сертифіката…";
            try
            {
                // The three text values are read here on the UI thread because WPF controls cannot
                // be touched from inside the Task.Run lambda.
                var endpoint = AccountingLanVpnEndpointText.Text;
                var thumbprint = AccountingLanVpnCertificateThumbprintText.Text;
                var remoteAddresses = AccountingLanVpnRemoteAddressesText.Text;
                var plan = await Task.Run(() => AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(endpoint,
                                                                                                       thumbprint,
                                                                                                       remoteAddresses));
                var tls = plan.Tls;
                // Overwrites what the user typed with the values from the plan.
                AccountingLanVpnEndpointText.Text = tls.EndpointUrl;
                AccountingLanVpnCertificateThumbprintText.Text = tls.CertificateThumbprint;
                AccountingLanVpnRemoteAddressesText.Text = plan.FirewallRemoteAddresses;
                // The ✓ or ✕ prefix follows plan.Ready. The resolved address list shows a dash
                // when it is empty. Certificate subject, issuer and expiry are appended only when
                // the subject is not blank, with the expiry converted to local time in dd.MM.yyyy
                // HH:mm:ss form.
                AccountingLanVpnStatusText.Text =
                    (plan.Ready ? "✓ " : "✕ ") + tls.Message +
                    (plan.EndpointResolvesToThisPc
                        ? " DNS/IP endpoint підтверджено як адресу цього ПК."
                        : " DNS/IP endpoint не належить активній мережевій адресі цього ПК.") +
                    "\nEndpoint зараз резолвиться у: " +
                    (plan.ResolvedEndpointAddresses.Count == 0
                        ? "—"
                        : string.Join(", ", plan.ResolvedEndpointAddresses)) +
                    "\nДозволені віддалені адреси: " + plan.FirewallRemoteAddresses +
                    (string.IsNullOrWhiteSpace(tls.CertificateSubject)
                        ? string.Empty
                        : "\nSubject: " + tls.CertificateSubject + "\n" +
                          "Issuer: " + tls.CertificateIssuer + "\n" +
                          "Діє до: " + tls.CertificateNotAfterUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                // SetResourceReference binds to the named theme brush rather than a fixed colour,
                // so the text follows resource changes.
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty,
                    plan.Ready ? "SuccessBrush" : "WarningBrush");
            }
            catch (Exception exception)
            {
                AccountingLanVpnStatusText.Text = "✕ Перевірку LAN/VPN не пройдено: " + exception.Message;
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
            }
            finally
            {
                // Unlike the diagnostics button, this one is re-enabled only if the current user
                // is still a super-admin.
                InspectAccountingLanVpnButton.IsEnabled = _currentUser != null && _currentUser.IsSuperAdmin;
            }
        }

        /// <summary>
        /// Enables or updates the LAN/VPN gateway. The mode is chosen from the current state, the
        /// readiness plan is rebuilt rather than reusing the last inspection, and an unready plan
        /// stops the handler before any confirmation is shown.
        /// </summary>
        private async void ActivateAccountingLanVpnButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            var currentState = _accountingConnectorLifecycle.GetState();
            // It counts as an update only when the connector is enabled and Mode equals "LanVpn"
            // exactly; the comparison is ordinal and case-sensitive. Otherwise a fresh enable is
            // performed.
            var isUpdate = currentState.Enabled &&
                           string.Equals(currentState.Mode,
                                         "LanVpn",
                                         StringComparison.Ordinal);
            AccountingLanVpnReadinessPlan plan;
            try
            {
                var endpoint = AccountingLanVpnEndpointText.Text;
                var thumbprint = AccountingLanVpnCertificateThumbprintText.Text;
                var remoteAddresses = AccountingLanVpnRemoteAddressesText.Text;
                // plan is assigned inside the try block. Because the catch always returns, plan is
                // definitely set when it is used after the block.
                plan = await Task.Run(() => AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                    endpoint,
                    thumbprint,
                    remoteAddresses));
                if (!plan.Ready)
                {
                    // Tls may be null; in that case the fixed "not ready" message is used.
                    throw new InvalidOperationException(plan.Tls?.Message ?? "LAN/VPN endpoint не готовий.");
                }
            }
            catch (Exception exception)
            {
                AccountingLanVpnStatusText.Text = "✕ Перед активацією виправте перевірку готовності: " + exception.Message;
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                return;
            }

            // The wording differs by mode: an update promises to keep the token and identity and
            // to restore previous settings, while an enable describes the port reservation and the
            // two firewall rules it will create.
            var confirmation = MessageBox.Show(Window.GetWindow(this),
                (isUpdate ? "Оновити сертифікат/адреси активного LAN/VPN Gateway?\n\n" : "Увімкнути захищений LAN/VPN Gateway?\n\n") +
                "Endpoint: " + plan.Tls.EndpointUrl + "\n" +
                "Дозволені віддалені адреси: " + plan.FirewallRemoteAddresses + "\n\n" +
                (isUpdate
                    ? "Windows попросить підтвердження адміністратора. NorvaFen змінить лише власні HTTPS binding і правила, збереже token та identity і відновить попередні системні параметри при невдалій заміні."
                    : "Windows попросить підтвердження адміністратора. NorvaFen зарезервує лише HTTPS-порт 9443, прив’яже перевірений сертифікат і створить два обмежені правила: Domain/Private та VPN-RAS. Чужі системні налаштування не перезаписуються."),
                isUpdate ? "Оновлення LAN/VPN" : "Активація LAN/VPN",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes) return;

            SetAccountingConnectorButtonsBusy(true);
            // This button is disabled explicitly, in addition to the group lock from
            // SetAccountingConnectorButtonsBusy.
            ActivateAccountingLanVpnButton.IsEnabled = false;
            AccountingLanVpnStatusText.Text = "Очікую підтвердження UAC і налаштовую HTTPS binding, URL ACL та обмежені правила Windows Firewall…";
            try
            {
                // Records the operation, endpoint and remote addresses before the elevated system
                // change is attempted.
                SecurityAudit.SensitiveAction(_currentUser,
                                              "AccountingConnectorLanVpnEnable",
                                              "Operation=" + (isUpdate ? "Update" : "Enable") +
                                              "; Endpoint=" + plan.Tls.EndpointUrl +
                                              "; RemoteAddresses=" + plan.FirewallRemoteAddresses);
                // Both calls receive the values captured in the checked plan, not the current text
                // box contents, so edits made during the UAC prompt have no effect.
                var state = await Task.Run(() => isUpdate
                    ? _accountingConnectorLifecycle.UpdateLanVpn(plan.Tls.EndpointUrl,
                                                                 plan.Tls.CertificateThumbprint,
                                                                 plan.FirewallRemoteAddresses)
                    : _accountingConnectorLifecycle.EnableLanVpn(plan.Tls.EndpointUrl,
                                                                 plan.Tls.CertificateThumbprint,
                                                                 plan.FirewallRemoteAddresses));
                DisplayAccountingConnectorState(state);
                // A failed health test is not thrown here, because the system change has already
                // been applied. It becomes a warning status that points the user to repair or
                // disable. Only exceptions lead to the error dialog below.
                AccountingLanVpnStatusText.Text = state.LocalHealthPassed
                    ? (isUpdate
                        ? "✓ LAN/VPN Gateway оновлено без зміни token/identity, HTTPS health test пройдено."
                        : "✓ LAN/VPN Gateway активовано, HTTPS health test пройдено.")
                    : "⚠ Системне налаштування застосовано, але HTTPS health test не пройдено: " +
                      (state.LastError ?? "невідома помилка") +
                      ". Скористайтеся «Перевірити / відновити» або вимкніть доступ.";
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty,
                    state.LocalHealthPassed ? "SuccessBrush" : "WarningBrush");
            }
            catch (Exception exception)
            {
                AccountingLanVpnStatusText.Text = "✕ LAN/VPN не активовано: " + exception.Message;
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                // Repeats the status text just set in a modal dialog, so a failed elevated change
                // cannot go unnoticed.
                MessageBox.Show(Window.GetWindow(this),
                                AccountingLanVpnStatusText.Text,
                                "NorvaFen Бухгалтерія",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
            finally
            {
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Asks for a file first and then a password; cancelling either dialog returns before any
        /// busy state or work. The suggested file name carries a local timestamp in yyyyMMdd-HHmm
        /// form.
        /// </summary>
        private async void ExportAccountingLanVpnLinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            var dialog = new SaveFileDialog
            {
                Title = "Зберегти захищене LAN/VPN-підключення до Бухгалтерії",
                Filter = "Підключення NorvaFen Бухгалтерії (*.norvafen-link)|*.norvafen-link",
                DefaultExt = ".norvafen-link",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "NorvaFen-Accounting-LAN-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".norvafen-link"
            };
            if (!dialog.ShowDialog().GetValueOrDefault()) return;

            var passwordWindow = new AccountingPairingLinkPasswordDialog(true)
            {
                Owner = Window.GetWindow(this)
            };
            if (!passwordWindow.ShowDialog().GetValueOrDefault()) return;

            // The password is captured by the lambda below. Both the method and the lambda share
            // this one captured variable, so setting it to null in finally clears it for both.
            var password = passwordWindow.TakePassword();
            SetAccountingConnectorButtonsBusy(true);
            AccountingLanVpnStatusText.Text = "Перевіряю живий HTTPS Gateway і створюю захищений файл…";
            try
            {
                // Creating the payload and saving the file both happen off the UI thread, because
                // the payload step checks the live HTTPS gateway.
                await Task.Run(() =>
                {
                    var payload = _accountingConnectorLifecycle.CreateLanVpnProtectedLinkPayload();
                    AccountingPairingArtifactService.SaveProtectedLink(dialog.FileName, payload, password);
                });
                // The audit is written only after a successful save, unlike the other handlers
                // here, which audit before acting. A failed export therefore leaves no audit
                // entry.
                SecurityAudit.SensitiveAction(_currentUser,
                                              "AccountingLanVpnLinkExport",
                                              "Mode=LanVpn");
                AccountingLanVpnStatusText.Text =
                    "✓ Захищений .norvafen-link збережено. Передайте файл і пароль різними каналами. " +
                    "Після оновлення секрету попередній файл втратить доступ.";
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            }
            catch (Exception exception)
            {
                AccountingLanVpnStatusText.Text = "✕ Файл LAN/VPN-підключення не збережено: " + exception.Message;
                // Failures here use DangerBrush, whereas the readiness and activation failures
                // above use WarningBrush.
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                password = null;
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Requires the compiled relay feature and an enabled local connector. The relay is
        /// switched on only after the service reports RelayReady. On any failure the active code is
        /// cleared, so the export cannot use a half-created code.
        /// </summary>
        private async void CreateAccountingPairingCodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin || !AccountingInternetRelayFeature.CompiledEnabled) return;
            SetAccountingInternetButtonsBusy(true);
            AccountingInternetRelayStatusText.Text = "Створюю одноразовий код і звіряю identity магазину…";
            try
            {
                // GetState is called synchronously on the UI thread, unlike the Task.Run calls in
                // the LAN/VPN handlers.
                var state = _accountingConnectorLifecycle.GetState();
                if (!state.Enabled)
                {
                    throw new InvalidOperationException("Спочатку натисніть «Увімкнути для цього ПК» в розділі захищеного підключення.");
                }
                // The audit is written before the network call. It logs the source ID in lowercase
                // "D" form, while the display below uses upper case.
                SecurityAudit.SensitiveAction(_currentUser, "AccountingInternetPairingCodeCreate", "Source=" + state.SourceInstallationId.ToString("D") + "; Gateway=" + (state.GatewayInstanceId ?? "—"));
                // CancellationToken.None means the request cannot be cancelled from here; it runs
                // until the client completes or throws.
                var code = await _accountingInternetPairingClient.CreateCodeAsync(System.Threading.CancellationToken.None);
                if (!code.RelayReady)
                {
                    throw new InvalidOperationException("Сервіс створив код, але зашифрований Internet relay ще не активований.");
                }
                // Runs only after both checks above pass, so a code without a ready relay never
                // turns the relay flag on.
                _accountingConnectorLifecycle.SetInternetRelayEnabled(true);
                AccountingInternetPairingCodeText.Text = code.Code;
                // Stored for ExportAccountingPairingLinkButton_OnClick and for the export gating
                // in SetAccountingInternetButtonsBusy.
                _activeAccountingPairingCode = code;
                _accountingPairingExpiryTimer.Start();
                // The finally block's SetAccountingInternetButtonsBusy(false) recomputes this
                // button from state and the stored code, so it stays enabled only while the local
                // connector is enabled.
                ExportAccountingPairingLinkButton.IsEnabled = true;
                AccountingInternetPairingDetailsText.Text = "Діє " + code.ExpiresInMinutes + " хв. · магазин " + code.StoreName + "\n" +
                    "Source ID: " + code.SourceInstallationId.ToString("D").ToUpperInvariant() + "\n" +
                    "Store ID: " + code.StoreGlobalId.ToUpperInvariant() + "\n" +
                    "Gateway ID: " + code.GatewayInstanceId.ToUpperInvariant();
                // Uses the same BuildQrPayload that the link export uses, so the QR image and the
                // saved file carry identical content.
                AccountingPairingQrImage.Source = AccountingPairingArtifactService.CreateQrImage(
                    AccountingPairingArtifactService.BuildQrPayload(code));
                AccountingPairingQrPanel.Visibility = System.Windows.Visibility.Visible;
                AccountingInternetRelayStatusText.Text = "✓ Код готовий. Введіть його в «NorvaFen Бухгалтерія» та звірте назву й ID. Після одноразового використання код більше не прийматиметься.";
                AccountingInternetRelayStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SuccessBrush");
            }
            catch (Exception exception)
            {
                ClearActiveAccountingPairingCode();
                AccountingInternetRelayStatusText.Text = "✕ Код не створено: " + exception.Message;
                AccountingInternetRelayStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                SetAccountingInternetButtonsBusy(false);
            }
        }

        /// <summary>
        /// Synchronous export of the current pairing code. Currency is checked twice: before the
        /// dialogs, where a stale code is expired silently, and after the password is entered,
        /// because the code can expire while the modal dialogs are open.
        /// </summary>
        private void ExportAccountingPairingLinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin || !AccountingInternetRelayFeature.CompiledEnabled || _activeAccountingPairingCode == null) return;
            if (!HasCurrentAccountingPairingCode())
            {
                ExpireActiveAccountingPairingCode();
                return;
            }
            var dialog = new SaveFileDialog
            {
                Title = "Зберегти захищене підключення до Бухгалтерії",
                Filter = "Підключення NorvaFen Бухгалтерії (*.norvafen-link)|*.norvafen-link",
                DefaultExt = ".norvafen-link",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "NorvaFen-Accounting-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".norvafen-link"
            };
            if (!dialog.ShowDialog().GetValueOrDefault()) return;
            var passwordWindow = new AccountingPairingLinkPasswordDialog(true)
            {
                Owner = Window.GetWindow(this)
            };
            if (!passwordWindow.ShowDialog().GetValueOrDefault()) return;
            // Taken only after both dialogs are accepted, and dropped in finally whether the save
            // succeeds or fails.
            var password = passwordWindow.TakePassword();
            try
            {
                if (!HasCurrentAccountingPairingCode())
                {
                    throw new InvalidOperationException("Строк дії одноразового коду завершився. Створіть новий код.");
                }
                // The payload is built and the file written on the UI thread, so a slow disk
                // blocks the view until SaveProtectedLink returns.
                var payload = AccountingPairingArtifactService.BuildQrPayload(_activeAccountingPairingCode);
                AccountingPairingArtifactService.SaveProtectedLink(dialog.FileName, payload, password);
                // As with the LAN/VPN export, the audit happens only after the file was saved.
                SecurityAudit.SensitiveAction(_currentUser, "AccountingPairingLinkExport");
                AccountingInternetRelayStatusText.Text = "✓ Захищений .norvafen-link збережено. Передайте файл і пароль різними каналами; код діє приблизно 10 хвилин.";
                AccountingInternetRelayStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SuccessBrush");
            }
            catch (Exception exception)
            {
                AccountingInternetRelayStatusText.Text = "✕ Файл підключення не збережено: " + exception.Message;
                AccountingInternetRelayStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                password = null;
            }
        }

        private async void RefreshAccountingInternetGrantsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin || !AccountingInternetRelayFeature.CompiledEnabled) return;
            // The click wrapper performs the user and feature checks; the shared refresh method
            // checks only the feature flag.
            await RefreshAccountingInternetGrantsAsync();
        }

        /// <summary>
        /// Reloads the grant list. It is also called after a revoke. When the local connector is
        /// disabled, it clears the grid and returns early; because that return is inside try,
        /// finally still releases the busy state.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAccountingInternetGrantsAsync()
        {
            if (!AccountingInternetRelayFeature.CompiledEnabled) return;
            SetAccountingInternetButtonsBusy(true);
            try
            {
                var state = _accountingConnectorLifecycle.GetState();
                if (!state.Enabled)
                {
                    AccountingInternetGrantsGrid.ItemsSource = null;
                    AccountingInternetRelayStatusText.Text = "Спочатку увімкніть локальний Accounting Connector.";
                    return;
                }
                var grants = await _accountingInternetPairingClient.ListGrantsAsync(System.Threading.CancellationToken.None);
                AccountingInternetGrantsGrid.ItemsSource = grants;
                // Count is called through Enumerable directly because the file has no System.Linq
                // using. For example, 3 grants with 2 active gives "2" active and "3" total
                // records.
                var activeCount = System.Linq.Enumerable.Count(grants, item => item.Active);
                // The message and brush depend on InternetRelayEnabled: relay on shows both counts
                // in SuccessBrush, relay off shows only the active count in MutedBrush.
                AccountingInternetRelayStatusText.Text = state.InternetRelayEnabled
                    ? "✓ Internet relay увімкнено. Активних бухгалтерських ПК: " + activeCount + "; усього записів: " + grants.Count + "."
                    : "Internet relay вимкнений. Збережених активних доступів: " + activeCount + ".";
                AccountingInternetRelayStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, state.InternetRelayEnabled ? "SuccessBrush" : "MutedBrush");
            }
            catch (Exception exception)
            {
                AccountingInternetRelayStatusText.Text = "✕ Не вдалося отримати список підключень: " + exception.Message;
                AccountingInternetRelayStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                SetAccountingInternetButtonsBusy(false);
            }
        }

        private async void RevokeAccountingInternetGrantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin || !AccountingInternetRelayFeature.CompiledEnabled) return;
            // SelectedItem is null when nothing is selected, and the "as" cast also yields null
            // for any other item type. Inactive grants are rejected with an information dialog
            // before confirmation.
            var grant = AccountingInternetGrantsGrid.SelectedItem as AccountingInternetGrantSummary;
            if (grant == null || !grant.Active)
            {
                MessageBox.Show(Window.GetWindow(this), "Оберіть активний бухгалтерський ПК у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var confirmation = MessageBox.Show(Window.GetWindow(this), "Відкликати доступ для «" + grant.ClientName + "»?\n\nЦей бухгалтерський ПК негайно втратить доступ. Інші підключення, каса та outbox не зміняться.", "Відкликання доступу", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes) return;
            SetAccountingInternetButtonsBusy(true);
            try
            {
                // Records both the grant ID and the client ID before the revoke request is sent.
                SecurityAudit.SensitiveAction(_currentUser, "AccountingInternetGrantRevoke", "Grant=" + grant.GrantId + "; Client=" + grant.ClientId);
                await _accountingInternetPairingClient.RevokeGrantAsync(grant.GrantId, System.Threading.CancellationToken.None);
                // The nested refresh sets busy on and then off in its own finally; the outer
                // finally then calls SetAccountingInternetButtonsBusy(false) a second time, which
                // gives the same result.
                await RefreshAccountingInternetGrantsAsync();
            }
            catch (Exception exception)
            {
                AccountingInternetRelayStatusText.Text = "✕ Доступ не відкликано: " + exception.Message;
            }
            finally
            {
                SetAccountingInternetButtonsBusy(false);
            }
        }

        /// <summary>
        /// Runs synchronously with no busy state. After the audit and the flag change, it clears
        /// the displayed code, the QR panel and the stored code, so the link export has nothing
        /// left to save.
        /// </summary>
        private void DisableAccountingInternetRelayButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin || !AccountingInternetRelayFeature.CompiledEnabled) return;
            var confirmation = MessageBox.Show(Window.GetWindow(this), "Вимкнути надсилання через Internet relay?\n\nЛокальний Gateway і підготовлений outbox залишаться робочими. Підключені ПК не видаляються; надсилання можна буде відновити новим кодом.", "Вимкнення Internet relay", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes) return;
            try
            {
                SecurityAudit.SensitiveAction(_currentUser, "AccountingInternetRelayDisable");
                // If this throws, the code and QR display stay as they were and only the status
                // text changes.
                _accountingConnectorLifecycle.SetInternetRelayEnabled(false);
                AccountingInternetPairingCodeText.Text = string.Empty;
                AccountingInternetPairingDetailsText.Text = string.Empty;
                _activeAccountingPairingCode = null;
                ExportAccountingPairingLinkButton.IsEnabled = false;
                AccountingPairingQrImage.Source = null;
                AccountingPairingQrPanel.Visibility = System.Windows.Visibility.Collapsed;
                AccountingInternetRelayStatusText.Text = "Internet relay вимкнений. Локальний Accounting Connector продовжує працювати.";
            }
            catch (Exception exception)
            {
                AccountingInternetRelayStatusText.Text = "✕ Не вдалося вимкнути relay: " + exception.Message;
            }
        }

        /// <summary>
        /// Computes the Internet relay button states. Everything is off while busy, for a
        /// non-super-admin, or when the feature is compiled out. Otherwise the current lifecycle
        /// state decides: create, refresh and revoke need the local connector enabled; export also
        /// needs a stored code; relay disable needs only the relay flag.
        /// </summary>
        private void SetAccountingInternetButtonsBusy(bool busy)
        {
            var enabled = !busy && _currentUser != null && _currentUser.IsSuperAdmin && AccountingInternetRelayFeature.CompiledEnabled;
            var localEnabled = false;
            var relayEnabled = false;
            if (enabled)
            {
                // A GetState failure is swallowed and leaves both flags false, so the buttons are
                // disabled instead of an exception escaping from the finally blocks that call this
                // method.
                try
                {
                    var state = _accountingConnectorLifecycle.GetState();
                    localEnabled = state.Enabled;
                    relayEnabled = state.InternetRelayEnabled;
                }
                catch
                {
                }
            }
            CreateAccountingPairingCodeButton.IsEnabled = enabled && localEnabled;
            ExportAccountingPairingLinkButton.IsEnabled = enabled && localEnabled && _activeAccountingPairingCode != null;
            RefreshAccountingInternetGrantsButton.IsEnabled = enabled && localEnabled;
            RevokeAccountingInternetGrantButton.IsEnabled = enabled && localEnabled;
            DisableAccountingInternetRelayButton.IsEnabled = enabled && relayEnabled;
        }
    }
}
