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
    /// once. For goods kept in lots the lots and their quantities are chosen in the lot window,
    /// and the line's quantity is their sum.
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
            var lines = DialogUi.Field(body, "Товари", new ListBox { ItemsSource = _lines, ItemTemplate = LineTemplate() });
            lines.MinHeight = 150;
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
                if (!(warehouse.SelectedItem is Warehouse source)) return;
                var picker = new ProductPickerWindow(null, null, false, user) { Owner = this };
                if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
                Product product = picker.SelectedProduct;
                if (!product.AllowsFractional && count != decimal.Truncate(count.Value)) { MessageBox.Show(this, "Для одиниці «" + product.UnitName + "» кількість — ціле число.", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var line = new WriteOffItem { ProductId = product.Id, InternalCode = product.InternalCode ?? string.Empty, ProductName = product.Name, UnitName = product.UnitName ?? string.Empty, Quantity = count.Value };
                BatchGroup group = new BatchExpiryRepository().Load(user).Groups.SingleOrDefault(x => x.ProductId == product.Id && x.WarehouseId == source.Id);
                if (group != null && (group.FlowControlled || group.Active.Any(x => x.Quantity > 0)))
                {
                    var rows = group.Active.Where(x => x.Quantity > 0).OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue).ThenBy(x => x.Id).Select(b => new TransferBatchReceiveLine
                        { AllocationId = b.Id, BatchNumber = b.BatchNumber, ExpiryDisplay = b.ExpiryDisplay, SourceDisplay = b.SourceDisplay, UnitCost = b.UnitCost, Sent = b.Quantity }).ToList();
                    if (new StockTransferBatchWindow("Партії · " + product.Name, "Оберіть, скільки списати з кожної партії.", rows, false) { Owner = this }.ShowDialog() != true) return;
                    line.Batches = rows.Where(x => x.ReceiveNow > 0).Select(x => new TransferBatchAllocation { SourceBatchId = x.AllocationId, GroupRevision = group.Revision, Quantity = x.ReceiveNow }).ToList();
                    if (line.Batches.Count == 0) return;
                    line.Quantity = line.Batches.Sum(x => x.Quantity);
                }
                WriteOffItem existing = _lines.FirstOrDefault(x => x.ProductId == product.Id);
                if (existing != null) _lines.Remove(existing);
                _lines.Add(line);
            };
            warehouse.SelectionChanged += (_, __) => _lines.Clear();
            remove.Click += (_, __) => { if (lines.SelectedItem is WriteOffItem item) _lines.Remove(item); };
            DialogUi.Buttons(this, body, "Списати", () =>
            {
                if (!(warehouse.SelectedItem is Warehouse target)) throw new InvalidOperationException("Оберіть склад.");
                WriteOffId = new InventoryRepository().PostWriteOff(new WriteOffDocument { OperationId = _operationId, WarehouseId = target.Id, Reason = (reason.Text ?? string.Empty).Trim(),
                    Comment = (comment.Text ?? string.Empty).Trim(), Items = _lines.Select(x => new WriteOffItem { ProductId = x.ProductId, Quantity = x.Quantity, Batches = x.Batches }).ToList() }, user.Id);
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
