/*
 * Builds the settings screen for one user: it loads each stored preference group into its
 * controls, then shows, hides or enables cards and buttons according to that user's permissions
 * and super-admin flag. Load methods read a settings service or repository and push the values
 * into combo boxes, check boxes and observable collections, which are bound through DataContext =
 * this. Save handlers read the controls back, persist through the same service and report the
 * outcome in a status text or message box. A one-second timer is tied to the view's Loaded and
 * Unloaded events to watch the lifetime of an accounting pairing code. The main-menu layout is
 * stored per user id, with 0 used when no user is present.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.ClientShopImport;
using NorvaFen.Infrastructure.Accounting;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        private readonly BackupService _backupService = new BackupService();
        private readonly BackupSettingsService _settingsService = new BackupSettingsService();
        private readonly GoogleDriveBackupService _googleDrive = new GoogleDriveBackupService();
        private readonly AppearanceSettingsService _appearanceService = new AppearanceSettingsService();
        private readonly LanguageSettingsService _languageSettingsService = new LanguageSettingsService();
        private readonly RetailPriceSettingsService _retailPriceSettingsService = new RetailPriceSettingsService();
        private readonly MainMenuSettingsService _mainMenuSettingsService = new MainMenuSettingsService();
        private readonly CheckBoxSettingsService _checkBoxSettingsService = new CheckBoxSettingsService();
        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        private readonly FiscalReceiptProcessor _fiscalReceiptProcessor = new FiscalReceiptProcessor();
        private readonly MiniT400SettingsService _miniT400SettingsService = new MiniT400SettingsService();
        private readonly MiniT400Service _miniT400Service = new MiniT400Service();
        private readonly ProductExcelService _productExcelService = new ProductExcelService();
        private readonly TransferPackageService _transferPackageService = new TransferPackageService();
        private readonly DatabaseHealthService _databaseHealthService = new DatabaseHealthService();
        private readonly BusinessLogicAuditService _businessLogicAuditService = new BusinessLogicAuditService();
        private readonly SelfTestService _selfTestService = new SelfTestService();
        private readonly NetworkIdentityService _networkIdentityService = new NetworkIdentityService();
        private readonly CloudSyncSettingsService _cloudSyncSettingsService = new CloudSyncSettingsService();
        private readonly CloudSyncService _cloudSyncService = new CloudSyncService();
        private readonly SystemDiagnosticsService _systemDiagnosticsService = new SystemDiagnosticsService();
        private readonly ReleaseCandidateService _releaseCandidateService = new ReleaseCandidateService();
        private readonly ModuleSettingsService _moduleSettingsService = new ModuleSettingsService();
        private readonly CostIntegrityRepairService _costIntegrityRepairService = new CostIntegrityRepairService();
        private readonly NegativeStockControlRepository _negativeStockControlRepository = new NegativeStockControlRepository();
        private readonly LicenseService _licenseService = new LicenseService();
        private readonly AccountingConnectorLifecycleService _accountingConnectorLifecycle = new AccountingConnectorLifecycleService();
        private readonly AccountingHistoryPreparationService _accountingHistoryPreparation = new AccountingHistoryPreparationService();
        private readonly AccountingInternetPairingClient _accountingInternetPairingClient = new AccountingInternetPairingClient();
        /// <summary>
        /// Ticks once per second while running; it is started on Loaded only when a current pairing
        /// code exists and is stopped on Unloaded, so it never runs while the view is off screen.
        /// </summary>
        private readonly DispatcherTimer _accountingPairingExpiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Bound through DataContext, so items added later appear in the UI without extra
        /// notification code.
        /// </summary>
        public ObservableCollection<BackupInfo> Backups { get; } = new ObservableCollection<BackupInfo>();
        public ObservableCollection<ModuleOption> ModuleOptions { get; } = new ObservableCollection<ModuleOption>();
        /// <summary>
        /// Fixed set of three language codes with their native names for the language picker; the
        /// saved code is normalized before it is matched against this list.
        /// </summary>
        public ObservableCollection<AppLanguageChoice> LanguageChoices { get; } = new ObservableCollection<AppLanguageChoice>
        {
            new AppLanguageChoice { Code = "uk", NativeName = "Українська" },
            new AppLanguageChoice { Code = "en", NativeName = "English" },
            new AppLanguageChoice { Code = "ru", NativeName = "Русский" }
        };
        public ObservableCollection<MainMenuOption> MainMenuOptions { get; } = new ObservableCollection<MainMenuOption>();
        /// <summary>
        /// One entry per rounding mode; UpdateRetailPriceRoundingPreview looks a description up
        /// with FirstOrDefault on Mode, so a duplicate mode would hide the later entry's
        /// description. The LegacyDownTenth text gives the example 5,69 → 5,60.
        /// </summary>
        public ObservableCollection<RetailPriceRoundingOption> RetailPriceRoundingOptions { get; } = new ObservableCollection<RetailPriceRoundingOption>
        {
            new RetailPriceRoundingOption { Mode = RetailPriceRoundingMode.LegacyDownTenth, Name = "Вниз до 0,10 грн (старе правило)", Description = "Завжди відкидає копійки нижче десяти: 5,69 → 5,60." },
            new RetailPriceRoundingOption { Mode = RetailPriceRoundingMode.NearestCent, Name = "До 0,01 грн (без додаткового округлення)", Description = "Зберігає ціну з точністю до однієї копійки." },
            new RetailPriceRoundingOption { Mode = RetailPriceRoundingMode.NearestFiveCents, Name = "До найближчих 0,05 грн", Description = "Округлює до найближчих п’яти копійок." },
            new RetailPriceRoundingOption { Mode = RetailPriceRoundingMode.NearestTenth, Name = "До найближчих 0,10 грн", Description = "Математично округлює до найближчих десяти копійок." },
            new RetailPriceRoundingOption { Mode = RetailPriceRoundingMode.NearestQuarter, Name = "До найближчих 0,25 грн", Description = "Округлює до 00, 25, 50 або 75 копійок." },
            new RetailPriceRoundingOption { Mode = RetailPriceRoundingMode.NearestHalf, Name = "До найближчих 0,50 грн", Description = "Підходить для каси без дрібних монет: ціна закінчується на 00 або 50 копійок." },
            new RetailPriceRoundingOption { Mode = RetailPriceRoundingMode.NearestWhole, Name = "До найближчої 1,00 грн", Description = "Округлює роздрібну ціну до цілої гривні." }
        };

        /// <summary>
        /// Order matters: InitializeComponent must run before any named control is touched, and
        /// every Load call and permission assignment below writes to those controls.
        /// ShowSettingsCategory runs last, after all category buttons have their final visibility.
        /// </summary>
        public SettingsView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            _accountingPairingExpiryTimer.Tick += AccountingPairingExpiryTimer_OnTick;
            // Runs on every Loaded, including re-entry after the view was unloaded. If the pairing
            // code is still current, the countdown resumes; if a code is held but no longer
            // current, it is expired at once so a stale code is not left on screen.
            Loaded += (s, e) =>
            {
                if (HasCurrentAccountingPairingCode())
                    _accountingPairingExpiryTimer.Start();
                else if (_activeAccountingPairingCode != null)
                    ExpireActiveAccountingPairingCode();
            };
            // Stopping here pairs with the Start in the Loaded handler, so the timer only ticks
            // while the view is loaded.
            Unloaded += (s, e) => _accountingPairingExpiryTimer.Stop();
            DataContext = this;
            AttachColorPreviewHandlers();
            // Color previews are refreshed when AppearanceCard raises Loaded, not in the
            // constructor, so they are drawn once that card's controls are loaded.
            AppearanceCard.Loaded += (s, e) => UpdateAllColorButtonPreviews();
            LoadLanguageSettings();
            LoadRetailPriceSettings();
            // Read from a freshly created repository instance rather than a field; the save
            // handler below also uses a new instance.
            AskPurchaseSettlementBox.IsChecked = new PurchasePostingSettingsRepository().AskForSettlement;
            LoadMainMenuSettings();
            LoadModuleSettings();
            LoadAppearanceSettings();
            LoadNegativeStockSettings();
            LoadLicenseStatus();
            // A null user counts as not super admin, so the card is collapsed; the category button
            // then copies the same visibility.
            UsersCard.Visibility = _currentUser != null && _currentUser.IsSuperAdmin
                ? Visibility.Visible
                : Visibility.Collapsed;
            UsersCategoryButton.Visibility = UsersCard.Visibility;
            // Visible either through the explicit migration permission or through the super-admin
            // flag, so a super admin sees it even without that permission.
            ClientShopImportCard.Visibility = PermissionService.Has(_currentUser, "migration.clientshop") || (_currentUser != null && _currentUser.IsSuperAdmin)
                ? Visibility.Visible : Visibility.Collapsed;
            // The card shows if the user holds either permission, while each button is enabled by
            // its own permission. A user with export but not import sees the card with only the
            // export button active; the transfer card below follows the same pattern.
            ProductExcelCard.Visibility = PermissionService.HasAny(_currentUser, "products.excel_export", "products.excel_import") ? Visibility.Visible : Visibility.Collapsed;
            ExportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_export");
            ImportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_import");
            TransferPackageCard.Visibility = PermissionService.HasAny(_currentUser, "data.transfer_export", "data.transfer_restore") ? Visibility.Visible : Visibility.Collapsed;
            CreateTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_export");
            ImportTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_restore");
            // Must come after the three card assignments above, because it reads their final
            // visibility; the category button appears when at least one of the three cards is
            // visible.
            TransferCategoryButton.Visibility = ProductExcelCard.Visibility == Visibility.Visible || TransferPackageCard.Visibility == Visibility.Visible || ClientShopImportCard.Visibility == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
            ResetDatabaseButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin
                ? Visibility.Visible : Visibility.Collapsed;
            // The super-admin flag decides this card, and the seven maintenance cards below copy
            // its visibility, so they are all shown or all hidden together.
            DataRepairCard.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            CostIntegrityRepairCard.Visibility = DataRepairCard.Visibility;
            DatabaseHealthCard.Visibility = DataRepairCard.Visibility;
            BusinessLogicAuditCard.Visibility = DataRepairCard.Visibility;
            AutomatedSelfTestCard.Visibility = DataRepairCard.Visibility;
            ReleaseCandidateCard.Visibility = DataRepairCard.Visibility;
            SystemDiagnosticsCard.Visibility = DataRepairCard.Visibility;
            SupportDiagnosticsCard.Visibility = DataRepairCard.Visibility;
            // The maintenance category button is always visible, even when every super-admin-only
            // card in it is collapsed.
            MaintenanceCategoryButton.Visibility = Visibility.Visible;
            // The backup panel is disabled, not hidden, without backups.view, while its category
            // button is collapsed for the same missing permission.
            BackupPanel.IsEnabled = PermissionService.Has(_currentUser, "backups.view");
            BackupCategoryButton.Visibility = PermissionService.Has(_currentUser, "backups.view") ? Visibility.Visible : Visibility.Collapsed;
            FiscalCategoryButton.Visibility = PermissionService.Has(_currentUser, "prro.view") ? Visibility.Visible : Visibility.Collapsed;
            // prro.manage gates configuration, connection test, shift open/close and queue retry,
            // while prro.view alone is enough to refresh the queue and open recovery.
            FiscalConfigCard.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            SaveFiscalSettingsButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            TestFiscalConnectionButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            OpenFiscalShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            CloseFiscalShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RetryFiscalQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RefreshFiscalQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.view");
            OpenFiscalRecoveryButton.IsEnabled = PermissionService.Has(_currentUser, "prro.view");
            // The MINI-T400 controls split the same way: rro.minit400.view shows the category and
            // rro.minit400.manage enables configuration, save, test and search.
            MiniT400CategoryButton.Visibility = PermissionService.Has(_currentUser, "rro.minit400.view") ? Visibility.Visible : Visibility.Collapsed;
            MiniT400ConfigCard.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            SaveMiniT400SettingsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            TestMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            FindMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            // The network category needs both the super-admin flag and the director-network module
            // enabled at runtime.
            NetworkCategoryButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin && ModuleRuntime.IsEnabled("director-network")
                ? Visibility.Visible
                : Visibility.Collapsed;
            AccountingCategoryButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            // The internet relay card needs three conditions at once: super admin,
            // director-network enabled at runtime, and the CompiledEnabled flag of
            // AccountingInternetRelayFeature.
            AccountingInternetRelayCard.Visibility = _currentUser != null && _currentUser.IsSuperAdmin
                && ModuleRuntime.IsEnabled("director-network")
                && AccountingInternetRelayFeature.CompiledEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;
            EnableAccountingConnectorButton.IsEnabled = _currentUser != null && _currentUser.IsSuperAdmin;
            TestAccountingConnectorButton.IsEnabled = _currentUser != null && _currentUser.IsSuperAdmin;
            RotateAccountingConnectorTokenButton.IsEnabled = _currentUser != null && _currentUser.IsSuperAdmin;
            DisableAccountingConnectorButton.IsEnabled = _currentUser != null && _currentUser.IsSuperAdmin;
            InspectAccountingLanVpnButton.IsEnabled = _currentUser != null && _currentUser.IsSuperAdmin;
            ActivateAccountingLanVpnButton.IsEnabled = _currentUser != null && _currentUser.IsSuperAdmin;
            // Starts disabled for every user, super admins included, unlike the other accounting
            // buttons.
            ExportAccountingLanVpnLinkButton.IsEnabled = false;
            ModulesCategoryButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            StockControlCategoryButton.Visibility = PermissionService.Has(_currentUser, "sales.negative_stock_configure") ? Visibility.Visible : Visibility.Collapsed;
            RetailPriceCategoryButton.Visibility = PermissionService.Has(_currentUser, "products.edit") ? Visibility.Visible : Visibility.Collapsed;
            SaveRetailPriceRoundingButton.IsEnabled = PermissionService.Has(_currentUser, "products.edit");
            PurchasePostingCategoryButton.Visibility = PermissionService.Has(_currentUser, "purchases.post") ? Visibility.Visible : Visibility.Collapsed;
            PurchasePostingPanel.IsEnabled = PermissionService.Has(_currentUser, "purchases.post");
            SaveStockControlButton.IsEnabled = PermissionService.Has(_currentUser, "sales.negative_stock_configure");
            ManageStockExceptionsButton.IsEnabled = PermissionService.Has(_currentUser, "sales.negative_stock_configure");
            // Depends only on whether the multi-location-transfers module is enabled, not on the
            // user's permissions.
            WarehouseSetupButton.Visibility = ModuleRuntime.IsEnabled("multi-location-transfers") ? Visibility.Visible : Visibility.Collapsed;
            RemoveLicenseButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            ShowSettingsCategory("Theme");
            // A second Loaded subscription; it runs on each Loaded after the pairing-timer lambda,
            // because WPF calls handlers in subscription order.
            Loaded += SettingsView_OnLoaded;
        }

        /// <summary>
        /// The stored code is normalized before it is selected, so a stored value that only differs
        /// in form from a supported code still selects that entry. The status line uses the native
        /// name of the raw stored code.
        /// </summary>
        private void LoadLanguageSettings()
        {
            LanguageSettings settings = _languageSettingsService.Load();
            LanguageComboBox.SelectedValue = AppLanguageCodes.Normalize(settings.LanguageCode);
            LanguageStatusText.Text = LocalizationService.T("Поточна мова") + ": "
                + LocalizationService.LanguageNativeName(settings.LanguageCode) + ".";
        }

        /// <summary>
        /// Saves the chosen code through the same Normalize call used on load; per the message
        /// shown, the new language is used only after a full restart. Any exception from saving is
        /// shown in an error box.
        /// </summary>
        private void SaveLanguageButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Convert.ToString accepts a null SelectedValue when nothing is selected, so this
                // line does not throw before Normalize is reached.
                string code = AppLanguageCodes.Normalize(Convert.ToString(LanguageComboBox.SelectedValue));
                _languageSettingsService.Save(new LanguageSettings { LanguageCode = code });
                LanguageStatusText.Text = LocalizationService.T("Налаштування мови збережено. Повністю закрийте та знову запустіть NorvaFen.");
                MessageBox.Show(Window.GetWindow(this), "Налаштування мови збережено. Повністю закрийте та знову запустіть NorvaFen.",
                    "Потрібен перезапуск", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти мову.\n\n" + exception.Message,
                    "Налаштування мови", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Demand runs first inside the try, so a user without purchases.post gets the failure text
        /// in the status line and nothing is saved.
        /// </summary>
        private void SavePurchasePostingButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "purchases.post", "налаштування проведення закупівель");
                bool ask = AskPurchaseSettlementBox.IsChecked == true;
                new PurchasePostingSettingsRepository().Save(ask, _currentUser.Id);
                // A checked box means posting a session asks for payment; unchecked means sessions
                // are settled automatically from another source, with no payment window and no
                // cash-desk write-off.
                PurchasePostingStatusText.Text = ask
                    ? "Збережено. При проведенні сесії буде запит оплати."
                    : "Збережено. Сесії автоматично оплачуватимуться з іншого джерела, без вікна оплати та списання з каси.";
            }
            catch (Exception exception)
            {
                PurchasePostingStatusText.Text = "Не вдалося зберегти: " + exception.Message;
            }
        }

        /// <summary>
        /// LoadAndApply applies the stored rule to the running program as well as returning it, and
        /// the preview is rebuilt right after the combo box is set.
        /// </summary>
        private void LoadRetailPriceSettings()
        {
            RetailPriceSettings settings = _retailPriceSettingsService.LoadAndApply();
            RetailPriceRoundingComboBox.SelectedValue = settings.RoundingMode;
            RetailPriceRoundingStatusText.Text = "Поточне правило завантажено. " + "Воно спільне для всіх користувачів цієї програми.";
            UpdateRetailPriceRoundingPreview();
        }

        /// <summary>
        /// This handler can run while the XAML is still being built, before
        /// RetailPriceRoundingPreviewText is assigned; the null check skips the preview until then.
        /// </summary>
        private void RetailPriceRoundingComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RetailPriceRoundingPreviewText != null)
                UpdateRetailPriceRoundingPreview();
        }

        /// <summary>
        /// Falls back to LegacyDownTenth when nothing valid is selected, matching the save handler.
        /// Each of the four sample prices is run through PricingRules.RoundRetailPrice, and the
        /// pairs are joined with a middle-dot separator, for example "2.31 → …   ·   13.45 → …",
        /// using the current culture's decimal mark.
        /// </summary>
        private void UpdateRetailPriceRoundingPreview()
        {
            RetailPriceRoundingMode mode = RetailPriceRoundingComboBox.SelectedValue is RetailPriceRoundingMode selected
                ? selected
                : RetailPriceRoundingMode.LegacyDownTenth;
            RetailPriceRoundingOption selectedOption = RetailPriceRoundingOptions.FirstOrDefault(x => x.Mode == mode);
            RetailPriceRoundingDescriptionText.Text = selectedOption == null ? string.Empty : selectedOption.Description;
            decimal[] examples = { 2.31m, 13.45m, 14.66m, 45.30m };
            RetailPriceRoundingPreviewText.Text = string.Join("   ·   ", examples.Select(x =>
                x.ToString("0.00") + " → " + PricingRules.RoundRetailPrice(x, mode).ToString("0.00")));
        }

        /// <summary>
        /// The permission check returns before the try, so a refused user sees only the
        /// RequirePermission outcome and no error box.
        /// </summary>
        private void SaveRetailPriceRoundingButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("products.edit", "зміна спільного округлення роздрібних цін"))
                return;
            try
            {
                RetailPriceRoundingMode mode = RetailPriceRoundingComboBox.SelectedValue is RetailPriceRoundingMode selected
                    ? selected
                    : RetailPriceRoundingMode.LegacyDownTenth;
                var settings = new RetailPriceSettings { RoundingMode = mode };
                // Save comes before Apply, so the running program switches rules only after the
                // rule has been stored; if Save throws, Apply is skipped and the old rule stays in
                // effect.
                _retailPriceSettingsService.Save(settings);
                _retailPriceSettingsService.Apply(settings);
                RetailPriceRoundingStatusText.Text = "Ступінь округлення збережено й застосовано одразу для всієї програми.";
                MessageBox.Show(Window.GetWindow(this), "Нове правило застосовано. Воно діятиме для нових і наступних " +
                    "відредагованих цін товарів. Суми продажів залишаються точними до копійки.", "Роздрібні ціни",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти правило округлення.\n\n" + exception.Message,
                    "Роздрібні ціни", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Settings are keyed by user id, with 0 when no user is present. The list is cleared and
        /// then rebuilt with twelve fixed keys in a set order, so reloading never duplicates
        /// entries.
        /// </summary>
        private void LoadMainMenuSettings()
        {
            MainMenuSettings settings = _mainMenuSettingsService.Load(_currentUser?.Id ?? 0L);
            MainMenuOptions.Clear();
            AddMainMenuOption(settings, "Dashboard", "Головна", "Підсумки магазину, швидкі дії та борги постачальникам.");
            AddMainMenuOption(settings, "Sales", "Продаж", "Продажі, чеки, паралельні кошики та повернення.");
            AddMainMenuOption(settings, "Purchases", "Закупівлі", "Закупівлі, сесії, постачальники та оплата боргів.");
            AddMainMenuOption(settings, "InventoryWriteOff", "Списання / Інвентаризація", "Списання товарів, інвентаризації та контроль залишків.");
            AddMainMenuOption(settings, "Products", "Товари / Склад", "Товари, категорії, ціни, рух і масове редагування.");
            AddMainMenuOption(settings, "Customers", "Повернення боргу", "Борги покупців, погашення та списання боргу.");
            AddMainMenuOption(settings, "Finance", "Фінанси", "Касові зміни, внесення, вилучення та фінансові операції.");
            AddMainMenuOption(settings, "Reports", "Звіти", "Звіти, аналітика й експорт даних.");
            AddMainMenuOption(settings, "Modules", "Модулі", "Увімкнені додаткові можливості NorvaFen.");
            AddMainMenuOption(settings, "NativePrro", "Native ПРРО", "Окремий вхід до Native ПРРО після ліцензування та ввімкнення модуля.");
            AddMainMenuOption(settings, "Fiscal", "ПРРО / CheckBox", "Програмна фіскалізація через CheckBox.");
            AddMainMenuOption(settings, "MiniT400", "РРО MINI-T400", "Робота з фізичним фіскальним реєстратором MINI-T400.");
            MainMenuStatusText.Text = LocalizationService.T("Налаштування цього користувача завантажено.");
        }

        /// <summary>
        /// Title and description are localized when the option is added; visibility comes from the
        /// stored settings for that key.
        /// </summary>
        private void AddMainMenuOption(MainMenuSettings settings, string key, string title, string description)
        {
            MainMenuOptions.Add(new MainMenuOption
            {
                Key = key,
                Title = LocalizationService.T(title),
                Description = LocalizationService.T(description),
                IsVisible = settings.IsVisible(key)
            });
        }

        /// <summary>
        /// Builds a new MainMenuSettings from only the keys in MainMenuOptions, saves it for the
        /// current user id, and then asks the main window to rebuild its menu so the change applies
        /// without a restart. If Save throws, the menu is not rebuilt.
        /// </summary>
        private void SaveMainMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = new MainMenuSettings();
                foreach (MainMenuOption option in MainMenuOptions)
                    settings.SetVisible(option.Key, option.IsVisible);
                _mainMenuSettingsService.Save(_currentUser?.Id ?? 0L, settings);
                (Application.Current?.MainWindow as MainWindow)?.BuildMenu();
                MainMenuStatusText.Text = LocalizationService.T("Головне меню оновлено. Зміни застосовано одразу.");
            }
            catch (Exception exception)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти налаштування головного меню.\n\n" +
                    exception.Message, "Налаштування головного меню", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only changes the in-memory options; nothing is stored until the save button is pressed,
        /// as the status text tells the user.
        /// </summary>
        private void ShowAllMainMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (MainMenuOption option in MainMenuOptions)
                option.IsVisible = true;
            MainMenuStatusText.Text = LocalizationService.T("Усі розділи позначено для показу. Натисніть «Зберегти меню».");
        }

        /// <summary>
        /// Adds one option per module definition. Only native-prro, matched case-insensitively,
        /// depends on NativePrroLicensePolicy for availability and a message; every other module is
        /// always available with an empty message.
        /// </summary>
        private void LoadModuleSettings()
        {
            ModuleOptions.Clear();
            ModuleSettings modules = _moduleSettingsService.Load();
            foreach (ModuleDefinition definition in ModuleSettingsService.Definitions)
            {
                bool nativePrro = string.Equals(definition.Key, "native-prro", StringComparison.OrdinalIgnoreCase);
                ModuleOptions.Add(new ModuleOption
                {
                    Definition = definition,
                    Enabled = modules.IsEnabled(definition.Key),
                    IsAvailable = !nativePrro || NativePrroLicensePolicy.IsLicensed(),
                    AvailabilityMessage = nativePrro ? NativePrroLicensePolicy.AvailabilityMessage() : string.Empty
                });
            }
            // Counts enabled modules in the saved configuration, for example three enabled gives a
            // message with 3. The message states that the running session keeps the configuration
            // read at startup, so toggles here do not change it.
            ModuleStatusText.Text = ModuleOptions.Any(x => x.Enabled)
                ? "Збережена конфігурація містить " + ModuleOptions.Count(x => x.Enabled) +
                  " увімкнених модулів. Поточний сеанс продовжує працювати з конфігурацією, прочитаною під час запуску."
                : "Легкий режим: усі додаткові модулі вимкнені.";
        }

        /// <summary>
        /// Selects the policy combo item whose Tag equals the policy enum's name, then refreshes
        /// the description. The change time is shown in local time as dd.MM.yyyy HH:mm, followed by
        /// the editor's name only when one is stored. On any failure only the status text changes.
        /// </summary>
        private void LoadNegativeStockSettings()
        {
            try
            {
                NegativeStockSettings settings = _negativeStockControlRepository.GetSettings();
                SelectComboItemByTag(NegativeStockPolicyBox, settings.Policy.ToString());
                ShowStockForecastBox.IsChecked = settings.ShowCartForecast;
                UpdateNegativeStockPolicyDescription();
                StockControlStatusText.Text = "Поточний режим: " +
                    NegativeStockControlRepository.PolicyTitle(settings.Policy) + (settings.UpdatedAt == null ? "." :
                    ". Змінено " + settings.UpdatedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") +
                    (string.IsNullOrWhiteSpace(settings.UpdatedByName) ? string.Empty : " · " + settings.UpdatedByName));
            }
            catch (Exception exception)
            {
                StockControlStatusText.Text = "Не вдалося прочитати налаштування: " + exception.Message;
            }
        }

        /// <summary>
        /// Same guard as the rounding combo: the description text may not exist yet while the XAML
        /// is being built.
        /// </summary>
        private void NegativeStockPolicyBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NegativeStockPolicyDescriptionText != null)
                UpdateNegativeStockPolicyDescription();
        }
    }
}
