/*
 * Handles the data-maintenance buttons on the settings screen: product export to Excel and import
 * from it, creating and restoring transfer packages, and super-admin checks and repairs of costs,
 * stock, database health and business logic. The async handlers share one shape. Each checks the
 * permission or super-admin status, may ask for a file or a confirmation, then disables its button
 * and shows a wait cursor. It runs the service call on a thread-pool task and reports through a
 * status text block and a message box. Exceptions are caught per handler and shown; some are also
 * written to the operational log. In each async handler the finally block clears the wait cursor
 * and re-enables the button, either from the permission check or unconditionally for super-admin
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using QRCoder;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        private void OpenHelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting Owner keeps the modal help dialog above the settings window.
            // Window.GetWindow returns null when this control is not hosted in a window, which
            // leaves the dialog unowned.
            var dialog = new HelpWindow(null) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }

        private async void ExportProductsExcelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // RequirePermission is the gate: when it returns false the handler stops before any
            // dialog appears. The second argument is the Ukrainian description of the gated
            // action.
            if (!RequirePermission("products.excel_export", "експорт товарів у Excel")) { return; }
            // Proposes a file name stamped with the local date and time to the minute, in
            // yyyy-MM-dd_HH-mm form, inside the application's export directory.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Експорт товарів NorvaFen у Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                InitialDirectory = AppPaths.ExportDirectory,
                FileName = "NorvaFen-Товари-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".xlsx"
            };
            // ShowDialog returns bool?. GetValueOrDefault turns both a cancel (false) and null
            // into false, so only an explicit OK continues.
            if (!dialog.ShowDialog().GetValueOrDefault()) { return; }
            try
            {
                // The button stays disabled while the export is awaited, so a second click cannot
                // start another export over the first.
                ExportProductsExcelButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Експорт товарів…";
                // The workbook is written on a thread-pool task so the UI thread stays responsive.
                // The await resumes on the UI thread, which is what allows the following lines to
                // touch controls.
                var result = await Task.Run<ProductExcelExportResult>(delegate { return _productExcelService.Export(dialog.FileName); });
                ProductExcelStatusText.Text = "Експортовано товарів: " + result.ProductCount + ". Файл: " + result.FilePath;
                MessageBox.Show(Window.GetWindow(this), "Експорт завершено.\n\nТоварів: " + result.ProductCount + "\n\n" + result.FilePath, "Товари → Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ProductExcelStatusText.Text = "Помилка експорту.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося експортувати товари.\n\n" + ex.Message, "Товари → Excel", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Re-enables from the current permission rather than to true, so a user without
                // the right still sees the button off.
                ExportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_export");
            }
        }

        private async void ImportProductsExcelButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("products.excel_import", "імпорт і масове оновлення товарів з Excel")) { return; }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Імпорт товарів NorvaFen з Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx|Усі файли (*.*)|*.*",
                InitialDirectory = AppPaths.ExportDirectory,
                Multiselect = false
            };
            if (!dialog.ShowDialog().GetValueOrDefault()) { return; }

            try
            {
                ImportProductsExcelButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Перевірка Excel…";
                // Evaluated once and passed to both the preview and the import, so validation and
                // writing follow the same category-creation rule.
                bool canCreateCategories = PermissionService.Has(_currentUser, "categories.manage");
                // The preview runs first and its counts feed the confirmation text. The import
                // only proceeds if the preview reports zero errors and the user answers Yes.
                var preview = await Task.Run<ProductExcelImportPreview>(delegate { return _productExcelService.PreviewImport(dialog.FileName, canCreateCategories); });
                // Cleared before the message boxes so no wait cursor shows while the user reads
                // and decides.
                Mouse.OverrideCursor = null;

                // Any error aborts before confirmation, with every error string joined one per
                // line into the warning. For example, three errors give a count of 3 followed by
                // three lines.
                if (preview.ErrorCount > 0)
                {
                    ProductExcelStatusText.Text = "Excel містить помилки: " + preview.ErrorCount;
                    MessageBox.Show(Window.GetWindow(this), "Імпорт не розпочато. У файлі знайдено помилки: " + preview.ErrorCount + "\n\n" + string.Join("\n", preview.Errors), "Перевірка Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The default button is No, so pressing Enter cancels. The text tells the user how
                // rows are matched and that missing products and stock levels are left alone.
                MessageBoxResult confirm = MessageBox.Show(Window.GetWindow(this),
                    "Перевірено рядків: " + preview.DataRowCount + "\n" +
                    "Створити: " + preview.Created + "\n" +
                    "Оновити: " + preview.Updated + "\n" +
                    "Без змін: " + preview.Unchanged + "\n" +
                    "Нових категорій: " + preview.NewCategories + "\n\n" +
                    "Існуючі товари визначаються за внутрішнім кодом (за його відсутності — лише за однозначним штрихкодом). Товари, яких немає в Excel, НЕ видаляються. Поточні складські залишки НЕ змінюються.\n\n" +
                    "Імпорт виконається однією SQLite-транзакцією: або весь файл, або жодного рядка. Перед змінами NorvaFen створить PRE_IMPORT backup.",
                    "Імпорт товарів з Excel", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes) { return; }

                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Імпорт товарів…";
                // A missing user is passed as a null id instead of being dereferenced.
                long? currentUserId = _currentUser == null ? (long?)null : _currentUser.Id;
                // Imports from the same path chosen for the preview, with the same category flag.
                // The returned counts and backup path are then shown.
                var result = await Task.Run<ProductExcelImportResult>(delegate { return _productExcelService.Import(dialog.FileName, currentUserId, canCreateCategories); });
                ProductExcelStatusText.Text = "Перевірено: " + result.ImportedRows + " · створено: " + result.Created + " · оновлено: " + result.Updated + " · без змін: " + result.Unchanged;
                MessageBox.Show(Window.GetWindow(this), "Імпорт завершено атомарно.\n\n" +
                    "Рядків: " + result.ImportedRows + "\n" +
                    "Створено: " + result.Created + "\n" +
                    "Оновлено: " + result.Updated + "\n" +
                    "Без змін: " + result.Unchanged + "\n\n" +
                    "PRE_IMPORT backup:\n" + result.BackupFilePath + "\n\n" +
                    "Залишки складу не змінювалися.",
                    "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ProductExcelStatusText.Text = "Помилка імпорту.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося імпортувати товари.\n\n" + ex.Message, "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // As with export, the button state is restored from the permission rather than
                // forced on.
                ImportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_import");
            }
        }

        private async void CreateTransferPackageButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Same permission gate as the Excel handlers, under the transfer-export right.
            if (!RequirePermission("data.transfer_export", "створення пакета перенесення NorvaFen")) { return; }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Створити пакет перенесення NorvaFen",
                Filter = "NorvaFen transfer ZIP (*.zip)|*.zip",
                DefaultExt = ".zip",
                AddExtension = true,
                InitialDirectory = AppPaths.ExportDirectory,
                FileName = "NorvaFen-Transfer-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".zip"
            };
            if (!dialog.ShowDialog().GetValueOrDefault()) { return; }

            try
            {
                CreateTransferPackageButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                TransferPackageStatusText.Text = "Створення перевіреного пакета…";
                // Create writes the package to the chosen path. It returns the format version,
                // integrity result, schema version and two SHA-256 digests, which are echoed to
                // the user below.
                var result = await Task.Run<TransferPackageResult>(delegate { return _transferPackageService.Create(dialog.FileName); });
                TransferPackageStatusText.Text = "Пакет v" + result.FormatVersion + " готовий · integrity_check: " + result.DatabaseIntegrity;
                MessageBox.Show(Window.GetWindow(this), "Пакет перенесення створено й повторно перевірено.\n\n" +
                    result.FilePath + "\n\n" +
                    "База: integrity_check = " + result.DatabaseIntegrity + "\n" +
                    "Schema: " + result.SchemaVersion + "\n" +
                    "SQLite SHA-256: " + result.DatabaseSha256 + "\n" +
                    "Package SHA-256: " + result.PackageSha256 + "\n\n" +
                    "Паролі, DPAPI-секрети та OAuth-токени навмисно НЕ включені.",
                    "Перенесення NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                TransferPackageStatusText.Text = "Помилка створення пакета.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося створити пакет перенесення.\n\n" + ex.Message, "Перенесення NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CreateTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_export");
            }
        }

        private async void ImportTransferPackageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("data.transfer_restore", "імпорт пакета перенесення та заміна робочої бази")) { return; }
            // No InitialDirectory is set here, unlike the other file dialogs. Both filter entries
            // match *.zip.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Імпортувати пакет перенесення NorvaFen",
                Filter = "NorvaFen transfer ZIP (*.zip)|*.zip|Усі ZIP (*.zip)|*.zip",
                Multiselect = false
            };
            if (!dialog.ShowDialog().GetValueOrDefault()) { return; }

            // Confirmation comes after the file is chosen but before any work starts, with No as
            // the default, because the text warns that the working database will be replaced.
            MessageBoxResult confirm = MessageBox.Show(Window.GetWindow(this),
                "Імпорт пакета ЗАМІНИТЬ поточну робочу базу даними з іншого ПК.\n\n" +
                "Перед заміною NorvaFen автоматично створить PRE_RESTORE копію поточної бази. Після успішного перенесення програма закриється.\n\nПродовжити?",
                "Імпорт пакета перенесення", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) { return; }

            try
            {
                ImportTransferPackageButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                TransferPackageStatusText.Text = "Перевірка та відновлення бази…";
                // The restore runs on a background task. Any exception lands in the catch, which
                // logs it under transfer-package-import before showing it.
                var result = await Task.Run<TransferImportResult>(delegate { return _transferPackageService.Import(dialog.FileName); });
                Mouse.OverrideCursor = null;
                TransferPackageStatusText.Text = "Перенесення завершено · формат v" + result.FormatVersion + " · integrity_check: " + result.DatabaseIntegrity;
                // A blank SourceAppVersion is shown as "legacy/невідомо", and the safety-backup
                // line is left out when SafetyBackup is null.
                MessageBox.Show(Window.GetWindow(this), "Дані перенесено й перевірено.\n\n" +
                    "integrity_check = " + result.DatabaseIntegrity + "\n" +
                    "Версія джерела: " + (string.IsNullOrWhiteSpace(result.SourceAppVersion) ? "legacy/невідомо" : result.SourceAppVersion) + "\n" +
                    "Schema джерела: " + result.SourceSchemaVersion + "\n" +
                    "Package SHA-256: " + result.PackageSha256 +
                    (result.SafetyBackup == null ? string.Empty : "\n\nСтраховочна копія попередньої бази:\n" + result.SafetyBackup.FilePath) +
                    "\n\nСекрети CheckBox/Google Drive/MINI-T400 потрібно налаштувати на цьому ПК заново.\n\nNorvaFen зараз закриється.",
                    "Перенесення завершено", MessageBoxButton.OK, MessageBoxImage.Information);
                // After a successful restore the application is shut down with exit code 0. The
                // return still passes through the finally block, which resets the cursor and the
                // button.
                System.Windows.Application.Current.Shutdown(0);
                return;
            }
            catch (Exception ex)
            {
                TransferPackageStatusText.Text = "Помилка імпорту пакета.";
                DiagnosticsService.WriteOperationalLog("transfer-package-import", ex);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося імпортувати пакет перенесення.\n\n" + ex.Message, "Перенесення NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                ImportTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_restore");
            }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag, converted to a string, equals tag ignoring
        /// case; for example, tag "dark" selects an item tagged "Dark". Items that are not
        /// ComboBoxItem are skipped. If nothing matches, the first item is selected, and an empty
        /// combo box is left unchanged.
        /// </summary>
        private static void SelectComboItemByTag(ComboBox comboBox, string tag)
        {
            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(Convert.ToString(item.Tag), tag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            if (comboBox.Items.Count > 0) { comboBox.SelectedIndex = 0; }
        }

        /// <summary>
        /// Returns the selected item's Tag as a string. It falls back when nothing is selected, the
        /// selection is not a ComboBoxItem, or the tag is null, empty or whitespace.
        /// </summary>
        private static string SelectedTag(ComboBox comboBox, string fallback)
        {
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            string value = item == null ? null : Convert.ToString(item.Tag);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Dark and Contrast match case-insensitively. Every other value, including null or an
        /// unknown name, is shown as the light theme.
        /// </summary>
        private static string ThemeDisplay(string theme)
        {
            if (string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase)) { return "темна тема"; }
            if (string.Equals(theme, "Contrast", StringComparison.OrdinalIgnoreCase)) { return "контрастна тема"; }
            return "світла тема";
        }

        /// <summary>
        /// Compact, Large and ExtraLarge match case-insensitively. Any other value, null included,
        /// maps to the regular-size label.
        /// </summary>
        private static string ButtonSizeDisplay(string size)
        {
            if (string.Equals(size, "Compact", StringComparison.OrdinalIgnoreCase)) { return "компактні"; }
            if (string.Equals(size, "Large", StringComparison.OrdinalIgnoreCase)) { return "великі"; }
            if (string.Equals(size, "ExtraLarge", StringComparison.OrdinalIgnoreCase)) { return "дуже великі"; }
            return "звичайні";
        }

        private void UsersButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only a super-admin may open user management. Anyone else, or no logged-in user, gets
            // no response to the click.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) { return; }
            var window = new UsersWindow(_currentUser) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }

        private void ClientShopImportButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Uses PermissionService.Has directly and returns without any message when the
            // migration right is missing.
            if (!PermissionService.Has(_currentUser, "migration.clientshop")) { return; }
            var window = new ClientShopImportWindow(_currentUser) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }

        private void RepairExtremeStockButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) { return; }
            // The status text is set before the modal audit window opens, so it stays visible
            // while the window is up and afterwards.
            RepairStockStatusText.Text = "Аудит читає історію; зміни можливі лише після фізичного підрахунку й проведення інвентаризації.";
            var window = new NegativeStockAuditWindow(_currentUser) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }

        private async void RepairAnomalousCostsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Besides limiting the repair to super-admins, this check guarantees _currentUser is
            // non-null for the later _currentUser.Id.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) { return; }
            try
            {
                RepairAnomalousCostsButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                CostIntegrityRepairStatusText.Text = "Аналізую собівартість і шукаю підтверджені закупівлі…";
                // Analyze is the first pass. Its figures drive both the nothing-to-repair message
                // and the confirmation text.
                CostRepairAnalysis analysis = await Task.Run(delegate { return _costIntegrityRepairService.Analyze(); });
                Mouse.OverrideCursor = null;

                CostIntegrityRepairStatusText.Text = analysis.ToShortText();
                // With nothing repairable, the reply depends on UnresolvedValues: zero gives an
                // information message, any other count gives a warning naming that count.
                if (!analysis.HasRepairableValues)
                {
                    MessageBox.Show(Window.GetWindow(this),
                        analysis.UnresolvedValues == 0
                            ? "Перевірку завершено. Аномальної собівартості не знайдено."
                            : "Знайдено значення без надійної закупівлі-джерела: " + analysis.UnresolvedValues + ".\n\nNorvaFen нічого не змінював. Такі позиції потрібно перевірити вручну.",
                        "Перевірка собівартості", MessageBoxButton.OK,
                        analysis.UnresolvedValues == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    return;
                }

                // Only the first eight preview rows are listed. Costs are formatted with N2, which
                // means two decimals with current-culture group separators.
                string samples = string.Join("\n", analysis.PreviewRows.Take(8).Select(delegate(CostRepairPreviewRow x)
                {
                    return "• " + x.InternalCode + " · " + x.ProductName + ": " + x.CurrentCost.ToString("N2") + " → " + x.SuggestedCost.ToString("N2") + " грн";
                }));
                // When more than eight preview rows exist, the tail line counts the rest as
                // ProductsToRepair minus 8; for example, 12 products give "…ще 4".
                string confirmText =
                    "Знайдено значення для безпечного виправлення:\n\n" +
                    analysis.ToShortText() + "\n\n" +
                    "Прогноз показників:\n" +
                    "• запаси за собівартістю: " + analysis.InventoryCostBefore.ToString("N2") + " → " + analysis.InventoryCostAfter.ToString("N2") + " грн\n" +
                    "• валовий прибуток за 30 днів: " + analysis.GrossProfit30DaysBefore.ToString("N2") + " → " + analysis.GrossProfit30DaysAfter.ToString("N2") + " грн\n\n" +
                    "Приклади:\n" + samples + (analysis.PreviewRows.Count > 8 ? "\n• …ще " + (analysis.ProductsToRepair - 8) + " товарів" : string.Empty) + "\n\n" +
                    "Кожна нова собівартість береться з проведеної закупівлі відповідного товару. Ціни продажу, кількості, суми чеків, оплати, борги, складські рухи й фіскальні документи не змінюються. Після операції NorvaFen повторно звірить контрольні суми історії продажів і foreign keys.\n\n" +
                    "Перед записом автоматично буде створено перевірений PRE_REPAIR backup. Продовжити?";

                // The default button is No, so anything but an explicit Yes leaves the data
                // untouched.
                if (MessageBox.Show(Window.GetWindow(this), confirmText, "Виправлення собівартості", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;
                CostIntegrityRepairStatusText.Text = "Створюю резервну копію та виконую атомарне виправлення…";
                // Repair takes the user id, which is safe to read here because of the super-admin
                // check at the top.
                CostRepairResult result = await Task.Run(delegate { return _costIntegrityRepairService.Repair(_currentUser.Id); });
                Mouse.OverrideCursor = null;
                CostIntegrityRepairStatusText.Text = "Виправлення завершено · історію продажів звірено: PASS.";

                // The view is refreshed only when the user also holds backups.view.
                if (PermissionService.Has(_currentUser, "backups.view")) { Refresh(); }
                MessageBox.Show(Window.GetWindow(this),
                    "Виправлення завершено.\n\n" +
                    result.Before.ToShortText() + "\n\n" +
                    "Контроль кількості, цін, сум чеків, оплат і повернень: PASS." + (result.Backup == null ? string.Empty : "\n\nСтраховочна копія:\n" + result.Backup.FilePath) +
                    (string.IsNullOrWhiteSpace(result.ReportPath) ? string.Empty : "\n\nЗвіт:\n" + result.ReportPath) +
                    "\n\nОновіть показники у «Модулях», щоб побачити перераховані значення.",
                    "Собівартість виправлено", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Cleared here as well as in finally, because finally only runs after the error
                // message box is closed.
                Mouse.OverrideCursor = null;
                CostIntegrityRepairStatusText.Text = "Виправлення не виконано або повністю скасовано.";
                // Failures are written to the operational log under cost-integrity-repair before
                // the user sees them.
                DiagnosticsService.WriteOperationalLog("cost-integrity-repair", ex);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося виправити собівартість.\n\n" + ex.Message + "\n\nЯкщо запис уже почався, транзакцію було повністю скасовано. PRE_REPAIR backup не видаляється.", "Виправлення собівартості", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Re-enabled unconditionally, since only a super-admin gets past the entry check.
                RepairAnomalousCostsButton.IsEnabled = true;
            }
        }

        private async void RunAutomatedSelfTestButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Non-admins get an explicit warning here, whereas the other super-admin handlers
            // return silently.
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                MessageBox.Show(Window.GetWindow(this), "Automated Self-Test доступний тільки Головному Адміну.", "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                RunAutomatedSelfTestButton.IsEnabled = false;
                AutomatedSelfTestStatusText.Text = "Створюю ізольовану тимчасову БД і виконую regression suite…";
                Mouse.OverrideCursor = Cursors.Wait;
                // The self-test runs on a thread-pool task. Its report text, pass flag and
                // optional report path decide the status line, icon and closing advice.
                SelfTestReport report = await Task.Run(delegate { return _selfTestService.Run(); });
                Mouse.OverrideCursor = null;
                AutomatedSelfTestStatusText.Text = report.ToDisplayText() + (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : " · Звіт: " + report.ReportPath);
                MessageBox.Show(Window.GetWindow(this),
                    report.ToDisplayText() +
                    (report.Passed
                        ? "\n\nРобоча retailpos.db, CheckBox і MINI-T400ME не використовувалися."
                        : "\n\nЄ провалені перевірки. Не переходьте до Release Candidate, доки їх не буде розібрано.") +
                    (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : "\n\nЗвіт:\n" + report.ReportPath),
                    report.Passed ? "Self-test завершено" : "Self-test знайшов проблему",
                    MessageBoxButton.OK,
                    report.Passed ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Cleared before the error box, since finally only runs after that box is
                // dismissed.
                Mouse.OverrideCursor = null;
                AutomatedSelfTestStatusText.Text = "Self-test не вдалося завершити.";
                MessageBox.Show(Window.GetWindow(this), "Помилка self-test.\n\n" + ex.Message, "Self-test", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                RunAutomatedSelfTestButton.IsEnabled = true;
            }
        }

        private async void CheckDatabaseHealthButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) { return; }
            try
            {
                CheckDatabaseHealthButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                DatabaseHealthStatusText.Text = "Виконується повна перевірка SQLite…";
                // CheckWorkingDatabase is called with true, and its report supplies both the
                // status line and the message.
                DatabaseHealthReport report = await Task.Run(delegate { return _databaseHealthService.CheckWorkingDatabase(true); });
                DatabaseHealthStatusText.Text = report.ToDisplayText();
                string message = report.ToDisplayText();
                // Foreign-key examples are appended only when that check failed and a non-blank
                // sample exists.
                if (!report.ForeignKeysOk && !string.IsNullOrWhiteSpace(report.ForeignKeySample))
                {
                    message += "\n\nПриклади порушень зв’язків: " + report.ForeignKeySample;
                }

                // A healthy report gives an information icon and a no-repair note. Otherwise a
                // warning advises making a backup and saving diagnostics first.
                MessageBox.Show(Window.GetWindow(this), message +
                    (report.IsHealthy ? "\n\nАвтоматичне виправлення не потрібне." : "\n\nNorvaFen нічого не змінював. Перед будь-яким ремонтом створіть резервну копію та збережіть пакет діагностики."),
                    "Стан бази даних", MessageBoxButton.OK, report.IsHealthy ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                DatabaseHealthStatusText.Text = "Не вдалося завершити перевірку.";
                // Logged under database-health before the error is shown.
                DiagnosticsService.WriteOperationalLog("database-health", ex);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося перевірити базу даних.\n\n" + ex.Message, "Стан бази даних", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CheckDatabaseHealthButton.IsEnabled = true;
            }
        }

        private async void CheckBusinessLogicButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) { return; }
            try
            {
                CheckBusinessLogicButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                BusinessLogicAuditStatusText.Text = "Звіряю продажі, повернення, склад, касу та борги…";
                // Runs the audit off the UI thread; IsClean, Issues and ReportPath then build the
                // message.
                BusinessLogicAuditReport report = await Task.Run(delegate { return _businessLogicAuditService.CheckWorkingDatabase(true); });
                BusinessLogicAuditStatusText.Text = report.ToDisplayText();

                string message = report.ToDisplayText();
                // When issues exist, at most 20 are listed as "code: entity — details" and the
                // rest are summarised. For example, 27 issues give 20 lines plus "…і ще 7.".
                if (!report.IsClean)
                {
                    message += "\n\nПерші аномалії:";
                    foreach (BusinessLogicAuditIssue issue in report.Issues.Take(20))
                    {
                        message += "\n• " + issue.Code + ": " + issue.Entity + " — " + issue.Details;
                    }
                    if (report.Issues.Count > 20)
                    {
                        message += "\n…і ще " + (report.Issues.Count - 20) + ".";
                    }
                }
                // The report path is added only when the service returned a non-blank one.
                if (!string.IsNullOrWhiteSpace(report.ReportPath))
                {
                    message += "\n\nТекстовий звіт:\n" + report.ReportPath;
                }
                // The closing sentence differs by IsClean. Both versions state that nothing was
                // changed.
                message += report.IsClean
                    ? "\n\nNorvaFen нічого не змінював."
                    : "\n\nЦе read-only аудит. NorvaFen нічого не виправляв автоматично.";

                MessageBox.Show(Window.GetWindow(this), message, "Аудит бізнес-логіки",
                    MessageBoxButton.OK, report.IsClean ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                BusinessLogicAuditStatusText.Text = "Не вдалося завершити аудит.";
                // Logged under business-logic-audit before the error is shown.
                DiagnosticsService.WriteOperationalLog("business-logic-audit", ex);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося виконати аудит бізнес-логіки.\n\n" + ex.Message, "Аудит бізнес-логіки", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Re-enabled unconditionally, because the entry check already limits this handler
                // to super-admins.
                CheckBusinessLogicButton.IsEnabled = true;
            }
        }
    }
}
