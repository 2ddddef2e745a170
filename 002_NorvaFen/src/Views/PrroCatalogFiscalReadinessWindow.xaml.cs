/*
 * Shows the fiscal readiness report of one store's catalog and lets a user with "prro.manage"
 * change the store's default tax group and marking mode. The constructor demands "prro.view"
 * before the UI is built and defers loading to the Loaded event. Reload fills both choice lists,
 * selects the saved defaults, then builds the report. Any exception during loading is written into
 * the summary text. Saving demands the manage permission, writes the defaults and reloads.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroCatalogFiscalReadinessWindow : Window
    {
        private readonly PrroFiscalDataRepository _repository = new PrroFiscalDataRepository();
        private readonly PrroCatalogFiscalReadinessService _service = new PrroCatalogFiscalReadinessService();
        private readonly long _storeId;
        private readonly User _user;

        public PrroCatalogFiscalReadinessWindow(long storeId, User user)
        {
            _storeId = storeId; _user = user ?? throw new System.ArgumentNullException(nameof(user));
            PermissionService.Demand(_user, "prro.view", "перегляд готовності каталогу Native ПРРО");
            InitializeComponent();
            // Loading waits for Loaded so the controls exist, and failures then land in the
            // summary text instead of the constructor.
            Loaded += (_, _) => Reload();
        }

        private void Reload()
        {
            try
            {
                var taxGroups = PrroFiscalDataRepository.BuildTaxGroupChoices(_repository.GetTaxGroups(_storeId, false), "— не задано —");
                DefaultTaxGroupBox.ItemsSource = taxGroups;
                var markings = PrroFiscalDataRepository.BuildMarkingChoices("—");
                // Entries flagged Inherit are left out of the store-default marking list.
                DefaultMarkingBox.ItemsSource = markings.Where(x => !x.Inherit).ToList();
                var defaults = _repository.GetStoreDefaults(_storeId);
                var selectedTax = taxGroups.FirstOrDefault(x => x.TaxGroupId == defaults.TaxGroupId);
                // A saved default tax group may be missing from the choices, since GetTaxGroups is
                // called with false; a placeholder is appended so it still shows and is kept on
                // save. Example: a saved id of 7 absent from the list adds an entry with
                // TaxGroupId 7 and selects it.
                if (selectedTax == null && defaults.TaxGroupId.HasValue)
                {
                    selectedTax = new PrroFiscalTaxGroupChoice { Inherit = false, TaxGroupId = defaults.TaxGroupId, Display = "Недоступна/неактивна податкова група #" + defaults.TaxGroupId.Value };
                    taxGroups.Add(selectedTax);
                    DefaultTaxGroupBox.ItemsSource = taxGroups;
                }
                // With no saved tax group, the first choice is selected.
                DefaultTaxGroupBox.SelectedItem = selectedTax ?? taxGroups.FirstOrDefault();
                // Matches by Mode string; if no choice matches, the marking box is left
                // unselected.
                DefaultMarkingBox.SelectedItem = DefaultMarkingBox.ItemsSource?.Cast<PrroFiscalMarkingChoice>().FirstOrDefault(x => x.Mode == defaults.MarkingMode);
                SaveDefaultsButton.IsEnabled = PermissionService.Has(_user, "prro.manage");
                var report = _service.Build(_storeId);
                SummaryText.Text = report.Summary;
                StoreIssuesText.Text = report.StoreIssues.Count == 0 ? "Store-level зауважень немає." : "Store-level: " + string.Join(" | ", report.StoreIssues);
                ProductsGrid.ItemsSource = report.Rows;
            }
            catch (System.Exception ex) { SummaryText.Text = "Не вдалося побудувати readiness report: " + ex.Message; }
        }

        private void SaveDefaultsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_user, "prro.manage", "зміна store-default фіскальних даних");
                var tax = DefaultTaxGroupBox.SelectedItem as PrroFiscalTaxGroupChoice;
                var marking = DefaultMarkingBox.SelectedItem as PrroFiscalMarkingChoice;
                // Null selections save a null tax group and marking mode "None".
                _repository.SaveStoreDefaults(new PrroStoreFiscalDefaults { StoreId = _storeId, TaxGroupId = tax?.TaxGroupId, MarkingMode = marking?.Mode ?? "None" });
                // Reloading re-reads the saved values and rebuilds the report.
                Reload();
            }
            catch (System.Exception ex) { MessageBox.Show(this, ex.Message, "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => Reload();
        private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5) { e.Handled = true; Reload(); }
            else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        }
    }
}
