using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// Transfers between warehouses: the list, a new draft, editing a draft, export to CSV.
    /// </summary>
    public sealed class StockTransferWorkspaceView : UserControl
    {
        private readonly User _user;
        private readonly DataGrid _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };

        public StockTransferWorkspaceView(User user)
        {
            _user = user;
            // A width of 0 means a star column that takes the remaining space.
            foreach (var column in new[] { ("Номер", "Number", 120.0), ("Статус", "Status", 110.0), ("Коментар", "Comment", 0.0) })
                _grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new Binding(column.Item2), Width = column.Item3 > 0 ? new DataGridLength(column.Item3) : new DataGridLength(1, DataGridLengthUnitType.Star) });
            var commands = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            commands.Children.Add(Button("Нове переміщення", () => Edit(null)));
            // Does nothing unless a transfer row is selected.
            commands.Children.Add(Button("Редагувати чернетку", () => { if (_grid.SelectedItem is StockTransfer t) Edit(t); }));
            commands.Children.Add(Button("Експорт CSV", Export));
            var root = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(commands, Dock.Top);
            root.Children.Add(commands); root.Children.Add(_grid);
            Content = root;
            // Data loads on Loaded rather than in the constructor, and errors appear as a message.
            // Loaded can fire again when the view is re-added, which reloads the list.
            Loaded += (_, __) => Run(Reload);
        }

        /// <summary>
        /// A semicolon CSV of the transfers; text that a spreadsheet would read as a formula is
        /// quoted.
        /// </summary>
        public static string Csv(IEnumerable<StockTransfer> transfers)
        {
            // Header and cells follow the same column order. Rows end with CRLF.
            var text = new StringBuilder("Номер;Статус;Коментар\r\n");
            foreach (var t in transfers)
                text.Append(AnalyticsCsvExporter.Cell(t.Number)).Append(';').Append(AnalyticsCsvExporter.Cell(t.Status)).Append(';').Append(AnalyticsCsvExporter.Cell(t.Comment)).Append("\r\n");
            return text.ToString();
        }

        private void Reload() { _grid.ItemsSource = new StockTransferRepository().GetTransfers(); }

        private void Edit(StockTransfer transfer)
        {
            // A null transfer opens a new draft. The list reloads only when the editor closes with
            // true.
            Run(() => { if (new StockTransferEditWindow(_user, transfer) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Reload(); });
        }

        private void Export()
        {
            var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "transfers-" + DateTime.Now.ToString("yyyyMMdd") + ".csv" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            // Exports the rows the grid currently holds, not a fresh query. An unloaded grid
            // writes only the header. The byte-order mark lets spreadsheet programs recognise
            // UTF-8 Cyrillic text.
            Run(() => File.WriteAllText(dialog.FileName, Csv((_grid.ItemsSource as IEnumerable<StockTransfer>) ?? Enumerable.Empty<StockTransfer>()), new UTF8Encoding(true)));
        }

        private static Button Button(string text, Action action)
        {
            var button = new Button { Content = text, MinHeight = 30, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0) };
            button.Click += (_, __) => action();
            return button;
        }

        /// <summary>
        /// Every action goes through here, so a repository or file error shows a warning instead of
        /// escaping the click handler.
        /// </summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Переміщення", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
