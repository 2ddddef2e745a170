/*
 * Handles the settings-screen actions for the fiscal receipt queue, the MiniT400 serial cash
 * register, cloud sync enrollment, the network readiness report and the accounting connector, as
 * part of the SettingsView class. Most handlers first check a permission through PermissionService
 * or the super-admin flag. They then read form controls, call a service, and write the outcome
 * into a status TextBlock or a message box. Every MiniT400 save passes through
 * BuildMiniT400ConfigurationFromControls, which parses and validates the form before anything is
 * stored. Slow device, sync and connector work is awaited through async services or Task.Run, and
 * finally blocks restore the buttons. SettingsView_OnLoaded fills each section once, and only the
 * sections the current user may see.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Accounting;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Any exception, including one raised by PermissionService.Demand, lands in the catch and
        /// is shown in a dialog. The finally clears the busy indicator on every path, including the
        /// early return when the integration is disabled.
        /// </summary>
        private async void RetryFiscalQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "повторна обробка черги ПРРО");
                // This check runs before the busy state is set, so a disabled integration returns
                // with only a warning and no queue work.
                if (!_checkBoxSettingsService.Load().Enabled)
                {
                    MessageBox.Show("Інтеграцію ПРРО вимкнено.", "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SetFiscalBusy(true, "Обробляю чергу фіскальних чеків…");
                int processed = await _fiscalReceiptProcessor.ProcessPendingReceiptsAsync(20, allowNetwork: true);
                // The summary line is refreshed before the dialog opens, so the updated counters
                // are already visible behind it.
                RefreshFiscalQueueStatus();
                // The returned count picks the message: zero means nothing in the queue was ready
                // for an automatic retry.
                MessageBox.Show(processed > 0
                    ? "Оброблено елементів черги: " + processed + ".\n\nПеревірте актуальний стан у цьому розділі або в «Історії продажів»."
                    : "Зараз немає чеків, готових до автоматичної повторної спроби.", "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не вдалося обробити чергу ПРРО.\n\n" + exception.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetFiscalBusy(false, null); }
        }

        /// <summary>
        /// Builds the one-line queue summary from the repository's four counters. Users without
        /// prro.view get no update at all. A read failure replaces the summary with the error text
        /// instead of throwing.
        /// </summary>
        private void RefreshFiscalQueueStatus()
        {
            if (!PermissionService.Has(_currentUser, "prro.view")) return;
            try
            {
                FiscalQueueStats stats = _fiscalRepository.GetQueueStats();
                FiscalQueueStatusText.Text = "Очікує / повтор: " + stats.Pending + " · Фіскалізовано: " + stats.Done + " · Помилки: " + stats.Errors + " · Потрібна увага: " + stats.NeedsReview;
            }
            catch (Exception exception) { FiscalQueueStatusText.Text = "Не вдалося прочитати локальну чергу: " + exception.Message; }
        }

        /// <summary>
        /// Builds the cashier and register part of the connection status. Example: a blank
        /// CashierName and fiscal number 4000123 give the generic cashier phrase followed by " ·
        /// фіскальний № 4000123.". When both are blank, only the generic phrase and the final
        /// period remain. A null status yields the unknown-state text.
        /// </summary>
        private static string FormatFiscalStatus(CheckBoxConnectionStatus status)
        {
            if (status == null) return "Стан невідомий.";
            string cashier = string.IsNullOrWhiteSpace(status.CashierName) ? "касир визначений" : "касир: " + status.CashierName;
            string fiscalNumber = string.IsNullOrWhiteSpace(status.CashRegisterFiscalNumber) ? string.Empty : " · фіскальний № " + status.CashRegisterFiscalNumber;
            return cashier + fiscalNumber + ".";
        }

        /// <summary>
        /// A missing ShiftId means no active shift, whatever the other fields hold. Example:
        /// ShiftId "s1", ShiftStatus "OPENED" and no register number give "Фіскальна зміна: OPENED
        /// · ID s1". A blank ShiftStatus is printed as UNKNOWN.
        /// </summary>
        private static string FormatFiscalShift(CheckBoxConnectionStatus status)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.ShiftId)) return "Активної фіскальної зміни немає.";
            string state = string.IsNullOrWhiteSpace(status.ShiftStatus) ? "UNKNOWN" : status.ShiftStatus;
            return "Фіскальна зміна: " + state + " · ID " + status.ShiftId + (string.IsNullOrWhiteSpace(status.CashRegisterFiscalNumber) ? string.Empty : " · каса " + status.CashRegisterFiscalNumber);
        }

        /// <summary>
        /// Copies the stored MiniT400 settings into the form controls and writes a one-line
        /// summary. Without the view permission nothing is touched.
        /// </summary>
        private void LoadMiniT400Settings()
        {
            if (!PermissionService.Has(_currentUser, "rro.minit400.view")) return;
            MiniT400Settings settings = _miniT400SettingsService.Load();
            MiniT400EnabledCheckBox.IsChecked = settings.Enabled;
            MiniT400FiscalizeSalesCheckBox.IsChecked = settings.FiscalizeSales;
            MiniT400ShowSalesFiscalStatusCheckBox.IsChecked = settings.ShowSalesFiscalStatus;
            MiniT400DisableQuantityCheckBox.IsChecked = settings.DisableRroQuantityAccounting;
            MiniT400VerifyProductWritesCheckBox.IsChecked = settings.VerifyProductWrites;
            // The saved port is passed as the preferred value, so the combo shows it even when
            // Windows does not currently list that port.
            RefreshMiniT400PortList(settings.PortName);
            SelectComboItemByTag(MiniT400BaudComboBox, settings.BaudRate.ToString());
            SelectComboItemByTag(MiniT400ParityComboBox, MiniT400SettingsService.NormalizeParity(settings.Parity));
            // Any stop-bit value other than 2 is shown as 1.
            // BuildMiniT400ConfigurationFromControls later parses this same tag back.
            SelectComboItemByTag(MiniT400StopBitsComboBox, settings.StopBits == 2 ? "2" : "1");
            SelectComboItemByTag(MiniT400DebtPaymentTypeComboBox, settings.DebtPaymentType.ToString());
            SelectComboItemByTag(MiniT400TaxGroupComboBox, settings.TaxGroup.ToString());
            MiniT400CashierNumberBox.Text = settings.CashierNumber.ToString();
            MiniT400DepartmentBox.Text = settings.Department.ToString();
            // Passwords are read only with the manage permission. Otherwise both boxes are
            // emptied, so they never keep values from an earlier load. The secrets are unsigned
            // numbers, so a stored zero appears as "0".
            if (PermissionService.Has(_currentUser, "rro.minit400.manage"))
            {
                MiniT400Secrets secrets = _miniT400SettingsService.LoadSecrets();
                MiniT400CashierPasswordBox.Password = secrets.CashierPassword.ToString();
                MiniT400ReportPasswordBox.Password = secrets.ReportPassword.ToString();
            }
            else
            {
                MiniT400CashierPasswordBox.Password = string.Empty;
                MiniT400ReportPasswordBox.Password = string.Empty;
            }
            MiniT400ConnectionStatusText.Text = settings.Enabled
                ? "Інтеграцію MINI-T400ME увімкнено" + (settings.FiscalizeSales ? " · обов’язкова автофіскалізація продажів увімкнена." : " · автофіскалізація продажів вимкнена.")
                : "Інтеграцію MINI-T400ME вимкнено.";
        }

        /// <summary>
        /// Repopulates the port list from the OS port names while keeping the chosen text. A
        /// non-null preferred value wins; with null, the current trimmed text is used. The text is
        /// reassigned after Items.Clear, which keeps a port that is not in the new list.
        /// </summary>
        private void RefreshMiniT400PortList(string preferred = null)
        {
            string selected = preferred ?? MiniT400PortComboBox.Text?.Trim() ?? string.Empty;
            string[] ports = MiniT400ProtocolClient.GetPortNames();
            MiniT400PortComboBox.Items.Clear();
            foreach (string port in ports) MiniT400PortComboBox.Items.Add(port);
            MiniT400PortComboBox.Text = selected;
        }

        private void RefreshMiniT400PortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshMiniT400PortList();
            MiniT400ConnectionStatusText.Text = "Список COM-портів оновлено.";
        }

        /// <summary>
        /// The button is disabled while the modal wizard is open. The finally re-enables it only
        /// for users with the manage permission, so a refused Demand leaves it off.
        /// </summary>
        private void FindMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "майстер підключення MINI-T400ME");
                FindMiniT400Button.IsEnabled = false;
                var wizard = new MiniT400ConnectionWizardWindow { Owner = Window.GetWindow(this) };
                bool applied = wizard.ShowDialog() == true;
                // Cancelling, or closing without a selected probe, returns with no control or
                // stored value changed.
                if (!applied || wizard.SelectedProbe == null) return;
                MiniT400PortProbeResult found = wizard.SelectedProbe;
                // The wizard's port and serial profile are written into the controls first,
                // because the configuration builder reads only from controls. A blank Parity falls
                // back to "None".
                RefreshMiniT400PortList(found.PortName);
                MiniT400PortComboBox.Text = found.PortName;
                SelectComboItemByTag(MiniT400BaudComboBox, found.BaudRate.ToString());
                SelectComboItemByTag(MiniT400ParityComboBox, string.IsNullOrWhiteSpace(found.Parity) ? "None" : found.Parity);
                SelectComboItemByTag(MiniT400StopBitsComboBox, found.StopBits == 2 ? "2" : "1");
                MiniT400Settings settings; MiniT400Secrets secrets;
                // Every other field comes from the form as it stands, including the enable and
                // auto-fiscalization checkboxes, so the saved state of those flags matches the
                // form.
                BuildMiniT400ConfigurationFromControls(out settings, out secrets);
                _miniT400SettingsService.Save(settings);
                _miniT400SettingsService.SaveSecrets(secrets);
                MiniT400ConnectionStatusText.Text = "✓ Майстер підключив " + (string.IsNullOrWhiteSpace(found.Signature) ? "MINI-T400ME" : found.Signature) + " через " + found.PortName + " @ " + found.SerialProfile + ". Параметри збережено; стан автофіскалізації не змінено.";
            }
            catch (Exception exception)
            {
                MiniT400ConnectionStatusText.Text = "Помилка майстра: " + exception.Message;
                MessageBox.Show("Не вдалося завершити майстер підключення MINI-T400ME.\n\n" + exception.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { FindMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage"); }
        }

        /// <summary>
        /// Turns port-probe results into hint text for a dialog. A null input is treated as empty.
        /// The port list is de-duplicated case-insensitively and keeps the first spelling; the busy
        /// and protocol lists keep duplicates. Example: COM3 Busy, com3 Busy and COM4 Protocol give
        /// ports "COM3, COM4", busy "COM3, com3" and protocol "COM4". The fixed USB setup hint is
        /// always appended, even when no ports are seen.
        /// </summary>
        private static string BuildMiniT400ProbeAdvice(IEnumerable<MiniT400PortProbeResult> results)
        {
            List<MiniT400PortProbeResult> all = (results ?? Enumerable.Empty<MiniT400PortProbeResult>()).ToList();
            var ports = all.Select(x => x.PortName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var busy = all.Where(x => x.FailureKind == "Busy").Select(x => x.PortName).ToList();
            var protocol = all.Where(x => x.FailureKind == "Protocol").Select(x => x.PortName).ToList();
            string advice = ports.Count == 0 ? string.Empty : "\n\nWindows бачить порти: " + string.Join(", ", ports) + ".";
            if (busy.Count > 0) advice += "\nЗайняті або недоступні: " + string.Join(", ", busy) + ". Закрийте UNI-PROGress, OLE-сервер та інші програми, які працюють із РРО.";
            if (protocol.Count > 0) advice += "\nНа " + string.Join(", ", protocol) + " отримано дані, але не коректну відповідь MINI-T400ME — перевірте серійний профіль.";
            return advice + "\n\nДля USB-B на MINI-T400ME 4101-9: команда 218 → USB → «ПК» (без швидкості, парності та стоп-бітів), команда 204 → «OFF-LINE». У Windows 10/11 має автоматично підключитися підписаний системний usbser.inf і з'явитися новий COM-порт. Обмеження комунікаційного блока на фізичному COM1 стосується лише RS-232, а не USB. Перевірте також кабель даних і живлення РРО.";
        }

        /// <summary>
        /// Only a TimeoutException, or a type derived from it, yields a hint. Every other error
        /// returns an empty string, so callers can append the result unconditionally.
        /// </summary>
        private static string BuildMiniT400ConnectionAdvice(Exception error)
        {
            if (!(error is TimeoutException)) return string.Empty;
            return "\n\nCOM-порт відкрився, але РРО не відповів. Для USB-B на MINI-T400ME 4101-9 перевірте: команда 218 → USB → «ПК», команда 204 → «OFF-LINE», а у Windows використовується COM-порт підписаного системного usbser.inf. Параметри RS-232 на самому РРО для USB не задаються.";
        }

        /// <summary>
        /// Parses the MiniT400 form into a settings and secrets pair. Bad passwords, or a failure
        /// in Validate, throw before the method returns. Callers save only after it returns, so a
        /// throw leaves the stored configuration untouched.
        /// </summary>
        private void BuildMiniT400ConfigurationFromControls(out MiniT400Settings settings, out MiniT400Secrets secrets)
        {
            int cashierNumber;
            // Example: a cashier number of "" or "abc" becomes 1, and the department becomes 0.
            // The same fallback applies to an unparsable baud tag (115200), stop bits (1) and debt
            // payment type (3).
            if (!int.TryParse((MiniT400CashierNumberBox.Text ?? string.Empty).Trim(), out cashierNumber)) cashierNumber = 1;
            int department;
            if (!int.TryParse((MiniT400DepartmentBox.Text ?? string.Empty).Trim(), out department)) department = 0;
            int baudRate;
            if (!int.TryParse(SelectedTag(MiniT400BaudComboBox, "115200"), out baudRate)) baudRate = 115200;
            // The tax group is written as 0 whatever the tax-group combo shows.
            int taxGroup = 0;
            int stopBits;
            if (!int.TryParse(SelectedTag(MiniT400StopBitsComboBox, "1"), out stopBits)) stopBits = 1;
            int debtPaymentType;
            if (!int.TryParse(SelectedTag(MiniT400DebtPaymentTypeComboBox, "3"), out debtPaymentType)) debtPaymentType = 3;
            uint cashierPassword = 0;
            uint reportPassword = 0;
            // A blank password counts as 0. uint.TryParse rejects text that is not a whole number
            // in uint range. The next check narrows the range further: "1000000000" parses but is
            // refused, while "999999999" passes.
            if (!string.IsNullOrWhiteSpace(MiniT400CashierPasswordBox.Password) && !uint.TryParse(MiniT400CashierPasswordBox.Password, out cashierPassword))
                throw new InvalidOperationException("Пароль касира MINI-T400ME повинен бути числом 0–999999999.");
            if (cashierPassword > 999999999) throw new InvalidOperationException("Пароль касира MINI-T400ME повинен бути в межах 0–999999999.");
            if (!string.IsNullOrWhiteSpace(MiniT400ReportPasswordBox.Password) && !uint.TryParse(MiniT400ReportPasswordBox.Password, out reportPassword))
                throw new InvalidOperationException("Пароль X/Z-звіту MINI-T400ME повинен бути числом 0–999999999.");
            if (reportPassword > 999999999) throw new InvalidOperationException("Пароль X/Z-звіту MINI-T400ME повинен бути в межах 0–999999999.");
            // Quantity accounting is always disabled and both timeouts are fixed at 3000 ms,
            // regardless of the loaded values or the DisableQuantity checkbox.
            settings = new MiniT400Settings
            {
                Enabled = MiniT400EnabledCheckBox.IsChecked == true,
                FiscalizeSales = MiniT400FiscalizeSalesCheckBox.IsChecked == true,
                ShowSalesFiscalStatus = MiniT400ShowSalesFiscalStatusCheckBox.IsChecked == true,
                PortName = (MiniT400PortComboBox.Text ?? string.Empty).Trim(),
                BaudRate = baudRate,
                Parity = MiniT400SettingsService.NormalizeParity(SelectedTag(MiniT400ParityComboBox, "None")),
                StopBits = stopBits,
                CashierNumber = cashierNumber,
                DebtPaymentType = debtPaymentType,
                TaxGroup = taxGroup,
                Department = department,
                DisableRroQuantityAccounting = true,
                VerifyProductWrites = MiniT400VerifyProductWritesCheckBox.IsChecked == true,
                ReadTimeoutMs = 3000,
                WriteTimeoutMs = 3000
            };
            // Validate runs before secrets is assigned. If it throws, the exception propagates and
            // no caller receives a half-built pair.
            MiniT400SettingsService.Validate(settings);
            secrets = new MiniT400Secrets { CashierPassword = cashierPassword, ReportPassword = reportPassword };
        }

        /// <summary>
        /// Saves the MiniT400 configuration from the form after the manage-permission check. Any
        /// parse, validation, conflict or save error is reported in a dialog.
        /// </summary>
        private void SaveMiniT400SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "налаштування РРО MINI-T400ME");
                MiniT400Settings settings; MiniT400Secrets secrets;
                BuildMiniT400ConfigurationFromControls(out settings, out secrets);
                // The conflict check runs only when both the integration and auto-fiscalization
                // are being switched on. The CheckBox channel counts as active when it is enabled
                // with AutoFiscalizeSales or LinkCashAndFiscalShifts set. The throw aborts before
                // anything is saved.
                if (settings.Enabled && settings.FiscalizeSales)
                {
                    CheckBoxSettings checkBox = _checkBoxSettingsService.Load();
                    if (checkBox.Enabled && (checkBox.AutoFiscalizeSales || checkBox.LinkCashAndFiscalShifts))
                        throw new InvalidOperationException("Автоматичну фіскалізацію не можна одночасно увімкнути для CheckBox і MINI-T400ME. Вимкніть один із фіскальних каналів.");
                }
                _miniT400SettingsService.Save(settings);
                _miniT400SettingsService.SaveSecrets(secrets);
                MiniT400ConnectionStatusText.Text = "Налаштування MINI-T400ME збережено. " + (settings.Enabled ? (settings.FiscalizeSales ? "Інтеграція та обов’язкова автофіскалізація увімкнені." : "Інтеграція увімкнена, автофіскалізація вимкнена.") : "Інтеграція вимкнена.");
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не вдалося зберегти налаштування MINI-T400ME.\n\n" + exception.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The configuration is saved before connecting, so the entered values stay stored even
        /// when the test fails. TestConnection runs under Task.Run to keep the UI thread free. The
        /// button is not disabled, so repeated clicks start further tests.
        /// </summary>
        private async void TestMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "перевірка зв'язку з MINI-T400ME");
                MiniT400Settings settings; MiniT400Secrets secrets;
                BuildMiniT400ConfigurationFromControls(out settings, out secrets);
                _miniT400SettingsService.Save(settings);
                _miniT400SettingsService.SaveSecrets(secrets);
                MiniT400ConnectionStatusText.Text = "Підключаюся до MINI-T400ME…";
                MiniT400Status status = await Task.Run(() => _miniT400Service.TestConnection());
                // A null Signature falls back to the device name. The shift state, last receipt
                // number and response time come straight from the returned status.
                MiniT400ConnectionStatusText.Text = "✓ Зв'язок встановлено. " + (status.Signature ?? "MINI-T400ME") + " · зміна " + (status.ShiftOpen ? "відкрита" : "закрита") + " · останній чек " + status.LastClosedReceiptNumber + " · відповідь " + status.ResponseTimeMs + " мс. " + status.Message;
            }
            catch (Exception exception)
            {
                MiniT400ConnectionStatusText.Text = "✕ Немає зв'язку: " + exception.Message;
                // Connection advice is appended only when the failure is a timeout.
                MessageBox.Show("Не вдалося підключитися до MINI-T400ME.\n\n" + exception.Message + BuildMiniT400ConnectionAdvice(exception), "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// WPF can raise Loaded again when the view re-enters the visual tree. The _loaded flag
        /// makes the section loading run once. Each section loads only for users holding its
        /// permission.
        /// </summary>
        private async void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_loaded) return;
            _loaded = true;
            if (PermissionService.Has(_currentUser, "backups.view"))
            {
                LoadLocalSettings();
                Refresh();
                await RefreshGoogleStatusAsync();
            }
            if (PermissionService.Has(_currentUser, "prro.view")) LoadFiscalSettings();
            if (PermissionService.Has(_currentUser, "rro.minit400.view")) LoadMiniT400Settings();
            if (_currentUser?.IsSuperAdmin == true)
            {
                RefreshNetworkFoundation();
                RefreshAccountingConnector();
                // Card visibility is read after RefreshAccountingConnector has run, and grants are
                // fetched only when the relay card is shown.
                if (AccountingInternetRelayCard.Visibility == Visibility.Visible)
                    await RefreshAccountingInternetGrantsAsync();
            }
        }

        private void RefreshNetworkFoundationButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            RefreshNetworkFoundation();
        }

        /// <summary>
        /// Enrolls this PC with the code from the text box. The code is cleared only on success, so
        /// after a failure the user can correct it and retry. The finally re-enables the button on
        /// every path.
        /// </summary>
        private async void EnrollCloudDeviceButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            EnrollCloudDeviceButton.IsEnabled = false;
            CloudSyncStatusText.Text = "Підключення пристрою…";
            try
            {
                CloudEnrollmentResult result = await _cloudSyncService.EnrollAsync(CloudEnrollmentCodeText.Text, CancellationToken.None);
                CloudEnrollmentCodeText.Clear();
                // The sync checkbox is ticked to match the new enrollment. The status line then
                // shows the service's message.
                CloudSyncEnabledCheckBox.IsChecked = true;
                CloudSyncStatusText.Text = "✓ " + result.Message;
                RefreshNetworkFoundation();
            }
            catch (Exception exception)
            {
                CloudSyncStatusText.Text = "✕ Не вдалося підключити пристрій: " + exception.Message;
                MessageBox.Show(Window.GetWindow(this), CloudSyncStatusText.Text, "NorvaFen Cloud", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { EnrollCloudDeviceButton.IsEnabled = true; }
        }

        private void SaveCloudSyncButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            try
            {
                bool enabled = CloudSyncEnabledCheckBox.IsChecked == true;
                // Switching sync on requires a prior enrollment. Switching it off is always
                // accepted and saved.
                if (enabled && !_cloudSyncSettingsService.IsEnrolled())
                    throw new InvalidOperationException("Спочатку підключіть цей ПК одноразовим кодом із кабінету директора.");
                _cloudSyncSettingsService.Save(new CloudSyncSettings { Enabled = enabled });
                CloudSyncStatusText.Text = enabled
                    ? "Фонову синхронізацію ввімкнено. Наступна спроба відбудеться автоматично; можна також натиснути «Синхронізувати зараз»."
                    : "Синхронізацію вимкнено. Каса і локальна база працюють без змін.";
                RefreshNetworkFoundation();
            }
            catch (Exception exception)
            {
                MessageBox.Show(Window.GetWindow(this), exception.Message, "NorvaFen Cloud", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs one sync pass on demand. Performed picks a tick or a cross for the returned
        /// message. Exceptions go only to the status line, with no dialog.
        /// </summary>
        private async void SyncCloudNowButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            SyncCloudNowButton.IsEnabled = false;
            CloudSyncStatusText.Text = "Створюю безпечний агрегований знімок…";
            try
            {
                SyncRunResult result = await _cloudSyncService.RunOnceAsync(CancellationToken.None);
                CloudSyncStatusText.Text = (result.Performed ? "✓ " : "✕ ") + result.Message;
                RefreshNetworkFoundation();
            }
            catch (Exception exception) { CloudSyncStatusText.Text = "✕ " + exception.Message; }
            finally { SyncCloudNowButton.IsEnabled = true; }
        }

        private void OpenDirectorCabinetButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Any failure here is reported to the user as a browser that could not be opened.
            try { CloudSyncService.OpenDirectorCabinet(); }
            catch (Exception exception)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося відкрити браузер.\n\n" + exception.Message, "NorvaFen Cloud", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the readiness report and shows the returned path both in the status line and in a
        /// dialog. Errors are shown in both places too.
        /// </summary>
        private void CreateNetworkReadinessReportButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            try
            {
                string reportPath = _networkIdentityService.WriteFoundationReport();
                NetworkFoundationStatusText.Text = "Звіт створено: " + reportPath;
                MessageBox.Show(Window.GetWindow(this), "Звіт Network / Cloud Readiness створено.\n\n" + reportPath,
                    "Мережа / Cloud", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                NetworkFoundationStatusText.Text = "Не вдалося створити звіт: " + exception.Message;
                MessageBox.Show(Window.GetWindow(this), "Не вдалося створити звіт готовності.\n\n" + exception.Message,
                    "Мережа / Cloud", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Enables the same-PC accounting connector under super-admin only. The SecurityAudit call
        /// is made before the work starts, so it happens even when enabling fails.
        /// </summary>
        private async void EnableAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            SetAccountingConnectorButtonsBusy(true);
            AccountingConnectorStatusText.Text = "Налаштовую read-only Gateway і виконую локальний health test…";
            try
            {
                NorvaFen.Security.SecurityAudit.SensitiveAction(_currentUser, "AccountingConnectorEnable", "Mode=SamePc");
                AccountingConnectorState state = await Task.Run(() => _accountingConnectorLifecycle.EnableSamePc());
                // The state is displayed before the health check, so its details stay visible. A
                // failed check is then thrown, and the catch overwrites the status line with
                // LastError or the fallback text.
                DisplayAccountingConnectorState(state);
                if (!state.LocalHealthPassed) throw new InvalidOperationException(state.LastError ?? "Локальний health test не пройдено.");
                MessageBox.Show(Window.GetWindow(this),
                    "Підключення для цього ПК увімкнено. Бухгалтерія зможе автоматично знайти магазин через захищений integration manifest.",
                    "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                AccountingConnectorStatusText.Text = "✕ Не вдалося увімкнути: " + exception.Message;
                MessageBox.Show(Window.GetWindow(this), AccountingConnectorStatusText.Text,
                    "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetAccountingConnectorButtonsBusy(false); RefreshAccountingConnector(); }
        }

        /// <summary>
        /// Runs the connector's Repair routine and treats a failed local health check as an error,
        /// using the same display-then-throw pattern as the enable handler. The panel is not
        /// reloaded afterwards.
        /// </summary>
        private async void TestAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            SetAccountingConnectorButtonsBusy(true);
            AccountingConnectorStatusText.Text = "Перевіряю identity, manifest, DPAPI-токен, endpoint і системні об’єкти LAN/VPN…";
            try
            {
                NorvaFen.Security.SecurityAudit.SensitiveAction(_currentUser, "AccountingConnectorRepair", null);
                AccountingConnectorState state = await Task.Run(() => _accountingConnectorLifecycle.Repair());
                DisplayAccountingConnectorState(state);
                if (!state.LocalHealthPassed) throw new InvalidOperationException(state.LastError ?? "Health test не пройдено.");
            }
            catch (Exception exception)
            {
                AccountingConnectorStatusText.Text = "✕ Перевірку не пройдено: " + exception.Message;
                MessageBox.Show(Window.GetWindow(this), AccountingConnectorStatusText.Text,
                    "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetAccountingConnectorButtonsBusy(false); }
        }

        private async void RotateAccountingConnectorTokenButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            // The confirmation defaults to No. Any answer other than Yes returns before the
            // buttons are disabled or the audit call is made.
            if (MessageBox.Show(Window.GetWindow(this),
                "Оновити секрет Accounting Connector?\n\nПопередній доступ буде негайно відкликано. Підключену Бухгалтерію потрібно буде перепідключити.",
                "Оновлення секрету", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            SetAccountingConnectorButtonsBusy(true);
            try
            {
                NorvaFen.Security.SecurityAudit.SensitiveAction(_currentUser, "AccountingConnectorRotateToken", null);
                // The new state is displayed first. If the local health check fails after
                // rotation, the catch reports it as a failed secret update.
                AccountingConnectorState state = await Task.Run(() => _accountingConnectorLifecycle.RotateToken());
                DisplayAccountingConnectorState(state);
                if (!state.LocalHealthPassed) throw new InvalidOperationException(state.LastError ?? "Gateway не підтвердив новий секрет.");
                MessageBox.Show(Window.GetWindow(this),
                    "Новий секрет створено та збережено через Windows DPAPI. Старий секрет більше не приймається.",
                    "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                AccountingConnectorStatusText.Text = "✕ Не вдалося оновити секрет: " + exception.Message;
                MessageBox.Show(Window.GetWindow(this), AccountingConnectorStatusText.Text,
                    "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetAccountingConnectorButtonsBusy(false); }
        }
    }
}
