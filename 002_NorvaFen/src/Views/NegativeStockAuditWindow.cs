using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// The products whose stock on warehouse 1 is below zero, with each product's card and
    /// movements to find the cause.
    /// </summary>
    public sealed class NegativeStockAuditWindow : Window
    {
        public NegativeStockAuditWindow(User user)
        {
            // The permission is checked before the window is built or any stock is read.
            PermissionService.Demand(user, "inventory.view", "перевірка від’ємних залишків");
            Title = "Від’ємні залишки"; Width = 860; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            // The search runs with empty text on warehouse 1 and at most 100000 rows. Only those
            // rows are filtered for quantity below zero, and the most negative comes first.
            var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, ItemsSource = new StockRepository().SearchBalances(string.Empty, 1L, 100000).Where(x => x.Quantity < 0).OrderBy(x => x.Quantity).ToList() };
            var card = new Button { Content = "Картка товару", MinWidth = 130, MinHeight = 30, Margin = new Thickness(0, 0, 8, 0) };
            var movements = new Button { Content = "Рух товару", MinWidth = 110, MinHeight = 30 };
            // Both buttons do nothing without a selected row.
            card.Click += (_, __) => { if (grid.SelectedItem is StockBalanceRow row) new ProductInfoWindow(user, row.ProductId) { Owner = this }.ShowDialog(); };
            movements.Click += (_, __) => { if (grid.SelectedItem is StockBalanceRow row) new StockMovementsWindow(row.ProductId, row.ProductName) { Owner = this }.ShowDialog(); };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(card); bar.Children.Add(movements);
            var root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar); root.Children.Add(grid);
            Content = root;
        }
    }
}
