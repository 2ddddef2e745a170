/*
 * Builds the whole settings screen in code as a two-column grid. The left column is a scrolling
 * list of category buttons, and the right column is one scrolling stack of titled settings panels.
 * InitializeComponent creates this frame and adds the buttons, then calls one Build method per
 * panel. Each Build method stores its controls in the view's fields and wires their Click or
 * SelectionChanged events. Most controls come from small static helpers that append to a parent
 * Panel and return the new element, so the order of calls is the order on screen.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorvaFen.Views
{
    public partial class SettingsView
    {

        /// <summary>
        /// The left column is Auto width, so it grows to fit the widest category button, and the
        /// right column takes the rest. All seventeen category buttons share one Click handler.
        /// Their order differs from the panel order: Appearance is the first button, but its panel,
        /// built by BuildThemePanel, is the eighth. Nothing should pair buttons with panels by
        /// position. The About panel gets only its header. PreviewKeyDown is a tunnelling event, so
        /// its handler sees keys before the focused child control does. Content is assigned last,
        /// once the whole tree exists.
        /// </summary>
        private void InitializeComponent()
        {
            PreviewKeyDown += UserControl_OnPreviewKeyDown;

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            var categories = new StackPanel { Margin = new Thickness(8) };
            var categoriesScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = categories };
            Grid.SetColumn(categoriesScroll, 0);
            root.Children.Add(categoriesScroll);

            ThemeCategoryButton = AddCategoryButton(categories, "Appearance");
            LanguageCategoryButton = AddCategoryButton(categories, "Language");
            RetailPriceCategoryButton = AddCategoryButton(categories, "Retail prices");
            PurchasePostingCategoryButton = AddCategoryButton(categories, "Purchase posting");
            MainMenuCategoryButton = AddCategoryButton(categories, "Main menu");
            StockControlCategoryButton = AddCategoryButton(categories, "Stock control");
            ModulesCategoryButton = AddCategoryButton(categories, "Modules");
            LicenseCategoryButton = AddCategoryButton(categories, "License");
            UsersCategoryButton = AddCategoryButton(categories, "Users");
            TransferCategoryButton = AddCategoryButton(categories, "Data transfer");
            BackupCategoryButton = AddCategoryButton(categories, "Backup");
            FiscalCategoryButton = AddCategoryButton(categories, "Fiscal");
            MiniT400CategoryButton = AddCategoryButton(categories, "Mini T400");
            NetworkCategoryButton = AddCategoryButton(categories, "Network");
            AccountingCategoryButton = AddCategoryButton(categories, "Accounting");
            MaintenanceCategoryButton = AddCategoryButton(categories, "Maintenance");
            AboutCategoryButton = AddCategoryButton(categories, "About");

            var panels = new StackPanel { Margin = new Thickness(12) };
            SettingsScrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panels };
            Grid.SetColumn(SettingsScrollViewer, 1);
            root.Children.Add(SettingsScrollViewer);

            BuildLanguagePanel(panels);
            BuildRetailPricePanel(panels);
            BuildPurchasePostingPanel(panels);
            BuildMainMenuPanel(panels);
            BuildStockControlPanel(panels);
            BuildModulesPanel(panels);
            BuildLicensePanel(panels);
            BuildThemePanel(panels);
            BuildUsersPanel(panels);
            BuildTransferPanel(panels);
            BuildBackupPanel(panels);
            BuildFiscalPanel(panels);
            BuildMiniT400Panel(panels);
            BuildNetworkPanel(panels);
            BuildAccountingPanel(panels);
            BuildMaintenancePanel(panels);
            AboutPanel = AddPanel(panels, "About");

            Content = root;
        }

        /// <summary>
        /// Language panel: a combo box created with no items, an unstored Save button and an empty
        /// status line, stacked vertically.
        /// </summary>
        private void BuildLanguagePanel(Panel panels)
        {
            // AddPanel appends the titled panel to the right-hand stack at once. Calling a Build
            // method earlier or later in InitializeComponent therefore moves the whole panel up or
            // down on screen.
            LanguagePanel = AddPanel(panels, "Language");
            // AddField puts a label line above the combo and forces it to left alignment with a
            // minimum width of 240. Every field therefore lines up at the same width, whatever the
            // control was created with.
            LanguageComboBox = AddField(LanguagePanel, "Interface language", new ComboBox());
            // The returned Button is discarded here; only the Click subscription connects it to
            // code.
            AddButton(LanguagePanel, "Save", SaveLanguageButton_OnClick);
            LanguageStatusText = AddText(LanguagePanel);
        }

        /// <summary>
        /// Retail price panel: the rounding combo is followed by two empty text lines and then
        /// Save, whose reference is kept.
        /// </summary>
        private void BuildRetailPricePanel(Panel panels)
        {
            RetailPricePanel = AddPanel(panels, "Retail price rounding");
            RetailPriceRoundingComboBox = AddField(RetailPricePanel, "Rounding", new ComboBox());
            // Because the handler is attached as soon as the combo exists, it also fires for
            // selections set in code after construction, not only for those the user makes.
            RetailPriceRoundingComboBox.SelectionChanged += RetailPriceRoundingComboBox_OnSelectionChanged;
            RetailPriceRoundingDescriptionText = AddText(RetailPricePanel);
            RetailPriceRoundingPreviewText = AddText(RetailPricePanel);
            // Unlike the language Save button, this one is kept in a field, so other code can
            // reach it directly.
            SaveRetailPriceRoundingButton = AddButton(RetailPricePanel, "Save", SaveRetailPriceRoundingButton_OnClick);
            RetailPriceRoundingStatusText = AddText(RetailPricePanel);
        }

        /// <summary>
        /// Purchase posting panel: a single checkbox whose IsChecked stays at the CheckBox default
        /// of false until something sets it.
        /// </summary>
        private void BuildPurchasePostingPanel(Panel panels)
        {
            PurchasePostingPanel = AddPanel(panels, "Purchase posting");
            AskPurchaseSettlementBox = AddCheckBox(PurchasePostingPanel, "Ask about settlement when posting a purchase");
            SavePurchasePostingButton = AddButton(PurchasePostingPanel, "Save", SavePurchasePostingButton_OnClick);
            PurchasePostingStatusText = AddText(PurchasePostingPanel);
        }

        /// <summary>
        /// Main menu panel: only a row of two buttons and a status line; no option controls are
        /// created here.
        /// </summary>
        private void BuildMainMenuPanel(Panel panels)
        {
            MainMenuPanel = AddPanel(panels, "Main menu");
            // AddRow returns a horizontal StackPanel, so the buttons added to it sit side by side,
            // spaced by each button's right margin of 8.
            var buttons = AddRow(MainMenuPanel);
            AddButton(buttons, "Save", SaveMainMenuButton_OnClick);
            AddButton(buttons, "Show all", ShowAllMainMenuButton_OnClick);
            MainMenuStatusText = AddText(MainMenuPanel);
        }

        /// <summary>
        /// Stock control panel: a policy combo with a description line under it, a forecast
        /// checkbox, then a row of three buttons and a status line.
        /// </summary>
        private void BuildStockControlPanel(Panel panels)
        {
            StockControlPanel = AddPanel(panels, "Stock control");
            NegativeStockPolicyBox = AddField(StockControlPanel, "Negative stock", new ComboBox());
            // As with the rounding combo, subscribing here means selection changes made from code
            // also run the handler.
            NegativeStockPolicyBox.SelectionChanged += NegativeStockPolicyBox_OnSelectionChanged;
            NegativeStockPolicyDescriptionText = AddText(StockControlPanel);
            ShowStockForecastBox = AddCheckBox(StockControlPanel, "Show stock forecast");
            var buttons = AddRow(StockControlPanel);
            SaveStockControlButton = AddButton(buttons, "Save", SaveStockControlButton_OnClick);
            ManageStockExceptionsButton = AddButton(buttons, "Exceptions", ManageStockExceptionsButton_OnClick);
            // The third button in the row is not stored; only Save and Exceptions are kept in
            // fields.
            AddButton(buttons, "Negative stock incidents", OpenNegativeStockIncidentsButton_OnClick);
            StockControlStatusText = AddText(StockControlPanel);
        }

        /// <summary>
        /// Modules panel: a button row and a status line; of the three buttons, only Warehouse
        /// setup is kept in a field.
        /// </summary>
        private void BuildModulesPanel(Panel panels)
        {
            ModulesPanel = AddPanel(panels, "Modules");
            var buttons = AddRow(ModulesPanel);
            AddButton(buttons, "Save", SaveModulesButton_OnClick);
            AddButton(buttons, "Disable all", DisableAllModulesButton_OnClick);
            WarehouseSetupButton = AddButton(buttons, "Warehouse setup", WarehouseSetupButton_OnClick);
            ModuleStatusText = AddText(ModulesPanel);
        }

        /// <summary>
        /// License panel: two status lines, the computer ID with a Copy button, a multi-line key
        /// box, and a row of Activate, Import and Remove.
        /// </summary>
        private void BuildLicensePanel(Panel panels)
        {
            LicensePanel = AddPanel(panels, "License");
            LicenseStatusText = AddText(LicensePanel);
            LicenseDetailsText = AddText(LicensePanel);
            // A read-only TextBox is used rather than a TextBlock, so the ID can be selected and
            // copied by hand but not edited.
            LicenseComputerIdText = AddField(LicensePanel, "Computer ID", new TextBox { IsReadOnly = true });
            AddButton(LicensePanel, "Copy", CopyComputerIdButton_OnClick);
            // AcceptsReturn lets the key span several lines, and wrapping keeps long keys inside
            // the field's width. MinHeight 60 survives AddField, which overrides only MinWidth and
            // HorizontalAlignment.
            LicenseKeyTextBox = AddField(LicensePanel, "License key", new TextBox { TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 60 });
            var buttons = AddRow(LicensePanel);
            AddButton(buttons, "Activate", ActivateLicenseButton_OnClick);
            AddButton(buttons, "Import from file", ImportLicenseButton_OnClick);
            // Of the three license buttons, only Remove is stored.
            RemoveLicenseButton = AddButton(buttons, "Remove", RemoveLicenseButton_OnClick);
        }

        /// <summary>
        /// Appearance panel: all of its controls live inside one card, with the preset selectors
        /// first, then the color rows, then the status line and the Reset/Apply row.
        /// </summary>
        private void BuildThemePanel(Panel panels)
        {
            ThemePanel = AddPanel(panels, "Appearance");
            StackPanel appearance;
            // AddCard returns the Border and hands back its inner StackPanel through out.
            // Everything below goes into that inner panel, not into ThemePanel directly. No brush
            // or border thickness is set on the card here, so it adds only padding and spacing.
            AppearanceCard = AddCard(ThemePanel, out appearance);
            ThemeComboBox = AddField(appearance, "Theme", new ComboBox());
            // Theme and Accent share ThemePreset_OnSelectionChanged, so the handler runs for a
            // change in either combo.
            ThemeComboBox.SelectionChanged += ThemePreset_OnSelectionChanged;
            AccentComboBox = AddField(appearance, "Accent", new ComboBox());
            AccentComboBox.SelectionChanged += ThemePreset_OnSelectionChanged;
            // Font size and Button size get no SelectionChanged subscription here; only their
            // later values are available to code that reads them.
            FontSizeComboBox = AddField(appearance, "Font size", new ComboBox());
            ButtonSizeComboBox = AddField(appearance, "Button size", new ComboBox());
            BoldFontCheckBox = AddCheckBox(appearance, "Bold font");
            // The preset button sits above the color rows.
            AddButton(appearance, "Load preset palette", LoadPresetPaletteButton_OnClick);

            // Twenty-nine color rows follow, in a fixed screen order. Each row returns only its
            // TextBox, and the "..." button beside it reaches that box through its Tag.
            BgColorBox = AddColorRow(appearance, "Background");
            PanelColorBox = AddColorRow(appearance, "Panel");
            SubtlePanelColorBox = AddColorRow(appearance, "Subtle panel");
            FieldColorBox = AddColorRow(appearance, "Field");
            ReadOnlyColorBox = AddColorRow(appearance, "Read-only field");
            SecondaryColorBox = AddColorRow(appearance, "Secondary");
            TextColorBox = AddColorRow(appearance, "Text");
            MutedColorBox = AddColorRow(appearance, "Muted text");
            BorderColorBox = AddColorRow(appearance, "Border");
            GridLineColorBox = AddColorRow(appearance, "Grid lines");
            GridAltColorBox = AddColorRow(appearance, "Alternate grid row");
            SidebarColorBox = AddColorRow(appearance, "Sidebar");
            SidebarPanelColorBox = AddColorRow(appearance, "Sidebar panel");
            SidebarHoverColorBox = AddColorRow(appearance, "Sidebar hover");
            SidebarTextColorBox = AddColorRow(appearance, "Sidebar text");
            MenuTextColorBox = AddColorRow(appearance, "Menu text");
            SidebarMutedColorBox = AddColorRow(appearance, "Sidebar muted text");
            AccentColorBox = AddColorRow(appearance, "Accent");
            AccentTextColorBox = AddColorRow(appearance, "Accent text");
            SelectionColorBox = AddColorRow(appearance, "Selection");
            SelectionTextColorBox = AddColorRow(appearance, "Selection text");
            ErrorColorBox = AddColorRow(appearance, "Error");
            ErrorTextColorBox = AddColorRow(appearance, "Error text");
            SuccessColorBox = AddColorRow(appearance, "Success");
            SuccessTextColorBox = AddColorRow(appearance, "Success text");
            WarningColorBox = AddColorRow(appearance, "Warning");
            WarningTextColorBox = AddColorRow(appearance, "Warning text");
            InfoColorBox = AddColorRow(appearance, "Info");
            InfoTextColorBox = AddColorRow(appearance, "Info text");

            // The status line and the Reset/Apply row come after every color row, at the bottom of
            // the card.
            AppearanceStatusText = AddText(appearance);
            var buttons = AddRow(appearance);
            AddButton(buttons, "Reset", ResetAppearanceButton_OnClick);
            AddButton(buttons, "Apply", ApplyAppearanceButton_OnClick);
        }

        /// <summary>
        /// Users panel: one card holding one button, with both the card and the button kept in
        /// fields.
        /// </summary>
        private void BuildUsersPanel(Panel panels)
        {
            UsersPanel = AddPanel(panels, "Users");
            StackPanel users;
            UsersCard = AddCard(UsersPanel, out users);
            UsersButton = AddButton(users, "Users", UsersButton_OnClick);
        }

        /// <summary>
        /// Data transfer panel: three cards (product Excel, transfer package, shop import), then a
        /// row of two buttons that belongs to the panel itself.
        /// </summary>
        private void BuildTransferPanel(Panel panels)
        {
            TransferPanel = AddPanel(panels, "Data transfer");

            StackPanel productExcel;
            // The out variable receives the card's inner StackPanel; the status line and button
            // row go there, not into TransferPanel.
            ProductExcelCard = AddCard(TransferPanel, out productExcel);
            ProductExcelStatusText = AddText(productExcel);
            var productButtons = AddRow(productExcel);
            ExportProductsExcelButton = AddButton(productButtons, "Export products", ExportProductsExcelButton_OnClick);
            ImportProductsExcelButton = AddButton(productButtons, "Import products", ImportProductsExcelButton_OnClick);

            StackPanel transferPackage;
            TransferPackageCard = AddCard(TransferPanel, out transferPackage);
            TransferPackageStatusText = AddText(transferPackage);
            var packageButtons = AddRow(transferPackage);
            CreateTransferPackageButton = AddButton(packageButtons, "Create package", CreateTransferPackageButton_OnClick);
            ImportTransferPackageButton = AddButton(packageButtons, "Import package", ImportTransferPackageButton_OnClick);

            StackPanel clientShopImport;
            ClientShopImportCard = AddCard(TransferPanel, out clientShopImport);
            // The shop import button is the card's only content and is not stored.
            AddButton(clientShopImport, "Import from shop", ClientShopImportButton_OnClick);

            // This row is added to TransferPanel after the three cards, so Reset database and Open
            // exports folder sit outside every card.
            var buttons = AddRow(TransferPanel);
            ResetDatabaseButton = AddButton(buttons, "Reset database", ResetDatabaseButton_OnClick);
            AddButton(buttons, "Open exports folder", OpenExportsFolderButton_OnClick);
        }

        /// <summary>
        /// Backup panel: no cards are used; the folder lines, network copy, Google Drive group,
        /// backup action row, backups grid and final status line are all stacked directly in
        /// BackupPanel.
        /// </summary>
        private void BuildBackupPanel(Panel panels)
        {
            BackupPanel = AddPanel(panels, "Backup");
            DataFolderText = AddText(BackupPanel);
            AddButton(BackupPanel, "Open data folder", OpenDataFolderButton_OnClick);
            AutomaticBackupStatusText = AddText(BackupPanel);
            AddButton(BackupPanel, "Open backup folder", OpenFolderButton_OnClick);

            // The checkbox and the path field are created independently; nothing in this layout
            // enables or disables the path box from the checkbox.
            NetworkEnabledCheckBox = AddCheckBox(BackupPanel, "Copy backups to a network folder");
            NetworkPathTextBox = AddField(BackupPanel, "Network folder", new TextBox());
            var networkButtons = AddRow(BackupPanel);
            AddButton(networkButtons, "Test", TestNetworkButton_OnClick);
            AddButton(networkButtons, "Save", SaveNetworkButton_OnClick);
            NetworkStatusText = AddText(BackupPanel);

            GoogleDriveStatusText = AddText(BackupPanel);
            var googleButtons = AddRow(BackupPanel);
            AddButton(googleButtons, "Import credentials", ImportGoogleCredentialsButton_OnClick);
            // Of the six buttons in the Google Drive row, only Connect is kept in a field.
            ConnectGoogleButton = AddButton(googleButtons, "Connect", ConnectGoogleButton_OnClick);
            AddButton(googleButtons, "Upload", SyncGoogleButton_OnClick);
            AddButton(googleButtons, "Download", DownloadGoogleButton_OnClick);
            AddButton(googleButtons, "Open Google Drive", OpenGoogleDriveButton_OnClick);
            AddButton(googleButtons, "Disconnect", DisconnectGoogleButton_OnClick);

            var backupButtons = AddRow(BackupPanel);
            AddButton(backupButtons, "Create backup", CreateBackupButton_OnClick);
            AddButton(backupButtons, "Save as", SaveAsButton_OnClick);
            AddButton(backupButtons, "Verify", VerifyButton_OnClick);
            AddButton(backupButtons, "Restore selected", RestoreSelectedButton_OnClick);
            AddButton(backupButtons, "Restore from file", RestoreFromFileButton_OnClick);

            // No columns are defined here. DataGrid's AutoGenerateColumns defaults to true, so the
            // columns come from whatever items are later supplied. IsReadOnly blocks in-grid
            // editing. AddControl adds no label and leaves MinHeight 160 in place.
            BackupsGrid = AddControl(BackupPanel, new DataGrid { IsReadOnly = true, MinHeight = 160 });
            // StatusText is the last element of the backup panel, below the grid.
            StatusText = AddText(BackupPanel);
        }

        /// <summary>
        /// Fiscal panel: a configuration card with switches, credentials and connection test, then
        /// shift and queue sections placed directly in FiscalPanel below the card.
        /// </summary>
        private void BuildFiscalPanel(Panel panels)
        {
            FiscalPanel = AddPanel(panels, "Fiscal");
            StackPanel config;
            FiscalConfigCard = AddCard(FiscalPanel, out config);
            FiscalEnabledCheckBox = AddCheckBox(config, "Fiscalization enabled");
            AutoFiscalizeSalesCheckBox = AddCheckBox(config, "Fiscalize sales automatically");
            RetryPendingSalesCheckBox = AddCheckBox(config, "Retry pending sales");
            LinkCashAndFiscalShiftsCheckBox = AddCheckBox(config, "Link cash and fiscal shifts");
            FiscalEnvironmentComboBox = AddField(config, "Environment", new ComboBox());
            FiscalAuthModeComboBox = AddField(config, "Authorization", new ComboBox());
            // Only the authorization combo gets a SelectionChanged handler here; the environment
            // combo has none.
            FiscalAuthModeComboBox.SelectionChanged += FiscalAuthModeComboBox_OnSelectionChanged;
            // A PasswordBox has no Text property; its value is read through Password. AddField
            // accepts it because PasswordBox is a FrameworkElement.
            FiscalLicenseKeyBox = AddField(config, "License key", new PasswordBox());
            FiscalAccessKeyBox = AddField(config, "Access key", new PasswordBox());
            // The PIN, login and password rows are built by hand: the label from AddText with its
            // Text set, and the box from AddControl with MinWidth 240 and left alignment. They
            // look like AddField rows, but both label and box land in fields, which AddField
            // cannot give because it discards its label. The label margins differ slightly: 4
            // above and below, against AddField's 6 and 2.
            FiscalPinLabel = AddText(config);
            FiscalPinLabel.Text = "PIN code";
            FiscalPinCodeBox = AddControl(config, new PasswordBox { MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left });
            FiscalLoginLabel = AddText(config);
            FiscalLoginLabel.Text = "Cashier login";
            FiscalCashierLoginBox = AddControl(config, new TextBox { MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left });
            FiscalPasswordLabel = AddText(config);
            FiscalPasswordLabel.Text = "Cashier password";
            FiscalCashierPasswordBox = AddControl(config, new PasswordBox { MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left });
            var configButtons = AddRow(config);
            SaveFiscalSettingsButton = AddButton(configButtons, "Save", SaveFiscalSettingsButton_OnClick);
            TestFiscalConnectionButton = AddButton(configButtons, "Test connection", TestFiscalConnectionButton_OnClick);
            FiscalConnectionStatusText = AddText(config);

            // From here on, the shift and queue controls are added to FiscalPanel itself, after
            // the configuration card.
            FiscalShiftStatusText = AddText(FiscalPanel);
            var shiftButtons = AddRow(FiscalPanel);
            RefreshFiscalShiftButton = AddButton(shiftButtons, "Refresh", RefreshFiscalShiftButton_OnClick);
            OpenFiscalShiftButton = AddButton(shiftButtons, "Open shift", OpenFiscalShiftButton_OnClick);
            CloseFiscalShiftButton = AddButton(shiftButtons, "Close shift", CloseFiscalShiftButton_OnClick);

            FiscalQueueStatusText = AddText(FiscalPanel);
            var queueButtons = AddRow(FiscalPanel);
            RefreshFiscalQueueButton = AddButton(queueButtons, "Refresh", RefreshFiscalQueueButton_OnClick);
            RetryFiscalQueueButton = AddButton(queueButtons, "Retry", RetryFiscalQueueButton_OnClick);
            OpenFiscalRecoveryButton = AddButton(queueButtons, "Recovery", OpenFiscalRecoveryButton_OnClick);
        }

        /// <summary>
        /// Mini T400 panel: one card holding device switches, serial port settings, cashier and tax
        /// fields, and a Save/Test row with a status line.
        /// </summary>
        private void BuildMiniT400Panel(Panel panels)
        {
            MiniT400Panel = AddPanel(panels, "Mini T400");
            StackPanel config;
            MiniT400ConfigCard = AddCard(MiniT400Panel, out config);
            MiniT400EnabledCheckBox = AddCheckBox(config, "Device enabled");
            MiniT400FiscalizeSalesCheckBox = AddCheckBox(config, "Fiscalize sales");
            MiniT400ShowSalesFiscalStatusCheckBox = AddCheckBox(config, "Show fiscal status of sales");
            MiniT400DisableQuantityCheckBox = AddCheckBox(config, "Disable quantity");
            MiniT400VerifyProductWritesCheckBox = AddCheckBox(config, "Verify product writes");
            MiniT400PortComboBox = AddField(config, "Port", new ComboBox());
            // The Refresh ports / Find device row sits between the Port field and the Baud rate
            // field, directly under the combo it relates to.
            var portButtons = AddRow(config);
            RefreshMiniT400PortsButton = AddButton(portButtons, "Refresh ports", RefreshMiniT400PortsButton_OnClick);
            FindMiniT400Button = AddButton(portButtons, "Find device", FindMiniT400Button_OnClick);
            MiniT400BaudComboBox = AddField(config, "Baud rate", new ComboBox());
            MiniT400ParityComboBox = AddField(config, "Parity", new ComboBox());
            MiniT400StopBitsComboBox = AddField(config, "Stop bits", new ComboBox());
            // Cashier number and Department are plain TextBoxes, so this layout puts no numeric
            // limit on what is typed.
            MiniT400CashierNumberBox = AddField(config, "Cashier number", new TextBox());
            // The cashier and report passwords use PasswordBox, so their values are read through
            // Password rather than Text.
            MiniT400CashierPasswordBox = AddField(config, "Cashier password", new PasswordBox());
            MiniT400TaxGroupComboBox = AddField(config, "Tax group", new ComboBox());
            MiniT400DepartmentBox = AddField(config, "Department", new TextBox());
            MiniT400ReportPasswordBox = AddField(config, "Report password", new PasswordBox());
            MiniT400DebtPaymentTypeComboBox = AddField(config, "Debt payment type", new ComboBox());
            var buttons = AddRow(config);
            SaveMiniT400SettingsButton = AddButton(buttons, "Save", SaveMiniT400SettingsButton_OnClick);
            TestMiniT400Button = AddButton(buttons, "Test", TestMiniT400Button_OnClick);
            MiniT400ConnectionStatusText = AddText(config);
        }

        /// <summary>
        /// Network panel: read-only identity fields with Refresh and Readiness report, then
        /// editable cloud sync settings with a four-button row and a status line.
        /// </summary>
        private void BuildNetworkPanel(Panel panels)
        {
            NetworkPanel = AddPanel(panels, "Network");
            NetworkFoundationStatusText = AddText(NetworkPanel);
            // These identity values sit in read-only TextBoxes, so they can be selected and copied
            // but not changed here.
            NetworkCompanyText = AddField(NetworkPanel, "Company", new TextBox { IsReadOnly = true });
            NetworkCompanyIdText = AddField(NetworkPanel, "Company ID", new TextBox { IsReadOnly = true });
            NetworkStoreText = AddField(NetworkPanel, "Store", new TextBox { IsReadOnly = true });
            NetworkStoreIdText = AddField(NetworkPanel, "Store ID", new TextBox { IsReadOnly = true });
            NetworkDeviceText = AddField(NetworkPanel, "Device", new TextBox { IsReadOnly = true });
            NetworkDeviceIdText = AddField(NetworkPanel, "Device ID", new TextBox { IsReadOnly = true });
            NetworkSchemaText = AddField(NetworkPanel, "Schema", new TextBox { IsReadOnly = true });
            var foundationButtons = AddRow(NetworkPanel);
            AddButton(foundationButtons, "Refresh", RefreshNetworkFoundationButton_OnClick);
            AddButton(foundationButtons, "Readiness report", CreateNetworkReadinessReportButton_OnClick);

            // The cloud fields, unlike the identity fields above, are editable.
            CloudServiceUrlText = AddField(NetworkPanel, "Cloud service URL", new TextBox());
            CloudEnrollmentCodeText = AddField(NetworkPanel, "Enrollment code", new TextBox());
            CloudSyncEnabledCheckBox = AddCheckBox(NetworkPanel, "Cloud sync enabled");
            var cloudButtons = AddRow(NetworkPanel);
            EnrollCloudDeviceButton = AddButton(cloudButtons, "Enroll device", EnrollCloudDeviceButton_OnClick);
            AddButton(cloudButtons, "Save", SaveCloudSyncButton_OnClick);
            SyncCloudNowButton = AddButton(cloudButtons, "Sync now", SyncCloudNowButton_OnClick);
            AddButton(cloudButtons, "Director cabinet", OpenDirectorCabinetButton_OnClick);
            CloudSyncStatusText = AddText(NetworkPanel);
        }

        /// <summary>
        /// Accounting panel, the largest: connector status fields, buttons and a clients grid; a
        /// LAN/VPN section; an internet relay card with a pairing QR image; and a history section
        /// with a date picker.
        /// </summary>
        private void BuildAccountingPanel(Panel panels)
        {
            AccountingPanel = AddPanel(panels, "Accounting");
            AccountingConnectorStatusText = AddText(AccountingPanel);
            AccountingEnabledText = AddField(AccountingPanel, "Enabled", new TextBox { IsReadOnly = true });
            AccountingModeText = AddField(AccountingPanel, "Mode", new TextBox { IsReadOnly = true });
            AccountingEndpointText = AddField(AccountingPanel, "Endpoint", new TextBox { IsReadOnly = true });
            AccountingStoreNameText = AddField(AccountingPanel, "Store name", new TextBox { IsReadOnly = true });
            AccountingSourceIdText = AddField(AccountingPanel, "Source ID", new TextBox { IsReadOnly = true });
            AccountingStoreIdText = AddField(AccountingPanel, "Store ID", new TextBox { IsReadOnly = true });
            AccountingProtocolText = AddField(AccountingPanel, "Protocol", new TextBox { IsReadOnly = true });
            AccountingOutboxText = AddField(AccountingPanel, "Outbox", new TextBox { IsReadOnly = true });
            AccountingLastRequestText = AddField(AccountingPanel, "Last request", new TextBox { IsReadOnly = true });
            var connectorButtons = AddRow(AccountingPanel);
            EnableAccountingConnectorButton = AddButton(connectorButtons, "Enable", EnableAccountingConnectorButton_OnClick);
            TestAccountingConnectorButton = AddButton(connectorButtons, "Test", TestAccountingConnectorButton_OnClick);
            RotateAccountingConnectorTokenButton = AddButton(connectorButtons, "Rotate token", RotateAccountingConnectorTokenButton_OnClick);
            RebindAccountingConnectorButton = AddButton(connectorButtons, "Rebind", RebindAccountingConnectorButton_OnClick);
            DisableAccountingConnectorButton = AddButton(connectorButtons, "Disable", DisableAccountingConnectorButton_OnClick);
            CreateAccountingConnectorDiagnosticsButton = AddButton(connectorButtons, "Diagnostics", CreateAccountingConnectorDiagnosticsButton_OnClick);
            // This grid is built like the backups grid: read-only, no columns defined here,
            // minimum height 120.
            AccountingAuthenticatedClientsGrid = AddControl(AccountingPanel, new DataGrid { IsReadOnly = true, MinHeight = 120 });

            // The three LAN/VPN fields are editable TextBoxes, unlike the read-only connector
            // fields above.
            AccountingLanVpnEndpointText = AddField(AccountingPanel, "LAN/VPN endpoint", new TextBox());
            AccountingLanVpnCertificateThumbprintText = AddField(AccountingPanel, "Certificate thumbprint", new TextBox());
            AccountingLanVpnRemoteAddressesText = AddField(AccountingPanel, "Remote addresses", new TextBox());
            var lanVpnButtons = AddRow(AccountingPanel);
            InspectAccountingLanVpnButton = AddButton(lanVpnButtons, "Inspect", InspectAccountingLanVpnButton_OnClick);
            ActivateAccountingLanVpnButton = AddButton(lanVpnButtons, "Activate", ActivateAccountingLanVpnButton_OnClick);
            ExportAccountingLanVpnLinkButton = AddButton(lanVpnButtons, "Export link", ExportAccountingLanVpnLinkButton_OnClick);
            AccountingLanVpnStatusText = AddText(AccountingPanel);

            StackPanel relay;
            AccountingInternetRelayCard = AddCard(AccountingPanel, out relay);
            AccountingInternetRelayStatusText = AddText(relay);
            AccountingInternetPairingCodeText = AddField(relay, "Pairing code", new TextBox { IsReadOnly = true });
            AccountingInternetPairingDetailsText = AddField(relay, "Pairing details", new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
            // The image is created directly at a fixed 200 by 200 and kept in its own field. It is
            // then wrapped in a left-aligned Border, also stored, so the picture and its container
            // can be reached separately.
            AccountingPairingQrImage = new Image { Width = 200, Height = 200 };
            AccountingPairingQrPanel = AddControl(relay, new Border { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4), Child = AccountingPairingQrImage });
            var relayButtons = AddRow(relay);
            CreateAccountingPairingCodeButton = AddButton(relayButtons, "Create pairing code", CreateAccountingPairingCodeButton_OnClick);
            ExportAccountingPairingLinkButton = AddButton(relayButtons, "Export link", ExportAccountingPairingLinkButton_OnClick);
            RefreshAccountingInternetGrantsButton = AddButton(relayButtons, "Refresh", RefreshAccountingInternetGrantsButton_OnClick);
            RevokeAccountingInternetGrantButton = AddButton(relayButtons, "Revoke", RevokeAccountingInternetGrantButton_OnClick);
            DisableAccountingInternetRelayButton = AddButton(relayButtons, "Disable", DisableAccountingInternetRelayButton_OnClick);
            // Despite the field's name, this control is a ListView, not a DataGrid, with a minimum
            // height of 120.
            AccountingInternetGrantsGrid = AddControl(relay, new ListView { MinHeight = 120 });

            // The DatePicker's SelectedDate starts as null; AddField gives it the usual label and
            // 240 minimum width.
            AccountingHistoryFromDatePicker = AddField(AccountingPanel, "History from", new DatePicker());
            var historyButtons = AddRow(AccountingPanel);
            AddButton(historyButtons, "Preview", PreviewAccountingHistoryButton_OnClick);
            // Preview is not stored, but Send history is kept in a field.
            ExecuteAccountingHistoryButton = AddButton(historyButtons, "Send history", ExecuteAccountingHistoryButton_OnClick);
            AccountingHistoryStatusText = AddText(AccountingPanel);
        }

        /// <summary>
        /// Maintenance panel: nine cards. Help holds only a button; each of the other eight holds a
        /// status line followed by a single action button, and both are stored.
        /// </summary>
        private void BuildMaintenancePanel(Panel panels)
        {
            MaintenancePanel = AddPanel(panels, "Maintenance");

            StackPanel help;
            HelpCard = AddCard(MaintenancePanel, out help);
            AddButton(help, "Help", OpenHelpButton_OnClick);

            StackPanel databaseHealth;
            DatabaseHealthCard = AddCard(MaintenancePanel, out databaseHealth);
            DatabaseHealthStatusText = AddText(databaseHealth);
            CheckDatabaseHealthButton = AddButton(databaseHealth, "Check database", CheckDatabaseHealthButton_OnClick);

            StackPanel businessLogic;
            BusinessLogicAuditCard = AddCard(MaintenancePanel, out businessLogic);
            BusinessLogicAuditStatusText = AddText(businessLogic);
            CheckBusinessLogicButton = AddButton(businessLogic, "Check business logic", CheckBusinessLogicButton_OnClick);

            StackPanel selfTest;
            AutomatedSelfTestCard = AddCard(MaintenancePanel, out selfTest);
            AutomatedSelfTestStatusText = AddText(selfTest);
            RunAutomatedSelfTestButton = AddButton(selfTest, "Run self-test", RunAutomatedSelfTestButton_OnClick);

            StackPanel costRepair;
            CostIntegrityRepairCard = AddCard(MaintenancePanel, out costRepair);
            CostIntegrityRepairStatusText = AddText(costRepair);
            RepairAnomalousCostsButton = AddButton(costRepair, "Repair anomalous costs", RepairAnomalousCostsButton_OnClick);

            StackPanel dataRepair;
            DataRepairCard = AddCard(MaintenancePanel, out dataRepair);
            RepairStockStatusText = AddText(dataRepair);
            RepairExtremeStockButton = AddButton(dataRepair, "Repair extreme stock", RepairExtremeStockButton_OnClick);

            StackPanel releaseCandidate;
            ReleaseCandidateCard = AddCard(MaintenancePanel, out releaseCandidate);
            ReleaseCandidateStatusText = AddText(releaseCandidate);
            RunReleaseCandidateGateButton = AddButton(releaseCandidate, "Run release check", RunReleaseCandidateGateButton_OnClick);

            StackPanel systemDiagnostics;
            SystemDiagnosticsCard = AddCard(MaintenancePanel, out systemDiagnostics);
            SystemDiagnosticsStatusText = AddText(systemDiagnostics);
            RunSystemDiagnosticsButton = AddButton(systemDiagnostics, "Run diagnostics", RunSystemDiagnosticsButton_OnClick);

            StackPanel supportDiagnostics;
            SupportDiagnosticsCard = AddCard(MaintenancePanel, out supportDiagnostics);
            SupportDiagnosticsStatusText = AddText(supportDiagnostics);
            CreateSupportDiagnosticsButton = AddButton(supportDiagnostics, "Create support package", CreateSupportDiagnosticsButton_OnClick);
        }

        /// <summary>
        /// AddButton sets left alignment; overriding it to Stretch afterwards makes each category
        /// button fill the Auto-width column, which is as wide as the widest button.
        /// HorizontalContentAlignment Left keeps the labels flush left instead of centered.
        /// </summary>
        private Button AddCategoryButton(Panel parent, string text)
        {
            var button = AddButton(parent, text, SettingsCategoryButton_OnClick);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            return button;
        }

        /// <summary>
        /// The fixed widths (180 for the label, 120 for the box) make the columns of all color rows
        /// line up. The "..." button's Tag holds the row's TextBox, so the single
        /// ColorButton_OnClick handler can tell which box a click belongs to from its sender. Only
        /// the TextBox is returned; the label and button are not kept.
        /// </summary>
        private TextBox AddColorRow(Panel parent, string label)
        {
            var row = AddRow(parent);
            row.Children.Add(new TextBlock { Text = label, Width = 180, VerticalAlignment = VerticalAlignment.Center });
            var box = new TextBox { Width = 120, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(box);
            var button = AddButton(row, "...", ColorButton_OnClick);
            button.Tag = box;
            return box;
        }

        /// <summary>
        /// The header TextBlock becomes the panel's first child, so anything a Build method adds
        /// comes after it. The bottom margin of 16 separates one panel from the next in the
        /// right-hand stack.
        /// </summary>
        private static StackPanel AddPanel(Panel parent, string header)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            panel.Children.Add(new TextBlock { Text = header, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            parent.Children.Add(panel);
            return panel;
        }

        /// <summary>
        /// Gives two results: the Border, which callers store in their Card fields, and through out
        /// the StackPanel inside it. Content must go into the out panel; adding to the card's
        /// parent instead would place it outside the card.
        /// </summary>
        private static Border AddCard(Panel parent, out StackPanel content)
        {
            content = new StackPanel();
            var card = new Border { Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12), Child = content };
            parent.Children.Add(card);
            return card;
        }

        /// <summary>
        /// Rows stack children horizontally with 4 above and below; they neither wrap nor scroll,
        /// so a long row can be wider than the visible area.
        /// </summary>
        private static StackPanel AddRow(Panel parent)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            parent.Children.Add(row);
            return row;
        }

        /// <summary>
        /// The TextBlock starts empty and wraps, so status text can grow to several lines without
        /// widening the panel.
        /// </summary>
        private static TextBlock AddText(Panel parent)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            parent.Children.Add(text);
            return text;
        }

        /// <summary>
        /// The checkbox starts unchecked (IsChecked defaults to false) and carries its caption as
        /// Content, so no separate label is added.
        /// </summary>
        private static CheckBox AddCheckBox(Panel parent, string text)
        {
            var checkBox = new CheckBox { Content = text, Margin = new Thickness(0, 4, 0, 4) };
            parent.Children.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// The handler is subscribed before the button is added to its parent, and the button is
        /// returned so callers can keep it. The right margin of 8 spaces buttons placed side by
        /// side in a row; in a vertical panel it only adds trailing space.
        /// </summary>
        private static Button AddButton(Panel parent, string text, RoutedEventHandler handler)
        {
            var button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 4, 8, 4),
                Padding = new Thickness(12, 4, 12, 4),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            button.Click += handler;
            parent.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The constraint is FrameworkElement because HorizontalAlignment and MinWidth are set. Any
        /// MinWidth or alignment the caller set is overwritten, while other properties such as
        /// MinHeight, IsReadOnly or TextWrapping are kept. The label is a plain TextBlock that is
        /// neither returned nor linked to the control.
        /// </summary>
        private static T AddField<T>(Panel parent, string label, T control) where T : FrameworkElement
        {
            parent.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            control.HorizontalAlignment = HorizontalAlignment.Left;
            control.MinWidth = 240;
            parent.Children.Add(control);
            return control;
        }

        /// <summary>
        /// UIElement is enough because the control is only appended. No layout properties are
        /// touched, so the caller's own settings stand. The generic return keeps the concrete type,
        /// so callers can assign a DataGrid, PasswordBox or Border to a typed field without a cast.
        /// </summary>
        private static T AddControl<T>(Panel parent, T control) where T : UIElement
        {
            parent.Children.Add(control);
            return control;
        }
    }
}
