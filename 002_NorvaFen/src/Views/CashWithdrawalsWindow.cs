/*
 * Lists one day's cash withdrawals from cash register 1 and records new ones. The add button
 * writes a cash-out through the cash repository and then rereads the list. Reload queries the
 * movements table directly, converts the stored times to local time and keeps only rows on the
 * chosen day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// The day's cash withdrawals from register 1, and a new withdrawal from the open shift.
    /// </summary>
    public sealed class CashWithdrawalsWindow : Window
    {
        /// <summary>
        /// Grid row; the column bindings below refer to these property names.
        /// </summary>
        private sealed class Row { public DateTime At { get; set; } public decimal Amount { get; set; } public string Comment { get; set; } public string User { get; set; } }

        private readonly DateTime _day;
        private readonly DataGrid _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, MinHeight = 240 };

        public CashWithdrawalsWindow(DateTime day, User user)
        {
            // Keeps only the date part; Reload compares each local date against it.
            _day = day.Date;
            Title = "Вилучення готівки · " + _day.ToString("dd.MM.yyyy"); Width = 640; Height = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            _grid.Columns.Add(new DataGridTextColumn { Header = "Час", Binding = new Binding("At") { StringFormat = "HH:mm" }, Width = 70 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Сума, грн", Binding = new Binding("Amount") { StringFormat = "N2" }, Width = 110 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Коментар", Binding = new Binding("Comment"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Користувач", Binding = new Binding("User"), Width = 130 });
            var amount = new TextBox { Width = 110, Margin = new Thickness(0, 0, 8, 0) };
            var comment = new TextBox { MinWidth = 220, Margin = new Thickness(0, 0, 8, 0) };
            // Enabled only when Has grants cash.movement, which also covers the business-write
            // block on that key.
            var add = new Button { Content = "Вилучити", MinWidth = 100, IsEnabled = PermissionService.Has(user, "cash.movement") };
            add.Click += (_, __) =>
            {
                try
                {
                    decimal? value = DialogUi.Amount(amount.Text);
                    // Rejects unreadable, zero and negative input before anything is written.
                    if (value == null || value <= 0) throw new InvalidOperationException("Вкажіть суму вилучення більшу за нуль.");
                    // The register id is fixed at 1, the same register Reload reads.
                    new CashRepository().AddCashOut(1L, value.Value, comment.Text.Trim(), user.Id);
                    // The fields are cleared and the list is reread only after a successful write.
                    // On an error the input stays and a warning is shown.
                    amount.Clear(); comment.Clear();
                    Reload();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            var commands = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            commands.Children.Add(new TextBlock { Text = "Сума:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            commands.Children.Add(amount); commands.Children.Add(comment); commands.Children.Add(add);
            var root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(commands, Dock.Top);
            root.Children.Add(commands); root.Children.Add(_grid);
            Content = root;
            Reload();
        }

        private void Reload()
        {
            var rows = new List<Row>();
            using (var c = Database.OpenConnection())
            using (var q = c.CreateCommand())
            {
                // The LEFT JOIN keeps withdrawals whose user row is missing, showing an empty
                // name. The query has no upper date bound, and later days are dropped in the loop.
                q.CommandText = "SELECT m.created_at,m.amount,COALESCE(m.comment,''),COALESCE(u.display_name,'') FROM cash_movements m LEFT JOIN users u ON u.id=m.created_by WHERE m.cash_register_id=1 AND m.movement_type='CashOut' AND m.created_at>=@from ORDER BY m.created_at";
                // Times are stored with an offset or in UTC, so the text filter starts a day early
                // and the local date decides.
                q.Parameters.AddWithValue("@from", _day.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                using (var r = q.ExecuteReader())
                    while (r.Read())
                    {
                        // RoundtripKind keeps the stored offset or UTC marker, so ToLocalTime
                        // converts correctly.
                        DateTime at = DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
                        // The stored amount is negated for display, so a stored -500 shows as
                        // 500.00.
                        if (at.Date == _day) rows.Add(new Row { At = at, Amount = -Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture), Comment = r.GetString(2), User = r.GetString(3) });
                    }
            }
            // Replaces the whole item source on each reload instead of changing the old list.
            _grid.ItemsSource = rows;
        }
    }
}
