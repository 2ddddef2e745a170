/*
 * A WPF window that manages local routing for native PRRO fiscal profiles in one store. It edits
 * legal entities, fiscal profiles, product and category routing rules, card merchant profiles and
 * payment routes. It also previews how a sale is routed and prepares acquiring jobs for sales and
 * refunds. On load it resolves the store from cash register 1, and every later call uses that
 * `_storeId`. Each change checks "prro.manage" through `DemandManageSafe`, may open an editor
 * dialog, calls a service and then rebuilds every grid, combo box and health indicator through
 * `ReloadAll`. Buttons and function keys open child windows modally and reload once the child
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class NativePrroRoutingWindow : Window
    {
        /// <summary>
        /// The services are created once per window and shared by every handler. `_service` covers
        /// profiles, entities, rules, preview and health. `_acquiring` covers merchants and payment
        /// routes. `_acquiringOrchestration` covers job preparation and the queue summary.
        /// </summary>
        private readonly PrroRoutingManagementService _service = new PrroRoutingManagementService();
        private readonly FiscalRoutingRepository _routing = new FiscalRoutingRepository();
        private readonly PrroAcquiringRoutingService _acquiring =
            new PrroAcquiringRoutingService();
        private readonly PrroAcquiringOrchestrationService _acquiringOrchestration =
            new PrroAcquiringOrchestrationService();
        private readonly User _currentUser;
        /// <summary>
        /// Stays 0 until the Loaded handler resolves it. Every guard treats a value of 0 or less as
        /// "no store", which turns most actions into no-ops.
        /// </summary>
        private long _storeId;

        /// <summary>
        /// The user is required and kept for permission checks and for the child windows. A user
        /// without "prro.view" makes the constructor throw, so the window is never built.
        /// </summary>
        public NativePrroRoutingWindow(User currentUser)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            PermissionService.Demand(_currentUser, "prro.view", "перегляд native ПРРО маршрутизації");
            InitializeComponent();
            // Data access waits until the window is loaded, so a failure shows up in the status
            // and health area instead of breaking construction.
            Loaded += delegate { InitializeAndReload(); };
        }

        private void InitializeAndReload()
        {
            try
            {
                // The store is found through cash register id 1. If this lookup throws, `_storeId`
                // stays 0 and the catch below reports the failure.
                _storeId = _routing.GetStoreIdForCashRegister(1L);
                ReloadAll();
            }
            catch (Exception ex)
            {
                // A failure at startup is shown inline and turns the health dot to the error
                // brush, with no message box. This differs from `ReloadSafe`, which opens a
                // message box.
                StatusText.Text = "Не вдалося відкрити native ПРРО: " + ex.Message;
                SetHealth("Native ПРРО недоступний", ex.Message, "ErrorBrush");
            }
        }

        /// <summary>
        /// Rebuilds every view from the services. Exceptions are not caught here, so each caller
        /// decides how to report them: inline at startup, or through `ShowError` in handlers and
        /// `ReloadSafe`.
        /// </summary>
        private void ReloadAll()
        {
            if (_storeId <= 0)
            {
                return;
            }

            List<FiscalProfile> profiles = _service.GetProfiles(_storeId);
            // Only profiles whose ProviderType is exactly "NorvaFenPRRO" (ordinal, case-sensitive)
            // are shown. Profiles of any other provider are hidden from this window.
            ProfilesGrid.ItemsSource = profiles.Where(x =>
                string.Equals(x.ProviderType, "NorvaFenPRRO",
                    StringComparison.Ordinal)).ToList();
            // Only enabled-for-use (`IsOperational`) native profiles can be chosen as a route
            // target. The same list instance feeds both the product/category route combo and the
            // acquiring profile combo.
            List<FiscalProfile> operational = profiles.Where(x => x.IsOperational &&
                string.Equals(x.ProviderType, "NorvaFenPRRO",
                    StringComparison.Ordinal)).ToList();
            RouteProfileComboBox.ItemsSource = operational;
            // Only active rules are listed, so a rule disabled through `DisableRuleButton`
            // disappears from the grid on the next reload.
            AssignmentsGrid.ItemsSource = _service.GetAssignments(_storeId).Where(x => x.IsActive).ToList();
            List<PrroMerchantProfileRecord> merchants =
                _acquiring.GetMerchantProfiles(_storeId);
            MerchantsGrid.ItemsSource = merchants;
            AcquiringProfileBox.ItemsSource = operational;
            PaymentRoutesGrid.ItemsSource = _acquiring.GetPaymentRoutes(_storeId)
                .Where(x => x.IsActive).ToList();
            // Picks the first profile when nothing is selected, so the merchant list below can be
            // filtered by a legal entity.
            if (AcquiringProfileBox.Items.Count > 0 &&
                AcquiringProfileBox.SelectedItem == null)
            {
                AcquiringProfileBox.SelectedIndex = 0;
            }
            // Called directly so the merchant choices are rebuilt on every reload, whether or not
            // a selection change event fired.
            RefreshAcquiringMerchantChoices();
            PrroAcquiringQueueSummary acquiring = _acquiringOrchestration.GetQueueSummary(_storeId);
            AcquiringQueueText.Text = acquiring.Display + " · Declined: " +
                acquiring.Declined + " · Cancelled: " + acquiring.Cancelled;
            // `health.Queue.Blocking` is reported as unfinished native jobs. `acquiring.Attention`
            // comes from the acquiring queue summary fetched just above.
            PrroRoutingHealthReport health = _service.GetHealthReport(_storeId);
            IssuesGrid.ItemsSource = health.Issues;
            HealthTitleText.Text = health.Summary;
            HealthDetailsText.Text = "Активних суб'єктів: " + health.ActiveLegalEntities +
                                     " · native ПРРО: " + health.NativeProfiles +
                                     " · готових: " + health.OperationalNativeProfiles +
                                     " · незавершених native jobs: " + health.Queue.Blocking +
                                     " · acquiring attention: " + acquiring.Attention +
                                     ". Локальний preflight не підтверджує зв'язок із ДПС/банком.";
            // Picks the brush by readiness. Not ready gives ErrorBrush. Ready with, for example, 2
            // warnings gives WarningBrush. Ready with 0 warnings gives SuccessBrush.
            SetHealth(HealthTitleText.Text, HealthDetailsText.Text,
                health.IsReady ? health.WarningCount > 0 ? "WarningBrush" : "SuccessBrush" : "ErrorBrush");
            RefreshTargets();
            // This overwrites any earlier status. For that reason the action handlers set their
            // own status text only after `ReloadAll` returns.
            StatusText.Text = "Оновлено локальний стан. Жодного мережевого запиту не виконано.";
        }

        /// <summary>
        /// Null title or details become empty text.
        /// </summary>
        private void SetHealth(string title, string details, string brushKey)
        {
            HealthTitleText.Text = title ?? string.Empty;
            HealthDetailsText.Text = details ?? string.Empty;
            // `TryFindResource` returns null for an unknown key. The cast also gives null if the
            // resource is not a `Brush`. In both cases the dot keeps its previous colour.
            System.Windows.Media.Brush brush = TryFindResource(brushKey) as System.Windows.Media.Brush;
            if (brush != null)
            {
                HealthDot.Background = brush;
            }
        }

        /// <summary>
        /// Each child-window button follows the same pattern. It does nothing without a store,
        /// opens the window modally with this window as owner, and reloads afterwards so changes
        /// made there appear here.
        /// </summary>
        private void FiscalDataButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroFiscalDataWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionReadinessButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionReadinessWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void DayOperationsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroDayOperationsWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void RecoveryCenterButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroRecoveryCenterWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void FiscalChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroFiscalChainWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroProtocolActivationWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionPlanWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionEvidenceButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionEvidenceWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionSessionWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            ReloadSafe();
        }

        /// <summary>
        /// Used wherever a reload runs outside an action's own try block. Any failure becomes a
        /// status message plus an error dialog.
        /// </summary>
        private void ReloadSafe()
        {
            try { ReloadAll(); }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Creating an entity needs "prro.manage". A cancelled dialog (`ShowDialog` not true)
        /// leaves everything unchanged.
        /// </summary>
        private void AddEntityButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("створення ФОП/юридичної особи для native ПРРО")) return;
            PrroLegalEntityWindow dialog = new PrroLegalEntityWindow { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.CreateLegalEntity(_storeId, dialog.EntityName, dialog.EntityType, dialog.TaxId);
                // The reload sits inside the same try as the save. If the save succeeds and the
                // reload then fails, the error is shown and the success message is not.
                ReloadAll();
                StatusText.Text = "Суб'єкт господарювання створено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void AddProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("створення native ПРРО профілю")) return;
            // The profile dialog gets the store's current legal entities so a new profile can be
            // attached to one of them.
            PrroProfileWindow dialog = new PrroProfileWindow(_service.GetLegalEntities(_storeId)) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.CreateNativeProfile(_storeId, dialog.LegalEntityId, dialog.ProfileName,
                    dialog.FiscalNumber, dialog.ProviderConfigKey, dialog.IsDefault);
                ReloadAll();
                StatusText.Text = "Native ПРРО профіль створено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void EditEntityButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("редагування ФОП/юридичної особи native ПРРО")) return;
            // Entities have no grid of their own here. The entity to edit is the owner of the
            // profile selected in `ProfilesGrid`.
            FiscalProfile selected = ProfilesGrid.SelectedItem as FiscalProfile;
            if (selected == null)
            {
                StatusText.Text = "Виберіть ПРРО профіль, що належить потрібному суб'єкту.";
                return;
            }
            // `SingleOrDefault` returns null when no entity has that id, which is handled just
            // below.
            LegalEntityRecord entity = _service.GetLegalEntities(_storeId)
                .SingleOrDefault(x => x.Id == selected.LegalEntityId);
            if (entity == null)
            {
                StatusText.Text = "Суб'єкт господарювання не знайдено.";
                return;
            }
            PrroLegalEntityWindow dialog = new PrroLegalEntityWindow(entity) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.UpdateLegalEntity(_storeId, entity.Id, dialog.EntityName,
                    dialog.EntityType, dialog.TaxId);
                ReloadAll();
                StatusText.Text = "Дані суб'єкта оновлено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void EditProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("редагування native ПРРО профілю")) return;
            FiscalProfile selected = ProfilesGrid.SelectedItem as FiscalProfile;
            if (selected == null)
            {
                StatusText.Text = "Виберіть ПРРО профіль.";
                return;
            }
            // Passing the selected profile opens the same dialog in edit mode, with the current
            // entity list to choose from.
            PrroProfileWindow dialog = new PrroProfileWindow(
                _service.GetLegalEntities(_storeId), selected) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.UpdateNativeProfile(_storeId, selected.Id, dialog.LegalEntityId,
                    dialog.ProfileName, dialog.FiscalNumber, dialog.ProviderConfigKey);
                ReloadAll();
                StatusText.Text = "Native ПРРО профіль оновлено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void SetDefaultButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("зміни ПРРО за замовчуванням")) return;
            FiscalProfile selected = ProfilesGrid.SelectedItem as FiscalProfile;
            if (selected == null) { StatusText.Text = "Виберіть ПРРО профіль."; return; }
            try
            {
                _service.SetDefaultProfile(_storeId, selected.Id);
                ReloadAll();
                StatusText.Text = "ПРРО за замовчуванням змінено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void ToggleProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("увімкнення/вимкнення native ПРРО")) return;
            FiscalProfile selected = ProfilesGrid.SelectedItem as FiscalProfile;
            if (selected == null) { StatusText.Text = "Виберіть ПРРО профіль."; return; }
            try
            {
                // The new state is the inverse of the `IsEnabled` value in the row's snapshot.
                _service.SetProfileEnabled(_storeId, selected.Id, !selected.IsEnabled);
                ReloadAll();
                // `selected` is the object read before `ReloadAll` replaced the grid's items, so
                // it still holds the old state. A profile that was enabled is now disabled, and
                // the message says so.
                StatusText.Text = selected.IsEnabled ? "ПРРО вимкнено." : "ПРРО увімкнено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void ToggleEntityButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("активації/деактивації суб'єкта native ПРРО")) return;
            FiscalProfile selected = ProfilesGrid.SelectedItem as FiscalProfile;
            if (selected == null)
            {
                StatusText.Text = "Виберіть ПРРО профіль, що належить потрібному ФОП/юр. особі.";
                return;
            }
            try
            {
                // Activates or deactivates the legal entity that owns the selected profile, by
                // inverting the snapshot's `LegalEntityIsActive`. The message below reads the same
                // pre-toggle value.
                _service.SetLegalEntityActive(_storeId, selected.LegalEntityId,
                    !selected.LegalEntityIsActive);
                ReloadAll();
                StatusText.Text = selected.LegalEntityIsActive
                    ? "Суб'єкт деактивовано." : "Суб'єкт активовано.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Skipped until the window is loaded, because selection can change while XAML is still
        /// being initialised.
        /// </summary>
        private void ScopeComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded) RefreshTargets();
        }

        private void FindButton_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshTargets();
        }

        /// <summary>
        /// Fills the target combo with products or categories matching the lookup text, depending
        /// on the current scope. An empty query is passed through as an empty string.
        /// </summary>
        private void RefreshTargets()
        {
            // The null check covers calls made before the named controls have been created.
            if (_storeId <= 0 || TargetComboBox == null) return;
            try
            {
                string query = LookupTextBox?.Text ?? string.Empty;
                // The two finder results have different element types. The cast gives the
                // conditional expression a common type.
                TargetComboBox.ItemsSource = IsProductScope()
                    ? _service.FindProducts(_storeId, query)
                    : (System.Collections.IEnumerable)_service.FindCategories(_storeId, query);
                // Selects the first match automatically, so Assign can be used right after a
                // search.
                if (TargetComboBox.Items.Count > 0) TargetComboBox.SelectedIndex = 0;
            }
            catch (Exception ex) { StatusText.Text = "Пошук: " + ex.Message; }
        }

        /// <summary>
        /// Needs both a lookup target and an operational profile. The scope is read again at click
        /// time to decide whether a product rule or a category rule is saved.
        /// </summary>
        private void AssignButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("зміни маршрутизації native ПРРО")) return;
            PrroRoutingLookupItem target = TargetComboBox.SelectedItem as PrroRoutingLookupItem;
            FiscalProfile profile = RouteProfileComboBox.SelectedItem as FiscalProfile;
            if (target == null || profile == null)
            {
                StatusText.Text = "Виберіть товар/категорію та native ПРРО.";
                return;
            }
            try
            {
                if (IsProductScope()) _service.AssignProduct(_storeId, target.Id, profile.Id);
                else _service.AssignCategory(_storeId, target.Id, profile.Id);
                ReloadAll();
                StatusText.Text = "Правило маршрутизації збережено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void DisableRuleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("вимкнення правила маршрутизації native ПРРО")) return;
            PrroRoutingAssignmentRow row = AssignmentsGrid.SelectedItem as PrroRoutingAssignmentRow;
            if (row == null) { StatusText.Text = "Виберіть правило."; return; }
            try
            {
                // The rule is identified by `RuleId` from the selected assignment row, not by the
                // product or category id.
                _service.DisableRule(_storeId, row.RuleId);
                ReloadAll();
                StatusText.Text = "Правило вимкнено. Товар/категорія використовуватиме наступний рівень пріоритету.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Skipped before load for the same reason as the scope combo. After load, every change of
        /// the acquiring profile re-filters the merchants.
        /// </summary>
        private void AcquiringProfileBox_OnSelectionChanged(
            object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded) RefreshAcquiringMerchantChoices();
        }

        /// <summary>
        /// Fetches merchant profiles again, not reusing the `ReloadAll` list, and keeps only
        /// enabled ones. When a profile is selected, only merchants of that profile's legal entity
        /// remain. With no profile selected, all enabled merchants are listed.
        /// </summary>
        private void RefreshAcquiringMerchantChoices()
        {
            if (_storeId <= 0 || AcquiringMerchantBox == null) return;
            // The null-conditional covers a call before this control has been created. With no
            // selection the result is null, and the legal-entity filter is skipped.
            FiscalProfile profile = AcquiringProfileBox?.SelectedItem as FiscalProfile;
            IEnumerable<PrroMerchantProfileRecord> merchants = _acquiring
                .GetMerchantProfiles(_storeId)
                .Where(x => x.IsEnabled);
            if (profile != null)
            {
                merchants = merchants.Where(x => x.LegalEntityId == profile.LegalEntityId);
            }
            AcquiringMerchantBox.ItemsSource = merchants.ToList();
            // Selects the first merchant when any remain. If none remain the selection stays
            // empty, and `AssignCardRoute` then refuses to act.
            if (AcquiringMerchantBox.Items.Count > 0) AcquiringMerchantBox.SelectedIndex = 0;
        }

        private void AddMerchantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("створення merchant-профілю")) return;
            // The merchant dialog gets the legal entities so that a merchant belongs to an entity.
            // That entity is what `RefreshAcquiringMerchantChoices` filters on.
            PrroMerchantProfileWindow dialog = new PrroMerchantProfileWindow(
                _service.GetLegalEntities(_storeId)) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _acquiring.CreateMerchantProfile(_storeId, dialog.LegalEntityId,
                    dialog.ProfileName, dialog.ProviderKey, dialog.MerchantLabel,
                    dialog.TerminalLabel);
                ReloadAll();
                StatusText.Text = "Merchant-профіль створено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void EditMerchantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("редагування merchant-профілю")) return;
            PrroMerchantProfileRecord selected =
                MerchantsGrid.SelectedItem as PrroMerchantProfileRecord;
            if (selected == null)
            {
                StatusText.Text = "Виберіть merchant-профіль.";
                return;
            }
            PrroMerchantProfileWindow dialog = new PrroMerchantProfileWindow(
                _service.GetLegalEntities(_storeId), selected) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _acquiring.UpdateMerchantProfile(_storeId, selected.Id,
                    dialog.LegalEntityId, dialog.ProfileName, dialog.ProviderKey,
                    dialog.MerchantLabel, dialog.TerminalLabel);
                ReloadAll();
                StatusText.Text = "Merchant-профіль оновлено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void ToggleMerchantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("увімкнення/вимкнення merchant-профілю")) return;
            PrroMerchantProfileRecord selected =
                MerchantsGrid.SelectedItem as PrroMerchantProfileRecord;
            if (selected == null)
            {
                StatusText.Text = "Виберіть merchant-профіль.";
                return;
            }
            try
            {
                // The state flips from the grid row's snapshot. As with fiscal profiles, the
                // message afterwards describes the change from the old value.
                _acquiring.SetMerchantEnabled(_storeId, selected.Id, !selected.IsEnabled);
                ReloadAll();
                StatusText.Text = selected.IsEnabled
                    ? "Merchant-профіль вимкнено." : "Merchant-профіль увімкнено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Links a fiscal profile to a merchant profile for card payments. Both come from the
        /// acquiring combo boxes, where the merchant list is already filtered to the profile's
        /// legal entity.
        /// </summary>
        private void AssignCardRouteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("маршрутизації карткової оплати")) return;
            FiscalProfile profile = AcquiringProfileBox.SelectedItem as FiscalProfile;
            PrroMerchantProfileRecord merchant =
                AcquiringMerchantBox.SelectedItem as PrroMerchantProfileRecord;
            if (profile == null || merchant == null)
            {
                StatusText.Text = "Виберіть ПРРО та merchant-профіль.";
                return;
            }
            try
            {
                _acquiring.AssignCardRoute(_storeId, profile.Id, merchant.Id);
                ReloadAll();
                StatusText.Text = "Картковий merchant-route збережено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void DisablePaymentRouteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("вимкнення merchant-route")) return;
            PrroPaymentRouteRecord selected =
                PaymentRoutesGrid.SelectedItem as PrroPaymentRouteRecord;
            if (selected == null)
            {
                StatusText.Text = "Виберіть маршрут оплати.";
                return;
            }
            try
            {
                _acquiring.DisablePaymentRoute(_storeId, selected.Id);
                ReloadAll();
                StatusText.Text = "Merchant-route вимкнено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Only needs the view permission from the constructor, because the preview saves nothing.
        /// The sale id must parse as a positive long after trimming: "42" passes, while "0", "-3"
        /// and "abc" stop here.
        /// </summary>
        private void PreviewSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            long saleId;
            if (!long.TryParse((SaleIdTextBox.Text ?? string.Empty).Trim(), out saleId) || saleId <= 0)
            {
                StatusText.Text = "Вкажіть коректний ID продажу.";
                return;
            }
            try
            {
                PrroSaleRoutePreview result = _service.PreviewSale(_storeId, saleId);
                PreviewGrid.ItemsSource = result.Legs;
                PreviewSummaryText.Text = result.Summary;
                // Errors come before warnings, joined by spaces. When both are empty, a fixed
                // explanatory message is shown.
                List<string> messages = result.Errors.Concat(result.Warnings).ToList();
                PreviewMessageText.Text = messages.Count == 0
                    ? "Маршрут визначено локально. Preview нічого не зберіг і не створив PRRO jobs."
                    : string.Join(" ", messages);
                StatusText.Text = "Preview продажу #" + saleId + " завершено без API-викликів.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Needs "prro.manage" and uses the same sale id box and parsing rules as the preview.
        /// </summary>
        private void PrepareSaleAcquiringButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("підготовки durable acquiring jobs")) return;
            long saleId;
            if (!long.TryParse((SaleIdTextBox.Text ?? string.Empty).Trim(), out saleId) || saleId <= 0)
            {
                StatusText.Text = "Вкажіть коректний ID продажу.";
                return;
            }
            try
            {
                PrroAcquiringPreparationResult result =
                    _acquiringOrchestration.PrepareSale(_storeId, saleId);
                // The reload runs first so the queue summary includes the new jobs. The
                // preparation summary and warnings are then written into the preview message area,
                // and the status text is set after the reload so it is not overwritten.
                ReloadAll();
                PreviewMessageText.Text = result.Summary + (result.Warnings.Count == 0
                    ? string.Empty
                    : " · " + string.Join(" ", result.Warnings));
                StatusText.Text = "Acquiring jobs для продажу #" + saleId +
                                  " підготовлено локально. Банківських/ДПС викликів не було.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Reads a positive return id from its own text box. Unlike the sale path, the summary and
        /// warnings are written to the status line, after the reload.
        /// </summary>
        private void PrepareRefundButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("підготовки durable acquiring refund")) return;
            long returnId;
            if (!long.TryParse((ReturnIdTextBox.Text ?? string.Empty).Trim(), out returnId) || returnId <= 0)
            {
                StatusText.Text = "Вкажіть коректний Return ID.";
                return;
            }
            try
            {
                PrroAcquiringPreparationResult result =
                    _acquiringOrchestration.PrepareRefund(_storeId, returnId);
                ReloadAll();
                StatusText.Text = result.Summary + (result.Warnings.Count == 0
                    ? string.Empty
                    : " · " + string.Join(" ", result.Warnings));
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Opens the acquiring recovery window for the store with null as its third argument, then
        /// reloads.
        /// </summary>
        private void AcquiringRecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroAcquiringRecoveryWindow(_currentUser, _storeId, null)
            { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        /// <summary>
        /// True only when the selected scope item is a `ComboBoxItem` whose `Tag` is the string
        /// "Product", compared without case. Any other tag, or no selection, means category scope.
        /// </summary>
        private bool IsProductScope()
        {
            return string.Equals(
                (ScopeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string,
                "Product", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a failed "prro.manage" check into an error dialog and a false return. Callers can
        /// then just return instead of catching.
        /// </summary>
        private bool DemandManageSafe(string action)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", action);
                return true;
            }
            catch (Exception ex) { ShowError(ex); return false; }
        }

        /// <summary>
        /// A null exception falls back to a generic message. The message goes to both the status
        /// line and a modal error box.
        /// </summary>
        private void ShowError(Exception ex)
        {
            string message = ex?.Message ?? "Невідома помилка.";
            StatusText.Text = message;
            MessageBox.Show(message, "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Preview (tunnelling) key events reach this window before the focused control. The
        /// mapping is: F5 reloads, F8 to F11 and F12 open child windows, Escape closes. Every
        /// handled key is marked `Handled` so no other control processes it.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                ReloadSafe();
            }
            else if (e.Key == System.Windows.Input.Key.F8)
            {
                e.Handled = true;
                // The button handler is reused with a synthetic event argument, so the store guard
                // and reload are the same as for a click.
                DayOperationsButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F9)
            {
                e.Handled = true;
                RecoveryCenterButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F10)
            {
                e.Handled = true;
                FiscalChainButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F11)
            {
                e.Handled = true;
                ActivationGateButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F12 &&
                     (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                     System.Windows.Input.ModifierKeys.Control)
            {
                // The bitmask test also matches Control combined with other modifiers, such as
                // Ctrl+Shift+F12.
                e.Handled = true;
                ExecutionSessionButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F12)
            {
                // Reached only for F12 without Control, because the Control case is tested first.
                // Swapping the two branches would make Ctrl+F12 open the plan window.
                e.Handled = true;
                ExecutionPlanButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
