/*
 * Builds a new purchase header from the chosen warehouse, supplier, date, number and comment. On
 * success it exposes the saved purchase through CreatedPurchase and closes with DialogResult true.
 * The constructor requires purchases.edit and makes the supplier box editable only for users who
 * may manage suppliers. On create, a typed supplier name is matched against the supplier list,
 * including hidden suppliers, and a new supplier may be saved before the purchase is created.
 */
using System;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PurchaseEditWindow : Window
    {
        private readonly PurchaseRepository _repository = new PurchaseRepository();
        private readonly NorvaFen.Data.SupplierRepository _supplierRepository = new NorvaFen.Data.SupplierRepository();
        private readonly NorvaFen.Models.User _currentUser;

        /// <summary>
        /// Set only after CreatePurchase returns; it stays null when the dialog is cancelled or
        /// creation fails.
        /// </summary>
        public Purchase CreatedPurchase { get; private set; }

        public PurchaseEditWindow(NorvaFen.Models.User currentUser)
        {
            _currentUser = currentUser;
            PermissionService.Demand(_currentUser, "purchases.edit", "створення закупівлі");
            InitializeComponent();
            // Without suppliers.manage the box is not editable, so a supplier can only be picked
            // from the list.
            SupplierBox.IsEditable = PermissionService.Has(_currentUser, "suppliers.manage");
            DocumentDatePicker.SelectedDate = DateTime.Today;
            SupplierBox.ItemsSource = _supplierRepository.GetAll(true);
            var warehouses = _repository.GetWarehouses();
            WarehouseBox.ItemsSource = warehouses;
            // The first warehouse is preselected; with none, Create stops with the warehouse
            // error.
            if (warehouses.Count > 0) WarehouseBox.SelectedIndex = 0;
            Loaded += delegate { SupplierBox.Focus(); };
        }

        private void CreateButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            var warehouse = WarehouseBox.SelectedItem as Warehouse;
            if (warehouse == null)
            {
                ErrorText.Text = "Оберіть склад.";
                WarehouseBox.Focus();
                return;
            }

            // A selected item wins; the typed text is used only when nothing is selected.
            var selectedSupplier = SupplierBox.SelectedItem as Supplier;
            var typedSupplierName = (SupplierBox.Text ?? string.Empty).Trim();
            // With no selection and empty text, the purchase is created with a null SupplierId and
            // an empty SupplierName.
            if (selectedSupplier == null && typedSupplierName.Length > 0)
            {
                // Trimmed text is compared ignoring case under the current culture, and the first
                // match wins; a hidden match blocks creation rather than adding a second supplier
                // with the same name.
                foreach (var supplier in _supplierRepository.GetAll(false))
                {
                    if (string.Equals(supplier.Name, typedSupplierName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!supplier.IsActive)
                        {
                            ErrorText.Text = "Цього постачальника приховано. Відновіть його у довіднику «Постачальники», перш ніж створювати нову закупівлю.";
                            SupplierBox.Focus();
                            return;
                        }
                        selectedSupplier = supplier;
                        break;
                    }
                }

                if (selectedSupplier == null)
                {
                    if (!PermissionService.Has(_currentUser, "suppliers.manage"))
                    {
                        ErrorText.Text = "Оберіть існуючого постачальника. Створення нового постачальника не дозволено для цього користувача.";
                        SupplierBox.Focus();
                        return;
                    }

                    selectedSupplier = new Supplier { Name = typedSupplierName };
                    // The supplier is saved before the purchase is built and its Id is read
                    // afterwards; if CreatePurchase then fails, the saved supplier remains.
                    _supplierRepository.Save(selectedSupplier, _currentUser.Id);
                }
            }

            var purchase = new Purchase
            {
                SupplierId = selectedSupplier == null ? (long?)null : selectedSupplier.Id,
                SupplierName = selectedSupplier == null ? typedSupplierName : selectedSupplier.Name,
                WarehouseId = warehouse.Id,
                WarehouseName = warehouse.Name,
                DocumentNumber = DocumentNumberBox.Text,
                DocumentDate = DocumentDatePicker.SelectedDate ?? DateTime.Today,
                Comment = CommentBox.Text
            };

            try
            {
                _repository.CreatePurchase(purchase, _currentUser.Id);
                CreatedPurchase = purchase;
                // Setting DialogResult closes the dialog opened with ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the values entered, so the user can retry.
                ErrorText.Text = "Не вдалося створити закупівлю: " + ex.Message;
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
