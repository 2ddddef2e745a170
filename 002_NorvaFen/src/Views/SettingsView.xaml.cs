/*
 * Holds the state and the named control references for a WPF settings view that is split into
 * seventeen categories. Each category has a selector button and a StackPanel of the same name, and
 * every panel except About and Main Menu carries its own inputs, action buttons and status text.
 * Five private fields hold per-view state: an accounting pairing code, an accounting history
 * preview, two load flags and the current user. No methods are declared here, so there is no call
 * order to follow.
 */
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Accounting;
using NorvaFen.Infrastructure.Cloud;
using NorvaFen.Models;
using NorvaFen.Services;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// An instance field, so a pairing code stored here stays available to every handler of
        /// this view instance. It is null until something assigns it.
        /// </summary>
        private AccountingInternetPairingCode _activeAccountingPairingCode;
        /// <summary>
        /// Like the pairing code, this is a reference that is null until assigned and lives as long
        /// as the view instance.
        /// </summary>
        private AccountingHistoryPreview _accountingHistoryPreview;
        /// <summary>
        /// Both flags start false because that is the default for bool fields. Nothing in this
        /// declaration ever sets them.
        /// </summary>
        private bool _loaded;
        private bool _loadingAppearance;
        /// <summary>
        /// Readonly, so it can be assigned only in a constructor or field initializer. The user
        /// this view works for therefore cannot change during the view's lifetime.
        /// </summary>
        private readonly User _currentUser;

        /// <summary>
        /// There are seventeen category buttons, one per settings section. Each button has a
        /// matching panel below with the same prefix, such as ThemeCategoryButton and ThemePanel.
        /// The fields are internal, so any type in the same assembly can reach them, not only this
        /// class.
        /// </summary>
        internal Button ThemeCategoryButton;
        internal Button LanguageCategoryButton;
        internal Button RetailPriceCategoryButton;
        internal Button PurchasePostingCategoryButton;
        internal Button MainMenuCategoryButton;
        internal Button StockControlCategoryButton;
        internal Button ModulesCategoryButton;
        internal Button LicenseCategoryButton;
        internal Button UsersCategoryButton;
        internal Button TransferCategoryButton;
        internal Button BackupCategoryButton;
        internal Button FiscalCategoryButton;
        internal Button MiniT400CategoryButton;
        internal Button NetworkCategoryButton;
        internal Button AccountingCategoryButton;
        internal Button MaintenanceCategoryButton;
        internal Button AboutCategoryButton;
        /// <summary>
        /// This is the only ScrollViewer declared, so scroll position is not kept per category.
        /// </summary>
        internal ScrollViewer SettingsScrollViewer;
        /// <summary>
        /// Panel fields appear in a different order from the buttons: ThemePanel is declared after
        /// LicensePanel, although its button comes first. Code that pairs buttons with panels by
        /// position would therefore mismatch them, so pair them by name.
        /// </summary>
        internal StackPanel LanguagePanel;
        internal ComboBox LanguageComboBox;
        internal TextBlock LanguageStatusText;
        internal StackPanel RetailPricePanel;
        /// <summary>
        /// A ComboBox's SelectedItem is null while nothing is chosen. Reads of the rounding
        /// selection have to allow for that case.
        /// </summary>
        internal ComboBox RetailPriceRoundingComboBox;
        internal TextBlock RetailPriceRoundingDescriptionText;
        internal TextBlock RetailPriceRoundingPreviewText;
        internal Button SaveRetailPriceRoundingButton;
        internal TextBlock RetailPriceRoundingStatusText;
        internal StackPanel PurchasePostingPanel;
        /// <summary>
        /// CheckBox.IsChecked is a nullable bool, so it can be true, false or null when three-state
        /// is on. Comparing it against true is the unambiguous check.
        /// </summary>
        internal CheckBox AskPurchaseSettlementBox;
        internal Button SavePurchasePostingButton;
        internal TextBlock PurchasePostingStatusText;
        /// <summary>
        /// Main Menu declares only a panel and a status text, and no inputs.
        /// </summary>
        internal StackPanel MainMenuPanel;
        internal TextBlock MainMenuStatusText;
        internal StackPanel StockControlPanel;
        /// <summary>
        /// The negative stock policy is picked from a ComboBox and has a separate description text
        /// next to it, unlike the forecast option, which is a plain CheckBox.
        /// </summary>
        internal ComboBox NegativeStockPolicyBox;
        internal TextBlock NegativeStockPolicyDescriptionText;
        internal CheckBox ShowStockForecastBox;
        internal Button SaveStockControlButton;
        internal Button ManageStockExceptionsButton;
        internal TextBlock StockControlStatusText;
        internal StackPanel ModulesPanel;
        internal Button WarehouseSetupButton;
        internal TextBlock ModuleStatusText;
        /// <summary>
        /// The license card keeps the computer identifier and the key in TextBoxes, which are
        /// editable by default. The status and details are TextBlocks, which show text only.
        /// </summary>
        internal StackPanel LicensePanel;
        internal TextBlock LicenseStatusText;
        internal TextBlock LicenseDetailsText;
        internal TextBox LicenseComputerIdText;
        internal TextBox LicenseKeyTextBox;
        internal Button RemoveLicenseButton;
        internal StackPanel ThemePanel;
        /// <summary>
        /// The theme section groups everything under one Border card. It combines preset choosers
        /// (theme, accent, font size, button size, bold) with one TextBox per individual colour.
        /// </summary>
        internal Border AppearanceCard;
        internal ComboBox ThemeComboBox;
        internal ComboBox AccentComboBox;
        internal ComboBox FontSizeComboBox;
        internal ComboBox ButtonSizeComboBox;
        internal CheckBox BoldFontCheckBox;
        /// <summary>
        /// Each colour role is a plain TextBox, so these fields hold raw user text rather than
        /// parsed colours. Any value, including an empty string, can reach whatever reads them.
        /// Error, success, warning and info roles each come as a background and a text pair.
        /// </summary>
        internal TextBox BgColorBox;
        internal TextBox PanelColorBox;
        internal TextBox SubtlePanelColorBox;
        internal TextBox FieldColorBox;
        internal TextBox ReadOnlyColorBox;
        internal TextBox SecondaryColorBox;
        internal TextBox TextColorBox;
        internal TextBox MutedColorBox;
        internal TextBox BorderColorBox;
        internal TextBox GridLineColorBox;
        internal TextBox GridAltColorBox;
        internal TextBox SidebarColorBox;
        internal TextBox SidebarPanelColorBox;
        internal TextBox SidebarHoverColorBox;
        internal TextBox SidebarTextColorBox;
        internal TextBox MenuTextColorBox;
        internal TextBox SidebarMutedColorBox;
        internal TextBox AccentColorBox;
        internal TextBox AccentTextColorBox;
        internal TextBox SelectionColorBox;
        internal TextBox SelectionTextColorBox;
        internal TextBox ErrorColorBox;
        internal TextBox ErrorTextColorBox;
        internal TextBox SuccessColorBox;
        internal TextBox SuccessTextColorBox;
        internal TextBox WarningColorBox;
        internal TextBox WarningTextColorBox;
        internal TextBox InfoColorBox;
        internal TextBox InfoTextColorBox;
        internal TextBlock AppearanceStatusText;
        /// <summary>
        /// The users section has only a card and one button.
        /// </summary>
        internal StackPanel UsersPanel;
        internal Border UsersCard;
        internal Button UsersButton;
        internal StackPanel TransferPanel;
        /// <summary>
        /// The transfer section has two cards, for product Excel files and transfer packages. Each
        /// has its own status text and a pair of export and import buttons.
        /// </summary>
        internal Border ProductExcelCard;
        internal TextBlock ProductExcelStatusText;
        internal Button ExportProductsExcelButton;
        internal Button ImportProductsExcelButton;
        internal Border TransferPackageCard;
        internal TextBlock TransferPackageStatusText;
        internal Button CreateTransferPackageButton;
        internal Button ImportTransferPackageButton;
        internal Border ClientShopImportCard;
        /// <summary>
        /// The database reset button is declared inside the transfer group, after the client shop
        /// import card.
        /// </summary>
        internal Button ResetDatabaseButton;
        internal StackPanel BackupPanel;
        internal TextBlock DataFolderText;
        internal TextBlock AutomaticBackupStatusText;
        /// <summary>
        /// The backup section mixes a local data folder, a network path with an enable checkbox,
        /// and a Google Drive connection. Each has its own status text. StatusText below is a
        /// general one for this section.
        /// </summary>
        internal CheckBox NetworkEnabledCheckBox;
        internal TextBox NetworkPathTextBox;
        internal TextBlock NetworkStatusText;
        internal TextBlock GoogleDriveStatusText;
        internal Button ConnectGoogleButton;
        /// <summary>
        /// The list of backups is shown in a DataGrid.
        /// </summary>
        internal DataGrid BackupsGrid;
        internal TextBlock StatusText;
        internal StackPanel FiscalPanel;
        internal Border FiscalConfigCard;
        internal CheckBox FiscalEnabledCheckBox;
        internal CheckBox AutoFiscalizeSalesCheckBox;
        internal CheckBox RetryPendingSalesCheckBox;
        internal CheckBox LinkCashAndFiscalShiftsCheckBox;
        internal ComboBox FiscalEnvironmentComboBox;
        internal ComboBox FiscalAuthModeComboBox;
        /// <summary>
        /// PasswordBox.Password is not a dependency property in WPF, so these secrets cannot be
        /// data-bound. They have to be read and written in code.
        /// </summary>
        internal PasswordBox FiscalLicenseKeyBox;
        internal PasswordBox FiscalAccessKeyBox;
        /// <summary>
        /// The PIN, login and password inputs each have a separate label field. Their captions can
        /// therefore be changed apart from the inputs, for example per authentication mode.
        /// </summary>
        internal TextBlock FiscalPinLabel;
        internal PasswordBox FiscalPinCodeBox;
        internal TextBlock FiscalLoginLabel;
        internal TextBox FiscalCashierLoginBox;
        internal TextBlock FiscalPasswordLabel;
        internal PasswordBox FiscalCashierPasswordBox;
        internal Button SaveFiscalSettingsButton;
        internal Button TestFiscalConnectionButton;
        internal TextBlock FiscalConnectionStatusText;
        /// <summary>
        /// Shift and queue state each have a status text with refresh and action buttons. Open and
        /// close act on the shift, while retry and recovery act on the queue.
        /// </summary>
        internal TextBlock FiscalShiftStatusText;
        internal Button RefreshFiscalShiftButton;
        internal Button OpenFiscalShiftButton;
        internal Button CloseFiscalShiftButton;
        internal TextBlock FiscalQueueStatusText;
        internal Button RefreshFiscalQueueButton;
        internal Button RetryFiscalQueueButton;
        internal Button OpenFiscalRecoveryButton;
        internal StackPanel MiniT400Panel;
        internal Border MiniT400ConfigCard;
        internal CheckBox MiniT400EnabledCheckBox;
        internal CheckBox MiniT400FiscalizeSalesCheckBox;
        internal CheckBox MiniT400ShowSalesFiscalStatusCheckBox;
        internal CheckBox MiniT400DisableQuantityCheckBox;
        internal CheckBox MiniT400VerifyProductWritesCheckBox;
        /// <summary>
        /// Port, baud rate, parity and stop bits are four separate ComboBoxes. A complete serial
        /// connection needs all four selections, and each one may be null.
        /// </summary>
        internal ComboBox MiniT400PortComboBox;
        internal Button RefreshMiniT400PortsButton;
        internal Button FindMiniT400Button;
        internal ComboBox MiniT400BaudComboBox;
        internal ComboBox MiniT400ParityComboBox;
        internal ComboBox MiniT400StopBitsComboBox;
        /// <summary>
        /// Cashier number and department are TextBoxes, so they arrive as strings and need parsing
        /// before use as numbers. Empty or non-numeric text is possible.
        /// </summary>
        internal TextBox MiniT400CashierNumberBox;
        internal PasswordBox MiniT400CashierPasswordBox;
        internal ComboBox MiniT400TaxGroupComboBox;
        internal TextBox MiniT400DepartmentBox;
        internal PasswordBox MiniT400ReportPasswordBox;
        internal ComboBox MiniT400DebtPaymentTypeComboBox;
        internal Button SaveMiniT400SettingsButton;
        internal Button TestMiniT400Button;
        internal TextBlock MiniT400ConnectionStatusText;
        /// <summary>
        /// Each network identity (company, store, device) has a name box and an ID box. They sit
        /// alongside the schema text and the cloud enrollment and sync controls.
        /// </summary>
        internal StackPanel NetworkPanel;
        internal TextBlock NetworkFoundationStatusText;
        internal TextBox NetworkCompanyText;
        internal TextBox NetworkCompanyIdText;
        internal TextBox NetworkStoreText;
        internal TextBox NetworkStoreIdText;
        internal TextBox NetworkDeviceText;
        internal TextBox NetworkDeviceIdText;
        internal TextBox NetworkSchemaText;
        internal TextBox CloudServiceUrlText;
        internal TextBox CloudEnrollmentCodeText;
        internal CheckBox CloudSyncEnabledCheckBox;
        internal Button EnrollCloudDeviceButton;
        internal Button SyncCloudNowButton;
        internal TextBlock CloudSyncStatusText;
        internal StackPanel AccountingPanel;
        internal TextBlock AccountingConnectorStatusText;
        /// <summary>
        /// Accounting connector state, including whether it is enabled, is shown in TextBoxes
        /// rather than CheckBoxes. These fields carry text, not typed values.
        /// </summary>
        internal TextBox AccountingEnabledText;
        internal TextBox AccountingModeText;
        internal TextBox AccountingEndpointText;
        internal TextBox AccountingStoreNameText;
        internal TextBox AccountingSourceIdText;
        internal TextBox AccountingStoreIdText;
        internal TextBox AccountingProtocolText;
        internal TextBox AccountingOutboxText;
        internal TextBox AccountingLastRequestText;
        internal Button EnableAccountingConnectorButton;
        internal Button TestAccountingConnectorButton;
        internal Button RotateAccountingConnectorTokenButton;
        internal Button RebindAccountingConnectorButton;
        internal Button DisableAccountingConnectorButton;
        internal Button CreateAccountingConnectorDiagnosticsButton;
        /// <summary>
        /// Authenticated clients are shown in a DataGrid, while the internet grants below use a
        /// ListView.
        /// </summary>
        internal DataGrid AccountingAuthenticatedClientsGrid;
        /// <summary>
        /// The LAN/VPN group holds an endpoint, a certificate thumbprint and a list of remote
        /// addresses, all as free text.
        /// </summary>
        internal TextBox AccountingLanVpnEndpointText;
        internal TextBox AccountingLanVpnCertificateThumbprintText;
        internal TextBox AccountingLanVpnRemoteAddressesText;
        internal Button InspectAccountingLanVpnButton;
        internal Button ActivateAccountingLanVpnButton;
        internal Button ExportAccountingLanVpnLinkButton;
        internal TextBlock AccountingLanVpnStatusText;
        internal Border AccountingInternetRelayCard;
        internal TextBlock AccountingInternetRelayStatusText;
        internal TextBox AccountingInternetPairingCodeText;
        internal TextBox AccountingInternetPairingDetailsText;
        /// <summary>
        /// The pairing QR code sits in its own Border with an Image, so the whole QR area can be
        /// shown or hidden separately from the pairing text.
        /// </summary>
        internal Border AccountingPairingQrPanel;
        internal Image AccountingPairingQrImage;
        internal Button CreateAccountingPairingCodeButton;
        internal Button ExportAccountingPairingLinkButton;
        internal Button RefreshAccountingInternetGrantsButton;
        internal Button RevokeAccountingInternetGrantButton;
        internal Button DisableAccountingInternetRelayButton;
        internal ListView AccountingInternetGrantsGrid;
        /// <summary>
        /// DatePicker.SelectedDate is a nullable DateTime, so the history start date is null until
        /// a date is picked.
        /// </summary>
        internal DatePicker AccountingHistoryFromDatePicker;
        internal Button ExecuteAccountingHistoryButton;
        internal TextBlock AccountingHistoryStatusText;
        internal StackPanel MaintenancePanel;
        /// <summary>
        /// Apart from HelpCard, every maintenance task comes as a triple of a Border card, a status
        /// TextBlock and one action button. A new task would follow the same shape.
        /// </summary>
        internal Border HelpCard;
        internal Border DatabaseHealthCard;
        internal TextBlock DatabaseHealthStatusText;
        internal Button CheckDatabaseHealthButton;
        internal Border BusinessLogicAuditCard;
        internal TextBlock BusinessLogicAuditStatusText;
        internal Button CheckBusinessLogicButton;
        internal Border AutomatedSelfTestCard;
        internal TextBlock AutomatedSelfTestStatusText;
        internal Button RunAutomatedSelfTestButton;
        internal Border CostIntegrityRepairCard;
        internal TextBlock CostIntegrityRepairStatusText;
        internal Button RepairAnomalousCostsButton;
        internal Border DataRepairCard;
        internal TextBlock RepairStockStatusText;
        internal Button RepairExtremeStockButton;
        internal Border ReleaseCandidateCard;
        internal TextBlock ReleaseCandidateStatusText;
        internal Button RunReleaseCandidateGateButton;
        internal Border SystemDiagnosticsCard;
        internal TextBlock SystemDiagnosticsStatusText;
        internal Button RunSystemDiagnosticsButton;
        internal Border SupportDiagnosticsCard;
        internal TextBlock SupportDiagnosticsStatusText;
        internal Button CreateSupportDiagnosticsButton;
        /// <summary>
        /// About is the only section declared with nothing but its panel.
        /// </summary>
        internal StackPanel AboutPanel;
    }
}
