using System;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Suppliers with their debt: add a supplier, pay a debt.
    /// </summary>
    public sealed class SuppliersWindow : Window
    {
        private readonly User _user;
        private readonly DataGrid _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, MinHeight = 280 };

        public SuppliersWindow(User user)
        {
            // The permission is checked before any control is built.
            PermissionService.Demand(user, "suppliers.manage", "постачальники");
            _user = user;
            Title = "Постачальники"; Width = 640; Height = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            _grid.Columns.Add(new DataGridTextColumn { Header = "Постачальник", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Борг, грн", Binding = new System.Windows.Data.Binding("Debt") { StringFormat = "N2" }, Width = 120 });
            var name = new TextBox { MinWidth = 220, Margin = new Thickness(0, 0, 8, 0) };
            var add = new Button { Content = "Додати", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            var pay = new Button { Content = "Оплатити борг", MinWidth = 120 };
            add.Click += (_, __) => Run(() =>
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new InvalidOperationException("Вкажіть назву постачальника.");
                // New suppliers are saved active with a trimmed name. Duplicate names are not
                // checked here.
                new SupplierRepository().Save(new Supplier { Name = name.Text.Trim(), IsActive = true }, user.Id);
                name.Clear();
            });
            pay.Click += (_, __) => Run(() =>
            {
                // With no row selected nothing is paid, but Run still reloads the list.
                if (!(_grid.SelectedItem is Supplier row)) return;
                // The supplier is re-read so the dialog and its limit use the current debt, not
                // the grid row's.
                var supplier = new SupplierRepository().GetById(row.Id);
                // A debt that rounds to 0.00 counts as paid.
                if (supplier == null || supplier.Debt <= 0.004m) throw new InvalidOperationException("Борг цього постачальника вже погашено.");
                var dialog = new SupplierPaymentWindow(supplier) { Owner = this };
                if (dialog.ShowDialog() != true) return;
                // The dialog has already validated the amount against this debt and rounded it to
                // two places.
                new SupplierRepository().AddPayment(supplier.Id, dialog.Amount, dialog.PaymentMethod, dialog.Comment, user.Id, 1L);
            });
            var commands = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            commands.Children.Add(name); commands.Children.Add(add); commands.Children.Add(pay);
            var root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(commands, Dock.Top);
            root.Children.Add(commands); root.Children.Add(_grid);
            Content = root;
            Reload();
        }

        private void Run(Action action)
        {
            // The list reloads after each action that does not throw, including a cancelled
            // payment. After an error it is not reloaded.
            try { action(); Reload(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Reload() { _grid.ItemsSource = new SupplierRepository().GetAll(false); }
    }
}
