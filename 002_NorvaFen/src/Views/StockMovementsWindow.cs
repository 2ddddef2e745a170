using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;

namespace NorvaFen.Views
{
    /// <summary>
    /// The stock movements of one product on warehouse 1, newest first, read-only.
    /// </summary>
    public sealed class StockMovementsWindow : Window
    {
        public StockMovementsWindow(long productId, string productName)
        {
            Title = "Рух товару · " + productName; Width = 820; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            // Movements are read once, at construction, for warehouse 1 and capped at 2000 rows.
            // Reopen the window to refresh.
            Content = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false, Margin = new Thickness(12), ItemsSource = new StockRepository().GetMovements(productId, 1L, 2000) };
        }
    }
}
