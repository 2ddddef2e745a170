/*
 * Switches the settings view between its category panels and runs the appearance, licence, module,
 * warehouse, stock-control and export handlers. A category key comes from a sidebar button or from
 * OpenDashboardSection, and exactly the matching panel is shown. The controls are built in code,
 * so their fields are registered as element names before the first switch. Appearance values move
 * between the form and AppearanceSettings through ColorBoxes, paired by position with
 * AppearanceSettings.ColorNames. Most handlers that change stored settings check RequirePermission
 * or the super-admin flag first, then call their service and reload the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>Category switching, appearance, licence, modules and stock-control handlers of the settings view.</summary>
    public partial class SettingsView
    {
        /// <summary>
        /// Keys compare without case and must match the values in CategoryButtons; a new category
        /// needs an entry in both maps.
        /// </summary>
        private Dictionary<string, FrameworkElement> SettingsPanels() => new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["Theme"] = ThemePanel, ["Language"] = LanguagePanel, ["RetailPrice"] = RetailPricePanel, ["PurchasePosting"] = PurchasePostingPanel,
            ["MainMenu"] = MainMenuPanel, ["StockControl"] = StockControlPanel, ["Modules"] = ModulesPanel, ["License"] = LicensePanel,
            ["Users"] = UsersPanel, ["Transfer"] = TransferPanel, ["Backup"] = BackupPanel, ["Fiscal"] = FiscalPanel, ["MiniT400"] = MiniT400Panel,
            ["Network"] = NetworkPanel, ["Accounting"] = AccountingPanel, ["Maintenance"] = MaintenancePanel, ["About"] = AboutPanel
        };

        /// <summary>
        /// Rebuilt on each call from the current button fields.
        /// </summary>
        private Dictionary<Button, string> CategoryButtons() => new Dictionary<Button, string>
        {
            [ThemeCategoryButton] = "Theme", [LanguageCategoryButton] = "Language", [RetailPriceCategoryButton] = "RetailPrice",
            [PurchasePostingCategoryButton] = "PurchasePosting", [MainMenuCategoryButton] = "MainMenu", [StockControlCategoryButton] = "StockControl",
            [ModulesCategoryButton] = "Modules", [LicenseCategoryButton] = "License", [UsersCategoryButton] = "Users", [TransferCategoryButton] = "Transfer",
            [BackupCategoryButton] = "Backup", [FiscalCategoryButton] = "Fiscal", [MiniT400CategoryButton] = "MiniT400", [NetworkCategoryButton] = "Network",
            [AccountingCategoryButton] = "Accounting", [MaintenanceCategoryButton] = "Maintenance", [AboutCategoryButton] = "About"
        };

        /// <summary>Shows one category's panel and hides the others.</summary>
        private void ShowSettingsCategory(string category)
        {
            // Registration happens before any panel is shown and does nothing after the first run.
            RegisterControlNames();
            // An unknown key hides every panel.
            foreach (var panel in SettingsPanels())
                panel.Value.Visibility = string.Equals(panel.Key, category, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
            SettingsScrollViewer.ScrollToTop();
        }

        /// <summary>Opens a category asked for from outside (the trial badge, the MINI-T400 menu, the dashboard's cloud and backup cards); false when the user cannot see it.</summary>
        public bool OpenDashboardSection(string section)
        {
            // NorvaFen Cloud lives in the Network category.
            if (string.Equals(section, "Cloud", StringComparison.OrdinalIgnoreCase)) section = "Network";
            var buttons = CategoryButtons();
            // On no match, FirstOrDefault over the dictionary yields a pair with a null Key, which
            // returns false just like a hidden button.
            Button button = buttons.FirstOrDefault(x => string.Equals(x.Value, section, StringComparison.OrdinalIgnoreCase)).Key;
            if (button == null || button.Visibility != Visibility.Visible) return false;
            ShowSettingsCategory(section);
            return true;
        }

        private void SettingsCategoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && CategoryButtons().TryGetValue(button, out string category)) ShowSettingsCategory(category);
        }

        /// <summary>The controls are built in code; their field names become element names so FindName finds them.</summary>
        private void RegisterControlNames()
        {
            // A name scope already on the view means registration has run, so it happens once per
            // view.
            if (NameScope.GetNameScope(this) != null) return;
            var scope = new NameScope();
            NameScope.SetNameScope(this, scope);
            // Takes instance fields of FrameworkElement type whose names don't start with an
            // underscore and whose value is not null, and registers each under its field name.
            foreach (FieldInfo field in typeof(SettingsView).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (typeof(FrameworkElement).IsAssignableFrom(field.FieldType) && !field.Name.StartsWith("_", StringComparison.Ordinal) && field.GetValue(this) is FrameworkElement element)
                    scope.RegisterName(field.Name, element);
        }

        private bool RequirePermission(string key, string action)
        {
            if (PermissionService.Has(_currentUser, key)) return true;
            TrialAccessDecision decision = DesktopEntitlement.GetDecision();
            // The entitlement message is shown only for keys in PermissionKeys.BusinessWrite while
            // writing is disallowed; any other refusal names the action.
            string reason = PermissionKeys.BusinessWrite.Contains(key) && !decision.CanWrite
                ? DesktopEntitlement.Message(decision)
                : LocalizationService.T("Недостатньо прав для дії") + ": " + action + ".";
            MessageBox.Show(Window.GetWindow(this), reason, LocalizationService.T("Недостатньо прав"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Order matters: box i reads and writes AppearanceSettings.ColorNames[i], so reordering
        /// either list swaps colours between rows.
        /// </summary>
        private TextBox[] ColorBoxes() => new[]
        {
            BgColorBox, PanelColorBox, SubtlePanelColorBox, FieldColorBox, ReadOnlyColorBox, SecondaryColorBox, TextColorBox, MutedColorBox, BorderColorBox,
            GridLineColorBox, GridAltColorBox, SidebarColorBox, SidebarPanelColorBox, SidebarHoverColorBox, SidebarTextColorBox, MenuTextColorBox, SidebarMutedColorBox,
            AccentColorBox, AccentTextColorBox, SelectionColorBox, SelectionTextColorBox, ErrorColorBox, ErrorTextColorBox, SuccessColorBox, SuccessTextColorBox,
            WarningColorBox, WarningTextColorBox, InfoColorBox, InfoTextColorBox
        };

        private void LoadAppearanceSettings()
        {
            // The choice lists are filled only on the first load.
            if (ThemeComboBox.Items.Count == 0)
            {
                ThemeComboBox.ItemsSource = new[] { "Light", "Modern" };
                AccentComboBox.ItemsSource = new[] { "Blue", "Green", "Orange" };
                FontSizeComboBox.ItemsSource = new[] { 12d, 13d, 14d, 15d, 16d };
                ButtonSizeComboBox.ItemsSource = new[] { "Compact", "Normal", "Large" };
            }
            ShowAppearance(_appearanceService.Load());
        }

        private void ShowAppearance(AppearanceSettings settings)
        {
            // The flag stops ThemePreset_OnSelectionChanged from showing its "press Apply" note
            // while values are loaded. finally clears it even if a colour name is missing from
            // settings.Colors.
            _loadingAppearance = true;
            try
            {
                ThemeComboBox.SelectedItem = settings.Theme;
                AccentComboBox.SelectedItem = settings.Accent;
                FontSizeComboBox.SelectedItem = settings.FontSize;
                ButtonSizeComboBox.SelectedItem = settings.ButtonSize;
                BoldFontCheckBox.IsChecked = settings.BoldFont;
                TextBox[] boxes = ColorBoxes();
                for (int i = 0; i < boxes.Length; i++) boxes[i].Text = settings.Colors[AppearanceSettings.ColorNames[i]];
            }
            finally
            {
                _loadingAppearance = false;
            }
            UpdateAllColorButtonPreviews();
        }

        private AppearanceSettings ReadAppearance()
        {
            // FontSize falls back to 13 when the selected item is not a double.
            var settings = new AppearanceSettings
            {
                Theme = Convert.ToString(ThemeComboBox.SelectedItem) ?? "Light",
                Accent = Convert.ToString(AccentComboBox.SelectedItem) ?? "Blue",
                FontSize = FontSizeComboBox.SelectedItem is double size ? size : 13,
                ButtonSize = Convert.ToString(ButtonSizeComboBox.SelectedItem) ?? "Normal",
                BoldFont = BoldFontCheckBox.IsChecked == true
            };
            TextBox[] boxes = ColorBoxes();
            // Colour text is trimmed here without validation.
            for (int i = 0; i < boxes.Length; i++) settings.Colors[AppearanceSettings.ColorNames[i]] = boxes[i].Text.Trim();
            return settings;
        }

        private void AttachColorPreviewHandlers()
        {
            foreach (TextBox box in ColorBoxes()) box.TextChanged += (sender, args) => UpdateColorPreview((TextBox)sender);
        }

        private void UpdateAllColorButtonPreviews()
        {
            foreach (TextBox box in ColorBoxes()) UpdateColorPreview(box);
        }

        private static void UpdateColorPreview(TextBox box)
        {
            // Text that AppearanceSettingsService.IsColor accepts becomes the border colour;
            // anything else gets a red border as a warning.
            box.BorderBrush = AppearanceSettingsService.IsColor(box.Text) ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(box.Text.Trim())) : Brushes.Red;
        }

        /// <summary>Cycles the colour of the row through the preset palette's value and the text typed before.</summary>
        private void ColorButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries its TextBox; a button without one, or a box not in
            // ColorBoxes, does nothing.
            if (!((sender as Button)?.Tag is TextBox box)) return;
            int index = Array.IndexOf(ColorBoxes(), box);
            // Sets the row's text to the preset palette's value for the same colour name.
            if (index >= 0) box.Text = AppearanceSettings.Preset()[AppearanceSettings.ColorNames[index]];
        }

        private void ThemePreset_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loadingAppearance && AppearanceStatusText != null) AppearanceStatusText.Text = LocalizationService.T("Натисніть «Застосувати», щоб зберегти вигляд.");
        }

        private void LoadPresetPaletteButton_OnClick(object sender, RoutedEventArgs e)
        {
            AppearanceSettings current = ReadAppearance();
            // Keeps the theme, accent, font and button choices on the form and replaces only the
            // colours.
            current.Colors = AppearanceSettings.Preset();
            ShowAppearance(current);
        }

        private void ResetAppearanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Shows the defaults in the form; nothing is stored until Apply.
            ShowAppearance(new AppearanceSettings());
        }

        private void ApplyAppearanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                AppearanceSettings settings = ReadAppearance();
                // Saved before being applied; an exception from either step ends up in the status
                // text instead of a dialog.
                _appearanceService.Save(settings);
                _appearanceService.Apply(settings);
                AppearanceStatusText.Text = LocalizationService.T("Вигляд збережено й застосовано.");
            }
            catch (Exception exception)
            {
                AppearanceStatusText.Text = exception.Message;
            }
        }

        private void LoadLicenseStatus()
        {
            NorvafenLicenseStatus status = new LicenseService().GetStatus();
            // Activation takes priority over the trial state.
            LicenseStatusText.Text = status.IsActivated ? LocalizationService.T("NorvaFen активовано")
                : status.IsTrialActive ? LocalizationService.T("Пробний доступ активний") : LocalizationService.T("Пробний доступ неактивний");
            LicenseDetailsText.Text = status.Message;
            LicenseComputerIdText.Text = status.ComputerId;
        }

        private void CopyComputerIdButton_OnClick(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(LicenseComputerIdText.Text ?? string.Empty);
        }

        private void ActivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            ActivateLicense(LicenseKeyTextBox.Text);
        }

        private void ImportLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "License (*.txt;*.lic)|*.txt;*.lic|*.*|*.*" };
            // The whole file text is used as the key.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) ActivateLicense(File.ReadAllText(dialog.FileName));
        }

        private void ActivateLicense(string key)
        {
            try
            {
                NorvafenLicenseStatus status = new LicenseService().Activate(key);
                // Entitlement is notified before the status is reloaded, and an activation error
                // leaves both untouched.
                DesktopEntitlement.NotifyChanged();
                LoadLicenseStatus();
                MessageBox.Show(Window.GetWindow(this), status.Message, LocalizationService.T("Ліцензія"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(Window.GetWindow(this), exception.Message, LocalizationService.T("Ліцензія"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RemoveLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only a super admin can remove the licence, and only on an explicit Yes; the question
            // defaults to No.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            if (MessageBox.Show(Window.GetWindow(this), LocalizationService.T("Видалити ліцензію з цього комп'ютера?"), LocalizationService.T("Ліцензія"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            new LicenseService().RemoveLicense();
            SecurityAudit.SensitiveAction(_currentUser, "LicenseRemove");
            DesktopEntitlement.NotifyChanged();
            LoadLicenseStatus();
        }

        private void SaveModulesButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            var settings = new ModuleSettings();
            // A module is stored as enabled only when it is ticked and available.
            foreach (ModuleOption option in ModuleOptions) settings.SetEnabled(option.Definition.Key, option.Enabled && option.IsAvailable);
            _moduleSettingsService.Save(settings);
            SecurityAudit.SensitiveAction(_currentUser, "ModulesSave");
            LoadModuleSettings();
        }

        private void DisableAllModulesButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (ModuleOption option in ModuleOptions) option.Enabled = false;
            // Unticks everything, then saves through the same handler, so its super-admin check
            // applies; for any other user only the ticks change.
            SaveModulesButton_OnClick(sender, e);
        }

        private void WarehouseSetupButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("products.edit", "налаштування складів")) return;
            var warehouses = new PurchaseRepository().GetWarehouses();
            MessageBox.Show(Window.GetWindow(this), string.Join("\n", warehouses.Select(x => x.Name)), LocalizationService.T("Склади"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void UpdateNegativeStockPolicyDescription()
        {
            // Warn is the fallback tag. Enum.Parse is case-sensitive and throws on a tag that
            // names no policy.
            string tag = SelectedTag(NegativeStockPolicyBox, NegativeStockPolicy.Warn.ToString());
            NegativeStockPolicy policy = (NegativeStockPolicy)Enum.Parse(typeof(NegativeStockPolicy), tag);
            NegativeStockPolicyDescriptionText.Text = NegativeStockControlRepository.PolicyDescription(policy);
        }

        private void SaveStockControlButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("sales.negative_stock_configure", "зміна контролю від'ємних залишків")) return;
            try
            {
                // A parse or save failure is shown in the status text; the settings are reloaded
                // only after a successful save.
                var policy = (NegativeStockPolicy)Enum.Parse(typeof(NegativeStockPolicy), SelectedTag(NegativeStockPolicyBox, NegativeStockPolicy.Warn.ToString()));
                _negativeStockControlRepository.SaveSettings(policy, ShowStockForecastBox.IsChecked == true, _currentUser.Id);
                LoadNegativeStockSettings();
            }
            catch (Exception exception)
            {
                StockControlStatusText.Text = exception.Message;
            }
        }

        private void ManageStockExceptionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("sales.negative_stock_configure", "винятки контролю залишків")) return;
            // After the permission check it opens the same incidents window as the incidents
            // button.
            OpenNegativeStockIncidentsButton_OnClick(sender, e);
        }

        private void OpenNegativeStockIncidentsButton_OnClick(object sender, RoutedEventArgs e)
        {
            new NegativeStockIncidentsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void OpenExportsFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("reports.export", "відкриття папки експорту")) return;
            // With shell execution, the folder path opens in the system's default handler for
            // folders.
            Process.Start(new ProcessStartInfo(AppPaths.ExportDirectory) { UseShellExecute = true });
        }
    }
}
