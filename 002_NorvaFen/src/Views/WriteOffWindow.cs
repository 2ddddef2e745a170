using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Writes goods off a warehouse at once: the lines (product and quantity), the reason and a
    /// comment, posted through the inventory repository. A repeated press posts the same document
    /// once. Goods kept in lots are written off with their lots elsewhere; the repository refuses
    /// them here.
    /// </summary>
    public sealed class WriteOffWindow : Window
    {
        private readonly Guid _operationId = Guid.NewGuid();
        private readonly ObservableCollection<WriteOffItem> _lines = new ObservableCollection<WriteOffItem>();

        public long WriteOffId { get; private set; }

        public WriteOffWindow(User user)
        {
            PermissionService.Demand(user, "inventory.count", "списання товару");
            var body = DialogUi.Body(this, "Списання", 560);
            var warehouses = new PurchaseRepository().GetWarehouses();
            var warehouse = DialogUi.Field(body, "Склад", new ComboBox { ItemsSource = warehouses, SelectedIndex = warehouses.Count > 0 ? 0 : -1 });
            var lines = DialogUi.Field(body, "Товари", new ListBox { MinHeight = 150, ItemsSource = _lines, ItemTemplate = LineTemplate() });
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var quantity = new TextBox { Text = "1", Width = 90, MinHeight = 26, Margin = new Thickness(0, 0, 8, 0) };
            var add = new Button { Content = "Додати товар…", MinHeight = 26, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 8, 0) };
            var remove = new Button { Content = "Прибрати рядок", MinHeight = 26, Padding = new Thickness(8, 0, 8, 0) };
            row.Children.Add(new TextBlock { Text = "Кількість:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(quantity); row.Children.Add(add); row.Children.Add(remove);
            body.Children.Add(row);
            var reason = DialogUi.Field(body, "Причина *", new TextBox());
            var comment = DialogUi.Field(body, "Коментар", new TextBox());
            add.Click += (_, __) =>
            {
                decimal? count = DialogUi.Amount(quantity.Text);
                if (count == null || count <= 0) { MessageBox.Show(this, "Вкажіть кількість більшу за нуль.", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var picker = new ProductPickerWindow(null, null, false, user) { Owner = this };
                if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
                Product product = picker.SelectedProduct;
                if (!product.AllowsFractional && count != decimal.Truncate(count.Value)) { MessageBox.Show(this, "Для одиниці «" + product.UnitName + "» кількість — ціле число.", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                WriteOffItem existing = _lines.FirstOrDefault(x => x.ProductId == product.Id);
                if (existing != null) _lines.Remove(existing);
                _lines.Add(new WriteOffItem { ProductId = product.Id, InternalCode = product.InternalCode ?? string.Empty, ProductName = product.Name, UnitName = product.UnitName ?? string.Empty,
                    Quantity = (existing?.Quantity ?? 0m) + count.Value, UnitCost = product.PurchasePrice });
            };
            remove.Click += (_, __) => { if (lines.SelectedItem is WriteOffItem item) _lines.Remove(item); };
            DialogUi.Buttons(this, body, "Списати", () =>
            {
                if (!(warehouse.SelectedItem is Warehouse target)) throw new InvalidOperationException("Оберіть склад.");
                WriteOffId = new InventoryRepository().PostWriteOff(new WriteOffDocument { OperationId = _operationId, WarehouseId = target.Id, Reason = (reason.Text ?? string.Empty).Trim(),
                    Comment = (comment.Text ?? string.Empty).Trim(), Items = _lines.Select(x => new WriteOffItem { ProductId = x.ProductId, Quantity = x.Quantity }).ToList() }, user.Id);
                return true;
            });
        }

        private static DataTemplate LineTemplate()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            var binding = new System.Windows.Data.MultiBinding { StringFormat = "{0} · {1} · {2:0.###} {3}" };
            foreach (string path in new[] { "InternalCode", "ProductName", "Quantity", "UnitName" }) binding.Bindings.Add(new System.Windows.Data.Binding(path));
            text.SetBinding(TextBlock.TextProperty, binding);
            return new DataTemplate { VisualTree = text };
        }
    }
}
