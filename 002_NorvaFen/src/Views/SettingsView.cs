/*
 * Code-behind for the settings screen's maintenance and fiscal sections. The maintenance handlers
 * check for a super-admin. Three of them run the release-candidate gate, the read-only system
 * diagnostics and the support-bundle export on a worker thread via Task.Run, then report back on
 * the UI thread. The fourth offers a database reset that needs two confirmations and ends by
 * shutting the application down. The CheckBox (ПРРО) handlers load saved settings and secrets into
 * the controls, and most Checkbox actions rebuild and validate them from the controls before
 * calling CheckBoxApiService for connection, status and shift operations. Each API result is
 * stored locally through PersistFiscalStatusSafe, and SetFiscalBusy locks the controls during a
 * call and decides which ones the user's permissions allow.
 */
using System;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class SettingsView
    {
        /// <summary>
        /// Runs the release-candidate check off the UI thread and turns its report into a status
        /// line plus a message box. Unlike the other maintenance handlers here, a user who is not a
        /// super-admin gets a warning instead of a silent return.
        /// </summary>
        private async void RunReleaseCandidateGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                MessageBox.Show(Window.GetWindow(this), "Release Candidate gate доступний тільки Головному Адміну.", "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled for the whole run so a second click cannot start a
            // parallel gate. The finally block turns it back on whether the run succeeds or
            // throws.
            RunReleaseCandidateGateButton.IsEnabled = false;
            ReleaseCandidateStatusText.Text = "Запускаю RC gate: runtime/payload, Self-Test, повну діагностику та read-only перевірку фіскальних черг…";
            try
            {
                // The await resumes on the UI thread, so the lines after it can update controls
                // directly.
                var report = await Task.Run(() => _releaseCandidateService.Run());
                ReleaseCandidateStatusText.Text = report.ToDisplayText();
                // Icon choice: Ready false gives Stop no matter how many warnings there are. Ready
                // true with WarningCount 2 gives Warning, and Ready true with 0 warnings gives
                // Information. The closing sentence of the message below follows the same three
                // cases.
                MessageBoxImage icon = report.Ready ? (report.WarningCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information) : MessageBoxImage.Stop;
                MessageBox.Show(
                    Window.GetWindow(this),
                    report.ToDisplayText()
                        + (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : "\n\nЗвіт: " + report.ReportPath)
                        + (!report.Ready ? "\n\nЄ блокуючі FAIL. Цю збірку не слід вважати готовим RC, доки їх не буде усунуто." : report.WarningCount > 0 ? "\n\nRC gate не має блокуючих FAIL, але WARN потрібно переглянути вручну." : "\n\nАвтоматичний RC gate пройдено без зауважень."),
                    "NorvaFen Release Candidate",
                    MessageBoxButton.OK,
                    icon);
            }
            catch (Exception ex)
            {
                ReleaseCandidateStatusText.Text = "RC gate не вдалося завершити.";
                // The exception is written to the operational log under its own key before it is
                // shown, so the message box is not the only trace.
                DiagnosticsService.WriteOperationalLog("release-candidate-gate", ex);
                MessageBox.Show(Window.GetWindow(this), "Помилка RC gate: " + ex.Message, "Release Candidate", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                RunReleaseCandidateGateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs the diagnostics with all three flags set to true and summarises the non-Ok checks
        /// in a message box. Users who are not super-admins are ignored silently.
        /// </summary>
        private async void RunSystemDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }

            try
            {
                RunSystemDiagnosticsButton.IsEnabled = false;
                // The wait cursor is set here and cleared in finally, so an exception cannot leave
                // it stuck.
                Mouse.OverrideCursor = Cursors.Wait;
                SystemDiagnosticsStatusText.Text = "Перевіряю SQLite, backup, бізнес-логіку, права, Cloud foundation і recovery…";

                var report = await Task.Run(() => _systemDiagnosticsService.Run(true, true, true));
                SystemDiagnosticsStatusText.Text = report.ToDisplayText();

                string marked = report.ToDisplayText();
                // At most ten non-Ok checks are listed. With 13 such checks, ten bullets are added
                // and the count test below appends the pointer to the text report. With exactly
                // 10, the pointer is left out.
                foreach (var check in report.Checks.Where(x => x.Severity != DiagnosticSeverity.Ok).Take(10))
                {
                    marked += "\n• [" + check.SeverityText + "] " + check.Area + ": " + check.Summary;
                }
                if (report.Checks.Count(x => x.Severity != DiagnosticSeverity.Ok) > 10)
                {
                    marked += "\n…інші попередження є у текстовому звіті.";
                }
                if (!string.IsNullOrWhiteSpace(report.ReportPath))
                {
                    marked += "\n\nЗвіт:\n" + report.ReportPath;
                }
                marked += "\n\nПеревірка read-only: NorvaFen нічого не ремонтував автоматично.";

                // Any failure gives the Error icon even when warnings also exist. Otherwise
                // warnings give Warning, and a clean report gives Information.
                MessageBox.Show(
                    Window.GetWindow(this),
                    marked,
                    "Комплексна діагностика",
                    MessageBoxButton.OK,
                    report.FailureCount > 0 ? MessageBoxImage.Error : (report.WarningCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information));
            }
            catch (Exception ex)
            {
                SystemDiagnosticsStatusText.Text = "Не вдалося завершити комплексну діагностику.";
                DiagnosticsService.WriteOperationalLog("system-diagnostics", ex);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося виконати комплексну діагностику.\n\n" + ex.Message, "Комплексна діагностика", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                RunSystemDiagnosticsButton.IsEnabled = true;
            }
        }

        private async void CreateSupportDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            try
            {
                CreateSupportDiagnosticsButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                SupportDiagnosticsStatusText.Text = "Формую пакет діагностики…";
                // A new DiagnosticsService builds the bundle on a worker thread and returns the
                // path, which is shown in both the status text and the message box.
                string path = await Task.Run(() => new DiagnosticsService().CreateSupportBundle());
                SupportDiagnosticsStatusText.Text = "Готово: " + path;
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Пакет діагностики створено.\n\nБаза магазину та секрети до ZIP не включені.\n\n" + path,
                    "Діагностика NorvaFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SupportDiagnosticsStatusText.Text = "Не вдалося створити пакет.";
                DiagnosticsService.WriteOperationalLog("diagnostics-package", ex);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося створити пакет діагностики.\n\n" + ex.Message, "Діагностика NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CreateSupportDiagnosticsButton.IsEnabled = true;
            }
        }

/// <summary>
/// Wipes the working database after two separate Yes/No prompts, both defaulting to No so that
/// pressing Enter cancels. The reset call runs directly on the calling thread under a wait cursor,
/// and success ends with Application.Shutdown(0).
/// </summary>
private void ResetDatabaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }

            // The owner window is captured once and reused for all four message boxes.
            Window window = Window.GetWindow(this);
            var firstDecision = MessageBox.Show(
                window,
                "Повністю очистити базу NorvaFen?\n\nБуде видалено ВСІ товари, залишки, продажі, закупівлі, клієнтів, борги, постачальників, касові зміни, документи, історію імпортів і користувачів.\n\nПеред очисткою NorvaFen обов’язково створить перевірений PRE_RESET backup. Налаштування backup/Google Drive та службові файли поза SQLite не видаляються.\n\nПісля очистки буде створено чисту базу з обліковим записом Адмін / 0000, а програма закриється.",
                "Повна очистка бази",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (firstDecision != MessageBoxResult.Yes)
            {
                return;
            }

            var secondDecision = MessageBox.Show(
                window,
                "ОСТАТОЧНЕ ПІДТВЕРДЖЕННЯ\n\nЦя дія очистить усі робочі дані поточної бази. Продовжити?",
                "Повна очистка бази",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (secondDecision != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                ResetDatabaseButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;

                var resetService = new DatabaseResetService();
                // ResetToCleanDatabase returns the backup taken before the reset, and its FilePath
                // is reported to the user. An exception lands in the catch below and leaves the
                // application running.
                var backup = resetService.ResetToCleanDatabase(_currentUser);

                // The cursor is cleared before the modal box so the user does not read the result
                // under a wait cursor.
                Mouse.OverrideCursor = null;

                MessageBox.Show(
                    window,
                    "Базу повністю очищено й перевірено.\n\nСтраховочна копія попередньої бази:\n" + backup.FilePath + "\n\nЧистий вхід: Адмін / 0000.\n\nNorvaFen зараз закриється. Запустіть програму знову.",
                    "Очистку завершено",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The button is not re-enabled on this path because the application exits as soon
                // as the user acknowledges the message.
                System.Windows.Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                // On failure the button and cursor are restored so the user can try again.
                ResetDatabaseButton.IsEnabled = true;

                MessageBox.Show(
                    window,
                    "Не вдалося очистити базу.\n\n" + ex.Message,
                    "Помилка очистки",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        // ===== CheckBox.ua / ПРРО =====
        private void LoadFiscalSettings()
        {
            // Without prro.view the method returns before touching any control, so the fiscal
            // fields keep whatever values they already had.
            if (!NorvaFen.Security.PermissionService.Has(_currentUser, "prro.view"))
            {
                return;
            }

            var settings = _checkBoxSettingsService.Load();
            FiscalEnabledCheckBox.IsChecked = settings.Enabled;
            AutoFiscalizeSalesCheckBox.IsChecked = settings.AutoFiscalizeSales;
            RetryPendingSalesCheckBox.IsChecked = settings.RetryPendingSales;
            LinkCashAndFiscalShiftsCheckBox.IsChecked = settings.LinkCashAndFiscalShifts;
            SelectComboItemByTag(FiscalEnvironmentComboBox, settings.Environment);
            SelectComboItemByTag(FiscalAuthModeComboBox, settings.AuthMode);
            FiscalCashierLoginBox.Text = settings.CashierLogin ?? string.Empty;

            // Stored secrets reach the password boxes only for users with prro.manage. For
            // everyone else the boxes are emptied, so the keys never appear in the UI for
            // view-only users.
            if (NorvaFen.Security.PermissionService.Has(_currentUser, "prro.manage"))
            {
                var secrets = _checkBoxSettingsService.LoadSecrets();
                FiscalLicenseKeyBox.Password = secrets.LicenseKey ?? string.Empty;
                FiscalAccessKeyBox.Password = secrets.AccessKey ?? string.Empty;
                FiscalPinCodeBox.Password = secrets.CashierPinCode ?? string.Empty;
                FiscalCashierPasswordBox.Password = secrets.CashierPassword ?? string.Empty;
            }
            else
            {
                FiscalLicenseKeyBox.Password = string.Empty;
                FiscalAccessKeyBox.Password = string.Empty;
                FiscalPinCodeBox.Password = string.Empty;
                FiscalCashierPasswordBox.Password = string.Empty;
            }
            // This runs after the fields are filled, so the enabled state of the PIN, login and
            // password controls matches the loaded auth mode and the user's rights.
            UpdateFiscalAuthModeUi();
            // The stored environment is normalized before the comparison, so only a value that
            // NormalizeEnvironment turns into Production is described as the live register. Every
            // other value is labelled as the test register.
            string env = NorvaFen.Infrastructure.CheckBoxSettingsService.NormalizeEnvironment(settings.Environment) == "Production" ? "бойова каса" : "тестова каса";
            // The linked-shift phrase needs both Enabled and LinkCashAndFiscalShifts, so a saved
            // link with integration off is reported as independent shifts. The text says the
            // network is unchecked because nothing here calls the API.
            FiscalConnectionStatusText.Text =
                (settings.Enabled ? "Інтеграцію увімкнено" : "Інтеграцію вимкнено")
                + " · " + env
                + (settings.AutoFiscalizeSales ? " · автофіскалізація увімкнена" : " · автофіскалізація вимкнена")
                + (settings.Enabled && settings.LinkCashAndFiscalShifts ? " · зміни зв’язані" : " · зміни незалежні")
                + ". Стан мережі ще не перевірено.";
            RefreshFiscalQueueStatus();
        }

        private void FiscalAuthModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the selection event arriving before FiscalPinCodeBox exists, which
            // can happen while the XAML is still loading and the combo box receives its initial
            // selection.
            if (FiscalPinCodeBox == null)
            {
                return;
            }
            UpdateFiscalAuthModeUi();
        }

        /// <summary>
        /// PIN mode and login/password mode exclude each other. The labels follow the mode alone,
        /// while the input boxes also require prro.manage. SelectedTag is given PinCode as its
        /// fallback argument, and that value counts as PIN mode.
        /// </summary>
        private void UpdateFiscalAuthModeUi()
        {
            bool pin = string.Equals(SelectedTag(FiscalAuthModeComboBox, "PinCode"), "PinCode", StringComparison.OrdinalIgnoreCase);
            FiscalPinLabel.IsEnabled = pin;
            FiscalPinCodeBox.IsEnabled = pin && NorvaFen.Security.PermissionService.Has(_currentUser, "prro.manage");
            FiscalLoginLabel.IsEnabled = !pin;
            FiscalCashierLoginBox.IsEnabled = !pin && NorvaFen.Security.PermissionService.Has(_currentUser, "prro.manage");
            FiscalPasswordLabel.IsEnabled = !pin;
            FiscalCashierPasswordBox.IsEnabled = !pin && NorvaFen.Security.PermissionService.Has(_currentUser, "prro.manage");
        }

        /// <summary>
        /// Reads the fiscal form into new settings and secrets objects and throws
        /// InvalidOperationException at the first missing required value. Every caller catches it
        /// and shows or displays the message, so an incomplete form never reaches the API. Because
        /// manage-level actions use this, unsaved edits in the form take effect for tests and shift
        /// operations.
        /// </summary>
        private void BuildFiscalConfigurationFromControls(out CheckBoxSettings settings, out CheckBoxSecrets secrets)
        {
            // Environment and auth mode are normalized with fallbacks Test and PinCode, which
            // keeps later comparisons such as == "Production" and == "PinCode" consistent. The
            // timeout has no control in the form and is always written as 30 seconds.
            settings = new CheckBoxSettings
            {
                Enabled = FiscalEnabledCheckBox.IsChecked == true,
                Environment = NorvaFen.Infrastructure.CheckBoxSettingsService.NormalizeEnvironment(SelectedTag(FiscalEnvironmentComboBox, "Test")),
                AuthMode = NorvaFen.Infrastructure.CheckBoxSettingsService.NormalizeAuthMode(SelectedTag(FiscalAuthModeComboBox, "PinCode")),
                CashierLogin = (FiscalCashierLoginBox.Text ?? string.Empty).Trim(),
                TimeoutSeconds = 30,
                AutoFiscalizeSales = AutoFiscalizeSalesCheckBox.IsChecked == true,
                RetryPendingSales = RetryPendingSalesCheckBox.IsChecked == true,
                LinkCashAndFiscalShifts = LinkCashAndFiscalShiftsCheckBox.IsChecked == true
            };

            // The cashier password is the only value that is not trimmed, so leading or trailing
            // spaces in it are kept as typed.
            secrets = new CheckBoxSecrets
            {
                LicenseKey = (FiscalLicenseKeyBox.Password ?? string.Empty).Trim(),
                AccessKey = (FiscalAccessKeyBox.Password ?? string.Empty).Trim(),
                CashierPinCode = (FiscalPinCodeBox.Password ?? string.Empty).Trim(),
                CashierPassword = FiscalCashierPasswordBox.Password ?? string.Empty
            };

            // The license key is required in both auth modes. For PinCode only the PIN is checked
            // next. Any other normalized mode needs both a login and a password; for example, a
            // login with an empty password raises the password message.
            if (string.IsNullOrWhiteSpace(secrets.LicenseKey))
            {
                throw new InvalidOperationException("Вкажіть ключ ліцензії каси Checkbox (X-License-Key).");
            }
            if (settings.AuthMode == "PinCode")
            {
                if (string.IsNullOrWhiteSpace(secrets.CashierPinCode))
                {
                    throw new InvalidOperationException("Вкажіть PIN-код касира Checkbox.");
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(settings.CashierLogin))
                {
                    throw new InvalidOperationException("Вкажіть логін касира Checkbox.");
                }
                if (string.IsNullOrWhiteSpace(secrets.CashierPassword))
                {
                    throw new InvalidOperationException("Вкажіть пароль касира Checkbox.");
                }
            }
        }

        /// <summary>
        /// Saves the fiscal form after a chain of checks whose order matters: form validation, the
        /// linked-mode rules against the open local shift, the MINI-T400ME channel conflict, and a
        /// confirmation for production. Any failed check aborts before anything is written. On
        /// success, settings are saved before secrets, then an audit entry is written and the queue
        /// status is refreshed.
        /// </summary>
        private void SaveFiscalSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NorvaFen.Security.PermissionService.Demand(_currentUser, "prro.manage", "налаштування ПРРО / CheckBox");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);

                // Linked shifts force automatic fiscalization. This happens before the MINI-T400ME
                // check below, so that check sees the final value, and the checkbox is updated to
                // show the change.
                if (settings.Enabled && settings.LinkCashAndFiscalShifts)
                {
                    settings.AutoFiscalizeSales = true;
                    AutoFiscalizeSalesCheckBox.IsChecked = true;
                }

                // The previously saved settings, not the form, decide whether the open shift was
                // started in linked mode.
                var previousSettings = _checkBoxSettingsService.Load();
                var openLocalShift = new NorvaFen.Data.CashRepository().GetOpenShift(1L);
                // Two rules apply while a local shift is open. If it was opened in linked mode,
                // nothing may be saved until it is closed. If it was not, the link flag still may
                // not change; for example, saved link false with the form's link true gives the
                // second message.
                if (openLocalShift != null && previousSettings.LinkCashAndFiscalShifts)
                {
                    throw new InvalidOperationException("Поточна касова зміна #" + openLocalShift.Id + " працює у зв’язаному режимі. Закрийте її перед зміною налаштувань ПРРО.");
                }
                if (openLocalShift != null && previousSettings.LinkCashAndFiscalShifts != settings.LinkCashAndFiscalShifts)
                {
                    throw new InvalidOperationException("Режим зв’язування касової та фіскальної зміни можна змінити лише коли локальна касова зміна закрита.");
                }
                // Linking is cleared only after the comparison above. So with integration off, a
                // ticked link box still counts as a change while a shift is open.
                if (!settings.Enabled)
                {
                    settings.LinkCashAndFiscalShifts = false;
                }
                // Only one fiscal channel may fiscalize sales at a time. The check runs only when
                // this save would make CheckBox fiscalize.
                if (settings.Enabled && (settings.AutoFiscalizeSales || settings.LinkCashAndFiscalShifts))
                {
                    var miniSettings = _miniT400SettingsService.Load();
                    if (miniSettings.Enabled && miniSettings.FiscalizeSales)
                    {
                        throw new InvalidOperationException("Фіскалізацію не можна одночасно увімкнути для CheckBox і MINI-T400ME. Вимкніть один із фіскальних каналів.");
                    }
                }
                // Production needs an explicit Yes, and the default button is No. A refusal
                // returns without saving and without any further message.
                if (settings.Environment == "Production")
                {
                    var answer = MessageBox.Show(
                        Window.GetWindow(this),
                        "Ви обрали БОЙОВУ касу Checkbox. Відкриття/закриття зміни та автоматична фіскалізація, якщо вона увімкнена, стосуватимуться реального ПРРО.\n\nЗберегти бойові налаштування?",
                        "ПРРО / CheckBox",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);
                    if (answer != MessageBoxResult.Yes) return;
                }

                _checkBoxSettingsService.Save(settings);
                _checkBoxSettingsService.SaveSecrets(secrets);
                FiscalConnectionStatusText.Text = "Налаштування збережено. Секрети зашифровані Windows DPAPI; access token на диск не записується.";
                // The audit details carry only the non-secret options. No key, PIN or password
                // value is included.
                AuditFiscalSafe("PRRO_SETTINGS_SAVED", null, "environment=" + settings.Environment + "; auth=" + settings.AuthMode + "; enabled=" + settings.Enabled + "; autoSales=" + settings.AutoFiscalizeSales + "; retryQueue=" + settings.RetryPendingSales + "; linkedShifts=" + settings.LinkCashAndFiscalShifts);
                RefreshFiscalQueueStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося зберегти налаштування ПРРО.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tests the connection with the values currently in the form, so unsaved edits can be
        /// tried before saving. An audit entry is written only on success. A failure shows its
        /// message in both the status line and a message box.
        /// </summary>
        private async void TestFiscalConnectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NorvaFen.Security.PermissionService.Demand(_currentUser, "prro.manage", "перевірка підключення ПРРО / CheckBox");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);
                // The finally block calls SetFiscalBusy(false) even when validation threw before
                // this line. In that case it simply recomputes the enabled states.
                SetFiscalBusy(true, "Перевіряю HTTPS-підключення до Checkbox…");
                var status = await new NorvaFen.Infrastructure.CheckBoxApiService(settings, secrets).TestConnectionAsync();
                // A failure to store the status locally does not fail the test. Its text is
                // appended to the status line instead.
                string persistWarning = PersistFiscalStatusSafe(status);
                AuditFiscalSafe("PRRO_CONNECTION_TEST", status, "success");
                FiscalConnectionStatusText.Text = "Підключення успішне. " + FormatFiscalStatus(status) + persistWarning;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
            }
            catch (Exception ex)
            {
                FiscalConnectionStatusText.Text = "Не підключено: " + ex.Message;
                MessageBox.Show("Не вдалося підключитися до Checkbox.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Users with prro.manage query Checkbox with the form values, so their validation errors
        /// appear in the shift status text. View-only users use the saved settings and secrets.
        /// Errors here only update that text and show no message box.
        /// </summary>
        private async void RefreshFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NorvaFen.Security.PermissionService.Demand(_currentUser, "prro.view", "перегляд стану ПРРО / CheckBox");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                if (NorvaFen.Security.PermissionService.Has(_currentUser, "prro.manage"))
                {
                    BuildFiscalConfigurationFromControls(out settings, out secrets);
                }
                else
                {
                    settings = _checkBoxSettingsService.Load();
                    secrets = _checkBoxSettingsService.LoadSecrets();
                }
                SetFiscalBusy(true, "Оновлюю стан фіскальної зміни…");
                var status = await new NorvaFen.Infrastructure.CheckBoxApiService(settings, secrets).GetStatusAsync();
                string persistWarning = PersistFiscalStatusSafe(status);
                FiscalConnectionStatusText.Text = "Checkbox доступний. " + FormatFiscalStatus(status) + persistWarning;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
            }
            catch (Exception ex)
            {
                FiscalShiftStatusText.Text = "Не вдалося отримати стан: " + ex.Message;
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Opening is refused when the form has linking ticked, because in that mode the shift is
        /// opened from the Finance section together with the local shift. Otherwise the user must
        /// confirm, with a warning icon and extra text for Production.
        /// </summary>
        private async void OpenFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NorvaFen.Security.PermissionService.Demand(_currentUser, "prro.manage", "відкриття фіскальної зміни");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);
                if (settings.LinkCashAndFiscalShifts)
                {
                    MessageBox.Show("Увімкнено зв’язування змін. Відкрийте зміну у розділі «Фінанси» — NorvaFen відкриє локальну й фіскальну зміну разом.", "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                string envName = settings.Environment == "Production" ? "БОЙОВА фіскальна зміна" : "Тестова фіскальна зміна";
                var decision = MessageBox.Show(
                    Window.GetWindow(this),
                    (settings.Environment == "Production" ? "УВАГА: буде відправлено реальний запит у бойовий ПРРО Checkbox.\n\n" : string.Empty) + "Відкрити фіскальну зміну Checkbox?",
                    envName,
                    MessageBoxButton.YesNo,
                    settings.Environment == "Production" ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    MessageBoxResult.No);
                if (decision != MessageBoxResult.Yes) return;
                SetFiscalBusy(true, "Відкриваю фіскальну зміну…");
                // After success the status is stored, audited with the environment, shown in both
                // status lines and repeated in a message box.
                var status = await new NorvaFen.Infrastructure.CheckBoxApiService(settings, secrets).OpenShiftAsync();
                string persistWarning = PersistFiscalStatusSafe(status);
                AuditFiscalSafe("PRRO_SHIFT_OPEN", status, "environment=" + settings.Environment);
                FiscalConnectionStatusText.Text = "Checkbox доступний. " + FormatFiscalStatus(status) + persistWarning;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
                MessageBox.Show(status.Message + ".\n\n" + FormatFiscalShift(status), "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося відкрити фіскальну зміну.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Mirrors the open handler, except that the confirmation always uses a warning icon. It
        /// still defaults to No and adds extra text when the environment is Production.
        /// </summary>
        private async void CloseFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NorvaFen.Security.PermissionService.Demand(_currentUser, "prro.manage", "закриття фіскальної зміни");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);
                if (settings.LinkCashAndFiscalShifts)
                {
                    MessageBox.Show("Увімкнено зв’язування змін. Закрийте зміну у розділі «Фінанси» — NorvaFen спочатку перевірить фіскальну чергу та закриє Checkbox, а потім локальну зміну.", "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var decision = MessageBox.Show(
                    Window.GetWindow(this),
                    (settings.Environment == "Production" ? "УВАГА: це бойова каса. Закриття фіскальної зміни формує фінальний процес/Z-звіт у ПРРО.\n\n" : string.Empty) + "Закрити фіскальну зміну Checkbox?",
                    "Закриття фіскальної зміни",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (decision != MessageBoxResult.Yes) return;
                SetFiscalBusy(true, "Закриваю фіскальну зміну…");
                var status = await new NorvaFen.Infrastructure.CheckBoxApiService(settings, secrets).CloseShiftAsync();
                string persistWarning = PersistFiscalStatusSafe(status);
                AuditFiscalSafe("PRRO_SHIFT_CLOSE", status, "environment=" + settings.Environment);
                FiscalConnectionStatusText.Text = "Checkbox доступний. " + FormatFiscalStatus(status) + persistWarning;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
                MessageBox.Show(status.Message + ".\n\n" + FormatFiscalShift(status), "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося закрити фіскальну зміну.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Stores the status returned by Checkbox and returns either an empty string or a warning
        /// that starts with a space, ready to append to the status line. The local shift id is
        /// attached only when the saved settings have both integration and linking on; otherwise
        /// null is passed.
        /// </summary>
        private string PersistFiscalStatusSafe(CheckBoxConnectionStatus status)
        {
            try
            {
                var settings = _checkBoxSettingsService.Load();
                var localShift = settings.Enabled && settings.LinkCashAndFiscalShifts
                    ? new NorvaFen.Data.CashRepository().GetOpenShift(1L)
                    : null;
                _fiscalRepository.UpsertShift(status, localShift?.Id);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return " Локальний стан не записано: " + ex.Message;
            }
        }

        /// <summary>
        /// Every exception from the audit write is swallowed, so an audit failure cannot turn a
        /// completed fiscal operation into an error shown to the user.
        /// </summary>
        private void AuditFiscalSafe(string action, CheckBoxConnectionStatus status, string details)
        {
            try { _fiscalRepository.Audit(_currentUser?.Id, action, status, details); } catch { }
        }

        /// <summary>
        /// Sets the enabled state of every fiscal control from busy, prro.manage and prro.view. The
        /// open and close shift buttons also depend on linked mode, read from the saved settings
        /// rather than the form; if loading them throws, linking counts as off. The message
        /// replaces the shift status text only while busy is true, so SetFiscalBusy(false, null)
        /// leaves the last result in place.
        /// </summary>
        private void SetFiscalBusy(bool busy, string message)
        {
            bool manage = NorvaFen.Security.PermissionService.Has(_currentUser, "prro.manage");
            FiscalConfigCard.IsEnabled = !busy && manage;
            SaveFiscalSettingsButton.IsEnabled = !busy && manage;
            TestFiscalConnectionButton.IsEnabled = !busy && manage;
            RefreshFiscalShiftButton.IsEnabled = !busy && NorvaFen.Security.PermissionService.Has(_currentUser, "prro.view");
            bool linkedShifts = false;
            try
            {
                var s = _checkBoxSettingsService.Load();
                linkedShifts = s.Enabled && s.LinkCashAndFiscalShifts;
            }
            catch { }
            OpenFiscalShiftButton.IsEnabled = !busy && manage && !linkedShifts;
            CloseFiscalShiftButton.IsEnabled = !busy && manage && !linkedShifts;
            RetryFiscalQueueButton.IsEnabled = !busy && manage;
            RefreshFiscalQueueButton.IsEnabled = !busy && NorvaFen.Security.PermissionService.Has(_currentUser, "prro.view");
            OpenFiscalRecoveryButton.IsEnabled = !busy && NorvaFen.Security.PermissionService.Has(_currentUser, "prro.view");
            if (busy && !string.IsNullOrWhiteSpace(message))
            {
                FiscalShiftStatusText.Text = message;
            }
            // This method also owns the wait cursor for fiscal calls, so callers only need the
            // paired true and false calls.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        private void RefreshFiscalQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshFiscalQueueStatus();
        }

        /// <summary>
        /// Opens the recovery window modally, owned by this view's window. It then refreshes the
        /// queue status so the shown state is current after the dialog closes.
        /// </summary>
        private void OpenFiscalRecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NorvaFen.Security.PermissionService.Demand(_currentUser, "prro.view", "перегляд ПРРО Recovery Center");
                var window = new FiscalRecoveryWindow(_currentUser) { Owner = Window.GetWindow(this) };
                window.ShowDialog();
                RefreshFiscalQueueStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося відкрити ПРРО Recovery Center.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
