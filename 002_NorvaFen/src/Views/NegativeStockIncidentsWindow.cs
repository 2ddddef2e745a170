using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    /// <summary>
    /// Sales allowed below the stock on hand during the last 30 days, as the audit log records
    /// them; read-only.
    /// </summary>
    public sealed class NegativeStockIncidentsWindow : Window
    {
        /// <summary>
        /// At is text, so a timestamp shows exactly as the reader converts it.
        /// </summary>
        private sealed class Row { public string At { get; set; } public string User { get; set; } public long SaleId { get; set; } public string Details { get; set; } }

        public NegativeStockIncidentsWindow()
        {
            Title = "Продажі понад залишок"; Width = 860; Height = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            var rows = new List<Row>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // COALESCE keeps NULLs away from GetString and GetInt64. The LEFT JOIN keeps
                // entries whose user is gone, and these show an empty name. The newest entry comes
                // first.
                command.CommandText = "SELECT a.created_at,COALESCE(u.display_name,''),COALESCE(a.entity_id,0),COALESCE(a.details,'') FROM audit_log a LEFT JOIN users u ON u.id=a.user_id WHERE a.action='SALE_NEGATIVE_STOCK_ALLOWED' AND a.created_at>=@from ORDER BY a.id DESC";
                // The window starts at local midnight 30 days back. Opened at any hour on the 31st
                // of a month, it covers the 1st from 00:00 onward.
                command.Parameters.AddWithValue("@from", DateTime.Now.Date.AddDays(-30));
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) rows.Add(new Row { At = Convert.ToString(reader.GetValue(0)), User = reader.GetString(1), SaleId = reader.GetInt64(2), Details = reader.GetString(3) });
            }
            var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, Margin = new Thickness(12), ItemsSource = rows };
            foreach (var column in new[] { ("Час", "At", 150.0), ("Користувач", "User", 150.0), ("Продаж", "SaleId", 80.0), ("Що продано понад залишок", "Details", 0.0) })
                grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new Binding(column.Item2), Width = column.Item3 > 0 ? new DataGridLength(column.Item3) : new DataGridLength(1, DataGridLengthUnitType.Star) });
            // The rows are read once, when the window opens. New incidents appear only in a newly
            // opened window.
            Content = grid;
        }
    }
}
