/*
 * Edits one store's local fiscal reference data and previews fiscal payloads in a WPF window. The
 * data covers tax groups, per-product fiscal settings, payment mappings and excise marks per
 * source line. Each handler reads the input boxes, calls the repository or the preparation
 * service, refreshes the grids through Reload or Render, and writes a status line. The view
 * permission is demanded once at construction, and every save or freeze also demands the manage
 * permission first. Exceptions are caught per handler and shown through ShowError, so bad input
 * leaves the window open. Handlers share the tax group and payment mapping being edited and a tax
 * group id remembered for the last loaded product.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroFiscalDataWindow : Window
    {
        /// <summary>
        /// Checked against permissions: for viewing once in the constructor, and for managing in
        /// each save and freeze handler.
        /// </summary>
        private readonly User _user;
        private readonly long _storeId;
        private readonly PrroFiscalDataRepository _repository = new PrroFiscalDataRepository();
        private readonly PrroFiscalPayloadPreparationService _preparation = new PrroFiscalPayloadPreparationService();
        /// <summary>
        /// Null means the next tax group save builds a new group. The grid selection sets it, New
        /// clears it, and a save sets it to the saved object so a repeated save reuses that object.
        /// </summary>
        private PrroFiscalTaxGroup _editingTaxGroup;
        /// <summary>
        /// Set only by selecting a row in the payment grid, because this window cannot create a
        /// mapping and the save handler requires one.
        /// </summary>
        private PrroFiscalPaymentMapping _editingPayment;
        /// <summary>
        /// Holds the id of the last loaded product and pairs with the next field, so a kept group
        /// only applies when the same product id is saved.
        /// </summary>
        private long? _keptTaxGroupProductId;
        /// <summary>
        /// The product's stored group id when the group is not in the active-only combo; null when
        /// the group is inherited or selectable.
        /// </summary>
        private long? _keptTaxGroupId;

        /// <summary>
        /// A null user or a non-positive store id throws, and a missing view permission throws
        /// before InitializeComponent, so no half-built window is shown. The combo strings must
        /// equal the stored mode values, since selecting a tax group assigns the stored string as
        /// SelectedItem.
        /// </summary>
        public PrroFiscalDataWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            if (storeId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(storeId));
            }
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд фіскальних даних Native ПРРО");
            InitializeComponent();
            VatModeBox.ItemsSource = new[] { "None", "IncludedInPrice", "External" };
            ExciseModeBox.ItemsSource = new[] { "None", "IncludedInPrice", "External" };
            ProductMarkingBox.ItemsSource = new[] { "None", "Optional", "RequiredPerUnit" };
            VatModeBox.SelectedIndex = 0;
            ExciseModeBox.SelectedIndex = 0;
            ProductMarkingBox.SelectedIndex = 0;
            MarksOperationBox.ItemsSource = new[] { "Sale", "Return" };
            MarksOperationBox.SelectedIndex = 0;
            // The first Reload waits until the window has loaded, so the grids and status text
            // exist when it runs.
            Loaded += (s, e) => Reload();
        }

        /// <summary>
        /// The grid gets the full list and the product combo gets only active groups. Each call
        /// yields new objects, so earlier references no longer match grid items by reference.
        /// </summary>
        private void Reload()
        {
            try
            {
                var taxes = _repository.GetTaxGroups(_storeId, false).ToList();
                TaxGroupsGrid.ItemsSource = taxes;
                ProductTaxGroupBox.ItemsSource = taxes.Where((PrroFiscalTaxGroup x) => { return x.IsActive; }).ToList();
                PaymentMappingsGrid.ItemsSource = _repository.GetPaymentMappings(_storeId);
                // Handlers that report their own status set it after calling Reload so this text
                // does not hide it.
                StatusText.Text = "Локальні фіскальні дані оновлено. Sale/Return XML execution заблокований у v0.14.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Called as the first step of every edit handler, so a denied user saves nothing and the
        /// failure reaches ShowError like any other error.
        /// </summary>
        private void DemandManage()
        {
            PermissionService.Demand(_user, "prro.manage", "редагування фіскальних даних Native ПРРО");
        }

        /// <summary>
        /// Clearing the grid selection raises the selection handler with null, which returns early,
        /// so the emptied form stays empty.
        /// </summary>
        private void NewTaxGroupButton_OnClick(object sender, RoutedEventArgs e)
        {
            _editingTaxGroup = null;
            TaxGroupsGrid.SelectedItem = null;
            TaxCodeBox.Clear();
            TaxNameBox.Clear();
            VatRateBox.Clear();
            ExciseRateBox.Clear();
            ProtocolGroupBox.Clear();
            VatModeBox.SelectedItem = "None";
            ExciseModeBox.SelectedItem = "None";
            TaxVerifiedBox.IsChecked = false;
            RequiresUktzedBox.IsChecked = false;
            RequiresBarcodeBox.IsChecked = false;
            RequiresMarkBox.IsChecked = false;
            TaxActiveBox.IsChecked = true;
        }

        /// <summary>
        /// A null selection, after New or after Reload swaps the items, returns without touching
        /// the form or the group being edited.
        /// </summary>
        private void TaxGroupsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = TaxGroupsGrid.SelectedItem as PrroFiscalTaxGroup;
            if (selected == null)
            {
                return;
            }
            _editingTaxGroup = selected;
            TaxCodeBox.Text = selected.Code ?? string.Empty;
            TaxNameBox.Text = selected.Name ?? string.Empty;
            // Format shows a rate of 20.00 as 20 and a null rate as an empty box.
            VatRateBox.Text = Format(selected.VatRate);
            ExciseRateBox.Text = Format(selected.ExciseRate);
            ProtocolGroupBox.Text = selected.ProtocolGroupCode ?? string.Empty;
            VatModeBox.SelectedItem = selected.VatMode;
            ExciseModeBox.SelectedItem = selected.ExciseMode;
            TaxVerifiedBox.IsChecked = selected.ProtocolMappingVerified;
            RequiresUktzedBox.IsChecked = selected.RequiresUktzed;
            RequiresBarcodeBox.IsChecked = selected.RequiresProductBarcode;
            RequiresMarkBox.IsChecked = selected.RequiresExciseMark;
            TaxActiveBox.IsChecked = selected.IsActive;
        }

        /// <summary>
        /// Any rate parse error throws before the repository call, so an invalid form saves
        /// nothing.
        /// </summary>
        private void SaveTaxGroupButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                PrroFiscalTaxGroup group = _editingTaxGroup ?? new PrroFiscalTaxGroup
                {
                    StoreId = _storeId
                };
                // Set again for an existing group, so a save always stores the group under this
                // window's store.
                group.StoreId = _storeId;
                group.Code = TaxCodeBox.Text;
                group.Name = TaxNameBox.Text;
                group.VatRate = ParseNullable(VatRateBox.Text);
                group.ExciseRate = ParseNullable(ExciseRateBox.Text);
                // Convert.ToString turns a null selection into an empty string rather than null.
                group.VatMode = Convert.ToString(VatModeBox.SelectedItem);
                group.ExciseMode = Convert.ToString(ExciseModeBox.SelectedItem);
                group.ProtocolGroupCode = ProtocolGroupBox.Text;
                group.ProtocolMappingVerified = TaxVerifiedBox.IsChecked == true;
                group.RequiresUktzed = RequiresUktzedBox.IsChecked == true;
                group.RequiresProductBarcode = RequiresBarcodeBox.IsChecked == true;
                group.RequiresExciseMark = RequiresMarkBox.IsChecked == true;
                group.IsActive = TaxActiveBox.IsChecked == true;
                _repository.SaveTaxGroup(group);
                _editingTaxGroup = group;
                Reload();
                StatusText.Text = "Податкову групу збережено локально.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Loading needs no manage permission. ParseId rejects an empty, non-numeric or
        /// non-positive id before the repository is read.
        /// </summary>
        private void LoadProductFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                long productId = ParseId(ProductIdBox.Text, "Product ID");
                var settings = _repository.GetProductSettings(_storeId, productId);
                // The combo holds fresh objects after every Reload, so the stored group is looked
                // up by Id rather than by reference. An inherited setting shows no selection. A
                // group absent from the list, such as an inactive one, also shows no selection,
                // and it is remembered so that saving this product keeps it.
                ProductTaxGroupBox.SelectedItem = settings.InheritTaxGroup
                    ? null
                    : (ProductTaxGroupBox.ItemsSource as System.Collections.IEnumerable)?.Cast<PrroFiscalTaxGroup>().FirstOrDefault((PrroFiscalTaxGroup x) => { return settings.TaxGroupId.HasValue && x.Id == settings.TaxGroupId.Value; });
                // Example: product 7 stored with inactive group 12 gets no combo selection, so 12
                // is kept. If its group is inherited, null is kept.
                _keptTaxGroupProductId = productId;
                _keptTaxGroupId = !settings.InheritTaxGroup && ProductTaxGroupBox.SelectedItem == null ? settings.TaxGroupId : null;
                // Inherited УКТЗЕД shows as blank, which the save handler reads back as inherited.
                ProductUktzedBox.Text = settings.InheritUktzed ? string.Empty : settings.Uktzed ?? string.Empty;
                // An inherited or missing marking mode shows as None, and a save then stores None
                // explicitly.
                ProductMarkingBox.SelectedItem = settings.InheritMarkingMode ? "None" : settings.MarkingMode ?? "None";
                StatusText.Text = "Фіскальні реквізити product #" + productId + " завантажено. Inline-редактор товару показує inheritance точніше.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Example: load product 7 with kept group 12 and save without choosing a group, and group
        /// 12 is stored with InheritTaxGroup false. Change the id to 8 before saving, and the kept
        /// id is dropped and the group is inherited.
        /// </summary>
        private void SaveProductFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                long productId = ParseId(ProductIdBox.Text, "Product ID");
                var tax = ProductTaxGroupBox.SelectedItem as PrroFiscalTaxGroup;
                long? keptTaxGroupId = tax == null && _keptTaxGroupProductId == productId ? _keptTaxGroupId : null;
                // The inherit flags follow from the inputs. No selected group means the group is
                // inherited, unless the loaded product had a group not in the list, which is kept,
                // and a blank or whitespace УКТЗЕД means it is inherited. The marking
                // mode is always stored explicitly, so saving here never leaves it inherited.
                _repository.SaveProductSettings(new PrroProductFiscalSettings
                {
                    StoreId = _storeId,
                    ProductId = productId,
                    TaxGroupId = tax?.Id ?? keptTaxGroupId,
                    InheritTaxGroup = tax == null && keptTaxGroupId == null,
                    Uktzed = ProductUktzedBox.Text,
                    InheritUktzed = string.IsNullOrWhiteSpace(ProductUktzedBox.Text),
                    MarkingMode = Convert.ToString(ProductMarkingBox.SelectedItem),
                    InheritMarkingMode = false,
                    Exists = true
                });
                StatusText.Text = "Фіскальні реквізити product #" + productId + " збережено локально.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Fills the edit boxes from the chosen mapping. A null selection after Reload leaves the
        /// boxes and the edited mapping as they were.
        /// </summary>
        private void PaymentMappingsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = PaymentMappingsGrid.SelectedItem as PrroFiscalPaymentMapping;
            if (selected == null)
            {
                return;
            }
            _editingPayment = selected;
            PaymentTypeBox.Text = selected.PaymentType ?? string.Empty;
            PaymentProtocolCodeBox.Text = selected.ProtocolCode ?? string.Empty;
            PaymentProtocolNameBox.Text = selected.ProtocolName ?? string.Empty;
            PaymentEnabledBox.IsChecked = selected.IsEnabled;
            PaymentVerifiedBox.IsChecked = selected.ProtocolMappingVerified;
        }

        /// <summary>
        /// The payment type box is never read back, so only code, name and the two flags change.
        /// </summary>
        private void SavePaymentMappingButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                if (_editingPayment == null)
                {
                    throw new InvalidOperationException("Виберіть mapping оплати.");
                }
                _editingPayment.ProtocolCode = PaymentProtocolCodeBox.Text;
                _editingPayment.ProtocolName = PaymentProtocolNameBox.Text;
                _editingPayment.IsEnabled = PaymentEnabledBox.IsChecked == true;
                _editingPayment.ProtocolMappingVerified = PaymentVerifiedBox.IsChecked == true;
                _repository.SavePaymentMapping(_editingPayment);
                // Reload swaps the grid items, but the edited mapping still refers to the saved
                // object, so a second save sends that same object again.
                Reload();
                StatusText.Text = "Mapping оплати збережено. Verified ставте лише після звірки з офіційним protocol/Codex.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Loading marks needs no manage permission. The operation is the Sale or Return text from
        /// the combo.
        /// </summary>
        private void LoadMarksButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string operation = Convert.ToString(MarksOperationBox.SelectedItem);
                long lineId = ParseId(MarksSourceLineBox.Text, "Source line ID");
                MarksTextBox.Text = string.Join(Environment.NewLine, _repository.GetSourceMarks(operation, lineId));
                StatusText.Text = "Марки source line #" + lineId + " завантажено.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void SaveMarksButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                string operation = Convert.ToString(MarksOperationBox.SelectedItem);
                long lineId = ParseId(MarksSourceLineBox.Text, "Source line ID");
                // Any line ending splits, and empty lines are dropped. Example: "A\r\n\r\nB" gives
                // A and B. Lines holding only spaces are kept.
                string[] marks = (MarksTextBox.Text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                _repository.ReplaceSourceMarks(operation, lineId, marks);
                // Reads the marks back from the repository so the box shows what was stored, not
                // what was typed.
                MarksTextBox.Text = string.Join(Environment.NewLine, _repository.GetSourceMarks(operation, lineId));
                StatusText.Text = "Акцизні марки збережено локально для " + operation + " line #" + lineId + ".";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Preparing needs no manage permission and shows the result's own message as status.
        /// </summary>
        private void PreparePayloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                long jobId = ParseId(FiscalJobIdBox.Text, "Fiscal job ID");
                var result = _preparation.PrepareJob(jobId);
                Render(result);
                StatusText.Text = result.Message;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void FreezePayloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                long jobId = ParseId(FiscalJobIdBox.Text, "Fiscal job ID");
                // Freezes first, then prepares again, so the grids show the job as the service
                // returns it after freezing.
                _preparation.FreezePreparedJob(jobId);
                var result = _preparation.PrepareJob(jobId);
                Render(result);
                StatusText.Text = "Fiscal payload frozen. Зміна classification/mapping більше не перебудує цей job автоматично.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Works on a null result or snapshot. The summary falls back to the message, then to a
        /// dash, and missing parts clear their grids.
        /// </summary>
        private void Render(PrroFiscalPreparationResult result)
        {
            PayloadSummaryText.Text = result?.Snapshot?.Summary ?? result?.Message ?? "—";
            PayloadItemsGrid.ItemsSource = result?.Snapshot?.Items;
            PayloadPaymentsGrid.ItemsSource = result?.Snapshot?.Payments;
            PayloadIssuesGrid.ItemsSource = result?.Issues;
        }

        /// <summary>
        /// Opens a modal dialog owned by this window, then reloads so the grids match the
        /// repository after it closes.
        /// </summary>
        private void CatalogReadinessButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroCatalogFiscalReadinessWindow(_storeId, _user);
            window.Owner = this;
            window.ShowDialog();
            Reload();
        }

        /// <summary>
        /// Handling Escape here stops further key processing before the window closes.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// Puts the message both in the status line and in a modal warning owned by this window.
        /// </summary>
        private void ShowError(Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Native ПРРО · фіскальні дані", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Trims and parses. " 42 " gives 42. Zero, negatives, non-numbers and values beyond the
        /// long range all throw with the label in the message.
        /// </summary>
        private static long ParseId(string text, string label)
        {
            long value;
            if (!long.TryParse((text ?? string.Empty).Trim(), out value) || value <= 0)
            {
                throw new InvalidOperationException("Вкажіть коректний " + label + ".");
            }
            return value;
        }

        /// <summary>
        /// Blank input means no rate. A comma is turned into a dot under the invariant culture, so
        /// 7,5 gives 7.5 and 1,000 gives 1. Text that still fails to parse throws.
        /// </summary>
        private static decimal? ParseNullable(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            decimal value;
            if (!decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            {
                throw new InvalidOperationException("Некоректна ставка: " + text);
            }
            return value;
        }

        /// <summary>
        /// Up to six decimals, rounded, with trailing zeros dropped: 20.00 gives 20 and 7.1234567
        /// gives 7.123457. Dots are written, so ParseNullable reads the output back.
        /// </summary>
        private static string Format(decimal? value)
        {
            return value.HasValue
                ? value.Value.ToString("0.######", CultureInfo.InvariantCulture)
                : string.Empty;
        }
    }
}
