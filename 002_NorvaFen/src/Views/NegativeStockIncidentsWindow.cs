using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;

namespace NorvaFen.Views
{
    /// <summary>
    /// Sales that went below the stock on hand during the last 30 days, read-only.
    /// </summary>
    public sealed class NegativeStockIncidentsWindow : Window
    {
        public NegativeStockIncidentsWindow()
        {
            Title = "Продажі понад залишок"; Width = 860; Height = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Content = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Margin = new Thickness(12), ItemsSource = new NegativeStockControlRepository().GetRecentIncidents(30) };
        }
    }
}
