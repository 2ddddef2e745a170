/*
 * Hosts the main accounting window, which keeps three inputs in step: the selected navigation
 * screen, the selected organization and the working date. Any change to one of them leads to
 * RefreshWorkspace, which fills in the title and context line and asks the presenter to build the
 * screen content. ReloadOrganizations sets _loadingContext while it repopulates the organization
 * list, so the change handlers skip refreshes until the reload has finished. ApplyResponsiveLayout
 * runs after loading and on every resize. It combines the width policy with the user's own sidebar
 * toggle to decide which labels and panels are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public partial class MainWindow : Window
    {
        private readonly AccountingRuntimeComposition _runtime;
        private readonly AccountingStartupResult _startup;
        private readonly AccountingWorkspacePresenter _presenter;
        /// <summary>
        /// Null means technical mode: every organization is listed, and no permission filter is
        /// applied.
        /// </summary>
        private readonly AccountingUserSession _session;
        private readonly List<AccountingNavigationItem> _navigationItems;
        private List<BusinessDirectoryRow> _organizations = new List<BusinessDirectoryRow>();
        /// <summary>
        /// True only while ReloadOrganizations is changing the combo box. It stops the selection
        /// handlers from rebuilding the screen part way through a reload.
        /// </summary>
        private bool _loadingContext;
        /// <summary>
        /// Stores the user's toggle choice on its own, so that a width-forced collapse does not
        /// overwrite it and the choice comes back once the window is wide enough again.
        /// </summary>
        private bool _userCollapsedSidebar;
        /// <summary>
        /// Stays at Standard until the first ApplyResponsiveLayout call replaces it with the value
        /// resolved from the width.
        /// </summary>
        private AccountingWorkspaceLayoutMode _layoutMode = AccountingWorkspaceLayoutMode.Standard;

        public MainWindow() : this(null, null, null)
        {
        }

        public MainWindow(AccountingRuntimeComposition runtime) : this(runtime, null, null)
        {
        }

        public MainWindow(AccountingRuntimeComposition runtime, AccountingStartupResult startup) : this(runtime, startup, null)
        {
        }

        /// <summary>
        /// The runtime, startup result and session may each be null. Without a runtime there is no
        /// presenter and no organization list, and the workspace only shows a placeholder.
        /// </summary>
        public MainWindow(AccountingRuntimeComposition runtime, AccountingStartupResult startup, AccountingUserSession session)
        {
            _runtime = runtime;
            _startup = startup;
            _session = session;
            InitializeComponent();
            // Items are sorted by Order before grouping, so both the section groups and the
            // first-item fallback below follow that order.
            _navigationItems = AccountingNavigationRegistry.CreateDefault().OrderBy(x => x.Order).ToList();
            var view = new System.Windows.Data.ListCollectionView(_navigationItems);
            view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Section"));
            NavigationList.ItemsSource = view;
            StartupStatusText.Text = AccountingStartupUiPolicy.BuildStatus(startup);
            StartupStatusBorder.ToolTip = StartupStatusText.Text;
            AccountingDatePicker.SelectedDate = DateTime.Today;
            CurrentUserText.Text = _session == null ? "Користувач: технічний режим" : "Користувач: " + _session.DisplayName + " (" + _session.Login + ")";

            if (_runtime != null)
            {
                // The presenter gets callbacks into this window so that screens can report a new
                // organization, request a refresh or switch to another screen.
                _presenter = new AccountingWorkspacePresenter(_runtime, _session, OnOrganizationCreated, RefreshWorkspace, NavigateTo);
            }

            // Organizations are loaded before the initial screen is chosen, so the first refresh
            // already has an organization selected if one exists.
            ReloadOrganizations(null);
            var initialScreenKey = AccountingStartupUiPolicy.ResolveInitialScreen(
                startup != null && startup.IsFirstDatabaseCreation,
                startup != null && startup.Recovery != null && startup.Recovery.HasAttention);
            // If the policy returns a key that no navigation item has, the first item in Order is
            // used instead.
            NavigationList.SelectedItem = _navigationItems.FirstOrDefault(x => String.Equals(x.Key, initialScreenKey, StringComparison.Ordinal))
                ?? _navigationItems.FirstOrDefault();
            // Layout waits until Loaded because it needs ActualWidth, and the refresh here makes
            // sure the first screen is built with the final layout.
            Loaded += delegate
            {
                ApplyResponsiveLayout();
                NavigationList.Focus();
                RefreshWorkspace();
            };
        }

        private long? SelectedOrganizationId
        {
            get
            {
                var organization = OrganizationCombo.SelectedItem as BusinessDirectoryRow;
                // Null when the list is empty or nothing is selected. The presenter receives this
                // value as it is.
                return organization == null ? (long?)null : organization.Id;
            }
        }

        private DateTime AccountingDate
        {
            // An empty date picker falls back to today, and the time of day is removed so that the
            // presenter always gets a date at midnight.
            get { return AccountingDatePicker.SelectedDate.HasValue ? AccountingDatePicker.SelectedDate.Value.Date : DateTime.Today; }
        }

        /// <summary>
        /// The preferred id comes first, then the current selection, then the first organization.
        /// For example, if the preferred id was removed by the permission filter, the first visible
        /// organization is selected instead.
        /// </summary>
        private void ReloadOrganizations(long? preferred)
        {
            if (_runtime == null)
            {
                return;
            }

            try
            {
                // The flag is reset in finally so that an exception from the directory or the
                // access check cannot leave the change handlers blocked for good.
                _loadingContext = true;
                var current = preferred ?? SelectedOrganizationId;
                _organizations = _runtime.DesktopDirectory.ListOrganizations(false)
                    .Where(x => _session == null || _runtime.Access.HasPermission(x.Id, _session.UserId, "View"))
                    .ToList();
                OrganizationCombo.ItemsSource = _organizations;
                if (current.HasValue)
                {
                    OrganizationCombo.SelectedItem = _organizations.FirstOrDefault(x => x.Id == current.Value);
                }

                if (OrganizationCombo.SelectedItem == null && _organizations.Count > 0)
                {
                    OrganizationCombo.SelectedIndex = 0;
                }
            }
            finally
            {
                _loadingContext = false;
            }
        }

        /// <summary>
        /// Runs as a presenter callback. It reselects the new organization and opens the readiness
        /// screen, and the final refresh rebuilds the screen with the new selection.
        /// </summary>
        private void OnOrganizationCreated(long organizationId)
        {
            ReloadOrganizations(organizationId);
            NavigateTo("Readiness");
            RefreshWorkspace();
        }

        private void OnNavigationChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshWorkspace();
        }

        private void OnOrganizationChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only changes made by the user trigger a refresh here. A reload's own selection
            // changes are skipped, and the caller refreshes once the reload is done.
            if (!_loadingContext)
            {
                RefreshWorkspace();
            }
        }

        private void OnAccountingDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loadingContext)
            {
                RefreshWorkspace();
            }
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            // The current selection is passed in so it is kept if it is still visible after the
            // list is read again.
            ReloadOrganizations(SelectedOrganizationId);
            RefreshWorkspace();
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            NavigateTo("Help");
        }

        private void OnChangePasswordClick(object sender, RoutedEventArgs e)
        {
            var changed = AccountingAuthenticationDialog.ChangePassword(_runtime, _session, this);
            if (changed)
            {
                MessageBox.Show(this, "Пароль змінено. Використовуйте його під час наступного входу.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Does nothing when no navigation item is selected. Otherwise it sets the title and
        /// context line before it asks for content, so both are updated even when no presenter
        /// exists.
        /// </summary>
        private void RefreshWorkspace()
        {
            var selected = NavigationList.SelectedItem as AccountingNavigationItem;
            if (selected == null)
            {
                return;
            }

            ScreenTitle.Text = String.Equals(selected.Key, AccountingScreenKeys.Dashboard, StringComparison.Ordinal)
                ? "Огляд бухгалтерії"
                : selected.Title;
            var organization = OrganizationCombo.SelectedItem as BusinessDirectoryRow;
            // The help screen is checked first, so it shows its own context line whether or not an
            // organization exists.
            if (String.Equals(selected.Key, AccountingScreenKeys.Help, StringComparison.Ordinal))
            {
                ContextText.Text = "Вбудований посібник користувача · оберіть тему або знайдіть потрібне слово.";
            }
            else if (organization == null)
            {
                ContextText.Text = "Нова база ще не має організації. Виконайте початкове налаштування у розділі «Готовність системи».";
            }
            else
            {
                ContextText.Text = "Організація: " + organization.DisplayName + "   •   робоча дата: " + AccountingDate.ToString("dd.MM.yyyy");
            }

            if (_presenter == null)
            {
                ScreenContent.Content = new TextBlock { Text = "Runtime services are not available.", TextWrapping = TextWrapping.Wrap };
                return;
            }

            // The content is rebuilt every time from the screen key, the organization id (possibly
            // null) and the working date. No screen instance is cached here.
            ScreenContent.Content = _presenter.Build(selected.Key, SelectedOrganizationId, AccountingDate);
        }

        /// <summary>
        /// Matches keys ordinally and quietly ignores a key that no navigation item has. It only
        /// changes the selection and does not call RefreshWorkspace itself.
        /// </summary>
        private void NavigateTo(string key)
        {
            foreach (var item in _navigationItems)
            {
                if (String.Equals(item.Key, key, StringComparison.Ordinal))
                {
                    NavigationList.SelectedItem = item;
                    NavigationList.ScrollIntoView(item);
                    return;
                }
            }
        }

        private void OnToggleSidebarClick(object sender, RoutedEventArgs e)
        {
            // While the width forces a collapse, the toggle is ignored, so the user's stored
            // choice stays unchanged.
            if (AccountingResponsiveLayoutPolicy.MustCollapseSidebar(ActualWidth))
            {
                return;
            }

            _userCollapsedSidebar = !_userCollapsedSidebar;
            ApplyResponsiveLayout();
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout();
        }

        private void ApplyResponsiveLayout()
        {
            // Returns early when the named elements are not connected yet, so a size event raised
            // before then does nothing.
            if (SidebarColumn == null || WorkspaceGrid == null)
            {
                return;
            }

            _layoutMode = AccountingResponsiveLayoutPolicy.Resolve(ActualWidth);
            // The sidebar is collapsed if either the width requires it or the user asked for it.
            // The visibility switches below all depend on this combined value.
            var collapsed = AccountingResponsiveLayoutPolicy.MustCollapseSidebar(ActualWidth) || _userCollapsedSidebar;
            SidebarColumn.Width = new GridLength(AccountingResponsiveLayoutPolicy.SidebarWidth(ActualWidth, _userCollapsedSidebar));
            NavigationList.Tag = collapsed ? "Compact" : "Expanded";
            BrandPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            CompactBrandText.Visibility = Visibility.Collapsed;
            StartupStatusText.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            StartupStatusIcon.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
            // The glyph and the text only display correctly in the font chosen for the same state,
            // so the content and FontFamily must be changed together.
            SidebarToggleButton.Content = collapsed ? "O" : "\uE700";
            SidebarToggleButton.FontFamily = collapsed
                ? new System.Windows.Media.FontFamily("Segoe UI")
                : new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
            SidebarToggleButton.FontWeight = collapsed ? FontWeights.Bold : FontWeights.Normal;
            // A separate tooltip explains a forced collapse, because the toggle does nothing at
            // that width.
            SidebarToggleButton.ToolTip = AccountingResponsiveLayoutPolicy.MustCollapseSidebar(ActualWidth)
                ? "Навігація автоматично згорнута на цій ширині. Назви доступні у підказках."
                : (collapsed ? "Розгорнути навігацію" : "Згорнути навігацію");

            var compact = _layoutMode == AccountingWorkspaceLayoutMode.Compact;
            CurrentUserBorder.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            ChangePasswordText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            HelpButtonText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            KeyboardHintText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            OrganizationLabel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            AccountingDateLabel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            // The organization box is 320 wide in Wide mode, 270 in Standard mode and 230 in
            // Compact mode.
            OrganizationCombo.Width = _layoutMode == AccountingWorkspaceLayoutMode.Wide ? 320 : (_layoutMode == AccountingWorkspaceLayoutMode.Standard ? 270 : 230);

            var pageMargin = AccountingResponsiveLayoutPolicy.PageMargin(_layoutMode);
            WorkspaceGrid.Margin = new Thickness(pageMargin);
            ScreenFrame.Padding = new Thickness(compact ? 11 : 16);
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Escape moves focus back to the navigation list. If focus is already inside the list,
            // the key is left unhandled so the focused control can use it.
            if (e.Key == Key.Escape)
            {
                if (NavigationList.IsKeyboardFocusWithin)
                {
                    return;
                }

                NavigationList.Focus();
                e.Handled = true;
                return;
            }

            // The key name, such as "F1", is mapped to a screen key; keys with no mapping pass
            // through unhandled. WPF reports F10 as Key.System with the key in SystemKey.
            var target = AccountingKeyboardPolicy.ResolveNavigationTarget((e.Key == Key.System ? e.SystemKey : e.Key).ToString());
            // A blank target means the key has no navigation mapping, so the event is left for
            // other handlers.
            if (String.IsNullOrWhiteSpace(target))
            {
                return;
            }

            NavigateTo(target);
            e.Handled = true;
        }
    }
}
